using System;
using System.Collections.Generic;
using System.Drawing;

namespace Mivanix.EslControl
{
    [Serializable]
    public class EslImage
    {
        /// <summary>
        /// Built packets for the image, keyed by a ulong.
        /// </summary>
        internal Dictionary <ulong, Cmd> ImagePacketList;

        /// <summary>Horisontal position of image on display.
        /// </summary>
        public int X { get; set; }

        /// <summary>Vertical position of image on display.
        /// </summary>
        public int Y { get; set; }

        /// <summary>Width of image.
        /// </summary>
        public int Width { get; set; }

        /// <summary>Height of image.
        /// </summary>
        public int Height { get; set; }

        /// <summary>Image Id.
        /// </summary>
        public byte ImageId { get; set; }

        /// <summary>Image bitmap.
        /// </summary>
        public Bitmap ImgBitmap { get; set; } = null;

        /// <summary>
        /// File the image can be loaded from instead of ImgBitmap.
        /// </summary>
        public string ImagePath { get; set; } = null;

        /// <summary>Image Format.
        /// <para>PE202 has 2-bit RedWhite type of display, and only accepts sMONO_196, sMONO_196_RLE and EsL_MONO_RAW formats </para>
        /// <para>EE150 has single B/W type and only accepts EslSymbolType.EsL_4BPP</para>
        /// <para>PE152 allows any EslSymbolType</para>
        /// </summary>
        public EslImageFormat ImageFormat { get; set; } = EslImageFormat.MONO_RAW;

        /// <summary>For EE150 BW only. Use compact data format (4 bits per pixel instead, it's automatically )
        /// </summary>
        public bool CompactImage { get; set; } = false;

        public EslDisplayOptionType DisplayOptions { get; set; } = EslDisplayOptionType.UNKNOWN;


        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private EslLedOptionType? ledOptions = null;
        public EslLedOptionType? LedOptions { get => ledOptions; set => ledOptions = value; }

        public ushort LedPeriod { get; set; } = 0;
        /// <summary>
        /// Duty cycle of the LED in percent, 50 by default.
        /// </summary>
        public byte LedDutyCycle { get; set; } = 50;

        /// <summary>
        /// State for the send queue; not serialized, so a deserialized image gets all four flags
        /// false and a null ClearPacketList, not the defaults set here.
        /// </summary>
        [NonSerialized]
        internal bool IsPending = true;

        [NonSerialized]
        internal bool IsReleased = false;

        [NonSerialized]
        internal bool IsQueued = false;

        [NonSerialized]
        internal bool DoRefresh = false;

        [NonSerialized]
        internal List <Cmd> ClearPacketList = new List <Cmd>();
        /// <summary>
        /// Clone this object
        /// </summary>
        /// <returns>An exact clone of this object</returns>
        public EslImage Clone()
        {
            // ImgBitmap, ImagePath, packet lists and DisplayOptions copies are limited: the
            // bitmap, path and both packet lists are not copied.
            return new EslImage
            {
                ImageId = ImageId,
                DisplayOptions = DisplayOptions,
                ImageFormat = ImageFormat,
                LedOptions = LedOptions,
                LedPeriod = LedPeriod,
                LedDutyCycle = LedDutyCycle,
                IsPending = IsPending,
                IsReleased = IsReleased,
                IsQueued = IsQueued,
                DoRefresh = DoRefresh,
                X = X,
                Y = Y,
                CompactImage = CompactImage,
                Width = Width,
                Height = Height,
            };
        }
    }
}
