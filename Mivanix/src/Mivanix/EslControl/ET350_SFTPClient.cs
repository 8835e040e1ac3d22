/*
 * Uploads files to a base station over SFTP with WinSCP, one file at a time, from a list of
 * per-label queues. UploadFiles appends files to the queue whose head belongs to the same label
 * (or to the label-less queue), and creates a queue if none matches. The background worker takes
 * the head of the first queue, connects on demand, creates the remote directory and puts the file.
 * The FileTransferred handler dequeues the file on success, raises UploadCompleteEvent and removes
 * a queue once it empties, and clears SftpTxSending so the worker can go on. Worker errors are
 * logged and reported to the base station as a lost connection; the loop ends when the parent's
 * StopThreads is set, then the session is closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using WinSCP;

namespace Mivanix.EslControl
{
	class ET350_SFTPClient
	{
		private ET350_BaseStation parent;
		private Session sftpClient = null;
		public Thread SftpSessionThread;
		/// <summary>
		/// Set by the worker just before a put and cleared by the transfer callback or the worker's
		/// error handler; while it is true the worker starts no new upload.
		/// </summary>
		private volatile bool SftpTxSending = false;
        private SessionOptions sessionOptions = null;

        /// <summary>
        /// Each queue holds the files for one label, or for no label; only the first queue is
        /// served, and a file stays at its head until the callback confirms it. Access is guarded
        /// by locking this list.
        /// </summary>
        internal List<Queue<UploadFileInfo>> UploadQueues = new List<Queue<UploadFileInfo>>();

        public ET350_SFTPClient(ET350_BaseStation tbs, string user, string password) 
        {
            sessionOptions = new SessionOptions
            {

                // Set up session options
                Protocol = Protocol.Sftp,
                HostName = tbs.IpAddress.ToString(),
                UserName = user,
                Password = password,
                SshHostKeyFingerprint = Properties.Settings.Default.ET350HostKeyFingerprint
            };

			this.parent = tbs;
			sftpClient = new Session();
			// The handler must be attached before any transfer, because it is what dequeues
			// uploaded files and clears SftpTxSending.
			sftpClient.FileTransferred += new FileTransferredEventHandler(sftpClient_FileTransferred);

			SftpSessionThread = new System.Threading.Thread(SftpTxThread_DoWork);
			SftpSessionThread.IsBackground = true;
			SftpSessionThread.Priority = ThreadPriority.AboveNormal;
			SftpSessionThread.Name = "SftpTxThread";
			SftpSessionThread.Start();

			// Polls in 100 ms steps so the constructor returns only once the worker thread is
			// running.
			while (!SftpSessionThread.IsAlive)
			{
				Thread.Sleep(100);
			}
		}

		
		/// <summary>
		/// Failures are logged, not thrown, so callers must check Opened afterwards; the worker
		/// does this and throws when the session is still closed.
		/// </summary>
		public void sftpClientConnect()
		{
			lock (sftpClient)
			{
				try
				{
					if (sftpClient != null && !sftpClient.Opened)
						sftpClient.Open(sessionOptions);
				}
				catch (System.Exception e)
				{
                    EslNetworkController.LogException("SFTPClient connect: " + e.Message);
				}
			}
		}

		public void Disconnect()
		{
			lock (sftpClient)
			{
				try
				{
					if (sftpClient != null && sftpClient.Opened)
						sftpClient.Close();
				}
				catch (System.Exception e)
				{
					EslNetworkController.LogException("SFTPClient disconnect: " + e.Message);
				}
			}
		}

		private void SftpTxThread_DoWork(object sender)
		{
			while (!parent.StopThreads)
			{
				try
				{
					Queue<UploadFileInfo> ufiQueue = null;

					lock (UploadQueues)
					{
						// Later queues wait until this one empties and the callback removes it
						// from the list.
						if (UploadQueues.Count != 0)
							ufiQueue = UploadQueues[0];
					}

					if (!SftpTxSending && (ufiQueue != null))
					{
						UploadFileInfo ufi;
						// Peek rather than Dequeue, so a file whose upload fails stays at the head
						// and is tried again.
						lock (UploadQueues)
							ufi = ufiQueue.Peek();
						sftpClientConnect();

						if (sftpClient.Opened)
						{
							TransferOptions options = new TransferOptions();
							options.TransferMode = TransferMode.Binary;

                            TransferOperationResult transferResult;
                            // Example: DestPath "img\esl\a.bin" gives "img/esl", and the remote
                            // file becomes "img/esl/a.bin", since DestPath already ends with the
                            // source file name.
                            string destinationSubDir = Path.GetDirectoryName(ufi.DestPath).Replace('\\', '/');

                            if (!sftpClient.FileExists(destinationSubDir))
                                sftpClient.CreateDirectory(destinationSubDir);

                            SftpTxSending = true;

                            // The third argument is false, so the local source file is kept after
                            // the upload.
                            transferResult = sftpClient.PutFiles
                            (
							    ufi.SourcePath,
                                destinationSubDir + "/" + Path.GetFileName(ufi.SourcePath),
                                false, options
						    );

						    // Throw on any error
						    transferResult.Check();
                        }
						else
						{
							throw new IOException("Failed to open SFTP connection");
						}
					}

					// Main loop sleep before next pass
					try { Thread.Sleep(1); }
					catch (ThreadInterruptedException) { }
				}
				catch (System.Exception e)
				{
					// Any failure is logged and reported as a lost connection, and the loop keeps
					// running until StopThreads is set. The head file is tried again on the next pass.
					EslNetworkController.LogException(parent, "SFTPClient: " + e.Message);
					SftpTxSending = false;

					// Connection to base station lost; close the tcp connection
                    parent.OnBaseStationConnectionEvent(false);
				}
			}
			// Reached only after StopThreads is set.
			Disconnect();
		}

		internal void sftpClient_FileTransferred(object sender, TransferEventArgs e)
		{
			if (UploadQueues.Count == 0)
			{
				// The queue was purged during the upload; the worker goes on with later uploads.
				SftpTxSending = false;
				return;
			}

			lock (UploadQueues)
			{
				UploadFileInfo ufi;
				Queue<UploadFileInfo> ufiQueue = UploadQueues[0];

				ufi = ufiQueue.Peek();

				if (e.Error != null)
				{
					// Only an error for the current head file is reported; the file stays queued
					// and is retried on a later pass.
					if (e.FileName.Equals(ufi.SourcePath))
					{
						EslNetworkController.LogException(parent, "Upload of " + e.FileName + " failed: " + e.Error);
						// Connection to base station lost; close the tcp connection
						parent.OnBaseStationConnectionEvent(false);
					}
				}
				else
				{
					if (e.FileName.Equals(ufi.SourcePath))
					{
						ufi = ufiQueue.Dequeue();
					}
				}

				EslNetworkController.LogMessage("Callback UploadFile: " + e.FileName);

				// Example: a queue of three files raises UploadCompleteEvent after the third
				// success, with that last file's path and label, and the next queue in the list
				// becomes first.
				if (ufiQueue.Count == 0)
				{
					OnUploadComplete(ufi.SourcePath, ufi.Esl);

					// Remove from the list
					UploadQueues.Remove(ufiQueue);
				}
					
				SftpTxSending = false;
			}
		}

		internal void UploadFiles(string[] files, string DestinationFolder, EslLabel esl)
		{
			Queue<UploadFileInfo> ufiQueue = null;

			lock (UploadQueues)
			{
				// A null label matches a queue whose head has no label; otherwise heads are
				// matched by the numeric MAC value.
				foreach (Queue<UploadFileInfo> queue in UploadQueues)
				{
					if (esl == null)
					{
						if (queue.Peek().Esl == null)
						{
							ufiQueue = queue;
							break;
						}
					}
					else 
					{
						if (queue.Peek().Esl != null)
						{
							if (queue.Peek().Esl.MAC.Int64 == esl.MAC.Int64)
							{
								ufiQueue = queue;
								break;
							}
						}
					}
				}

				// A new queue joins the list with its first file, so no empty queue is left there
				// when there is no file or a file is missing.
				if (ufiQueue == null)
				{
					ufiQueue = new Queue<UploadFileInfo>();
				}

				for (int index = 0; index < files.Length; index ++)
				{
					UploadFileInfo ufi = new UploadFileInfo();

					ufi.SourcePath = files[index];
					// DestinationFolder is joined without a separator, so it must end with one,
					// e.g. "img\" + "a.bin".
					ufi.DestPath = DestinationFolder + Path.GetFileName(files[index]);
					ufi.FileSize = new FileInfo(files[index]).Length;
					ufi.Esl = esl;

					ufiQueue.Enqueue(ufi);
					if (!UploadQueues.Contains(ufiQueue))
						UploadQueues.Add(ufiQueue);
				}
			}
		}

		internal class UploadFileInfo
		{
			public string SourcePath;
			public string DestPath;
			public long FileSize;
			public EslLabel Esl;
		}

		public delegate void UploadCompleteDelegate(string path, EslLabel esl);
		public event UploadCompleteDelegate UploadCompleteEvent;

		/// <summary>
		/// The handler is copied to a local first, so an unsubscribe between the null check and the
		/// call cannot cause a null call.
		/// </summary>
		internal void OnUploadComplete(string path, EslLabel esl)
		{
			UploadCompleteDelegate d = UploadCompleteEvent;
			if (d != null)
			{
				d(path, esl);
			}
		}

		/// <summary>
		/// At most one queue is removed: the first one that is empty or whose head matches the
		/// label.
		/// </summary>
		public void Purge(EslLabel e)
		{
			lock (UploadQueues)
			{
				try
				{
					Queue<UploadFileInfo> ufiQueue = null;
					// Find queue that matches input Esl (put file and clear file require this to purge
					// cleanly... otherwise we have a timing problem.)
					foreach (Queue<UploadFileInfo> queue in UploadQueues)
					{
						// An empty queue is taken whatever the label is.
						if (queue.Count == 0)
						{
							ufiQueue = queue;
							break;
						}
						if (e == null)
						{
							if (queue.Count > 0 && queue.Peek().Esl == null)
							{
								ufiQueue = queue;
								break;
							}
						}
						else
						{
							if (queue.Count > 0 && queue.Peek().Esl != null)
							{
								if (queue.Peek().Esl.MAC.Int64 == e.MAC.Int64)
								{
									ufiQueue = queue;
									break;
								}
							}
						}
					}

					if (ufiQueue != null)
					{
						UploadQueues.Remove(ufiQueue);
					}
				}
				catch (Exception ex)
				{
					EslNetworkController.LogException("ET350 purge: " + ex.Message);
				}
			}
		}
	}
}
