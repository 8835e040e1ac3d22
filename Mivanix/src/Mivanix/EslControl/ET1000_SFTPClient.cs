/*
 * Runs a queue of jobs against one remote device. Uploads go over SFTP and shell commands go over
 * an SSH channel, and both are opened with the same host and credentials. Callers add jobs through
 * UploadFiles or QueuCommand and signal an AutoResetEvent. One background thread takes one job per
 * pass and signals itself again, so the queue keeps draining. Upload results go through
 * sftpClient_Callback, which puts a failed file back at the head of the queue or, once no upload
 * is pending or queued, raises UploadCompleteEvent. JobQueu and FilesPending are shared between
 * caller threads and the worker, and every access locks the collection itself.
 */
using System;
using System.Runtime;
using System.Threading;
using System.Net;
using System.Collections.Generic;
using Renci.SshNet;
using Renci.SshNet.Common;
using System.IO;

namespace Mivanix.EslControl
{
    internal class ET1000_SFTPClient 
    {
        /// <summary>
        /// Empty marker base for queued jobs. The worker dispatches on the exact runtime type with
        /// GetType() == typeof, so a subclass of UploadFileInfo or ExecuteCommand would be dequeued
        /// and then ignored.
        /// </summary>
        internal class Command { }

        internal class UploadFileInfo : Command
        {
            public string SourcePath;
            public string DestPath;
            /// <summary>
            /// Byte length of the local file, read through FileInfo when the job is queued.
            /// </summary>
            public long FileSize;
            /// <summary>
            /// Raised by the worker each time the job is dequeued, the first attempt included. The
            /// first try makes it 1, and an eleventh dequeue (value 11) stops the worker, so a file
            /// gets at most ten upload attempts.
            /// </summary>
            public int RetryCount;
        }

        internal class ExecuteCommand : Command
        {
            /// <summary>
            /// Shell text written as-is to the SSH channel.
            /// </summary>
            public string Command;
            public CommandExecuteCompleteHandler CommandCompleted;

            public ExecuteCommand() { }

            public ExecuteCommand(string Command)
            {
                this.Command = Command;
            }

            public ExecuteCommand(string Command, CommandExecuteCompleteHandler CommandCompleted)
            {
                this.Command = Command;
                this.CommandCompleted = CommandCompleted;
            }
        }

        /// <summary>
        /// Both arguments are passed by ref, so a handler may replace the command object or the
        /// result array it was given.
        /// </summary>
        public delegate void CommandExecuteCompleteHandler(ref ExecuteCommand cmd, ref string[] result);



        private Renci.SshNet.SftpClient sftpClient = null;
        private SSHClientPortComm sshclient = null;

        /// <summary>
        /// Auto-reset, so one Set releases the worker for a single pass. It is set by enqueuers, by
        /// the callback, by sftpClient_Stop and by the worker after every pass.
        /// </summary>
        internal AutoResetEvent Event = new AutoResetEvent(false);

        /// <summary>
        /// Read at the top of each worker pass. Setting it alone does not wake a worker blocked in
        /// WaitOne.
        /// </summary>
        private bool StopThreads = false;

        internal Queue<Command> JobQueu = new Queue<Command>();

        /// <summary>
        /// Keyed by local source path. Holds uploads that have been dequeued but have not yet
        /// succeeded, so a retried file replaces its own entry instead of adding a duplicate.
        /// </summary>
        internal Dictionary<string, UploadFileInfo> FilesPending = new Dictionary<string, UploadFileInfo>();

        public Thread SftpSessionThread;
        

        /// <summary>
        /// Source path of the most recently dequeued upload. The callback uses it to find which
        /// file a result belongs to, because the upload call itself reports no path.
        /// </summary>
        string LastUpload;


