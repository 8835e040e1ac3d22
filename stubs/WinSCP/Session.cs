// Stand-in for the WinSCP .NET assembly (WinSCPnet.dll), which can't be had here: an SFTP session
// done on SSH.NET, with the host key checked against SessionOptions.SshHostKeyFingerprint.
using System;
using System.IO;
using System.Text;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace WinSCP
{
    /// <summary>
    /// One SFTP connection on port 22.
    /// </summary>
    public sealed class Session
    {
        private SftpClient client;

        /// <summary>
        /// Raised by PutFiles for each file, before it returns.
        /// </summary>
        public event FileTransferredEventHandler FileTransferred;

        public bool Opened => client != null && client.IsConnected;

        /// <summary>
        /// Connects and logs in with the password. A host key other than SshHostKeyFingerprint
        /// refuses the session.
        /// </summary>
        public void Open(SessionOptions sessionOptions)
        {
            string refused = null;
            SftpClient c = new SftpClient(new ConnectionInfo(sessionOptions.HostName, 22, sessionOptions.UserName,
                new PasswordAuthenticationMethod(sessionOptions.UserName, sessionOptions.Password)));
            c.HostKeyReceived += (sender, e) =>
            {
                string key = Fingerprint(e);
                e.CanTrust = string.Equals(key, sessionOptions.SshHostKeyFingerprint?.Trim(), StringComparison.OrdinalIgnoreCase);
                refused = e.CanTrust ? null : key;
            };
            try
            {
                c.Connect();
            }
            catch (SshConnectionException e) when (refused != null)
            {
                c.Dispose();
                throw new SshConnectionException("Host key " + refused + " does not match " + sessionOptions.SshHostKeyFingerprint + ": " + e.Message);
            }
            catch
            {
                c.Dispose();
                throw;
            }
            client = c;
        }

        public void Close()
        {
            SftpClient c = client;
            client = null;
            if (c != null)
            {
                c.Disconnect();
                c.Dispose();
            }
        }

        /// <summary>
        /// True for an existing file or directory.
        /// </summary>
        public bool FileExists(string path)
        {
            return client.Exists(path);
        }

        public void CreateDirectory(string path)
        {
            client.CreateDirectory(path);
        }

        /// <summary>
        /// Uploads one local file to remotePath, raises FileTransferred with the local path and
        /// returns the result; a failed upload is reported there, not thrown.
        /// </summary>
        public TransferOperationResult PutFiles(string localPath, string remotePath, bool remove, TransferOptions options)
        {
            TransferOperationResult result = new TransferOperationResult();
            TransferEventArgs args = new TransferEventArgs { FileName = localPath };
            try
            {
                using (FileStream input = File.OpenRead(localPath))
                {
                    client.UploadFile(input, remotePath, true, null);
                }
                if (remove)
                    File.Delete(localPath);
            }
            catch (Exception e)
            {
                args.Error = e;
            }
            result.Transfers.Add(args);
            FileTransferred?.Invoke(this, args);
            return result;
        }

        /// <summary>
        /// "type bits md5" of the offered host key; the type is read from the key blob, since
        /// HostKeyName gives the signature algorithm (e.g. rsa-sha2-512).
        /// </summary>
        private static string Fingerprint(HostKeyEventArgs e)
        {
            byte[] key = e.HostKey;
            int length = (key[0] << 24) | (key[1] << 16) | (key[2] << 8) | key[3];
            return Encoding.ASCII.GetString(key, 4, length) + " " + e.KeyLength + " " + e.FingerPrintMD5;
        }
    }
}
