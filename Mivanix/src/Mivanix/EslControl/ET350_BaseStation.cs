/*
 * Drives an ET350 base station over an SSH console and turns its hex-framed traffic into label
 * state and events. Start logs in, installs an IBC or broadcaster binary if one is waiting in the
 * ET350 folder (then reboots and reconnects), launches the station program and starts two worker
 * threads. ESLCommThread writes queued commands as hex lines and parses replies: label traffic
 * goes through rxQueu to RxEventThread, which feeds ET350_Label objects, while base-station
 * replies go to rxBsResponse and rxBsEvent. Timers age labels, ping the station and watch for late
 * replies. Failures go through SendReset, which arms AutoReconnectTimer so that Reset stops
 * everything, clears the queues and runs Start again.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Net;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Timers;
using Timer = System.Threading.Timer;

namespace Mivanix.EslControl
{
    /// <summary>
    /// Each instance owns one SSH console channel, one SFTP client, two worker threads and several
    /// timers, all created by Start and released by Stop.
    /// </summary>
    internal class ET350_BaseStation : EslBaseStation, IDisposable, IComparable
    {
        /// <summary>
        /// Counted in PingCallback ticks, which come once a second, so a Version ping goes out
        /// after 30 seconds without a valid frame.
        /// </summary>
        static int PING_INTERVAL = 30;
        /// <summary>
        /// Number of pings in a row with no labels before the station is reset; at 30 seconds each,
        /// 100 pings is 50 minutes.
        /// </summary>
        static int RESET_COUNTDOWN = 100;
        /// <summary>
        /// Milliseconds a request sent through the command queue waits for its reply.
        /// </summary>
        const int ResponseTimeout = 2500;
        /// <summary>
        /// Milliseconds used three ways: the label timeout check period, the watchdog for an
        /// unanswered reply, and the reconnect retry period.
        /// </summary>
        const int TIMEOUT_CHECK = 5000;
        /// <summary>
        /// Milliseconds between PingCallback ticks, also used as the wait after a reboot is sent.
        /// </summary>
        const int PING_CHECK = 1000;

        public delegate void UploadCompleteDelegate(string path, EslLabel esl);

        public string LoadedFirmwareVersion { get; } = null;
        public EslLoadVars EslLoadConfig { get; set; } = null;
        public EslBaseStationVariant Variant { get; set;  } = EslBaseStationVariant.TBS350;
        public int EncryptionStatus { get; } = 0;
        public string FirmwareUpdateStatus { get; set; } = "Unknown";
        public int FirmwareUpdateProgress { get; set; } = -1;

        /// <summary>
        /// When true, ESLCommThread holds queued commands back; timeoutTimerCallback clears it.
        /// </summary>
        bool txHold;

        UInt16 _port;
        MAC_Address _mac;
        IPAddress _IpAddress;
        /// <summary>
        /// Set by ESLCommThread after it stores a base-station reply in rxBsResponse, and waited on
        /// by the command overload of SendAndWaitForResponse.
        /// </summary>
        AutoResetEvent rxBsEvent = new AutoResetEvent(false);
        /// <summary>
        /// Last base-station reply; it is written before rxBsEvent is set, so a waiter that wakes
        /// on the event reads the matching reply.
        /// </summary>
        BaseStationCmd rxBsResponse = null;
        /// <summary>
        /// True while a reply is pending. Both SendAndWaitForResponse overloads and the transmit
        /// loop use it, and only one base-station request is on the wire at a time.
        /// </summary>
        bool expectResponse = false;
        /// <summary>
        /// Reply watchdog, armed for TIMEOUT_CHECK milliseconds per request and stopped when the
        /// reply arrives; when it fires it closes the channel.
        /// </summary>
        Timer timeoutTimer = null;
        /// <summary>
        /// Created disarmed by Start and armed by OnBaseSationResetEvent; each tick runs a full
        /// Reset.
        /// </summary>
        Timer AutoReconnectTimer = null;
        Thread ESLCommThread;
        Thread RxEventThread;
        private Timer TimeoutCheck;
        private Timer PingTimer;
        private string name;
        private string _loginname;
        private string _password;
        private UInt16? _channel = null;
        private UInt16? _panId = null;
        private UInt16? _lanId = null;
        internal bool _connected = false;
        private SSHClientPortComm comm;
        private ET350_SFTPClient sftpClient;
        private string _FirmwareLoaded = null;
        private String LastException = null;
        internal bool StopThreads = false;
        /// <summary>
        /// Label commands parsed by ESLCommThread wait here for RxEventThread; access is under
        /// lock(rxQueu) and each enqueue sets rxQueuEvent.
        /// </summary>
        Queue<Cmd> rxQueu = new Queue<Cmd>(100);
        CommandQueu txQueu = new CommandQueu();
        AutoResetEvent rxQueuEvent = new AutoResetEvent(false);
        /// <summary>
        /// Associated labels keyed by the MAC's Int64 value, guarded by Monitor or lock on the list
        /// itself; callers copy the list out before running events.
        /// </summary>
        SortedList<UInt64, ET350_Label> _LabelList = new SortedList<UInt64, ET350_Label>(100);

        EslVariant EslVariant = EslVariant.UNKNOWN;
        string SoftwareCode = "";
        string[] stats = new string[5];

        /// <summary>
        /// Counts down in PingCallback while no labels are associated, and is refilled whenever
        /// labels are present.
        /// </summary>
        private int ResetCounter = RESET_COUNTDOWN;
        /// <summary>
        /// Counts down once per PingCallback tick; every valid frame refills it to PING_INTERVAL,
        /// so pings go out only on a quiet link.
        /// </summary>
        private int PingCountdown = PING_INTERVAL;

        public FirmwareUpdateProgress  UpdateProgressCallBack = null;   // Delegate
        public FirmwareUpdateParams UpdateParams = null;

        /// <summary>
        /// Creates a base station reached over SSH on the given IP/port.
        /// </summary>
        /// <param name="ip">IP address of base station</param>
        /// <param name="port">TCP port (Needs to be set to 22)</param>
        /// <param name="loginname">SSH login name</param>
        /// <param name="password">SSH login password</param>
        /// <param name="mac">MAC address of base station</param>
        /// <param name="Variant">Variant of base station (Needs to be set to EslBaseStationVariant.TBS350)</param>
        public ET350_BaseStation(System.Net.IPAddress ip, UInt16 port, string loginname, string password, MAC_Address mac, EslBaseStationVariant Variant)
        {
            // A MAC given without an IP address is rejected, since the station can only be reached
            // by IP.
            if (mac != null && ip == null)
            {
                throw new BaseStationException("Base station not found", this);
            }
            this._IpAddress = ip;
            this._port = port;
            // With no MAC given, _mac stays null until a MAC_ADDRESS reply or the MAC setter fills
            // it.
            if (mac != null)
                this._mac = mac;
            this._loginname = loginname;
            this._password = password;
            this.Variant = Variant;
        }

        public event UploadCompleteDelegate UploadCompleteEvent;

        /// <summary>
        /// Relays SFTP upload completions from the client to this class's own subscribers,
        /// FirmwareUploadCallback among them.
        /// </summary>
        internal void UploadComplete(string path, EslLabel esl)
        {
            // Copied to a local first so a subscriber leaving between the null test and the call
            // cannot leave a null delegate.
            UploadCompleteDelegate h = UploadCompleteEvent;
            if (h != null)
            {
                h(path, esl);
            }
        }

        /// <summary>
        /// Start protocol with BaseStation
        /// </summary>
        public void Start()
        {
            // Walks a fixed shell dialogue, where each step must see its expected text before the
            // next is sent: login prompt, ET350 folder, optional firmware install, then the
            // station program. Only after that do the worker threads start. Any exception falls to
            // the catch, which schedules a reconnect, so a failed Start is retried every
            // TIMEOUT_CHECK milliseconds.
            string Response = null;

            try
            {
                // Cleared before the threads start; a previous Stop left it true, and the threads
                // exit while it is set.
                StopThreads = false;

                // Label timeouts are checked every 5 seconds, starting 5 seconds from now.
                TimeoutCheck = new Timer(new TimerCallback(CheckForEslTimeout), this, TIMEOUT_CHECK, TIMEOUT_CHECK);
                // Created disarmed; only OnBaseSationResetEvent arms it.
                AutoReconnectTimer = new Timer(new TimerCallback(AutoReconnectTimer_Tick), this, Timeout.Infinite, Timeout.Infinite);
                // Ticks every second; PingCountdown decides which ticks actually ping.
                PingTimer = new Timer(new TimerCallback(PingCallback), this, PING_CHECK, PING_CHECK);
                comm = new SSHClientPortComm(_IpAddress, _port, _loginname, _password);
                sftpClient = new ET350_SFTPClient(this, _loginname, _password);
                // SFTP completions are passed on through UploadComplete, where firmware and image
                // code can subscribe.
                sftpClient.UploadCompleteEvent += new ET350_SFTPClient.UploadCompleteDelegate(UploadComplete);
                // Must exist before the first SendAndWaitForResponse call, which arms it for every
                // shell command.
                timeoutTimer = new Timer(new TimerCallback(timeoutTimerCallback), this, Timeout.Infinite, Timeout.Infinite);

                // With no command, SendAndWaitForResponse only reads, here until the shell prompt
                // with the login name followed by @ appears.
                if (!comm.Open() || SendAndWaitForResponse(null, _loginname + "@", null, out Response) == false)
                {
                    throw new BaseStationException("Connection attempt failed (" + _IpAddress.ToString() + ")", this);
                }

                // Files needed to run is ET350/IBC.bin and lib_cpp/ET350
                if (!SendAndWaitForResponse("ls ET350", "lib_cpp", "No such file", out Response))
                    throw new BaseStationException("Could not start base station: " + Response, this);
                // These two values make up the folder and file prefix for the steps below, for
                // example ./ET350/IBC*; they are also used later for upload paths and version
                // parsing.
                EslVariant = EslVariant.ET350;
                SoftwareCode = "IBC";

                // Check time stamps
                if (SendAndWaitForResponse("ls ./" + EslVariant + "/" + SoftwareCode+"*", SoftwareCode + "V", "No such file", out Response))
                {
                    // Takes the text from the first occurrence of the software code, in any case,
                    // up to the next CR, LF or NUL, as the file name.
                    var firmwareFile = Response.Substring(Response.ToUpper().IndexOf(SoftwareCode)).Split(new char[] { '\r', '\n', '\0' })[0];
                    // Switches the shell to its rw mode, shown in the prompt, before the chmod and
                    // copy below.
                    SendAndWaitForResponse("rw", "(rw)", null, out Response);
                    SendAndWaitForResponse("sudo chmod a+x ./" + EslVariant + "/" + firmwareFile, "(rw)", "No such file", out Response);
                    bool copy = false;
                    // A broadcaster binary replaces the running broadcaster, which is stopped
                    // first; any other file replaces the station program under lib_cpp.
                    if (firmwareFile.ToLower().EndsWith("broadcaster.bin"))
                    {
                        if (SendAndWaitForResponse("sudo pkill broadcaster", "(rw)", "Operation not permitted", out Response))
                        {
                            // The copy counts as done only when the rw prompt comes back without
                            // "No such file".
                            copy = SendAndWaitForResponse("sudo cp ./" + EslVariant + "/" + firmwareFile + " /home/pi/" + Variant + "_linux/Broadcaster/broadcaster", "(rw)", "No such file", out Response);
                        }
                    }
                    else {
                    copy = SendAndWaitForResponse("sudo cp ./" + EslVariant + "/" + firmwareFile + " /home/pi/" + EslVariant + "_linux/lib_cpp/"+EslVariant, "(rw)", "No such file", out Response);
                    }
                    // After a good copy the station reboots, and Start returns without launching
                    // the threads. SendReset closes the channel and arms the reconnect, so the
                    // next Start runs on the rebooted station.
                    if (copy)
                    {
                        comm.WriteCommand("sudo reboot");
                        Thread.Sleep(PING_CHECK);
                        SendReset(); // Notify BaseSation manager - will close channel and force a re-connect
                        return;
                    }
                    else
                        SendAndWaitForResponse("ro", "(ro)", null, out Response);
                }

                // Start lib_cpp/ET350
                if (!SendAndWaitForResponse("./" + EslVariant + "/lib_cpp/" + EslVariant, "lib_cpp/" + EslVariant + "\r\n", "No such file", out Response))
                {
                    throw new BaseStationException("Could not start base station: " + Response, this);
                }

                // Create thread to communicate with BaseStation
                this.ESLCommThread = new Thread(new ParameterizedThreadStart(ESLCommThread_DoWork));
                this.ESLCommThread.IsBackground = true;
                this.ESLCommThread.Priority = ThreadPriority.AboveNormal;
                this.ESLCommThread.Name = "ESLCommThread";

                this.RxEventThread = new Thread(new ParameterizedThreadStart(RxEventThread_DoWork));
                this.RxEventThread.IsBackground = true;
                this.RxEventThread.Name = "RxEventThread";
                this.RxEventThread.Priority = ThreadPriority.BelowNormal;

                this.ESLCommThread.Start(this);
                this.RxEventThread.Start(this);

                // Waits until both threads are running before Start returns, so the caller finds a
                // live connection.
                while (RxEventThread.IsAlive == false || ESLCommThread.IsAlive == false)
                {
                    Thread.Sleep(100);
                }

                // The first ping goes out 5 seconds after start instead of after the usual 30.
                PingCountdown = 5;
            }
            catch (Exception e)
            {
                // Marks the station disconnected, closes the channel and arms AutoReconnectTimer,
                // so a failed start is retried.
                SendReset();
                LogException("ET350 Start: " + e.Message);
            }
        }

        /// <summary>
        /// Sends one shell line and collects output until OkResponse or ErrorResponse appears. It
        /// returns true only when the collected text contains OkResponse, so an early stop on
        /// ErrorResponse returns false unless both texts came. The wait is a busy loop; it ends
        /// when data arrives, when the channel closes, or when timeoutTimerCallback clears
        /// expectResponse after TIMEOUT_CHECK milliseconds.
        /// </summary>
        bool SendAndWaitForResponse(string TxCommand, string OkResponse, string ErrorResponse, out string Response)
        {
            // One-shot watchdog: a due time of 5000 ms and a period of 0 means it fires once.
            timeoutTimer.Change(TIMEOUT_CHECK, 0);
            expectResponse = true;

            Response = "";
            // A null command sends nothing and only waits, as for the login prompt.
            if (TxCommand != null && comm.WriteCommand(TxCommand) == false)
                return false;

            do
            {
                while ((comm.IsOpen() == true && comm.DataAvailable() == false) && (expectResponse == true))
                {
                }
                // Reached after a watchdog timeout, which clears expectResponse and closes the
                // channel, or after the channel drops; the partial output is traced and false
                // returned.
                if (comm.IsOpen() == false || expectResponse == false)
                {
                    Trace.WriteLineIf(Config.LogComm, Response);
                    return false;
                }
                // Output is appended across reads, because the expected text can arrive split over
                // several chunks.
                Response += comm.Read();
                if (ErrorResponse != null && Response.Contains(ErrorResponse) == true)
                    break;
            } while (Response.Contains(OkResponse) == false);

            Trace.WriteLineIf(Config.LogComm, Response);
            // Success path: clearing expectResponse and stopping the watchdog lets ESLCommThread
            // send queued commands again.
            expectResponse = false;
            timeoutTimer.Change(Timeout.Infinite, Timeout.Infinite);
            return Response.Contains(OkResponse);
        }

        /// <summary>
        /// Restart ESL Comm
        /// </summary>
        void Reset()
        {
            // Order matters: Stop ends the threads first, so nothing refills the queues while they
            // are cleared.
            EslNetworkController.LogMessage(this, "Reset()");
            Stop();

            lock (txQueu)
            {
                txQueu.Clear();
            }

            lock (rxQueu)
            {
                rxQueu.Clear();
            }

            // Drops any reply or signal left from the old session, so the first request after
            // Start cannot take a stale answer.
            rxBsEvent.Reset();
            rxBsResponse = null;
            Start();
        }

        /// <summary>
        /// IP address of BaseStation
        /// </summary>
        public IPAddress IpAddress
        {
            get
            {
                return _IpAddress;
            }
            set
            {
                _IpAddress = value;
            }
        }

        /// <summary>
        /// Runs on RxEventThread for each queued command. A label MAC not yet in _LabelList is
        /// accepted only for ASSOCIATE, POLL, INFO, ACTIVE_POLL_INTERVAL or REACTIVATE_EVENT, which
        /// create a new ASSOCIATED label; other commands from unknown MACs are dropped. A known
        /// label is marked POLLING. The label then handles the command outside the list lock, so
        /// its events can take the lock again.
        /// </summary>
        private void HandleBaseStationCommand(Cmd cmd)
        {
            ET350_Label l = null;
            if (cmd.Type == CmdType.ESL)
            {
                // The MAC is rebuilt from the command's raw bytes; its Int64 value is the list
                // key.
                MAC_Address mac = new MAC_Address(((EslCmd)cmd).mac);

                try
                {
                    Monitor.Enter(_LabelList);

                    EslCmdId Cmdid = (EslCmdId)cmd.CmdId;
                    if (!_LabelList.ContainsKey(mac.Int64))
                    {
                        if (Cmdid == EslCmdId.ASSOCIATE || Cmdid == EslCmdId.POLL || Cmdid == EslCmdId.INFO ||
                            Cmdid == EslCmdId.ACTIVE_POLL_INTERVAL || Cmdid == EslCmdId.REACTIVATE_EVENT)
                        {      // Allow ESL to associate
                            l = new ET350_Label(this, mac);
                            _LabelList.Add(l.MAC.Int64, l);
                            l.Status = EslStatus.ASSOCIATED;
                        }
                    }
                    else
                    {
                        l = _LabelList[mac.Int64];
                        l.Status = EslStatus.POLLING;
                    }
                }
                finally
                {
                    Monitor.Exit(_LabelList);
                }

                if (l != null)
                {
                    // Called after the lock is released, so the label's event handlers, which may
                    // remove it from the list, do not run under the lock.
                    l.ProcessEslCommand((EslCmd)cmd, this);
                }
            }

            else
            if (cmd.Type == CmdType.BS)
            {
                // Only label commands reach this queue from ESLCommThread, so a base-station
                // command here is logged and not acted on.
                EslNetworkController.LogException(this, "Unhandled Base station event: " + cmd.CmdId);
            }
        }

        /// <summary>
        /// Main thread for communication with base Station
        /// 	Transmits queued commands
        /// 	Receives packets
        /// </summary>
        /// <param name="sender"></param>
        private void ESLCommThread_DoWork(object sender)
        {
            // Loops until StopThreads is set. Each pass first sends queued commands, then reads at
            // most one frame. Sends go out as '<', two lowercase hex digits per byte, then CRLF;
            // for example bytes 0x42 0x01 become "<4201\r\n". Replies arrive as '>'-started hex
            // text in which characters 4 and 5 hold the payload length. Any exception ends only
            // the current pass, after it is logged.
            ET350_BaseStation bs = (ET350_BaseStation)sender;
            byte[] txData = new byte[2048];
            Cmd cmd;
            Cmd txCmd = null;
            int TxCount = 0;

            while (bs.StopThreads == false)
            {
                try
                {
                    if (comm?.IsOpen() == true)
                    {
                        lock (txQueu)
                        {
                            // Snapshot of the queue length under the lock; the send loop below
                            // reads the count again on each pass.
                            TxCount = txQueu.Count;
                        }

                        // Stops sending as soon as a base-station command is waiting for its
                        // reply. Label commands carry no reply wait, so they can go out back to
                        // back.
                        while ((txQueu.Count > 0) && (expectResponse == false) && txHold == false)
                        {
                            lock (txQueu)
                            {
                                // Peek, not Dequeue: the command leaves the queue only after it
                                // has been written.
                                txCmd = txQueu.Peek();
                            }
                            txData = txCmd.ToByteArray();

                            StringBuilder sb = new StringBuilder(txData.Length * 2 + 1);
                            sb.Append("<");
                            foreach (byte b in txData)
                                sb.AppendFormat("{0:x2}", b);

                            if (comm.IsOpen())
                                comm.Write(sb.ToString() + "\r\n");
                            Trace.WriteLine(sb.ToString());

                            // Only base-station commands expect a reply, so only they arm the
                            // watchdog and block further sends until the reply or the timeout.
                            if (txCmd.Type == CmdType.BS)
                            {
                                timeoutTimer.Change(TIMEOUT_CHECK, 0);
                                expectResponse = true;
                            }

                            lock (txQueu)
                            {
                                txQueu.Dequeue(txCmd);
                                TxCount = txQueu.Count;
                            }
                        }

                        // One character is read at a time; anything other than '>', such as echoed
                        // text or line endings, is dropped until a frame start is seen.
                        if (comm.DataAvailable())
                        {
                            // 6 header characters plus two hex digits for up to 255 payload bytes,
                            // the largest length two hex digits can state. The buffer is new for
                            // each frame, so its unused tail is zero and is stripped below as NUL.
                            byte[] data = new byte[6 + 2 * byte.MaxValue];
                            comm.Read(data, 0, 1);
                            if (data[0] == '>')
                            {
                                int length;
                                string lengthHex = "";
                                // The six header characters overwrite the '>' in data[0], so the
                                // buffer holds only hex text.
                                for (int i = 0; i < 6; i++)
                                {
                                    // Busy-waits for each byte; a stream that ends mid-frame or a
                                    // stop ends the frame through the catch below.
                                    while (!comm.DataAvailable())
                                    {
                                        if (bs.StopThreads || !comm.IsOpen())
                                            throw new IOException("Connection closed within a frame");
                                    }
                                    comm.Read(data, i, 1);
                                }
                                // Header characters 4 and 5 give the payload length in bytes as
                                // hex; "0A" means 10 bytes, so 20 more characters follow.
                                lengthHex += ((char)data[4]).ToString();
                                lengthHex += ((char)data[5]).ToString();
                                try
                                {
                                    length = Convert.ToInt32(lengthHex, 16);
                                }
                                catch
                                {
                                    EslNetworkController.LogMessage(this, "Invalid packet: " + ((char)data[0]).ToString() + ((char)data[1]).ToString() + ((char)data[2]).ToString() + ((char)data[3]).ToString() + ((char)data[4]).ToString() + ((char)data[5]).ToString() + ((char)data[6]).ToString());
                                    // A length that is not hex drops the frame and goes back to
                                    // the top of the loop.
                                    continue;
                                }
                                // Reads two characters per payload byte, after the six header
                                // characters.
                                for (int i = 6; i < (6 + (length * 2)); i++)
                                {
                                    while (!comm.DataAvailable())
                                    {
                                        if (bs.StopThreads || !comm.IsOpen())
                                            throw new IOException("Connection closed within a frame");
                                    }
                                    comm.Read(data, i, 1);
                                }

                                // The hex text is turned back into bytes in place: twelve
                                // characters give six bytes in data[0..5], and the rest of the
                                // buffer is left as it was.
                                string hex = Encoding.UTF8.GetString(data);
                                hex = hex.Replace("\r", "");
                                hex = hex.Replace("\n", "");
                                hex = hex.Replace("\0", "");

                                for (int i = 0; i < hex.Length; i += 2)
                                    data[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);

                                // Only frames whose first decoded byte is the character B or E are
                                // parsed into commands; others are logged and dropped.
                                if (data[0] == 'B' || data[0] == 'E')
                                {
                                    // Any valid frame proves the link is alive: the ping is pushed
                                    // back 30 seconds and the station is marked connected.
                                    PingCountdown = PING_INTERVAL;
                                    OnBaseStationConnectionEvent(true);
                                    cmd = Cmd.Create(data);
                                    EslNetworkController.WriteLnIf(Config.LogComm, "<< " + comm.GetName() + " " + cmd.ToString());
                                    // Label traffic goes to RxEventThread, so slow label handling
                                    // never holds up reading from the channel.
                                    if (cmd.Type == CmdType.ESL)
                                    {
                                        lock (rxQueu)
                                        {
                                            rxQueu.Enqueue(cmd);
                                        }
                                        rxQueuEvent.Set();
                                    }
                                    else
                                    {   // Base station response
                                        // A base-station reply stops the watchdog and clears
                                        // expectResponse, which lets the send loop continue on its
                                        // next pass.
                                        timeoutTimer.Change(Timeout.Infinite, Timeout.Infinite);
                                        expectResponse = false;
                                        rxBsResponse = (BaseStationCmd)cmd;
                                        // An 8-byte MAC_ADDRESS reply also updates the cached MAC,
                                        // whoever asked for it.
                                        if (rxBsResponse.CmdId == BsCmdId.MAC_ADDRESS && rxBsResponse.Data.Length == 8)
                                        {
                                            _mac = new MAC_Address(rxBsResponse.Data, 0);
                                        }
                                        // Set last, after rxBsResponse holds the reply, so the
                                        // waiting caller reads the matching response.
                                        rxBsEvent.Set();  // Tell sending thread that we recieved a response
                                    }
                                }
                                else
                                {
                                    EslNetworkController.WriteLnIf(Config.LogComm, String.Format("Invalid packer start ({0:X2})", data[0]));
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    EslNetworkController.LogMessage(this, "Communication: " + e.Message);
                }
            }
            try
            {
                Thread.Sleep(1);
            }
            catch (ThreadInterruptedException)
            {
            }
        }

        /// <summary>
        /// Add command to queu
        /// </summary>
        /// <param name="cmd"></param>
        internal void EnqueueCmd(EslCmd cmd)
        {
            // Queued label commands are written by ESLCommThread in queue order once no
            // base-station reply is pending.
            txQueu.Enqueue(cmd);
        }

        /// <summary>
        /// User call , Set up a thread to receive parameters.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="UpdateProgress"></param>
        public void BeginFirmwareUpdate(string name, FirmwareUpdateProgress UpdateProgress)
        {
            // Progress goes to UpdateProgress through CallUpdateProgressCallBack until a final
            // state is reported.
            EslNetworkController.LogMessage(this, "BeginFirmwareUpdate(" + name + ")");
            UpdateParams = new FirmwareUpdateParams();
            UpdateParams.FileName = name;
            UpdateParams.BaseStation = this;
            UpdateProgressCallBack = UpdateProgress;
            UploadFirmwareFile(UpdateParams);
        }

        /// <summary>
        /// File upload via ftp completed
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="esl"></param>
        internal void FirmwareUploadCallback(string filename, EslLabel esl)
        {
            // Image uploads for a label pass that label; firmware uploads from UploadFirmwareFile
            // pass none, so only a null label is treated as a firmware upload here.
            if (esl == null)
            {
                _FirmwareLoaded = Path.GetFileName(filename);
                CallUpdateProgressCallBack(UpdateParams, FirmwareUpdateState.UploadFirmwareComplete, 100);
                // An IBC file is installed by Start on its next run, so the station is reset to
                // trigger a reconnect that copies the file and reboots.
                if (_FirmwareLoaded.ToUpper().Contains("IBC"))
                {
                    SendReset();
                }
            }
        }

        /// <summary>
        /// With no callback or no params, only errors, aborts and completion are logged. With a
        /// callback, every state is forwarded, and the callback is dropped after a final state
        /// (error, aborted or complete), so later reports go to the log only.
        /// </summary>
        private void CallUpdateProgressCallBack(FirmwareUpdateParams p, FirmwareUpdateState state, uint progress)
        {
            if (UpdateProgressCallBack == null || p == null)
            {
                if (state == FirmwareUpdateState.UploadError || state == FirmwareUpdateState.UploadAborted)
                {
                    EslNetworkController.LogException(this, "Firmware update: " + p?.Message);
                }
                else
                if (state == FirmwareUpdateState.UploadFirmwareComplete)
                {
                    EslNetworkController.LogMessage(this, "Firmware update completed");
                }
            }
            else
            {
                UpdateProgressCallBack(p, state, progress);
                if ((state == FirmwareUpdateState.UploadError) || (state == FirmwareUpdateState.UploadAborted) || (state == FirmwareUpdateState.UploadFirmwareComplete))
                    UpdateProgressCallBack = null;
            }
        }

        /// <summary>
        /// Nothing to do, always active
        /// </summary>
        /// <param name="enable"></param>
        /// <param name="time"></param>
        /// <returns>Always -2, not supported</returns>
        public int ReactivateESLs(bool enable, int time)
        {
            return -2;
        }

        /// <summary>
        /// Nothing to do, always active
        /// </summary>
        /// <param name="enable"></param>
        /// <param name="time"></param>
        /// <param name="RangeStart"></param>
        /// <param name="RangeEnd"></param>
        /// <param name="Variant"></param>
        /// <returns>Always -2, not supported</returns>
        public int ReactivateESLs(bool enable, int time, MAC_Address RangeStart, MAC_Address RangeEnd, EslVariant Variant)
        {
            return -2;
        }

        /// <summary>
        /// Set or read Rf test mode
        /// </summary>
        /// <param name="time">Time in minuttes 1-65535</param>
        /// <param name="channel">Channel to test 11(1s),14,16,20,20,26</param>
        /// <param name="mode">none, break off, continuous</param>
        /// <returns>Always -1, not supported</returns>
        public int RfTestmode(ushort time, byte channel, RfTestMode mode)
        {
            return -1;
        }


        /// <summary>
        /// Set or read Rf test mode
        /// </summary>
        /// <param name="time">Time in minuttes 1-65535</param>
        /// <param name="channel">Channel to test 11(1s),14,16,20,20,26</param>
        /// <param name="mode">none, break off, continuous</param>
        /// <param name="on_time">Time in minuttes</param>
        /// <param name="off_time">Time in minuttes</param>
        /// <returns>Always -1, not supported</returns>
        public int RfTestmode(ushort time, byte channel, RfTestMode mode, byte on_time, byte off_time)
        {
            return -1;
        }

        /// <summary>
        /// Get current channel used by base station as a number between 1 and 26 - (11s,14,16,20,11s,26)
        /// 11s and 14 are only supported by 350 and 1002.
        /// </summary>
        public UInt16? CurrentChannel
        {
            get
            {
                return _channel;
            }
        }

        /// <summary>
        ///  Get Pan ID
        /// </summary>
        public UInt16? CurrentPanId
        {
            get
            {
                return _panId;
            }
        }

        /// <summary>
        ///  Get Lan ID
        /// </summary>
        public UInt16? CurrentLanId
        {
            get
            {
                return _lanId;
            }
        }

        /// <summary>
        ///  Get local name
        /// </summary>
        public string CurrentName
        {
            get
            {
                return name;
            }
        }

        /// <summary>
        ///  Get/Set Channel
        /// </summary>
        public UInt16? Channel
        {
            get
            {
                return _channel;
            }
            set
            {
                _channel = value;
            }
        }

        /// <summary>
        ///  Get BaseStation connection state
        /// </summary>
        public bool Connected
        {
            get
            {
                return _connected;
            }
        }

        /// <summary>
        ///  Get number of Labels
        /// </summary>
        public int Count
        {
            get
            {
                return _LabelList.Count;
            }
        }

        /// <summary>
        ///  Get BaseStations heap memory left
        /// </summary>
        public int HeapMemoryLeft
        {
            get
            {
                return 0;
            }
        }

        internal bool FirmwareUpdateRequest(EslLabel e)
        {
            // If the label declines the request, no event is raised.
            if (e.RequestFirmwareUpdate() == false)
                return false;
            OnEslFirmwareUpdateQueued(e);

            return true;
        }

        /// <summary>
        /// Remove all packets in the queue
        /// </summary>
        public void Purge()
        {
            EslNetworkController.LogMessage(this, "Purge()");
            Purge(null);
        }

        internal void Purge(EslLabel esl)
        {
        }

        /// <summary>
        /// Associate event callback, notify ESL has associated 
        /// </summary>
        internal void OnAssociateEvent(EslLabel e)
        {
            // Status is set to ASSOCIATED before the handlers run, so they see the new state.
            EslNetworkController.LogMessage(e, "OnAssociateEvent()");
            e.Status = EslStatus.ASSOCIATED;
            EventHandler<EslEventArgs> h = EslAssociateEvent;
            EslEventArgs Args = new EslEventArgs();
            Args.esl = e;
            Args.Associated = true;
            if (h != null)
            {
                h(this, Args);
            }
        }

        /// <summary>
        /// Reports a command result as a success: CommandTimeout is false, InfoChanged is true, and
        /// the reply data is passed on.
        /// </summary>
        internal void OnCommandCompleteEvent(EslLabel e, EslCmdId CmdId, byte[] data)
        {
            EventHandler<EslEventArgs> h = EslCommandEvent;
            EslEventArgs Args;

            Args = new EslEventArgs();
            Args.esl = e;
            Args.data = data;
            Args.CommandTimeout = false;
            Args.InfoChanged = true;
            if (h != null)
            {
                h(this, Args);
            }
        }

        /// <summary>
        /// Uses a linear search by value, under the list's lock.
        /// </summary>
        internal void RemoveFromLabelList(ET350_Label e)
        {
            lock (_LabelList)
            {
                if (_LabelList.ContainsValue(e))
                {
                    _LabelList.RemoveAt(_LabelList.IndexOfValue(e));
                }
            }
        }

        /// <summary>
        /// Disassociate event, called if ESL disassociate from base station
        /// </summary>
        internal void OnDisassociateEvent(ET350_Label e)
        {
            // Removed first, so handlers and later timeout checks no longer see the label in the
            // list.
            RemoveFromLabelList(e);

            // A firmware or image transfer still running on the label is reported as failed before
            // the disassociation event.
            if (e.IsFirmwareDirty)
            {
                OnEslFirmwareUpdateError(e, EslCmdError.SOFTWARE_UPDATE_ERROR);
            }
            if (e.IsBusy)
            {
                OnImageUpdateError(e, EslCmdError.UNKNOWN, null);
            }

            // DEACTIVATED, ADDRESS_CHANGED and REACTIVATED are kept, so handlers can tell why the
            // label left; any other status becomes DISASSOCIATED.
            if (e.Status != EslStatus.DEACTIVATED && e.Status != EslStatus.ADDRESS_CHANGED && e.Status != EslStatus.REACTIVATED)
                e.Status = EslStatus.DISASSOCIATED;
            // Disassociation is raised through EslAssociateEvent with Disassociated set, not
            // through a separate event.
            EventHandler<EslEventArgs> h = EslAssociateEvent;
            EslEventArgs Args = new EslEventArgs();
            Args.esl = e;
            Args.Disassociated = true;
            if (h != null)
            {
                h(this, Args);
            }
        }

        /// <summary>
        /// Poll event, called if ESL poll
        /// </summary>
        internal void OnPollEvent(EslLabel e)
        {

            // Polls are forwarded only for labels that ask for it, since every poll passes through
            // here.
            if (e.ForwardPolls)
            {
                EventHandler<EslEventArgs> h = EslPollEvent;
                if (h != null)
                {
                    EslEventArgs args = new EslEventArgs();
                    args.esl = e;
                    args.PollReceived = true;

                    h(this, args);
                }
            }
        }

        /// <summary>
        /// Notifies GUI application that label has reactivated
        /// </summary>
        internal void OnReactivateEvent(ET350_Label e)
        {
            // The REACTIVATED status is set only when a handler is attached.
            EventHandler<EslEventArgs> h = EslReactivateEvent;
            if (h != null)
            {
                e.Status = EslStatus.REACTIVATED;
                EslEventArgs Args = new EslEventArgs();
                Args.esl = e;
                Args.Reactivated = true;
                h(this, Args);
            }
        }

        internal void OnInputEvent(ET350_Label e, byte[] data)
        {
            // The INPUT_RECEIVED status is set only when a handler is attached; the input bytes
            // are passed on unchanged.
            EventHandler<EslEventArgs> h = EslInputEvent;
            if (h != null)
            {
                e.Status = EslStatus.INPUT_RECEIVED;
                EslEventArgs Args = new EslEventArgs();
                Args.esl = e;
                Args.data = data;
                Args.InputReceived = true;
                h(this, Args);
            }
        }

        /// <summary>
        /// Raised through EslAssociateEvent with both PollTimeout and Disassociated set. The label
        /// is removed later, when CheckForEslTimeout calls OnDisassociateEvent for it.
        /// </summary>
        private void OnPollTimeOut(ET350_Label e)
        {
            EslNetworkController.LogMessage(e, "OnPollTimeOut()");
            EventHandler<EslEventArgs> h = EslAssociateEvent;
            EslEventArgs Args = new EslEventArgs();
            Args.esl = e;
            Args.PollTimeout = true;
            Args.Disassociated = true;

            if (h != null)
            {
                h(this, Args);
            }
        }

        /// <summary>
        /// Status is set to COMMAND_TIMEOUT before handlers run; CheckForEslTimeout clears the
        /// label's WaitResponse after this returns.
        /// </summary>
        private void OnCommandTimeout(ET350_Label e)
        {
            EventHandler<EslEventArgs> h = EslCommandEvent;
            EslEventArgs Args = new EslEventArgs();
            Args.esl = e;
            Args.CommandTimeout = true;
            e.Status = EslStatus.COMMAND_TIMEOUT;

            if (h != null)
            {
                h(this, Args);
            }
        }

        internal void OnRfTestCommand(ET350_Label esl, byte[] rf_test_data)  // Result from test
        {
            // Empty or missing results raise nothing; the first byte is logged as the result.
            if (rf_test_data == null || rf_test_data.Length == 0)
                return;
            EslNetworkController.LogMessage(esl, "OnRfTestCommand Label(" + rf_test_data[0] + ")");
            EventHandler<EslEventArgs> h = EslRfTestEvent;
            EslEventArgs Args = new EslEventArgs();
            Args.esl = esl;
            Args.data = rf_test_data;

            if (h != null)
            {
                h(this, Args);
            }
        }

        /// <summary>
        /// Pending SFTP uploads for the label are dropped, and WaitResponse is cleared so
        /// CheckForEslTimeout does not time the label out again.
        /// </summary>
        internal void OnImageUpdateError(ET350_Label esl, EslCmdError error, byte[] data)
        {
            esl.Status = EslStatus.IMAGE_UPDATE_FAILED;
            EventHandler<EslEventArgs> h = EslImageUpdateEvent;
            EslEventArgs Args = new EslEventArgs();
            Args.esl = esl;
            Args.error = error;
            Args.data = data;
            Args.ImageUpdateFailed = true;
            sftpClient.Purge(esl);
            esl.WaitResponse = EslCmdFlag.None;

            if (h != null)
            {
                h(this, Args);
            }
        }

        /// <summary>
        /// The label may be null, as when UploadFirmwareFile finds no file. Without a handler, the
        /// error goes to the exception log.
        /// </summary>
        internal void OnEslFirmwareUpdateError(EslLabel esl, EslCmdError error)
        {
            EventHandler<EslEventArgs> h = EslFirmwareUpdateEvent;
            EslEventArgs Args = new EslEventArgs();
            Args.FirmwareUpdateFailed = true;
            Args.esl = esl;
            Args.error = error;
            if (esl != null)
                esl.Status = EslStatus.FIRMWARE_UPDATE_FAILED;

            if (h != null)
            {
                h(this, Args);
            }
            else
            {
                EslNetworkController.LogException(esl, "OnEslFirmwareUpdateError(" + error + ")");
            }
        }

        /// <summary>
        /// Status is set to FIRMWARE_UPDATE_STARTED whether or not a handler is attached.
        /// </summary>
        internal void OnEslFirmwareUpdateQueued(EslLabel esl)
        {
            EslNetworkController.LogMessage(esl, "OnEslFirmwareUpdateQueued()");
            EventHandler<EslEventArgs> h = EslFirmwareUpdateEvent;
            EslEventArgs Args = new EslEventArgs();
            esl.Status = EslStatus.FIRMWARE_UPDATE_STARTED;
            Args.FirmwareUpdateQueued = true;
            Args.esl = esl;

            if (h != null)
            {
                h(this, Args);
            }
        }

        internal void OnEslErrorReport(EslLabel esl, EslCmdError error, byte[] data)
        {
            // The data array must be non-null; an empty one is logged as "-", otherwise its first
            // byte is logged.
            EslNetworkController.LogException(esl, "OnEslErrorReport(" + error.ToString() + ", " + ((data.Length == 0) ? "-" : data[0].ToString()) + ")");
            EventHandler<EslEventArgs> h = EslErrorEvent;
            EslEventArgs Args = new EslEventArgs();
            Args.esl = esl;
            Args.data = data;
            Args.error = error;

            if (h != null)
            {
                h(this, Args);
            }
        }


        internal void OnImageUpdateEvent(EslLabel e)
        {
            EventHandler<EslEventArgs> h = EslImageUpdateEvent;
            EslEventArgs Args = new EslEventArgs();
            e.Status = EslStatus.IMAGE_UPDATE_COMPLETED;
            Args.esl = e;
            Args.ImageUpdateCompleted = true;
            // The image id travels as one byte; the cast keeps only its low 8 bits.
            Args.data = new byte[] { (byte)e.ImageId };
            if (h != null)
            {
                h(this, Args);
            }
        }

        /// <summary>
        /// Base station reset event
        /// </summary>
        public event EventHandler<EslEventArgs> BaseStationResetEvent;

        internal void OnBaseStationResetEvent()
        {
            EventHandler<EslEventArgs> h = BaseStationResetEvent;
            if (h != null)
            {
                h(this, new EslEventArgs());
            }
        }

        /// <summary>
        /// Time out event, called if no response from base station
        /// </summary>
        public event EventHandler<EslEventArgs> BaseStationTimeoutEvent;

        /// <summary>
        /// Called when a queued request goes unanswered. Marking the station disconnected also
        /// disassociates every label. The channel is closed only if a reply is still pending, and
        /// the failed command id is sent to handlers as one data byte.
        /// </summary>
        private void OnBaseStationTimeoutEvent(BsCmdId CmdId)
        {
            OnBaseStationConnectionEvent(false);
            LogException("Connection timed out");
            EventHandler<EslEventArgs> h = BaseStationTimeoutEvent;
            EslEventArgs Args = new EslEventArgs();
            Args.error = EslCmdError.TIMEOUT_ERROR;
            Args.data = new byte[] { (byte)CmdId };

            if (expectResponse)
            {
                comm.Close();
            }
            expectResponse = false;

            if (h != null)
            {
                h(this, Args);
            }
        }

        public event EventHandler<EslEventArgs> EslImageUpdateRequestEvent;
        internal void OnEslImageUpdateRequestEvent()
        {
            EventHandler<EslEventArgs> h = EslImageUpdateRequestEvent;
            if (h != null)
            {
                h(this, new EslEventArgs());
            }
        }

        /// <summary>
        /// Runs only on a real change, so repeated calls with the same state raise nothing.
        /// Connecting clears LastException, so the next error is logged as an exception again.
        /// Disconnecting forgets the loaded firmware name and disassociates all labels before
        /// handlers are told.
        /// </summary>
        internal void OnBaseStationConnectionEvent(bool connected)
        {
            if (this._connected == connected)
                return;
            this._connected = connected;
            if (connected)
                LastException = null;
            else
            {
                _FirmwareLoaded = null;
                DisassociateAllLabels();
            }
            EventHandler<EslEventArgs> h = BaseStationConnectionEvent;
            if (h != null)
            {
                h(this, new EslEventArgs());
            }
        }

        internal void OnEslFirmwareUpdateCompleteEvent(EslLabel e)
        {
            EventHandler<EslEventArgs> h = EslFirmwareUpdateEvent;
            EslEventArgs Args = new EslEventArgs();
            e.Status = EslStatus.FIRMWARE_UPDATE_COMPLETED;
            Args.esl = e;
            Args.FirmwareUpdateCompleted = true;
            Args.FirmwareUpdateQueued = false;

            if (h != null)
            {
                h(this, Args);
            } else
            {
                EslNetworkController.LogException(e, "OnEslFirmwareUpdateCompleteEvent()");
            }
        }

        /// <summary>
        /// Logs a message as an exception only when it differs from the last one, so a repeating
        /// failure, such as each reconnect attempt, is logged as a plain message after the first.
        /// </summary>
        private void LogException(string message)
        {
            if (LastException == null || !LastException.Equals(message))
            {
                EslNetworkController.LogException(this, "ET350 "+message);
                LastException = message;
            }
            else
                EslNetworkController.LogMessage(this, "ET350 " + message);
        }


        /// <summary>
        /// Base station connection Event
        /// </summary>
        public event EventHandler<EslEventArgs> BaseStationConnectionEvent;

        /// <summary>
        /// Base station associate event
        /// </summary>
        public event EventHandler<EslEventArgs> EslAssociateEvent;

        /// <summary>
        /// Base station poll event
        /// </summary>
        public event EventHandler<EslEventArgs> EslPollEvent;

        /// <summary>
        /// Base station reactivate event
        /// </summary>
        public event EventHandler<EslEventArgs> EslReactivateEvent;

        /// <summary>
        /// Base station input event
        /// </summary>
        public event EventHandler<EslEventArgs> EslInputEvent;

        /// <summary>
        /// Base station command event
        /// </summary>
        public event EventHandler<EslEventArgs> EslCommandEvent;

        /// <summary>
        /// Base station rf test event
        /// </summary>
        public event EventHandler<EslEventArgs> EslRfTestEvent;

        /// <summary>
        /// Base station firmware update event
        /// </summary>
        public event EventHandler<EslEventArgs> EslFirmwareUpdateEvent;

        /// <summary>
        /// Base station error event
        /// </summary>
        public event EventHandler<EslEventArgs> EslErrorEvent;

        /// <summary>
        /// Base station image update event
        /// </summary>
        public event EventHandler<EslEventArgs> EslImageUpdateEvent;


        /// <summary>
        /// Get BaseStation statistialc
        /// </summary>
        /// <returns></returns>
        public string[] GetStats()
        {
            // Returns the same five-element array each time, not a copy.
            return stats;
        }

        /// <summary>
        /// Get BaseStation MAC address
        /// </summary>
        public MAC_Address MAC
        {
            get
            {

                // Asks the station for its MAC and waits up to ResponseTimeout; on failure or a
                // mismatched reply the cached value is returned unchanged.
                BaseStationCmd cmd = new BaseStationCmd(BsCmdId.MAC_ADDRESS);
                if (SendAndWaitForResponse(cmd, ResponseTimeout))
                    _mac = new MAC_Address(rxBsResponse.Data, 0);

                return _mac;
            }
            set
            {
                _mac = value;
            }
        }

        public MAC_Address CurrentMacAddress
        {
            get
            {
                return _mac;
            }
            set
            {
                _mac = value;
            }
        }

        /// <summary>
        /// Local name of base station, never changed
        /// </summary>
        public string Name
        {
            get
            {
                // Each reply byte becomes one char, so the name is read as 8-bit text. No reply
                // throws BaseStationException, and the cached name is left as it was.
                BaseStationCmd cmd = new BaseStationCmd(BsCmdId.LOCAL_NAME);
                cmd.Data = new byte[0];
                StringBuilder sb = new StringBuilder("");

                if (!SendAndWaitForResponse(cmd, ResponseTimeout))
                    throw new BaseStationException("Local name: No response from base station!", this);
                sb = new StringBuilder(rxBsResponse.Data.Length);
                foreach (byte b in rxBsResponse.Data)
                    sb.Append((char)b);
                name = sb.ToString();
                return name;
            }
            set
            {
                name = value;
            }
        }

        /// <summary>
        /// Get/Set PanID
        /// </summary>
        public UInt16? PanId
        {
            get
            {
                return _panId;
            }
            set
            {
                _panId = value;
            }
        }

        /// <summary>
        /// Get/Set LanId, 2 Bytes
        /// </summary>
        public UInt16? LanId
        {
            get
            {
                return _lanId;
            }
            set
            {
                _lanId = value;
            }
        }

        /// <summary>
        /// Port base station is connected on
        /// </summary>
        public UInt16 Port
        {
            get
            {
                return this._port;
            }
            set
            {
                this._port = value;
            }
        }

        /// <summary>
        /// Scan for labels within RF range
        /// </summary>
        /// <param name="data">Pointer to MAC addresses</param>
        /// <returns>True if address was found</returns>
        public bool Scan(ref byte[] data)
        {
            return false;
        }

        public bool Scan(int start, int end, ref byte[] data)
        {
            return false;
        }

        /// <summary>
        /// Tries to reset base station
        /// </summary>
        public void SendReset()
        {
            // Marks the station disconnected, which disassociates all labels, and closes the
            // channel. Even if this fails, the reconnect timer is still armed, so a reset always
            // ends in a reconnect attempt while AutoReconnectTimer exists.
            try
            {
                OnBaseStationConnectionEvent(false);
                if (comm != null && comm.IsOpen())
                    comm.Close();
            }
            catch (Exception e)
            {
                EslNetworkController.LogException("ET350 Send reset: " + e.Message);
            }
            OnBaseSationResetEvent();
        }

        /// <summary>
        /// Set base station encryption key
        /// </summary>
        /// <param name="Key"></param>
        /// <returns>Always False since encryption is not supported</returns>
        public bool EnableEncryption(byte[] Key)
        {
            return false;
        }

        /// <summary>
        /// Disable encryption of RF channel
        /// </summary>
        /// <param name="Key"></param>
        /// <returns>Always False since encryption is not supported</returns>
        public bool DisableEncryption(byte[] Key)
        {
            return false;
        }

        /// <summary>
        /// Close communication port
        /// </summary>
        public void Stop()
        {
            // The reconnect timer is disarmed and disposed first, so a tick cannot start a new
            // session in the middle of this shutdown.
            if (this.AutoReconnectTimer != null)
            {
                this.AutoReconnectTimer.Change(Timeout.Infinite, Timeout.Infinite);
                this.AutoReconnectTimer.Dispose();
                AutoReconnectTimer = null;
            }

            if (TimeoutCheck != null)
                this.TimeoutCheck.Dispose();
            if (PingTimer != null)
                this.PingTimer.Dispose();

            // The flag ends both worker loops. The interrupts wake RxEventThread from its wait and
            // break any sleep, so the wait loops below end.
            StopThreads = true;
            if (sftpClient != null && sftpClient.SftpSessionThread != null)
                this.sftpClient.SftpSessionThread.Interrupt();
            if (RxEventThread != null)
                this.RxEventThread.Interrupt();
            if (ESLCommThread != null)
                this.ESLCommThread.Interrupt();

            if (sftpClient != null && sftpClient.SftpSessionThread != null && sftpClient.SftpSessionThread.IsAlive == true)
                Thread.Sleep(1);
            // Both worker threads must have exited before the channel is closed, because
            // ESLCommThread reads and writes it.
            while (RxEventThread != null && RxEventThread.IsAlive == true)
                Thread.Sleep(1);
            while (ESLCommThread != null && ESLCommThread.IsAlive == true)
                Thread.Sleep(1);
            // The reply watchdog of this Start goes too, so it cannot close the next Start's channel.
            if (timeoutTimer != null)
                this.timeoutTimer.Dispose();

            // Closing after the threads are gone means no thread is left reading a closed channel.
            if (comm != null && comm.IsOpen())
                comm.Close();
            if (sftpClient != null)
                sftpClient.Disconnect();

            // Last step: handlers see a disconnect once everything is shut down, and all labels
            // are disassociated.
            OnBaseStationConnectionEvent(false);
        }

        /// <summary>
        /// Disassociate all Labels
        /// </summary>
        public void DisassociateAllLabels()
        {
            // Labels are copied out under the lock and disassociated outside it, because
            // OnDisassociateEvent takes the lock again. The outer loop repeats until the list is
            // empty, which also catches labels that associate during the pass.
            while (Count > 0)
            {
                List<ET350_Label> labels = new List<ET350_Label>();
                try
                {
                    Monitor.Enter(_LabelList);
                    foreach (KeyValuePair<UInt64, ET350_Label> pair in _LabelList)
                    {
                        labels.Add(pair.Value);
                    }
                }
                finally
                {
                    Monitor.Exit(_LabelList);
                }
                foreach (ET350_Label e in labels)
                {
                    OnDisassociateEvent(e);
                }
                labels.Clear();
            }
        }

        /// <summary>
        /// Read the number of known active ESLs only possible in Static mode
        /// </summary>
        /// <returns>Number of associated ESLs</returns>
        public int RequestEslList()
        {
            // Returns the count of the local label list; nothing is requested from the station.
            return _LabelList.Count;
        }

        public bool CurrentDynamicPollIntervals
        {
            get
            {
                return true;
            }
        }

        public bool DynamicPollIntervals { get; set; }

        /// <summary>
        ///         Gets base station version
        /// </summary>
        public string Version
        {
            get
            {
                // PingCallback also reads this property as its ping; a missing reply throws, and
                // PingCallback catches and logs it.
                BaseStationCmd cmd = new BaseStationCmd(BsCmdId.VERSION);
                cmd.Data = new byte[0];
                StringBuilder sb = new StringBuilder("");

                if (!SendAndWaitForResponse(cmd, ResponseTimeout))
                    throw new BaseStationException("Version: No response from base station!", this);
                sb = new StringBuilder(rxBsResponse.Data.Length);
                foreach (byte b in rxBsResponse.Data)
                    sb.Append((char)b);

                return sb.ToString();
            }
        }

        /// <summary>
        /// Queues a base-station command and blocks until ESLCommThread sets rxBsEvent or the
        /// timeout passes. A reply counts only if its CmdId matches the request. On timeout the
        /// station is marked disconnected and the channel is closed if a reply was still pending.
        /// Used by MAC, Name and Version, for example Version with ResponseTimeout of 2500 ms.
        /// </summary>
        private bool SendAndWaitForResponse(BaseStationCmd cmd, int timeout)
        {
            // Callers on other threads wait here, so each request gets its own reply signal.
            lock (rxBsEvent)
            {
                // Reset before the command is queued, so a signal left from an earlier reply
                // cannot satisfy this wait.
                rxBsEvent.Reset();
                lock (txQueu)
                {
                    txQueu.Enqueue(cmd);
                }

                if (rxBsEvent.WaitOne(timeout))
                {
                    if (rxBsResponse.CmdId == cmd.CmdId)
                    {
                        OnBaseStationConnectionEvent(true);
                        return true;
                    }
                    else return false;
                }
                else
                {
                    OnBaseStationTimeoutEvent(cmd.CmdId);
                    // Clears a reply that arrived just after the timeout, so the next request does
                    // not take it.
                    rxBsEvent.Reset();
                    return false;
                }
            }
        }

        public bool HasFirmwareLoaded
        {
            get
            {
                // Set by FirmwareUploadCallback after an upload, and cleared on disconnect and
                // when a new upload starts.
                return !string.IsNullOrEmpty(_FirmwareLoaded);
            }
        }

        public string FirmwareLoaded
        {
            get
            {
                return _FirmwareLoaded;
            }
        }

        public EslVariant FirmwareVariantLoaded
        {
            get
            {
                // Set by Start once the ET350 folder is found; it also names the remote folder for
                // uploads.
                return EslVariant;
            }
        }
        /// <summary>
        /// Setting EnergyScanning to true arms a one-shot timer that sets it back to false after 10
        /// seconds.
        /// </summary>
        private bool _EnergyScanning = false;
        private System.Timers.Timer EnergyScanTimer = new System.Timers.Timer();
        public bool EnergyScanning
        {
            get
            {
                return _EnergyScanning;
            }

            set
            {
                if (value == true)
                {
                    // The handler is attached only once, so repeated sets do not stack handlers;
                    // each true restarts the 10-second window.
                    if (EnergyScanHandler == null)
                    {
                        EnergyScanHandler = new ElapsedEventHandler((object source, ElapsedEventArgs e) =>
                        {
                            EnergyScanTimer.Enabled = false;
                            _EnergyScanning = false;
                        });
                        EnergyScanTimer.Elapsed += EnergyScanHandler;
                        EnergyScanTimer.Interval = 10 * 1000;
                        EnergyScanTimer.AutoReset = false;
                    }
                    EnergyScanTimer.Interval = 10 * 1000;
                    EnergyScanTimer.Enabled = true;
                }
                _EnergyScanning = value;
            }
        }

        /// <summary>
        /// Works like EnergyScanning: true arms a one-shot 10-second timer that sets it back to
        /// false.
        /// </summary>
        private bool _Reactivating = false;
        private System.Timers.Timer ReactivateTimer = new System.Timers.Timer();
        public bool Reactivating
        {
            get
            {
                return _Reactivating;
            }

            set
            {
                if (value == true)
                {
                    // Attached only once; each true restarts the 10-second window.
                    if (ReactivateHandler == null)
                    {
                        ReactivateHandler = new ElapsedEventHandler((object source, ElapsedEventArgs e) =>
                        {
                            ReactivateTimer.Enabled = false;
                            _Reactivating = false;
                        });
                        ReactivateTimer.Elapsed += ReactivateHandler;
                        ReactivateTimer.Interval = 10 * 1000;
                        ReactivateTimer.AutoReset = false;
                    }
                    ReactivateTimer.Interval = 10 * 1000;
                    ReactivateTimer.Enabled = true;
                }
                _Reactivating = value;
            }
        }

        private ElapsedEventHandler EnergyScanHandler;
        private ElapsedEventHandler ReactivateHandler;

        /// <summary>
        /// Sleeps on rxQueuEvent and drains the whole queue on each signal, since several commands
        /// may be queued per signal. Stop interrupts the wait, and the loop condition then sees
        /// StopThreads and exits.
        /// </summary>
        private void RxEventThread_DoWork(object sender)
        {
            ET350_BaseStation bs = (ET350_BaseStation)sender;
            do
            {
                try
                {
                    rxQueuEvent.WaitOne();
                    if (rxQueu.Count > 0)
                    {
                        // The lock is taken per item and released before the handlers run, so
                        // ESLCommThread can enqueue while a handler waits on the station.
                        while (rxQueu.Count > 0)
                        {
                            Cmd cmd;
                            lock (rxQueu)
                            {
                                cmd = rxQueu.Dequeue();
                            }
                            HandleBaseStationCommand(cmd);
                        }
                    }
                }
                catch (ThreadInterruptedException)
                {
                }
                catch (Exception e)
                {
                    EslNetworkController.LogMessage(this, "RxEventThread: " + e.Message);
                }
            } while (!bs.StopThreads);
        }

        /// <summary>
        /// Fires TIMEOUT_CHECK milliseconds after a request that got no reply. Closing the channel
        /// and clearing expectResponse ends the busy wait in the shell SendAndWaitForResponse and
        /// lets ESLCommThread resume sending.
        /// </summary>
        private void timeoutTimerCallback(object stateInfo)
        {
           txHold = false;
            timeoutTimer.Change(Timeout.Infinite, Timeout.Infinite);

            if (expectResponse)
            {
                comm.Close();
            }
            expectResponse = false;
            EslNetworkController.LogMessage(this, "No response from base station");
        }

        /// <summary>
        /// Checks for timeouts of ESL communication
        /// Called by timer every 5 second
        /// </summary>
        /// <param name="state"></param>
        private void CheckForEslTimeout(object state)
        {
            // Works on a copy of the list taken under the lock, so events raised here can change
            // the list. Labels to disassociate are gathered and handled only after the scan.
            List<ET350_Label> labels = new List<ET350_Label>();
            Dictionary<UInt64, EslLabel> cloned_labels = new Dictionary<UInt64, EslLabel>();

            try
            {
                Monitor.Enter(_LabelList);
                foreach (KeyValuePair<UInt64, ET350_Label> pair in _LabelList)
                {
                    cloned_labels.Add(pair.Key, pair.Value);
                }
            }
            finally
            {
                Monitor.Exit(_LabelList);
            }
            foreach (ET350_Label l in cloned_labels.Values)
            {
                try
                {
                    // Labels already in one of these ended states are simply disassociated on this
                    // pass.
                    if (l.Status == EslStatus.DISASSOCIATED || l.Status == EslStatus.DEACTIVATED || l.Status == EslStatus.ADDRESS_CHANGED ||
                        l.Status == EslStatus.REACTIVATED)
                    {   // Disassociated, deactivated or address changed
                        labels.Add(l);
                    }
                    else
                    if (l.Status != EslStatus.POLL_TIMEOUT)
                    {
                        // Poll timeout: 15 minutes since the last poll, or, when the label has a
                        // PollTimeout, the later of 5 minutes and PollTimeout × ActivePollInterval
                        // seconds. With PollTimeout 3 and ActivePollInterval 120, the limit is 360
                        // seconds, so 6 minutes; with 2 and 60, it is 120 seconds, so the 5-minute
                        // floor applies.
                        if (DateTime.UtcNow > l.LastPoll + TimeSpan.FromMinutes(15) ||
                            (l.PollTimeout != null && (DateTime.UtcNow > l.LastPoll + TimeSpan.FromMinutes(5)) && (DateTime.UtcNow > l.LastPoll + TimeSpan.FromSeconds(l.PollTimeout.Value * l.ActivePollInterval)))
                           )
                        {
                            // POLL_TIMEOUT status keeps the label from timing out again before it
                            // is disassociated after the scan.
                            l.Status = EslStatus.POLL_TIMEOUT;
                            OnPollTimeOut(l);
                            labels.Add(l);
                        }
                    }
                    // Pending commands use the same limits, measured from CmdStart instead of
                    // LastPoll.
                    if (l.WaitResponse != EslCmdFlag.None)
                    {
                        if ((DateTime.UtcNow > l.CmdStart + TimeSpan.FromMinutes(15)) ||
                            (l.PollTimeout != null && (DateTime.UtcNow > l.CmdStart + TimeSpan.FromMinutes(5)) && (DateTime.UtcNow > l.CmdStart + TimeSpan.FromSeconds(l.PollTimeout.Value * l.ActivePollInterval)))
                           )
                        {
                            // A busy label is failing an image transfer, a firmware-dirty one a
                            // firmware transfer, and anything else is a plain command timeout.
                            if (l.IsBusy)
                            {
                                l.Status = EslStatus.COMMAND_TIMEOUT;
                                OnImageUpdateError(l, EslCmdError.TIMEOUT_ERROR, null);
                            }
                            else
                            {
                                l.Status = EslStatus.COMMAND_TIMEOUT;
                                if (l.IsFirmwareDirty)
                                {
                                    OnEslFirmwareUpdateError(l, EslCmdError.TIMEOUT_ERROR);
                                    Purge(l);
                                }
                                else
                                {
                                    OnCommandTimeout(l);
                                    l.WaitResponse = EslCmdFlag.None;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Caught per label, so one failing label does not stop the check for the rest.
                    Trace.WriteLine("ET350 timeout check: " + ex.Message);
                }
            }
            if (labels.Count > 0)
            {
                foreach (ET350_Label l in labels)
                {
                    OnDisassociateEvent(l);
                }
            }
            labels.Clear();
        }

        /// <summary>
        /// Called every second, requests the ET350 version every 30 seconds to check if alive
        /// Calls reset after 100 checks without associated labels
        /// </summary>
        /// <param name="state"></param>
        private void PingCallback(object state)
        {
            // Decrements once a second and acts only when the count reaches zero; a zero count
            // does nothing until Start, a reconnect or a frame refills it.
            if (PingCountdown > 0 && --PingCountdown == 0)
            {
                PingCountdown = PING_INTERVAL;
                try
                {
                    // With no labels associated, each ping also counts toward a reset: after
                    // RESET_COUNTDOWN pings at 30 seconds each, the station is reset instead of
                    // pinged.
                    if (Count == 0 && comm != null && comm.IsOpen())
                    {
                        if (--ResetCounter == 0)
                        {
                            SendReset();
                            ResetCounter = RESET_COUNTDOWN;
                        }
                        else
                        {
                            // Reading Version sends a request; a missing reply marks the station
                            // disconnected through the timeout path and throws into the catch
                            // below.
                            _ = Version;
                        }
                    }
                    else
                    if (comm?.IsOpen() == true)
                    {
                        ResetCounter = RESET_COUNTDOWN;

                        _ = Version;
                    }
                    else
                        OnBaseSationResetEvent();
                }
                catch (Exception e)
                {
                    LogException("ET350 PingCallback: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Arms AutoReconnectTimer to tick after 5 seconds and every 5 seconds after that. After
        /// Stop has disposed and cleared it, nothing is armed.
        /// </summary>
        private void OnBaseSationResetEvent()
        { 
            EslNetworkController.LogMessage(this, "BaseSation Reset Event");
            if (AutoReconnectTimer != null)
                AutoReconnectTimer.Change(TIMEOUT_CHECK, TIMEOUT_CHECK);
        }

        /// <summary>
        /// Reset ET350
        /// </summary>
        /// <param name="state"></param>
        private void AutoReconnectTimer_Tick(object state)
        {
            EventHandler<EslEventArgs> h;
            try
            {
                // Disarmed before Reset so a slow reconnect does not overlap the next tick. If
                // Start fails, it arms the new timer again through SendReset.
                if (AutoReconnectTimer != null)
                    AutoReconnectTimer.Change(Timeout.Infinite, Timeout.Infinite);
                Reset();
                PingCountdown = 5;
                h = BaseStationResetEvent;
                if (h != null)
                {
                    h(this, new EslEventArgs());
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("ET350 reconnect: " + e.Message);
            }
        }

        /// <summary>
        /// SFTP - Upload label folder
        /// </summary>
        /// <param name="filepath"></param>
        /// <param name="esl"></param>
        internal void UploadDirectory(string filepath, ET350_Label esl)
        {
            // An image folder must exist and hold slshow.txt; otherwise the label gets an image
            // content error and nothing is uploaded.
            if (!Directory.Exists(filepath))
            {
                OnImageUpdateError(esl, EslCmdError.IMAGE_CONTENT_ERROR, null);
            }
            else
            if (!File.Exists(Path.Combine(filepath, "slshow.txt")))
            {
                OnImageUpdateError(esl, EslCmdError.IMAGE_CONTENT_ERROR, null);
            }
            else
                sftpClient.UploadFiles(Directory.GetFiles(filepath), this.EslVariant + "/" + "Images/" + esl.MAC.ToLongString() + "/", esl);
        }

        /// <summary>
        /// SFTP - Upload firmware update
        /// </summary>
        /// <param name="Params"></param>
        internal void UploadFirmwareFile(FirmwareUpdateParams Params)
        {
            // A missing file is reported as a firmware error with no label, through the firmware
            // event.
            if (!File.Exists(Params.FileName))
            {
                OnEslFirmwareUpdateError(null, EslCmdError.IMAGE_CONTENT_ERROR);
            }

            else
            {
                // Removed first, so repeated updates call FirmwareUploadCallback once per upload.
                UploadCompleteEvent -= FirmwareUploadCallback;
                UploadCompleteEvent += FirmwareUploadCallback;

                if (!File.Exists(Params.FileName))
                {
                    Params.Message = Params.FileName+ " doesn't exist";
                    CallUpdateProgressCallBack(Params, FirmwareUpdateState.UploadError, 0);
                }
                else
                {
                    try
                    {
                        string fileName;
                        fileName = Path.GetFileName(Params.FileName);
                        // Version text is taken in one of three ways: eight characters from the
                        // software code in the file name, a fixed text for broadcaster files, or
                        // nine characters read from the start of an Intel HEX image. A name too
                        // short for eight characters throws, and the catch below reports it as an
                        // incompatible file.
                        if (fileName.ToUpper().Contains(SoftwareCode))     
                        {
                            Params.Version = fileName.Substring(fileName.ToUpper().IndexOf(SoftwareCode), 8);
                        }
                        else if (fileName.ToLower().Contains("broadcaster"))     
                        {
                            Params.Version = "broadcaster.bin";
                        }
                        else
                        {
                            UInt32 codeAddressOffset = 0;
                            IntellHexReader ihr = new IntellHexReader(Params.FileName, 0xfff80000);
                            // Images whose top address is below 10 cannot hold the nine version
                            // characters and are rejected.
                            if (ihr.TopAddress < 10)
                            {
                                throw new InvalidDataException("File not for this base station");
                            }
                            codeAddressOffset = 0;
                            StringBuilder version = new StringBuilder(9);
                            version.Append((char)ihr[codeAddressOffset]);
                            version.Append((char)ihr[codeAddressOffset + 1]);
                            version.Append((char)ihr[codeAddressOffset + 2]);
                            version.Append((char)ihr[codeAddressOffset + 3]);
                            version.Append((char)ihr[codeAddressOffset + 4]);
                            version.Append((char)ihr[codeAddressOffset + 5]);
                            version.Append((char)ihr[codeAddressOffset + 6]);
                            version.Append((char)ihr[codeAddressOffset + 7]);
                            version.Append((char)ihr[codeAddressOffset + 8]);
                            Params.Version = version.ToString();
                            // The third version character selects the label variant, and only
                            // ET350, ET1002 and ET1100 files are accepted.
                            VariantInfo vi = EslVariantInfo.Info(Params.Version[2]);

                            if (vi.Variant != EslVariant.ET350 && vi.Variant != EslVariant.ET1002 && vi.Variant != EslVariant.ET1100)
                            {
                                Params.Message = "Invalid firmware file (" + Params.FileName + ")";
                                CallUpdateProgressCallBack(Params, FirmwareUpdateState.UploadError, 0);
                                return;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Params.Message = "Incompatible firmware file (" + e.Message + ")";
                        CallUpdateProgressCallBack(Params, FirmwareUpdateState.UploadError, 0);
                        return;
                    }
                    
                    // Cleared before uploading, so HasFirmwareLoaded is false until
                    // FirmwareUploadCallback records the new file.
                    _FirmwareLoaded = null;
                    // Uploaded to the variant folder with no label, where the next Start looks for
                    // an IBC file to install.
                    sftpClient.UploadFiles(new String[] { Params.FileName }, EslVariant + "/", null);
                }
            }
        }

        public void Dispose()
        {
            // Stop also runs while disconnected, so the timers cannot reconnect a disposed station.
            Stop();
        }

        public int CompareTo(object bs)
        {
            return IpAddress.ToString().CompareTo(((EslBaseStation)bs).IpAddress.ToString());
        }

        public string VariantAsText
        {
            get
            {
                return Variant.ToString();
            }
        }

        /// <summary>
        /// Explicit interface access to the same StopThreads field the worker threads read.
        /// </summary>
        bool EslBaseStation.StopThreads { get => StopThreads; set => StopThreads = value; }

        public  override string ToString()
        {
            // The IP address text identifies the station, the same value CompareTo sorts by.
            return IpAddress.ToString();
        }
    }
}
