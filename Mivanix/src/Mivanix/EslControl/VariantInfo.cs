/*
 * Maps a label variant to its width, height, Bpp, page size, compact-image flag and battery type.
 * Every lookup ends in Info(EslVariant). That method searches a static table of VariantInfo rows
 * and returns the first row whose Variant equals the key; the char and string overloads mask their
 * input with VARIANT_MASK first. A key that is not in the table yields a fresh UNKNOWN row with
 * every number zero and no compact image. Rows found in the table are shared instances, so
 * changing one changes it for every later lookup.
 */
using System.Collections.Generic;
using System.Linq;

namespace Mivanix.EslControl
{
    /// <summary>
    /// Describes one variant; the constructor fills every property except RootVariant, which keeps
    /// the enum's default until something assigns it.
    /// </summary>
    public class VariantInfo
    {
        /// <summary>
        /// Copies the seven arguments unchanged; nothing checks that the sizes are positive.
        /// </summary>
        public VariantInfo ( EslVariant variant, int width, int height, int Bpp, int PageSize, bool CompactImage, BatteryType BatteryType )
        {
            Variant = variant;
            Width = width;
            Height = height;
            this.Bpp = Bpp;
            this.PageSize = PageSize;
            this.CompactImage = CompactImage;
            this.BatteryType = BatteryType;
        }

        public EslVariant Variant { get; set; }

        public int Width { get; set; }
        public int Height { get; set; }
        /// <summary>
        /// Table values are 1, 2 or 24: every R and Y row uses 2, and the ET rows use 24.
        /// </summary>
        public int Bpp { get; set; }
        /// <summary>
        /// Table values are 1024, 2048 or 4096; only the EE1330 rows use 4096.
        /// </summary>
        public int PageSize { get; set; }
        /// <summary>
        /// In the table this is true only for the EE150 and EE153 rows, EE202R and the EE213 rows.
        /// </summary>
        public bool CompactImage { get; set; }
        public EslVariant RootVariant { get; set; }
        public BatteryType BatteryType { get; set; }
    }

    // Extracted info in order to make it usable from both board and label 
    public static class EslVariantInfo
    {
        /// <summary>Note that variant is a string that is at least one character long
        /// This helps the code beneath overcome the fact that SubEq is the same as the first character in the variant
        /// but overlooked that there are EE580R variants set in factory as SubEq
        /// </summary>
        public static VariantInfo Info ( char v )
        {
            // The character's code becomes the variant value before masking, so only the bits kept
            // by VARIANT_MASK take part in the lookup.
            return Info ( (EslVariant)v & EslVariant.VARIANT_MASK );
        }

        /// <summary>Note that variant is a string that is at least one character long
        /// This helps the code beneath overcome the fact that SubEq is the same as the first character in the variant
        /// but overlooked that there are EE580R variants set in factory as SubEq
        /// </summary>
        public static VariantInfo Info ( string v )
        {
            // Only the first character is used. An empty string throws IndexOutOfRangeException
            // and null throws NullReferenceException before any lookup.
            return Info ( (EslVariant)v[0] & EslVariant.VARIANT_MASK );   // SubEq

        }

        /// <summary>
        /// Unlike the char and string overloads, this overload does not mask v, so v must equal a
        /// row's Variant exactly.
        /// </summary>
        public static VariantInfo Info ( EslVariant v )
        {
            // List.Find walks the rows in order and stops at the first match, so if a variant were
            // listed twice, the earlier row would win.
            VariantInfo eq = SupportedVariants.Find ( obj => obj.Variant == v );
            if ( eq != null ) return eq;

            // The fallback is a new object on each call, with zero width, height, Bpp and page
            // size, so any size derived from it is zero rather than an error.
            return new VariantInfo ( EslVariant.UNKNOWN, 0, 0, 0, 0, false, BatteryType.Unknown );
        }