        /// <summary>
        /// If either client constructor throws, the error is only logged and the field stays null.
        /// The worker thread still starts.
        /// </summary>
        public ET1000_SFTPClient(string ip, string user, string pass)
        {
            try
            {
                sftpClient = new Renci.SshNet.SftpClient(ip, user, pass);
                sshclient = new SSHClientPortComm(IPAddress.Parse(ip), 22, user, pass);
            }
            catch (Exception ex)
            {
                EslNetworkController.LogException("SFTPClient: " + ex.Message);
            }

            SftpSessionThread = new Thread(new ParameterizedThreadStart(SftpSessionThread_DoWork));
            SftpSessionThread.IsBackground = true;
            SftpSessionThread.Priority = ThreadPriority.AboveNormal;
            SftpSessionThread.Name = "SftpSessionThread";
            SftpSessionThread.Start(this);
            // Start returns before the thread may be running, so this polls IsAlive every 100 ms
            // until the worker is live before the constructor returns.
            while (SftpSessionThread.IsAlive == false)
            {
                Thread.Sleep(100);
            }
        }


        public void sftpClientConnect()
        {
            try
            {
                // Connect failures are logged here and not rethrown. Callers must check
                // IsConnected themselves, as the worker does right after calling this.
                lock (sftpClient)
                {
                    if (sftpClient != null && sftpClient.IsConnected == false)
                    {
                        sftpClient.Connect();
                    }
                }
            }
            catch (Exception cex)
            {
                EslNetworkController.LogException("SFTPClient connect: " + cex.Message);
            }
        }

        /// <summary>
        /// Unlike sftpClientConnect, this has no try/catch, so an Open failure propagates to the
        /// worker's outer catch and raises TransferFailedEvent.
        /// </summary>
        public void SshClientConnect()
        {
            lock (sshclient)
            {
                if (sshclient != null && sshclient.IsOpen() == false)
                {
                    sshclient.Open();
                }
            }
        }

        public void Disconnect()
        {
            // Both closes share one try, so an exception from the SFTP disconnect skips closing
            // the SSH channel.
            try
            {
                lock (sftpClient)
                {
                    if (sftpClient != null && sftpClient.IsConnected == true)
                    {
                        sftpClient.Disconnect();
                    }
                }
                lock (sshclient)
                {
                    if (sshclient != null && sshclient.IsOpen() == true)
                    {
                        sshclient.Close();
                    }
                }
            }
            catch (Exception dex)
            {
                EslNetworkController.LogException("SFTPClient disconnect: " + dex.Message);
            }
        }


