using System.Collections.Generic;

namespace Mivanix.EslControl
{
    /// <summary>
    /// Transmit queue of a base station. Every member locks the queue itself, the same lock that
    /// callers take around a sequence of calls.
    /// </summary>
    internal class CommandQueu
    {
        private readonly List<Cmd> queue = new List<Cmd>();

        internal int Count
        {
            get { lock (this) return queue.Count; }
        }

        internal void Enqueue(Cmd cmd)
        {
            lock (this) queue.Add(cmd);
        }

        /// <summary>
        /// The oldest command, left in the queue.
        /// </summary>
        internal Cmd Peek()
        {
            lock (this) return queue[0];
        }

        /// <summary>
        /// Removes the given command, wherever it stands.
        /// </summary>
        internal void Dequeue(Cmd cmd)
        {
            lock (this) queue.Remove(cmd);
        }

        internal void Clear()
        {
            lock (this) queue.Clear();
        }

        /// <summary>
        /// Drops the label commands addressed to mac; station commands stay.
        /// </summary>
        internal void Purge(MAC_Address mac)
        {
            lock (this) queue.RemoveAll(c => c is EslCmd esl && esl.mac == mac.Int64);
        }
    }
}
