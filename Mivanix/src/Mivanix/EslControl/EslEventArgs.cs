/*
 * Event payload for one label event: the label, raw data and an error value, plus flags that tell
 * a subscriber what happened. Every flag starts false. Nothing in this class stops more than one
 * flag from being true, so a subscriber should test each flag it cares about rather than assume
 * they exclude one another.
 */
using System;

namespace Mivanix.EslControl
{
    /// <summary>
    /// Event arguments passed to an event subscriber
    /// </summary>
    public class EslEventArgs : EventArgs
    {
        public EslLabel esl { get; set; }
        public byte[] data { get; set; }
        public EslCmdError error { get; set; }
        public bool PollReceived { get; set; } = false;
        public bool InfoChanged { get; set; } = false;
        public bool Associated { get; set; } = false;
        public bool Disassociated { get; set; } = false;
        public bool Reactivated { get; set; } = false;
        public bool PollTimeout { get; set; } = false;
        public bool CommandTimeout { get; set; } = false;
        public bool CommandNotAccepted { get; set; } = false;
        public bool ImageUpdateCompleted { get; set; } = false;
        public bool ImageUpdateVerifying { get; set; } = false;
        public bool ImageUpdateFailed { get; set; } = false;
        public bool FirmwareUpdateCompleted { get; set; } = false;
        public bool FirmwareUpdateFailed { get; set; } = false;
        public bool FirmwareUpdateQueued { get; set; } = false;
        public bool InputReceived { get; set; } = false;
    }
}