        private void SftpSessionThread_DoWork(object sender)
        {
            while (StopThreads == false)
            {
                try
                {
                    // Blocks until some thread signals. Each wake-up handles at most one queued
                    // job.
                    if (Event.WaitOne())
                    {
                        Command cmd = null;
                        lock (JobQueu)
                        {
                            if (JobQueu != null && JobQueu.Count > 0)
                            {
                                cmd = JobQueu.Dequeue();
                            }
                        }

                        if (cmd != null && cmd.GetType() == typeof(UploadFileInfo))
                        {
                            UploadFileInfo ufi = (UploadFileInfo)cmd;
                            ufi.RetryCount++;
                            lock (FilesPending)
                            {
                                if (FilesPending.ContainsKey(ufi.SourcePath))
                                    FilesPending[ufi.SourcePath] = ufi;
                                else
                                    FilesPending.Add(ufi.SourcePath, ufi);
                            }
                            LastUpload = ufi.SourcePath;

                            // The queue is cleared and the loop is left, not just this iteration.
                            // The worker thread then disconnects and ends, and later jobs are not
                            // processed.
                            if (ufi.RetryCount > 10)
                            {
                                lock (JobQueu)
                                {
                                    JobQueu.Clear();
                                }
                                break;
                            }


                            sftpClientConnect();


                            // Connect errors are logged and swallowed inside sftpClientConnect, so
                            // the connection state is checked here and turned into an exception
                            // the outer catch reports; the file is queued again first.
                            if (sftpClient.IsConnected == false)
                            {
                                sftpClient_Callback(0xffff);
                                throw new IOException("Failed to open SFTP connection");
                            }


                            // The remote folder comes from DestPath with backslashes turned into
                            // slashes and appended to the SFTP working directory. Example:
                            // DestPath "\content\a.png" with working directory "/home/player"
                            // gives folder "/home/player/content" and file
                            // "/home/player/content/a.png".
                            string dir = Path.GetDirectoryName(ufi.DestPath).Replace('\\', '/');

                            string RemoteFolder = sftpClient.WorkingDirectory + dir;
                            // The file name is taken from SourcePath. UploadFiles builds DestPath
                            // from the same name, so the two agree.
                            string RemoteFile = RemoteFolder + "/" + Path.GetFileName(ufi.SourcePath);

                            if (sftpClient.Exists(RemoteFolder) == false) sftpClient.CreateDirectory(RemoteFolder);



                            try
                            {
                                using (FileStream fs = File.OpenRead(ufi.SourcePath))
                                {
                                    // The last argument is the progress callback, left null, so
                                    // success and failure are reported only through the explicit
                                    // sftpClient_Callback calls around this.
                                    sftpClient.UploadFile(fs, RemoteFile, null);
                                    sftpClient_Callback(100);
                                }
                            }
                            catch (Exception upex)
                            {
                                EslNetworkController.LogException("Upload of " + ufi.SourcePath + " failed: " + upex.Message);
                                // A failed upload is logged and re-queued through the callback
                                // instead of being rethrown, so the connection stays open and the
                                // next pass retries the same file.
                                sftpClient_Callback(0xffff);
                            }
                        }
                        else if (cmd != null && cmd.GetType() == typeof(ExecuteCommand))
                        {
                            ExecuteCommand ecmd = (ExecuteCommand)cmd;

                            SshClientConnect();


                            // If the channel did not open, the command is dropped silently and is
                            // not re-queued.
                            if (sshclient.IsOpen())
                            {
                                Trace.WriteLine(ecmd.Command);
                                sshclient.WriteCommand(ecmd.Command);
                            }
                        }

                        // Runs whether or not a job was taken. Once signalled, the worker keeps
                        // passing through the loop with a 1 ms sleep, and a job enqueued later is
                        // picked up even without its own Set.
                        Event.Set();
                    }
                    try
                    {
                        Thread.Sleep(1);
                    }
                    catch (ThreadInterruptedException interrupt)
                    {
                        Trace.WriteLine(interrupt.Message);
                    }
                }
                catch (Exception ex)
                {
                    EslNetworkController.LogException("SFTPClient: " + ex.Message);
                    // Disconnecting here makes the next upload pass reconnect from scratch. Any
                    // failure while disconnecting is reported in place of the original exception.
                    try
                    {
                        if (sftpClient.IsConnected)
                            sftpClient.Disconnect();
                        OnSftpTransferFailed(ex);
                    }
                    catch (Exception e2)
                    {
                        OnSftpTransferFailed(e2);
                    }
                }
            }
            // Reached after StopThreads is seen or after the retry limit breaks the loop.
            Disconnect();
        }


        public void sftpClient_Stop()
        {
            StopThreads = true;
            // The signal is needed so a worker blocked in WaitOne wakes up and sees the flag.
            Event.Set();
        }


        /// <summary>
        /// A result of 0xffff means failure. Any other value, 100 at the shown call sites, means
        /// success. FilesPending is locked first and JobQueu inside it. No shown code takes them in
        /// the reverse order, which keeps these nested locks from deadlocking.
        /// </summary>
        private void sftpClient_Callback(ulong result)
        {
            lock (FilesPending)
            {
                if (FilesPending.ContainsKey(LastUpload))
                {
                    UploadFileInfo ufi = FilesPending[LastUpload];
                    if (ufi != null)
                    {
                        if (result == 0xffff)
                        {
                            // The retry goes to the head of the queue, ahead of the batch's start
                            // and image id jobs.
                            lock (JobQueu)
                            {
                                // Queue has no push-to-front, so the queue is copied, cleared, and
                                // rebuilt with the failed file first. Example: queue [start.sh,
                                // imageid] becomes [file, start.sh, imageid].
                                Command[] rest = JobQueu.ToArray();
                                JobQueu.Clear();
                                JobQueu.Enqueue(ufi);
                                foreach (Command job in rest)
                                    JobQueu.Enqueue(job);
                            }
                        }
                        else
                        {
                            FilesPending.Remove(ufi.SourcePath);
                            // Completion is reported only when no file is pending or still queued,
                            // so one event covers the whole batch and carries the path of the last
                            // file sent.
                            bool queued;
                            lock (JobQueu)
                            {
                                // Another file of the batch may still wait in the queue while
                                // FilesPending is empty, because entries are added only when a job
                                // is dequeued.
                                queued = Array.Exists(JobQueu.ToArray(), job => job is UploadFileInfo);
                            }
                            if (FilesPending.Count == 0 && !queued)
                            {
                                OnUploadComplete(LastUpload);
                                LastUpload = null;
                            }
                        }
                    }
                    // After a completed batch LastUpload is already null here, so the logged path
                    // is empty.
                    EslNetworkController.LogMessage("Callback UploadFile: " + LastUpload);


                }
            }


            // Wakes the worker so a re-queued file or the next job is handled without waiting for
            // another caller.
            Event.Set();
        }