        /// <summary>
        /// Built once, when the class is first used. Each row gives the variant, width, height,
        /// Bpp, page size, compact flag and battery type in constructor order; EE420, for example,
        /// is 400 by 300 with Bpp 1, page 2048, no compact image and AAA battery.
        /// </summary>
        static List<VariantInfo> SupportedVariants = new List<VariantInfo>()
        {
            new VariantInfo ( EslVariant.EB4000, 3768, 100, 1, 2048, false, BatteryType.AA ),

            new VariantInfo ( EslVariant.EE150, 152, 152, 1, 1024, true, BatteryType.CR ),
            new VariantInfo ( EslVariant.EE150R, 152, 152, 2, 1024, true, BatteryType.CR ),

            new VariantInfo ( EslVariant.EE152, 152, 152, 1, 2048, false, BatteryType.None ),
            new VariantInfo ( EslVariant.PE152, 152, 152, 1, 2048, false, BatteryType.None ),
            new VariantInfo ( EslVariant.PE152R, 152, 152, 2, 2048, false, BatteryType.None ),
            new VariantInfo ( EslVariant.PE152Y, 152, 152, 2, 2048, false, BatteryType.None ),

            new VariantInfo ( EslVariant.EE153, 152, 152, 1, 1024, true, BatteryType.CR ),
            new VariantInfo ( EslVariant.EE153R, 152, 152, 2, 1024, true, BatteryType.CR ),
            new VariantInfo ( EslVariant.EE153Y, 152, 152, 2, 1024, true, BatteryType.CR ),

            new VariantInfo ( EslVariant.EE200, 200, 96, 1, 2048, false, BatteryType.CR ),
            new VariantInfo ( EslVariant.EE201, 200, 96, 1, 1024, false, BatteryType.CR ),
            new VariantInfo ( EslVariant.EE202, 200, 96, 1, 1024, false, BatteryType.CR ),
            new VariantInfo ( EslVariant.EE202R, 200, 96, 2, 1024, true, BatteryType.CR ),

            new VariantInfo ( EslVariant.EE213, 212, 104, 1, 1024, true, BatteryType.CR ),
            new VariantInfo ( EslVariant.EE213R, 212, 104, 2, 1024, true, BatteryType.CR ),
            new VariantInfo ( EslVariant.EE213Y, 212, 104, 2, 1024, true, BatteryType.CR ),
            new VariantInfo ( EslVariant.EE213S, 212, 104, 2, 1024, true, BatteryType.CR ),

            new VariantInfo ( EslVariant.EE290, 296, 128, 1, 2048, false, BatteryType.CR ),
            new VariantInfo ( EslVariant.EE290R, 296, 128, 2, 2048, false, BatteryType.CR ),
        
            new VariantInfo ( EslVariant.EE292, 296, 128, 1, 2048, false, BatteryType.None ),
            new VariantInfo ( EslVariant.PE292, 296, 128, 1, 2048, false, BatteryType.None ),
            new VariantInfo ( EslVariant.PE292L, 296, 128, 1, 2048, false, BatteryType.None ),
            new VariantInfo ( EslVariant.PE292R, 296, 128, 2, 2048, false, BatteryType.None ),
            new VariantInfo ( EslVariant.PE292Y, 296, 128, 2, 2048, false, BatteryType.None ),

            new VariantInfo ( EslVariant.RE294, 296, 128, 1, 2048, false, BatteryType.LiIon ),

            new VariantInfo ( EslVariant.EE293, 296, 128, 1, 2048, false, BatteryType.CR ),
            new VariantInfo ( EslVariant.EE293R, 296, 128, 2, 2048, false, BatteryType.CR ),
            new VariantInfo ( EslVariant.EE293Y, 296, 128, 2, 2048, false, BatteryType.CR ),
            new VariantInfo ( EslVariant.EE293L, 296, 128, 1, 2048, false, BatteryType.CR ),

            new VariantInfo ( EslVariant.EE420, 400, 300, 1, 2048, false, BatteryType.AAA ),
            new VariantInfo ( EslVariant.EE420R, 400, 300, 2, 2048, false, BatteryType.AAA ),
            new VariantInfo ( EslVariant.EE420Y, 400, 300, 2, 2048, false, BatteryType.AAA ),
            new VariantInfo ( EslVariant.EE440, 400, 300, 1, 2048, false, BatteryType.AAA ),

            new VariantInfo ( EslVariant.EE580, 600, 448, 1, 2048, false, BatteryType.AAA ),
            new VariantInfo ( EslVariant.EE580R, 600, 448, 2, 2048, false, BatteryType.AAA ),
            new VariantInfo ( EslVariant.EE580Y, 600, 448, 2, 2048, false, BatteryType.AAA ),

            new VariantInfo ( EslVariant.EE584, 768, 256, 1, 2048, false, BatteryType.AAA ),
            new VariantInfo ( EslVariant.EE584R, 768, 256, 2, 2048, false, BatteryType.AAA ),

            new VariantInfo ( EslVariant.EE740, 800, 480, 1, 2048, false, BatteryType.AAA ),
            new VariantInfo ( EslVariant.EE750, 640, 384, 1, 2048, false, BatteryType.AAA ),
            new VariantInfo ( EslVariant.EE750R, 640, 384, 2, 2048, false, BatteryType.AAA ),
            new VariantInfo ( EslVariant.EE750Y, 640, 384, 2, 2048, false, BatteryType.AAA ),

            new VariantInfo ( EslVariant.ET1002, 1280, 800, 24, 2048, false, BatteryType.None ),
            new VariantInfo ( EslVariant.ET1100, 1280, 120, 24, 2048, false, BatteryType.None ),
            new VariantInfo ( EslVariant.ET3200, 1920, 1080, 24, 2048, false, BatteryType.None ),
            new VariantInfo ( EslVariant.ET350, 320, 240, 24, 2048, false, BatteryType.None ),

            new VariantInfo ( EslVariant.EE1330, 960, 680, 1, 4096, false, BatteryType.AAA ),
            new VariantInfo ( EslVariant.EE1330R, 960, 680, 2, 4096, false, BatteryType.AAA ),
        };
    }
}
