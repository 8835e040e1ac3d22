using System;

namespace Mivanix.EslControl
{
    /// <summary>
    /// Who triggered a logged event.
    /// </summary>
    public enum TriggerSource
    {
        SYSTEM
    }

    /// <summary>
    /// Events written to the event log.
    /// </summary>
    public enum ActionEvent
    {
        ApplicationRestarted
    }

    /// <summary>
    /// Writes action events to the event log that DatabaseHelper holds.
    /// </summary>
    public static class EslActionEventWatcher
    {
        /// <summary>
        /// Writes one record: time, source, event, text and user, then the label, station and
        /// details when given.
        /// </summary>
        /// <param name="source">Who triggered the event</param>
        /// <param name="actionEvent">Event</param>
        /// <param name="esl">Label concerned, or null</param>
        /// <param name="text">Text of the record</param>
        /// <param name="user">User</param>
        /// <param name="ebs">Base station concerned, or null</param>
        /// <param name="details">Further details, or null</param>
        public static void AddEventLogRecord(TriggerSource source, ActionEvent actionEvent, EslLabel esl, string text,
                                             string user, EslBaseStation ebs, string details)
        {
            DatabaseHelper.WriteRecord(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), source.ToString(), actionEvent.ToString(),
                text, user, esl?.MAC?.ToString() ?? "", ebs?.ToString() ?? "", details ?? "");
        }
    }
}