        /// <summary>
        /// Queues one batch in a single locked block: stop.sh, one upload per file, start.sh, then
        /// a command writing ImageId into the folder's imageid file. The worker runs these in that
        /// order unless a failed upload is moved back to the front.
        /// </summary>
        internal void UploadFiles(string[] files, string DestinationFolder, int ImageId)
        {
            lock (JobQueu)
            {
                if (JobQueu == null)
                {
                    JobQueu = new Queue<Command>();
                }


                JobQueu.Enqueue(new ExecuteCommand("/home/player/stop.sh"));




                for (int i = 0; i < files.Length; i++)
                {
                    UploadFileInfo ufi = new UploadFileInfo();
                    ufi.SourcePath = files[i];
                    // DestinationFolder is joined directly to the file name with no separator
                    // added, so it must carry its own trailing separator.
                    ufi.DestPath = DestinationFolder + Path.GetFileName(files[i]);
                    // FileInfo.Length throws for a missing file. The jobs already enqueued in this
                    // batch stay queued, and the Set below is skipped.
                    ufi.FileSize = new FileInfo(files[i]).Length;
                    JobQueu.Enqueue(ufi);
                }

                JobQueu.Enqueue(new ExecuteCommand("/home/player/start.sh"));

                // Closes the quote, adds an escaped quote, and reopens it, so the folder stays one
                // shell word. Example: folder a'b becomes 'a'\''b' inside the command. A null
                // folder is treated as empty.
                string quotedFolder = (DestinationFolder ?? string.Empty).Replace("'", "'\\''");
                JobQueu.Enqueue(new ExecuteCommand(string.Format("echo {0} > '/home/player/{1}/imageid'", ImageId, quotedFolder)));

                Event.Set();
            }
        }

