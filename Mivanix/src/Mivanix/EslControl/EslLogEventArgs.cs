/*
 * Event payload for a log entry: a message with its timestamp, an optional user, base station and
 * label, and free-text From and To fields.
 */
using System;

namespace Mivanix.EslControl
{
    /// <summary>
    /// Event arguments passed to an event subscriber
    /// </summary>
    public class EslLogEventArgs : EventArgs
    {
        public string User { get; set; } = null;

        public EslBaseStation Ebs { get; set; }
        public EslLabel Esl { get; set; }

        public string Message { get; set; }
        public DateTime TimeStamp { get; set; }
        public string From { get; set; }
        public string To { get; set; }
    }
}
