// Stand-in for the WinSCP .NET assembly (WinSCPnet.dll), which can't be had here: the transfer
// options and results that ET350_SFTPClient uses.
using System;
using System.Collections.Generic;

namespace WinSCP
{
    /// <summary>
    /// How file contents are transferred; SFTP always sends the bytes as they are.
    /// </summary>
    public enum TransferMode
    {
        Binary = 0,
    }

    public sealed class TransferOptions
    {
        public TransferMode TransferMode { get; set; }
    }

    /// <summary>
    /// One transferred file, passed to Session.FileTransferred.
    /// </summary>
    public sealed class TransferEventArgs : EventArgs
    {
        /// <summary>
        /// Local path of the file, exactly as given to PutFiles.
        /// </summary>
        public string FileName { get; internal set; }

        /// <summary>
        /// Null when the file was transferred.
        /// </summary>
        public Exception Error { get; internal set; }
    }

    public delegate void FileTransferredEventHandler(object sender, TransferEventArgs e);

    /// <summary>
    /// Outcome of PutFiles.
    /// </summary>
    public sealed class TransferOperationResult
    {
        internal List<TransferEventArgs> Transfers { get; } = new List<TransferEventArgs>();

        /// <summary>
        /// Throws the first transfer's error, if any.
        /// </summary>
        public void Check()
        {
            TransferEventArgs failed = Transfers.Find(t => t.Error != null);
            if (failed != null)
                throw new InvalidOperationException("Transfer of " + failed.FileName + " failed: " + failed.Error.Message, failed.Error);
        }
    }
}