        /// <summary>
        /// Only RESET produces work. Every other command id is accepted and ignored.
        /// </summary>
        public void QueuCommand(EslCmd Cmd)
        {
            lock (JobQueu)
            {
                switch (Cmd.CmdId)
                {
                    case EslCmdId.POLL:
                        break;
                    case EslCmdId.ASSOCIATE:
                        break;
                    case EslCmdId.INFO:
                        break;
                    case EslCmdId.RESET:
                        // The first data byte selects the reset kind. FACTORY_DEFAULT also
                        // rewrites wpa_supplicant.conf with two ctrl_interface lines and reboots.
                        // Every other kind, unknown values included, runs the same sequence of
                        // stop.sh, removing nxplay.ini and start.sh.
                        switch ((EslResetType)Cmd.Data[0])
                        {
                            case EslResetType.DEFAULT_IMAGE:
                                JobQueu.Enqueue(new ExecuteCommand("/home/player/stop.sh"));
                                JobQueu.Enqueue(new ExecuteCommand("rm -rf /home/player/nxplay.ini"));
                                JobQueu.Enqueue(new ExecuteCommand("/home/player/start.sh"));
                                break;
                            case EslResetType.FACTORY_DEFAULT:
                                JobQueu.Enqueue(new ExecuteCommand("/home/player/stop.sh"));
                                JobQueu.Enqueue(new ExecuteCommand("rm -rf /home/player/nxplay.ini"));
                                JobQueu.Enqueue(new ExecuteCommand("echo 'ctrl_interface=/var/run/wpa_supplicant' > /etc/wpa_supplicant/wpa_supplicant.conf"));
                                JobQueu.Enqueue(new ExecuteCommand("echo 'ctrl_interface_group=wheel' >> /etc/wpa_supplicant/wpa_supplicant.conf"));
                                JobQueu.Enqueue(new ExecuteCommand("reboot"));
                                break;
                            case EslResetType.RESET:
                                JobQueu.Enqueue(new ExecuteCommand("/home/player/stop.sh"));
                                JobQueu.Enqueue(new ExecuteCommand("rm -rf /home/player/nxplay.ini"));
                                JobQueu.Enqueue(new ExecuteCommand("/home/player/start.sh"));
                                break;
                            default:
                                JobQueu.Enqueue(new ExecuteCommand("/home/player/stop.sh"));
                                JobQueu.Enqueue(new ExecuteCommand("rm -rf /home/player/nxplay.ini"));
                                JobQueu.Enqueue(new ExecuteCommand("/home/player/start.sh"));
                                break;
                        }

                        Event.Set();

                        break;
                    case EslCmdId.ACTIVE_POLL_INTERVAL:
                        break;
                    case EslCmdId.INPUT_EVENT:
                        break;
                    case EslCmdId.IMAGE_UPDATE_REQ:
                        break;
                    case EslCmdId.IMAGE_DATA:
                        break;
                    case EslCmdId.IMAGE_CLEAR:
                        break;
                    case EslCmdId.IMAGE_REFRESH:
                        break;
                    case EslCmdId.LED_CONTROL_CMD:
                        break;
                    case EslCmdId.FIRMWARE_UPDATE_REQ_OLD:
                        break;
                    case EslCmdId.FIRMWARE_UPDATE_DATA:
                        break;
                    case EslCmdId.FIRMWARE_UPDATE_DONE:
                        break;
                    case EslCmdId.RF_TEST:
                        break;
                    case EslCmdId.ERROR_REPORT:
                        break;
                    case EslCmdId.STORE_IMAGE:
                        break;
                    case EslCmdId.VERIFY_IMAGE:
                        break;
                    case EslCmdId.VERIFY_N_REFRESH:
                        break;
                    case EslCmdId.BACK_LIGHT:
                        break;
                    case EslCmdId.ADDR_CHANGE:
                        break;
                    case EslCmdId.REACTIVATE_EVENT:
                        break;
                    case EslCmdId.SOUND_CONTROL_CMD:
                        break;
                    case EslCmdId.VIBATE_CONTROL_CMD:
                        break;
                    case EslCmdId.LK_TIME_CONTROL_CMD:
                        break;
                    case EslCmdId.LK_SETTINGS_CMD:
                        break;
                    case EslCmdId.IMAGE_SECTION_CMD:
                        break;
                    case EslCmdId.PURGE_CMD:
                        break;
                    case EslCmdId.FIRMWARE_UPDATE_REQ:
                        break;
                    case EslCmdId.INPUT_EVENT_ENCRYPTED:
                        break;
                    default:
                        break;
                }
            }
        }

        private void InfoCommandCompleted(ref ExecuteCommand cmd, ref string[] result)
        {
            // Matches CommandExecuteCompleteHandler and writes each result line to the trace
            // output.
            foreach (string data in result)
                Trace.WriteLine(data);
        }

        /// <summary>
        /// Empties the whole queue whatever label is passed. FilesPending and a job the worker has
        /// already dequeued are not affected.
        /// </summary>
        public void Purge(EslLabel e)
        {
            lock (JobQueu)
            {
                JobQueu.Clear();
            }
        }

        public delegate void UploadCompleteDelegate(string path);
        public delegate void UploadStartedDelegate(string path);

        public delegate void SftpTransferFailed(Exception ex);

        public event UploadCompleteDelegate UploadCompleteEvent;
        
        internal void OnUploadComplete(string path)
        {
            // Raised from the worker thread through sftpClient_Callback, so handlers run on that
            // thread while FilesPending is locked.
            UploadCompleteEvent?.Invoke(path);
        }

        public event UploadStartedDelegate UploadStartedEvent;

        internal void OnUploadStartedEvent(string path)
        {
            UploadStartedEvent?.Invoke(path);
        }

        public event SftpTransferFailed TransferFailedEvent;

        internal void OnSftpTransferFailed(Exception ex)
        {
            // Raised from the worker thread's catch block with the exception that ended the pass.
            TransferFailedEvent?.Invoke(ex);
        }




    }
}
