/*
 * Drives one base station over a TCP or serial link and turns its traffic into label and station
 * events. Start opens the port and launches two threads: a comm thread that writes the transmit
 * queue and parses incoming frames, and an event thread that feeds label frames from the receive
 * queue into per-label processing. Stop and Reset take these down again. Station commands go
 * through SendAndWaitForResponse, which queues a command and blocks until the comm thread puts a
 * reply with the same id into one shared slot. A one-second timer counts down to keepalive channel
 * reads and sanity resets, and a reconnect timer armed by reset events restarts the link. The
 * class also keeps the associated-label table, caps parallel image and label firmware updates,
 * tunes label poll intervals, and runs station or label firmware uploads on their own thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Diagnostics;

using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;

using System.IO.Ports;
using Renci.SshNet;
using WinSCP;

namespace Mivanix.EslControl
{
    /// <summary>
    /// 
    /// Handles a base station connected via network or serial port
    /// 
    /// </summary>
    internal class EbsBaseStation : EslBaseStation, IDisposable, IComparable
    {
        /// <summary>
        /// Period in milliseconds of the ping timer, so every countdown driven by PingCallback
        /// counts in these ticks. It is also the hold time after a BUFFER_ERROR reply and the pause
        /// before the comm thread reopens a closed port.
        /// </summary>
        private const int PING_CHECK = 1000;
        /// <summary>
        /// Used by SendAndWaitForResponse callers. It is separate from the 5000 ms timer the comm
        /// thread arms after writing a station command; if no reply comes within that time, that
        /// timer clears expectResponse and closes the port.
        /// </summary>
        private const int ResponseTimeout = 2500; //! < COMMAND timeout to 2500ms
        /// <summary>
        /// Payload size of the range form of ACTIVATE. It holds one time byte, one variant letter
        /// and a two-byte LAN id, followed by the two range addresses written reversed.
        /// </summary>
        private const int ACTIVATE_DATA_LENGTH = 20;
        /// <summary>
        /// Poll count at which a busy label gets its image verify retried in OnPollEvent. The count
        /// is pinned at this value and the next poll increments past it, so the count-based retry
        /// fires once per reset of PollsReceived. Further retries happen only when the VerifyImage
        /// flag is set.
        /// </summary>
        private const int RETRY_VERIFY_POLL_INTERVALS = 4;
        /// <summary>
        /// Keeps the low five bits, the variant type field. FirmwareVariantLoaded builds that field
        /// from one character of the loaded version string, and OnPollEvent compares only these
        /// bits for labels in boot loader mode.
        /// </summary>
        private const int VARIANT_TYPE_MASK = 0x1F;
        /// <summary>
        /// Bits of a variant compared between a label and the loaded firmware in OnPollEvent. A
        /// label whose variant agrees with FirmwareVariantLoaded under this mask may receive the
        /// firmware.
        /// </summary>
        private const int VARIANT_COMPARE_MASK = 0x17FBF;

        /// <summary>
        /// Upper bound on FirmwareUpdateList. FirmwareUpdateRequest refuses new label firmware
        /// updates once this many are in progress.
        /// </summary>
        private static int MAX_FIRMWAREUPDATECOUNT = 10;
        /// <summary>
        /// Share of associated labels allowed to run image updates in parallel when dynamic poll
        /// intervals are on. With 9 labels, OnImageUpdateRequestEvent allows (9 + 1) * 0.5 = 5 at
        /// once.
        /// </summary>
        private static float ESL_TO_PARALLEL_IMG_UPDATE_RATIO = 0.5f;
        /// <summary>
        /// Share used instead when dynamic poll intervals are off. It allows as many parallel image
        /// updates as there are labels plus one.
        /// </summary>
        private static float ESL_TO_PARALLEL_IMG_UPDATE_RATIO_HIGH = 1.0f;
        /// <summary>
        /// Labels per poll interval step in CalculateDesiredPollIntervals. 0 to 23 labels give an
        /// interval of 1, and 24 to 48 labels give 2.
        /// </summary>
        private static float ESL_TO_POLL_INTERVAL_RATIO = 25.0f;
        /// <summary>
        /// Divisor that shortens the fast poll interval computed in CalculateDesiredPollIntervals.
        /// </summary>
        private static int FAST_POLL_FACTOR = 5;
        /// <summary>
        /// The comm thread restores this count whenever a frame arrives while connected. A
        /// keepalive read therefore goes out only after about 30 quiet seconds.
        /// </summary>
        private static int PING_INTERVAL = 30; //! < Ping interval (=PING_INTERVAL*PING_CHECK ms)
        /// <summary>
        /// Counts down only on ticks where no labels are associated and the port is open; when it
        /// reaches zero, PingCallback sends a reset to the station. Any label frame, successful
        /// scan or reactivation restores the full count.
        /// </summary>
        private static int RESET_COUNTDOWN = 200; //! < Sanity check = RESET_COUNTDOWN*PING_CHECK ms

        private IPAddress _IpAddress;
        private IClientPortComm comm;
        private string ttyName;
        private Timer PingTimer;
        /// <summary>
        /// Frames written by the comm thread. GetStats reports this together with the received,
        /// NAK, timeout and checksum counters that follow.
        /// </summary>
        private ulong _tx_packets;
        private ulong _rx_packets;
        private ulong _tx_retried_packets;
        private ulong _rx_checksum_error;
        private ulong _rx_timeout;
        /// <summary>
        /// Counts consecutive BUFFER_ERROR holds, and any other station reply sets it back to 0.
        /// The hold that finds it already above 100 purges the whole transmit queue and zeroes the
        /// count.
        /// </summary>
        private ulong _tx_retry_count;
        /// <summary>
        /// While true, a MAC read with no MAC written yet first asks the local ARP information
        /// through IPInfo. Writing a MAC clears the flag, so later reads go to the station.
        /// </summary>
        private bool FastMac = true;
        /// <summary>
        /// Seconds since the last connection change, incremented by every ping tick and zeroed by
        /// OnBaseStationConnectionEvent. Parallel image updates are capped by it, so after a
        /// (re)connect their number can grow by at most one per second. UpdatePollInterval also
        /// refuses shorter intervals during the first 300 seconds.
        /// </summary>
        private uint EbsPowerOnTime = 0;
        /// <summary>
        /// Stays at -1 until the first disconnect. From then on it counts seconds since the last
        /// disconnect, and RequestEslList returns 0 without asking while it is between 0 and 60.
        /// </summary>
        private int EbsReconnectedTime = -1;
        /// <summary>
        /// Frames handed from the comm thread to the event thread. Both sides lock the queue, and
        /// rxQueuEvent wakes the reader.
        /// </summary>
        private readonly Queue<Cmd> rxQueu = new Queue<Cmd>(100);
        /// <summary>
        /// Commands waiting for the comm thread. Each access locks the queue itself, and the comm
        /// thread removes a command only after writing it in full.
        /// </summary>
        private readonly CommandQueu txQueu = new CommandQueu();
        private readonly AutoResetEvent rxQueuEvent = new AutoResetEvent(false);
        /// <summary>
        /// Single slot for the latest station reply that the comm thread does not handle itself.
        /// rxBsEvent signals it to SendAndWaitForResponse, which checks its command id and copies
        /// its data out.
        /// </summary>
        private BaseStationCmd rxBsResponse = null;
        private readonly AutoResetEvent rxBsEvent = new AutoResetEvent(false);
        /// <summary>
        /// Changed through OnBaseStationConnectionEvent. Reading Connected also clears it once the
        /// port has closed.
        /// </summary>
        internal bool _connected = false;
        private Thread FirmwareUpdateThread = null;
        private Timer retryDelayTimer = null;
        private Timer timeoutTimer = null;
        private Timer AutoReconnectTimer = null;
        /// <summary>
        /// Set when a station command is written. It is cleared by the command's reply, a checksum
        /// error or the 5 s timeout. While it is set, the comm thread sends nothing further and the
        /// event thread stops draining rxQueu.
        /// </summary>
        private bool expectResponse = false;
        private int ResetCounter = RESET_COUNTDOWN;
        /// <summary>
        /// Ticks until the next keepalive read. Several places move it: 2 after Start, 5 after a
        /// reconnect and 60 during a BOOTP update.
        /// </summary>
        private int PingCountdown = PING_INTERVAL;

        /// <summary>
        /// Bundle passed as the single start argument of the firmware update threads. It carries
        /// the update parameters and the caller's progress callback.
        /// </summary>
        internal class FirmwareUpdateThreadParams
        {
            public FirmwareUpdateParams Params;
            public FirmwareUpdateProgress UpdateProgress;
        }
        
        /// <summary>
        /// Constructor RF / CBDTAC
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="port"></param>
        /// <param name="variant"></param>
        public EbsBaseStation(IPAddress ip, MAC_Address mac, ushort port, EslBaseStationVariant variant)
        {
            // A MAC given without an IP address means the station could not be resolved, so
            // construction is refused.
            if (mac != null && ip == null)
            {
                throw new BaseStationException("Base station not found", this);
            }
            
            // The IpAddress setter runs here while comm is still null, so it only stores the
            // address. The TCP link is created below with the final port.
            IpAddress = ip;
            this.Variant = variant;
            this.Port = port;
            if (mac != null)
                _mac = mac;
            this.comm = new TcpClientPortComm(ip, port, this);
         }

        /// <summary>
        /// Constructor ZigBee USB
        /// </summary>
        /// <param name="ttyName"></param>
        /// <param name="ip"></param>
        /// <param name="mac">Can be null</param>
        /// <param name="port"></param>
        /// <param name="variant"></param>
        public EbsBaseStation(string ttyName, IPAddress ip, MAC_Address mac, ushort port, EslBaseStationVariant variant)
        {
            // An empty ttyName is only traced, so the object is still created but has no comm
            // link. The address, variant, port and MAC assignments that follow the check are
            // skipped as well.
            try
            {
                if (string.IsNullOrEmpty(ttyName))
                {
                    throw new InvalidOperationException("ttyName  not set!! ");
                }

                IpAddress = ip;
                this.Variant = variant;
                this.Port = port;
                if (mac != null)
                    _mac = mac;
            }
            catch (Exception e)
            {
                Trace.WriteLine("EbsBaseStation: " + e.Message);
            }

            if (!string.IsNullOrEmpty(ttyName))
            {
                this.ttyName = ttyName;
                this.comm = new TtyClientPortComm(ttyName);
            }
        }
        //! \brief Check if serial port or socket is open
        //! If status has changed update _conntected
        //! \return _conntected
        public bool Connected
        {
            get
            {
                // A closed port clears _connected here without raising any event. A later
                // OnBaseStationConnectionEvent(false) then sees no change and returns at once.
                if (comm.IsOpen() && _connected) return true;
                else
                {
                    _connected = false;
                    return false;
                }
            }
        }
        
        public IPAddress IpAddress
        {
            get
            {
                return _IpAddress;
            }
            set
            {
                // The new address is stored first. A closed TCP link, for any variant but EBS50,
                // is then replaced by one aimed at the new address and the current Port. An open
                // link keeps its old endpoint. Any exception is ignored, including a failed cast
                // when comm is not a TCP link.
                _IpAddress = value;
                try
                {
                    if (comm != null && !comm.IsOpen())
                    {
                        if (Variant != EslBaseStationVariant.EBS50)
                        {
                            ((TcpClientPortComm)comm).Dispose();
                            comm = new TcpClientPortComm(value, Port, this);
                        }
                    }
                }
                catch
                {
                }
            }
        }

        public ushort Port { get; set; }

        #region Variables
        public EslBaseStationVariant Variant { get; set; }
        
        public string VariantAsText
        {
            get
            {
                // An EBS30 whose MAC, written in hex, starts with the fixed prefix below is
                // reported as EBS31. Every other case uses the enum name.
                if (CurrentMacAddress != null && Variant == EslBaseStationVariant.EBS30)
                    return CurrentMacAddress.ToHex48String().StartsWith("00.12.6A.F7")? "EBS31": "EBS30";
                else
                    return Variant.ToString();
            }
        }

        public string FirmwareUpdateStatus { get; set; } = "Unknown";
        public int FirmwareUpdateProgress { get; set; } = -1;
        private readonly SortedList<ulong, EslLabel> FirmwareUpdateList = new SortedList<ulong, EslLabel>();
        private readonly SortedList<ulong, EslLabel> ImageUpdateList = new SortedList<ulong, EslLabel>();
        public int EncryptionStatus
        {
            get
            {
                // Returns -2 for firmware below "0026" in the first family or "0058" in the
                // second, or when no version has been read yet. Otherwise it returns 1 without
                // asking the station.
                if (!EbsVersionCheck("0026", "0058"))
                    return -2;
                return 1;
            }
        }

        private bool _EnergyScanning = false;
        private readonly System.Timers.Timer EnergyScanTimer = new System.Timers.Timer();
        System.Timers.ElapsedEventHandler EnergyScanHandler;
        public bool EnergyScanning
        {
            get => _EnergyScanning; set
            {
                // Setting true (re)arms a one-shot 10 s timer whose handler clears the flag, so
                // scanning reads as finished after 10 s unless it is set again. The handler is
                // attached only on the first use. Setting false clears the flag but leaves an
                // armed timer running.
                if (value)
                {
                    if (EnergyScanHandler == null)
                    {
                        EnergyScanHandler = delegate (Object source, System.Timers.ElapsedEventArgs e) {
                            {
                                EnergyScanTimer.Enabled = false;
                                _EnergyScanning = false;
                            }
                        };
                        EnergyScanTimer.Elapsed += EnergyScanHandler;
                        EnergyScanTimer.Interval = 10000;
                        EnergyScanTimer.AutoReset = false;
                    }
                    EnergyScanTimer.Interval = 10000;
                    EnergyScanTimer.Enabled = true;
                }
                _EnergyScanning = value;
            }
        }

        private bool _Reactivating = false;
        private readonly System.Timers.Timer ReactivateTimer = new System.Timers.Timer();
        System.Timers.ElapsedEventHandler ReactivateHandler;
        public bool Reactivating
        {
            get => _Reactivating; set
            {
                // Same one-shot 10 s pattern as EnergyScanning, for the reactivation flag.
                if (value)
                {
                    if (ReactivateHandler == null)
                    {
                        ReactivateHandler = delegate (Object source, System.Timers.ElapsedEventArgs e) {
                            {
                                ReactivateTimer.Enabled = false;
                                _Reactivating = false;
                            }
                        };
                        ReactivateTimer.Elapsed += ReactivateHandler;
                        ReactivateTimer.Interval = 10000;
                        ReactivateTimer.AutoReset = false;
                    }
                    ReactivateTimer.Interval = 10000;
                    ReactivateTimer.Enabled = true;
                }
                _Reactivating = value;
            }
        }

        #endregion
        
        #region Firmware
        /// <summary>
        /// Holds the caller's progress callback while a station firmware update runs. OnPollEvent
        /// reads a non-null value as "update in progress" and offers no label firmware then. The
        /// comm thread also stops pulling the keepalive forward while it is set.
        /// </summary>
        FirmwareUpdateProgress UpdateProgressCallBack = null;

        /// <summary>
        /// Convert the firmware update error to progress update error and do the effectuate callback
        /// </summary>
        /// <param name="p"></param>
        /// <param name="state"></param>
        /// <param name="progress"></param>
        private void CallUpdateProgressCallBack(FirmwareUpdateParams p, FirmwareUpdateState state, uint progress)
        {
            // Always tracks the last progress value. Errors and aborts therefore report 0, because
            // callers pass 0 with them.
            FirmwareUpdateProgress = (int)progress;

            // The message is prefixed with the station's IP text and ": " when an address is
            // known.
            string msg = ((p.BaseStation != null && p.BaseStation.IpAddress != null)? p.BaseStation.IpAddress?.ToString() + ": ": "") + p.Message;
            switch (state)
            {
                case FirmwareUpdateState.UploadError:
                    FirmwareUpdateStatus = "Failed: " + msg;
                    break;
                case FirmwareUpdateState.UploadAborted:
                    FirmwareUpdateStatus = "Aborted: " + msg;
                    break;
                case FirmwareUpdateState.UploadFirmwareComplete:
                    FirmwareUpdateStatus = "100% Completed";
                    break;
                default:
                    FirmwareUpdateStatus = progress + "% Complete";
                    break;
            }

            // Without a callback, only the final states are logged. With one, every state is
            // forwarded, and the callback is dropped after a final state. A later update then
            // starts clean, and OnPollEvent may offer label firmware again.
            if (UpdateProgressCallBack == null)
            {
                if (state == FirmwareUpdateState.UploadError || state == FirmwareUpdateState.UploadAborted)
                {
                    EslNetworkController.LogException(this, "Firmware update: " + p?.Message);
                }
                else if (state == FirmwareUpdateState.UploadFirmwareComplete)
                {
                    EslNetworkController.LogMessage(this, "Firmware update completed");
                }
            }
            else
            {
                UpdateProgressCallBack(p, state, progress);
                if (state == FirmwareUpdateState.UploadError || state == FirmwareUpdateState.UploadAborted || state == FirmwareUpdateState.UploadFirmwareComplete)
                    UpdateProgressCallBack = null;
            }
        }

        /// <summary>
        /// Get Base Station statistics
        /// </summary>
        /// <returns>Array of strings</returns>
        public string[] GetStats()
        {
            // The order is fixed: received, sent, NAK holds, reply timeouts, checksum errors.
            string[] stat_list = new string[5];
            stat_list[0] = string.Format("Rx    : {0}", _rx_packets);
            stat_list[1] = string.Format("Tx    : {0}", _tx_packets);
            stat_list[2] = string.Format("Nak   : {0}", _tx_retried_packets);
            stat_list[3] = string.Format("Timeout: {0}", _rx_timeout);
            stat_list[4] = string.Format("CS Error: {0}", _rx_checksum_error);
            return stat_list;
        }

        #endregion
        /// <summary>
        /// 
        /// Open connection 
        /// 
        /// </summary>
        public void Start()
        {
            try
            {
                // The port is opened first. If Open throws, no threads or timers are created, and
                // AutoReconnectTimer_Tick relies on the still-null reconnect timer to detect the
                // failed attempt.
                this.comm.Open();

                // Must be cleared before the threads start, or after a previous Stop their loops
                // would exit at once.
                StopThreads = false;

                ESLCommThread = new Thread(new ParameterizedThreadStart(this.ESLCommThread_DoWork));
                ESLCommThread.IsBackground = true;
                ESLCommThread.Priority = ThreadPriority.AboveNormal;
                ESLCommThread.Name = "ESLCommThread";

                RxEventThread = new Thread(new ParameterizedThreadStart(this.RxEventThread_DoWork));
                RxEventThread.IsBackground = true;
                RxEventThread.Name = "RxEventThread";
                RxEventThread.Priority = ThreadPriority.BelowNormal;
                // Created disarmed. OnBaseStationResetEvent arms it to schedule a reconnect.
                AutoReconnectTimer = new Timer(AutoReconnectTimer_Tick, this, -1, -1);

                // Ticks every PING_CHECK ms from the first second on. Each tick drives the
                // keepalive, the sanity reset and the uptime counters.
                PingTimer = new Timer(PingCallback, this, PING_CHECK, PING_CHECK);

                RxEventThread.Start(this);
                ESLCommThread.Start(this);

                while (!RxEventThread.IsAlive || !ESLCommThread.IsAlive)
                {
                    Thread.Sleep(100);
                }

                // The first keepalive channel read comes about 2 s after start, and its reply
                // confirms the connection through SendAndWaitForResponse.
                PingCountdown = 2;
            }
            catch (Exception ex)
            {
                EslNetworkController.LogException(this, "Start: " + ex.Message);
            }

            // Runs even when Start failed, so the memory figures and update lists are cleared in
            // both cases.
            ResetCounters();
        }

        /// <summary>
        /// The two lists only count parallel updates, so clearing them lifts the caps without
        /// touching any label.
        /// </summary>
        private void ResetCounters()
        {
            MemoryShortage = 0;
            MemoryLeft = 0;
            FirmwareUpdateList.Clear();
            ImageUpdateList.Clear();
        }

        /// <summary>
        /// 
        /// Close connections 
        /// 
        /// </summary>
        public void Stop()
        {
            Stop(true);
        }

        /// <summary>
        /// The order matters. Timers stop first so no callback restarts the link; then both threads
        /// are interrupted and awaited before the port closes under them. Passing dispose as false,
        /// as Reset does, keeps a running firmware update thread alive across the reconnect.
        /// </summary>
        private void Stop(bool dispose)
        {
            if (AutoReconnectTimer != null)
            {
                AutoReconnectTimer.Change(-1, -1);
                AutoReconnectTimer.Dispose();
                AutoReconnectTimer = null;
            }
            PingTimer?.Dispose();

            StopThreads = true;
            RxEventThread?.Interrupt();
            ESLCommThread?.Interrupt();

            while ((RxEventThread?.IsAlive ?? false) || (ESLCommThread?.IsAlive ?? false)) Thread.Sleep(1);

            this.comm.Close();

            if (dispose)
            {
                if (FirmwareUpdateThread != null)
                {
                    // The BOOTP server is aborted before the update thread is interrupted and
                    // awaited.
                    BootpServer?.Abort();
                    FirmwareUpdateThread.Interrupt();
                    while (FirmwareUpdateThread.IsAlive) Thread.Sleep(1);
                    FirmwareUpdateThread.Abort();
                    FirmwareUpdateThread = null;
                }
            }

            // Stop is forced by program or error situation
            // E.g. program exit
            // Reset all
            OnBaseStationConnectionEvent(false);
            // OnBaseStationConnectionEvent resets the counters only on a state change. This second
            // call covers the case where the station was already marked disconnected.
            ResetCounters();
        }

        /// <summary>
        /// Explicit interface member mapped to the private StopThreads field, which both worker
        /// loops poll.
        /// </summary>
        bool EslBaseStation.StopThreads { get => StopThreads; set => StopThreads = value; }

        /// <summary>
        /// Full reconnect. It stops the link but not a firmware update, drops every queued command
        /// and received frame, clears the reply slot and any pending signal, then starts again.
        /// </summary>
        private void Reset()
        {
            EslNetworkController.LogMessage(this, "Reset()");
            Stop(false);

            lock (txQueu)
            {
                txQueu.Clear();
            }
            lock (rxQueu)
            {
                rxQueu.Clear();
            }
           
            rxBsEvent.Reset();
            rxBsResponse = null;
            this.Start();
        }
        
        /// <summary>
        /// Send a reset command to the base station
        /// </summary>
        public void SendReset()
        {
            EslNetworkController.LogMessage(this, "Send Reset command");
            BaseStationCmd cmd = new BaseStationCmd(BsCmdId.RESET);
            // The reply is awaited but not checked. The reset event that follows marks the station
            // disconnected and arms the reconnect timer for 5 s.
            SendAndWaitForResponse(cmd, ResponseTimeout);
            OnBaseStationResetEvent();
        }
        
        /// <summary>
        /// Activate encryption
        /// This disables all Base station/Radio/ESL commands 
        /// It is only possible to encrypted communication 
        /// </summary>
        /// <param name="Key">128 Bit AES key</param>
        /// <returns>true if enabled, false otherwise</returns>
        public bool EnableEncryption(byte[] Key)
        {
            return false;
        }

        /// <summary>
        /// Deactivate encryption 
        /// </summary>
        /// <param name="Key">128 Bit AES key</param>
        /// <returns>true if disabled, false otherwise</returns>
        public bool DisableEncryption(byte[] Key)
        {
            return false;
        }

        public string Version
        {
            get
            {
                // Each reply byte becomes one character of _version, which EbsVersionCheck reads.
                // Until this getter has run once, every version-gated feature behaves as on old
                // firmware.
                BaseStationCmd cmd = new BaseStationCmd(BsCmdId.VERSION);
                byte[] rsp;
                if ((rsp = SendAndWaitForResponse(cmd, ResponseTimeout)) == null)
                    throw new BaseStationException("Version: No response from base station!", this);
                _version = "";
                foreach (byte t in rsp)
                {
                    _version += string.Format("{0}", (char)t);
                }

                return _version;
            }
        }

        
        /// <summary>
        /// Version string of the last label firmware uploaded through the hex path. It is null
        /// while none is loaded, and it is cleared on disconnect and whenever a new upload starts.
        /// </summary>
        private string _FirmwareLoaded = null;
        public bool HasFirmwareLoaded { get { return _FirmwareLoaded != null; } }
        public string FirmwareLoaded { get { return _FirmwareLoaded; } }
        public EslVariant FirmwareVariantLoaded {
            get
            {
                if (string.IsNullOrEmpty(_FirmwareLoaded))
                    return EslVariant.UNKNOWN;

                // The variant is derived from characters of the loaded version string. When the
                // first character is 'M', only the type bits of the fifth character count.
                // Otherwise the third character gives the type bits and the second adds colour and
                // LED flags; for example, 'S' adds HAS_RED and HAS_LEDS. The fourth character then
                // adds housing, battery or flash flags. The string must be long enough for every
                // index read.
                EslVariant variant = (EslVariant)(_FirmwareLoaded[2] & VARIANT_TYPE_MASK);
                if (_FirmwareLoaded[0] == 'M')
                {
                    variant = (EslVariant)(_FirmwareLoaded[4] & VARIANT_TYPE_MASK);
                    return variant;
                }
                
                switch(_FirmwareLoaded[1])
                {
                    case 'R':
                        variant |= EslVariant.HAS_RED;
                        break;
                    case 'Y':
                        variant |= EslVariant.HAS_YELLOW;
                        break;
                    case 'L':
                        variant |= EslVariant.HAS_LEDS;
                        break;
                    case 'S':
                        variant |= EslVariant.HAS_RED | EslVariant.HAS_LEDS;
                        break;
                    case 'Z':
                        variant |= EslVariant.HAS_YELLOW | EslVariant.HAS_LEDS;
                        break;
                }
                if (_FirmwareLoaded[3] == 'F')
                    variant |= EslVariant.NEW_HOUSING | EslVariant.LOW_TEMPERATURE;
                else if (_FirmwareLoaded[3] == 'B' || _FirmwareLoaded[3] == 'T')
                    variant |= EslVariant.NEW_HOUSING | EslVariant.RECHARGEBLE_BATT;
                else if (_FirmwareLoaded[3] == 'X')
                    variant |= EslVariant.EXTERNAL_FLASH;
                return variant;
            } 
        }
        public string FirmwareVersionLoaded { get { return _FirmwareLoaded; } }
        /// <summary>
        /// Get the firmware version loaded
        /// A firmware version 0x13 or later is required
        /// </summary>
        /// <returns>Null if no firmware version is loaded</returns>
        public string LoadedFirmwareVersion
        {
            get
            {
                // Firmware below "0013p" in the first family gets null without asking. The request
                // carries one data byte, 2, and waits only 500 ms. The first reply byte is skipped
                // and the rest is read as characters.
                if (!EbsVersionCheck("0013p", null))
                    return null;

                BaseStationCmd cmd = new BaseStationCmd(BsCmdId.VERSION);
                cmd.Data = new byte[1];
                cmd.Data[0] = 2;
                byte[] rsp;
                if ((rsp = SendAndWaitForResponse(cmd, 500)) == null)
                    return null;
                if (rsp.Length == 0)
                    return null;
                else
                {
                    string version = "";
                    for (int i = 1; i < rsp.Length; i++)
                    {
                        version += string.Format("{0}", (char)rsp[i]);
                    }
                    return version;
                }
            }
        }

        /// <summary>
        /// Gets Minimum and maximum number of ESL to associate. 
        /// This will vary during energy scans
        /// </summary>
        public EslLoadVars EslLoadConfig
        {
            get
            {
                // 0xFFFF in both fields marks a read. On old firmware these values are returned
                // unchanged.
                EslLoadVars el = new EslLoadVars();
                el.MinLoad = 0xFFFF;
                el.MaxLoad = 0xFFFF;
                if (!EbsVersionCheck("0013k", null))
                    return el;
                GetSetMinMaxLoad(ref el);
                return el;
            }
            // The setter's value goes by reference into GetSetMinMaxLoad, so the reply overwrites
            // only that local copy and is not kept. Either field left at 0xFFFF turns the call
            // into a read.
            set => GetSetMinMaxLoad(ref value);
        }

        internal bool EbsVersionCheck(string MinEbs30Version, string MinEbs40Version)
        {
            // Versions are checked by family. When the first three characters are "IBM", the text
            // from index 4 on is compared with the first argument; "IBU" uses the second argument.
            // A null minimum accepts any version of that family, while any other prefix or a
            // string under 8 characters fails. For example, "IBMV0018" yields "0018", which is at
            // or above "0013k" because '8' sorts after '3'.
            if (_version == null || _version.Length < 8)
                return false;
            else if (_version.Substring(0, 3).Equals("IBM"))
            {
                if (MinEbs30Version == null)
                    return true;
                return _version.Substring(4).CompareTo(MinEbs30Version) >= 0;
            }
            else if (_version.Substring(0, 3).Equals("IBU"))
            {
                if (MinEbs40Version == null)
                    return true;
                return _version.Substring(4).CompareTo(MinEbs40Version) >= 0;
            }
            return false;
        }

        private void GetSetMinMaxLoad(ref EslLoadVars EslLoad)
        {
            BaseStationCmd cmd = new BaseStationCmd(BsCmdId.MIN_MAX_ESL_COUNT);
            // Both limits are sent as big-endian 16-bit values, but only when neither is 0xFFFF.
            // Min 300 and max 1000 give the bytes 01 2C 03 E8. An empty payload asks for the
            // current values.
            if (EslLoad.MinLoad != 0xFFFF && EslLoad.MaxLoad != 0xFFFF)
            {
                cmd.Data = new byte[4];
                cmd.Data[0] = (byte)(EslLoad.MinLoad >> 8);
                cmd.Data[1] = (byte)(EslLoad.MinLoad);
                cmd.Data[2] = (byte)(EslLoad.MaxLoad >> 8);
                cmd.Data[3] = (byte)(EslLoad.MaxLoad);
            }
            else
            {
                cmd.Data = new byte[0];
            }
            byte[] rsp;
            if ((rsp = SendAndWaitForResponse(cmd, ResponseTimeout)) == null)
                throw new BaseStationException("ESL Load: No response from base station!", this);

            // The reply decodes big-endian in the same layout. A reply shorter than four bytes
            // throws.
            EslLoad.MinLoad = rsp[0];
            EslLoad.MinLoad *= 256;
            EslLoad.MinLoad += rsp[1];
            EslLoad.MaxLoad = rsp[2];
            EslLoad.MaxLoad *= 256;
            EslLoad.MaxLoad += rsp[3];
        }
        
        public override string ToString()
        {
            // Returns "-" when no address is set.
            return IpAddress?.ToString() ?? "-";
        }

        /// <summary>
        /// Cached values, updated by the Channel, PanId and LanId accessors after each station
        /// exchange and by the CurrentChannel setter.
        /// </summary>
        private ushort? _panId = null;
        private ushort? _lanId = null;
        private ushort? _channel = null;

        /// <summary>
        /// Get the current radio channel.
        /// </summary>
        public ushort? CurrentChannel { get => _channel; set => _channel = value; }

        /// <summary>
        /// Get the current PAN identifier.
        /// </summary>
        public ushort? CurrentPanId { get => _panId; }

        /// <summary>
        /// Get the current Local Area Network (LAN) identifier.
        /// </summary>
        public ushort? CurrentLanId { get => _lanId; }

        /// <summary>
        /// Get the current Media Access Control (MAC) address.
        /// </summary>
        public MAC_Address CurrentMacAddress { get => _mac; set => _mac = value; }

        internal string _version = null;
        private MAC_Address _mac = null;
        private string _name = null;

        /// <summary>
        /// Get the current local name of the unit.
        /// </summary>
        public string CurrentName { get => _name; }

        /// <summary>
        /// Set or get radio channel. 
        /// </summary>
        /// <value>
        /// An unsigned short (16 bit) value containing the channel, or null if value is to be read.
        /// </value>
        public ushort? Channel
        {
            get
            {
                // A read sends the channel command without data, because SetRFChannel adds a data
                // byte only for channels 11 and up.
                _channel = SetRFChannel(0);
                return _channel;
            }
            set
            {
                // A null value passes this check, since comparisons with null are false.
                // SetRFChannel then only reads the channel.
                if (value < 11 || value > 26)
                    throw new BaseStationException("Invalid channel specified. Allowed range 11...26", this);

                bool setchange = false;
                if (_channel != value) setchange = true;

                _channel = SetRFChannel(value);

                // The reset event, which disconnects and reconnects after 5 s, follows only when
                // the value changed and the station's reply equals the new value.
                if (setchange && _channel == value)
                {
                    // Reset the base station is required
                    OnBaseStationResetEvent();
                }
            }
        }
        private ushort SetRFChannel(ushort? new_channel)
        {
            // Without data the command reads; with one data byte it sets that channel. Either way,
            // the first reply byte is the channel in effect.
            BaseStationCmd cmd = new BaseStationCmd(BsCmdId.RF_CHANNEL);
            // Set specified RF channel
            if ((new_channel ?? 0) >= 11)
            {
                cmd.Data = new byte[1];
                cmd.Data[0] = (byte)new_channel.Value;
            }
            byte[] rsp;
            if ((rsp = SendAndWaitForResponse(cmd, ResponseTimeout)) == null)
                throw new BaseStationException("Channel: No response from base station!", this);

            // Get RF channel
            return rsp[0];
        }
        /// <summary>
        /// Set or get PAN Id
        /// </summary>
        /// <value>
        /// An unsigned short (16 bit) value containing the PAN ID, or null if PAN ID is to be read.
        /// </value>
        public ushort? PanId
        {
            get
            {
                _panId = SetPanId(0xFFFF);
                return _panId;
            }
            set
            {
                // 0xFFFF is the read marker in SetPanId, so it cannot be set, and null is refused
                // as well.
                if (value == null || value == 0xFFFF)
                    throw new BaseStationException("Invalid PAN ID specified", this);

                bool setchange = false;
                if (_panId != value) setchange = true;

                _panId = SetPanId((ushort)value);

                if (setchange && _panId == value)
                {
                    // Reset the base station is required
                    OnBaseStationResetEvent();
                }
            }
        }

        private ushort SetPanId(ushort new_panid)
        {

            // 0xFFFF sends no data and only reads. Any other value goes out big-endian. Reply
            // bytes 12 34 decode to 0x1234.
            ushort panId = 0xFFFF;
            BaseStationCmd cmd = new BaseStationCmd(BsCmdId.PAN_ID);
            // Set specified PAN id
            if (new_panid != 0xFFFF)
            {
                cmd.Data = new byte[2];
                cmd.Data[0] = (byte)(new_panid >> 8);
                cmd.Data[1] = (byte)new_panid;
            }
            byte[] rsp;
            if ((rsp = SendAndWaitForResponse(cmd, ResponseTimeout)) == null)
                throw new BaseStationException("PanId: No response from base station!", this);
            panId = rsp[0];
            panId *= 256;
            panId += rsp[1];
            // Get PAN ID
            return (panId);

        }

        /// <summary>
        /// Set or get LAN Id.
        /// </summary>
        /// <value>
        /// An unsigned short (16 bit) value containing the LAN ID, or null if LAN ID is to be read.
        /// </value>
        public ushort? LanId
        {
            get
            {
                _lanId = SetLanId(0xFFFF);
                return _lanId;
            }
            set
            {
                if (value == null || value == 0xFFFF)
                    throw new BaseStationException("Invalid LAN ID specified", this);

                bool setchange = false;
                if (_lanId != value) setchange = true;

                _lanId = SetLanId((ushort)value);

                if (setchange && _lanId == value)
                {
                    // Reset the base station is required
                    OnBaseStationResetEvent();
                }
            }
        }

        private ushort SetLanId(ushort new_lanid)
        {
            // Old firmware skips the station and returns 0. LanId then reads 0, and a set never
            // matches its value, so no reset event follows.
            if (!EbsVersionCheck("0014c", null))
                return 0;

            ushort lanId = 0xFFFF;
            BaseStationCmd cmd = new BaseStationCmd(BsCmdId.LAN_ID);
            // Set specified LAN id
            if (new_lanid != 0xFFFF)
            {
                cmd.Data = new byte[2];
                cmd.Data[0] = (byte)(new_lanid >> 8);
                cmd.Data[1] = (byte)new_lanid;
            }
            byte[] rsp;
            if ((rsp = SendAndWaitForResponse(cmd, ResponseTimeout)) == null)
                throw new BaseStationException("LanId: No response from base station!", this);
            // Same big-endian decoding as SetPanId, written as a shift.
            lanId = rsp[0];
            lanId <<= 8;
            lanId += rsp[1];
            // Get LAN ID
            return (lanId);
        }

        /// <summary>
        /// Set or get local name.
        /// </summary>
        public string Name
        {
            get
            {
                _name = GetLocalName();
                return _name;
            }
            set
            {
                _name = SetLocalName(value);
            }
        }

        private string GetLocalName()
        {
            StringBuilder name = new StringBuilder("");
            BaseStationCmd cmd = new BaseStationCmd(BsCmdId.LOCAL_NAME);

            byte[] rsp;
            if ((rsp = SendAndWaitForResponse(cmd, ResponseTimeout)) == null)
                throw new BaseStationException("Name: No response from base station!", this);

            // Each reply byte becomes one character, so only character values up to 255
            // round-trip.
            name = new StringBuilder(rsp.Length);
            foreach (byte b in rsp)
                name.Append((char)b);

            return name.ToString();
        }

        private string SetLocalName(string new_name)
        {
            if (new_name == null)
                return null;

            StringBuilder name = new StringBuilder("");
            BaseStationCmd cmd = new BaseStationCmd(BsCmdId.LOCAL_NAME);

            // Set specified local name
            cmd.Data = new byte[new_name.Length];
            int i = 0;
            foreach (char c in new_name)
            {
                // Each character is cut to its low byte, so a name with characters above 255 goes
                // out altered. The station's reply, not the given text, becomes the cached name.
                cmd.Data[i++] = (byte)c;
            }

            byte[] rsp;
            if ((rsp = SendAndWaitForResponse(cmd, ResponseTimeout)) == null)
                throw new BaseStationException("Name: No response from base station!", this);

            name = new StringBuilder(rsp.Length);
            foreach (byte b in rsp)
                name.Append((char)b);

            return name.ToString();
        }
        MAC_Address SetMac(MAC_Address mac)
        {
            // When Port is 68 the station is not asked. A write returns the given MAC, and a read
            // returns the cached one.
            if (Port == 68)
                return mac == null ? _mac : mac;

            if (mac == null && FastMac)
            {
                //First: lets read the MAC address from ARP table
                try
                {
                    // Use the Ping function to get the physical address.

                    IPInfo info = IPInfo.GetIPInfo(this.IpAddress, null);
                    // A null result or an exception from the ARP lookup falls through to asking
                    // the station.
                    if (info != null)
                    {
                        return new MAC_Address(info.MacAddress);
                    }
                }
                catch (Exception ex)
                {
                    EslNetworkController.LogMessage(this, ex.Message);
                }
                // We failed to get the MAC via ARP cache, get it the hard way...
            }

            BaseStationCmd cmd = new BaseStationCmd(BsCmdId.MAC_ADDRESS);
            // Set specified MAC
            if (mac != null)
            {
                // A write sends the MAC in an 8-byte payload and turns off the ARP shortcut for
                // later reads.
                cmd.Data = new byte[8];
                mac.CopyTo(cmd.Data, 0);
                FastMac = false;
            }
            byte[] rsp;
            if ((rsp = SendAndWaitForResponse(cmd, ResponseTimeout)) == null)
                throw new BaseStationException("Mac: No response from base station!", this);

            // The MAC property caches the returned value in _mac.
            return new MAC_Address(rsp, 0);
        }

        /// <summary>
        /// Set or get MAC address of wireless node.
        /// </summary>
        public MAC_Address MAC { get { _mac = SetMac(null); return _mac; } set { _mac = SetMac(value); } }
        
        /// <summary>
        /// Labels known to this station, keyed by their 64-bit MAC. Each access goes through
        /// Monitor on the dictionary itself.
        /// </summary>
        private readonly Dictionary<ulong, EslLabel> _LabelList = new Dictionary<ulong, EslLabel>(100);

        /// <summary>
        /// Number of associated labels
        /// </summary>
        public int Count
        {
            get
            {
                int cnt;
                try { Monitor.Enter(_LabelList); cnt = _LabelList.Count; }

                finally { Monitor.Exit(_LabelList); }
                return cnt;
            }
        }

        /// <summary>
        /// Requests free heap memory from the base station
        /// Firmware .
        /// </summary>
        public int HeapMemoryLeft { get { if (!EbsVersionCheck("0013p", null)) return 0; return RequestMemoryStats(); } }

        /// <summary>
        /// Server used by the BOOTP update path. Stop and BeginFirmwareUpdate abort it.
        /// </summary>
        private bootp_server BootpServer = null;
        /// <summary>
        /// Memory figures reported with image update requests. ImageUpdateRequest spends MemoryLeft
        /// locally to decide whether image data can go out at once.
        /// </summary>
        private uint MemoryShortage = 0;
        private uint MemoryLeft = 0;
        /// <summary>
        /// 
        /// Send a purge command to the base station
        /// This will remove all cmds pertaining to all labels
        /// that was queued in the radio
        /// 
        /// </summary>
        public void Purge()
        {
            EslNetworkController.LogMessage(this, "Purge()");
            Purge(null);
        }

        internal void Purge(RfEslLabel esl)
        {
            int i = 0;
            BaseStationCmd cmd = new BaseStationCmd(BsCmdId.PURGE);
            EslNetworkController.LogMessage(this, esl, "Purge()");

            // For one label, its queued commands are dropped first. A purge then goes out: as a
            // station command carrying the MAC on firmware below "0025"/"0057", or as an ESL purge
            // command on newer firmware. Neither form is awaited. The label also leaves the
            // firmware list, and its wait flags and firmware-dirty mark are cleared.
            if (esl != null)
            {
                lock (txQueu)
                {
                    txQueu.Purge(esl.MAC);
                }
                if (!EbsVersionCheck("0025", "0057"))
                {
                    cmd.Data = new byte[8];
                    BinArray.WriteMAC(cmd.Data, esl.MAC, ref i);
                    // Clears a pending reply signal before the purge is queued; the purge's own
                    // reply is not awaited here.
                    rxBsEvent.Reset();

                    lock (txQueu)
                    {
                        txQueu.Enqueue(cmd);
                    }
                }
                else
                {
                    EslCmd ecmd = new EslCmd(esl.MAC, EslCmdId.PURGE_CMD);
                    lock (txQueu)
                    {
                        txQueu.Enqueue(ecmd);
                    }
                }

                if (FirmwareUpdateList.ContainsKey(esl.MAC64))
                    FirmwareUpdateList.Remove(esl.MAC64);

                esl.WaitResponse = 0;
                esl.IsFirmwareDirty = false;
            }
            else
            {
                // Whole-station purge. The transmit queue is emptied, which discards commands
                // still waiting for any label, and the purge command is then queued.
                lock (txQueu)
                {
                    txQueu.Clear();
                }
                rxBsEvent.Reset();
                lock (txQueu)
                {
                    txQueu.Enqueue(cmd);
                }
            }
        }
        /// <summary>
        /// 
        /// Activates energy scanning over all radio channels.
        /// This is used to decide wich channel to use for communication. 
        /// This command returns a list of energy levels. 
        /// The base station has to reboot for a channel change to take effect.
        ///
        /// </summary>
        /// <param name="data"></param>
        /// <returns>success</returns>
        public bool Scan(ref byte[] data)
        {
            return Scan(11, 26, ref data);
        }
        /// <summary>
        /// 
        /// Activates energy scanning over all radio channels in the range
        /// This is used to decide wich channel to use for communication. 
        /// This command returns a list of energy levels. 
        /// The base station has to reboot for a channel change to take effect.
        ///
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <param name="data"></param>
        /// <returns>success</returns>
        public bool Scan(int start, int end, ref byte[] data)
        {
            EslNetworkController.LogMessage(this, "Scan(" + start + "," + end + ")");
            int i = 0;
            BaseStationCmd cmd = new BaseStationCmd(BsCmdId.ENERGY_SCAN);
            // A valid range sends a leading 0 followed by the first and last channel; otherwise
            // only the 0 is sent. Scan(11, 26) sends the bytes 00 0B 1A.
            if (start < end)
            {
                cmd.Data = new byte[3];
                BinArray.WriteByte(cmd.Data, 0, ref i);
                BinArray.WriteByte(cmd.Data, (byte)start, ref i);
                BinArray.WriteByte(cmd.Data, (byte)end, ref i);
            }
            else
            {
                cmd.Data = new byte[1];
                BinArray.WriteByte(cmd.Data, 0, ref i);
            }

            byte[] rsp;
            if ((rsp = SendAndWaitForResponse(cmd, ResponseTimeout)) == null)
                return false;
            if (rsp.Length == 0)
                return false;
            else
            {
                // The caller's buffer must be at least as long as the reply. A successful scan
                // also restores the sanity reset count.
                ResetCounter = RESET_COUNTDOWN;
                for (int j = 0; j < rsp.Length; j++)
                    data[j] = rsp[j];
            }
            return true;
        }

        public int ReactivateESLs(bool enable, int time)
        {
            int ret = -1;
            if (!EbsVersionCheck("0014", null))
                return -2;

            EslNetworkController.LogMessage(this, "ReactivateESLs(" + enable + "," + time + ")");

            int i = 0;

            // The single data byte is the time when enabling and 0 when disabling. The method
            // returns the first reply byte, -1 without a usable reply, or -2 on first-family
            // firmware below "0014".
            BaseStationCmd cmd = new BaseStationCmd(BsCmdId.ACTIVATE, 1);
            BinArray.WriteByte(cmd.Data, enable ? (byte)time : (byte)0, ref i);
            byte[] rsp;
            if ((rsp = SendAndWaitForResponse(cmd, ResponseTimeout)) != null && rsp.Length != 0)
            {
                ret = rsp[0];
                ResetCounter = RESET_COUNTDOWN;
            }

            // Disabling, or enabling with a time of 0, is followed by a reset event. That event
            // marks the station disconnected and reconnects after 5 s.
            if (!enable || time == 0)
            {
                OnBaseStationResetEvent();
            }

            return ret;
        }

        public int ReactivateESLs(bool enable, int time, MAC_Address RangeStart, MAC_Address RangeEnd, EslVariant Variant)
        {
            int ret = -1;
            if (!EbsVersionCheck("0014", null))
                return -2;

            // Range reactivation has two more gates. It returns -3 on firmware below
            // "0021"/"0054", and -4 while no LAN id has been read or set through LanId, because
            // the id goes into the payload.
            if (!EbsVersionCheck("0021", "0054"))
                return -3;

            if (!_lanId.HasValue)
                return -4;

            EslNetworkController.LogMessage(this, "ReactivateESLs(" + enable + "," + time + "," + RangeStart + "," + RangeEnd + "," + Variant + ")");

            int i = 0;
            BaseStationCmd cmd;
            if (!enable)
            {
                cmd = new BaseStationCmd(BsCmdId.ACTIVATE, 1);
                BinArray.WriteByte(cmd.Data, 0, ref i);
            }
            else
            {
                cmd = new BaseStationCmd(BsCmdId.ACTIVATE, ACTIVATE_DATA_LENGTH);
                BinArray.WriteByte(cmd.Data, (byte)time, ref i);
                // Only the first character of the variant's short name is sent.
                BinArray.WriteByte(cmd.Data, (byte)Variant.ToShortString()[0], ref i);
                BinArray.WriteUInt16(cmd.Data, (ushort)_lanId, ref i);
                RangeStart.CopyToRev(cmd.Data, ref i);
                RangeEnd.CopyToRev(cmd.Data, ref i);
            }
            byte[] rsp;
            if ((rsp = SendAndWaitForResponse(cmd, ResponseTimeout)) != null && rsp.Length != 0)
                ret = rsp[0];

            if (!enable || time == 0)
            {
                OnBaseStationResetEvent();
            }

            return ret;
        }

        public int RfTestmode(ushort time, byte channel, RfTestMode mode)
        {
            return RfTestmode(time, channel, mode, 0, 0);
        }
        public int RfTestmode(ushort time, byte channel, RfTestMode mode, byte on_time, byte off_time)
        {

            EslNetworkController.LogMessage(this, "RfTestmode(" + time + "," + channel + "," + mode + ")");

            int i = 0;

            BaseStationCmd cmd;

            // The 6-byte form with on and off times is used only for TX_NONSTOP_RANDOM with both
            // times non-zero. Otherwise 4 bytes carry channel, time and mode, and any on/off times
            // are ignored.
            if (mode != RfTestMode.TX_NONSTOP_RANDOM || on_time == 0 || off_time == 0)
            {
                cmd = new BaseStationCmd(BsCmdId.RF_TEST, 4);
                BinArray.WriteByte(cmd.Data, channel, ref i);
                BinArray.WriteUInt16(cmd.Data, time, ref i);
                BinArray.WriteByte(cmd.Data, (byte)mode, ref i);
            }
            else
            {
                cmd = new BaseStationCmd(BsCmdId.RF_TEST, 6);
                BinArray.WriteByte(cmd.Data, channel, ref i);
                BinArray.WriteUInt16(cmd.Data, time, ref i);
                BinArray.WriteByte(cmd.Data, (byte)mode, ref i);
                BinArray.WriteByte(cmd.Data, on_time, ref i);
                BinArray.WriteByte(cmd.Data, off_time, ref i);
            }
            byte[] rsp;
            if ((rsp = SendAndWaitForResponse(cmd, ResponseTimeout)) == null || rsp.Length == 0)
                return -1;

            // A reply makes every known label disassociate locally before the first reply byte is
            // returned. -1 means no usable reply.
            DisassociateAllLabels();
            return rsp[0];
        }

        public int RequestMemoryStats()
        {
            EslNetworkController.LogMessage(this, "RequestMemoryStats()");
            int heap = 0;
            BaseStationCmd cmd = new BaseStationCmd(BsCmdId.MEMORY_STATS, 0);
            byte[] rsp;
            if ((rsp = SendAndWaitForResponse(cmd, ResponseTimeout)) == null || rsp.Length < 4)
                return -1;

            // Four reply bytes form a big-endian number: 00 01 00 00 gives 65536. Fewer than four
            // bytes, or no reply, yields -1.
            heap = rsp[0] << 24;
            heap |= rsp[1] << 16;
            heap |= rsp[2] << 8;
            heap |= rsp[3];

            return heap;
        }

        bool SendEslFirmwareUpdatePacket(int seq, byte[] data, int length)
        {
            bool rc = false;
            int i = 0;
            int cnt = 5;

            // The payload is one sequence byte followed by the whole data buffer, not only length
            // bytes, so every packet has the same size.
            BaseStationCmd cmd = new BaseStationCmd(BsCmdId.SOFTWARE_DATA, data.Length + 1);
            int pos = 0;
            BinArray.WriteByte(cmd.Data, (byte)seq, ref pos);

            while (i < length)
            {
                cmd.Data[pos + i] = data[i];
                i++;
            }
            // The unused tail after length is filled with 0xFF. With a 1024-byte buffer holding
            // 100 bytes of data, bytes 100 to 1023 become 0xFF.
            if (length < data.Length)
            {
                while (i < data.Length)
                {
                    cmd.Data[pos + i] = 0xFF;
                    i++;
                }
            }

            // Up to five attempts are made, each waiting ResponseTimeout. Any reply carrying the
            // same command id counts as acknowledged. After five failures cnt ends at -1 and the
            // method throws, so it either returns true or throws.
            while (cnt-- != 0)
            {
                if (SendAndWaitForResponse(cmd, ResponseTimeout) != null)
                {
                    rc = true;
                    break;
                }
            }
            if (cnt < 0 && !rc)
                throw new BaseStationException("Firmware update: No response from base station!", this);

            return rc;
        }
        internal bool BaseStationFirmwareUpdate()
        {
            // Nothing is sent when Port is 68 or the link is down, and the call still reports
            // success.
            if (Port == 68)
                return true;
            if (!Connected)
                return true;

            EslNetworkController.LogMessage(this, "BaseStationFirmwareUpdate()");
            BaseStationCmd cmd = new BaseStationCmd(BsCmdId.SOFTWARE_EXECUTE);
            // Sent after the last data packet. The result is true when the station replies.
            return (SendAndWaitForResponse(cmd, ResponseTimeout) != null);
        }
        private byte[] SendAndWaitForResponse(BaseStationCmd cmd, int timeout)
        {
            // Clears a stale signal, so a reply left over from an earlier command does not end
            // this wait at once.
            rxBsEvent.Reset();
            lock (txQueu)
            {
                txQueu.Enqueue(cmd);
            }
            if (rxBsEvent.WaitOne(timeout))
            {
                // A reply with another command id yields null without a timeout event. A matching
                // reply has its data copied out of the shared slot and marks the station
                // connected.
                if (rxBsResponse.CmdId == cmd.CmdId)
                {
                    byte[] data = new byte[rxBsResponse.Data.Length];
                    Array.Copy(rxBsResponse.Data, data, data.Length);
                    OnBaseStationConnectionEvent(true);
                    return data;
                }
                else
                    return null;
            }
            else
            {
                // No reply within the timeout counts as a lost station. The timeout event marks it
                // disconnected, which disassociates every label if it was connected, and resets
                // the counters.
                OnBaseStationTimeoutEvent(cmd.CmdId);
                rxBsEvent.Reset();
                return null;
            }
        }

        /// <summary>
        /// Hex upload. The file is validated and then sent in sequenced data packets, with progress
        /// reported after each one. A file whose version starts with a station family prefix is
        /// then executed on the station. Any other file is kept in _FirmwareLoaded as label
        /// firmware for OnPollEvent to offer. Failures after parameter extraction report
        /// UploadError through CallUpdateProgressCallBack.
        /// </summary>
        private void DoSendFirmwareUpdate(object param)
        {
            EslNetworkController.LogMessage(this, "DoSendFirmwareUpdate()");
            FirmwareUpdateParams p;
            try
            {
                // A wrong argument type is only logged. No progress callback runs, since none is
                // known yet.
                FirmwareUpdateThreadParams parameters = (FirmwareUpdateThreadParams)param;
                this.UpdateProgressCallBack = parameters.UpdateProgress;
                p = parameters.Params;
            }
            catch (Exception ex)
            {
                EslNetworkController.LogException(this, "Firmware Update: " + ex.Message);
                return;
            }
            try
            {
                IntellHexReader reader = new IntellHexReader(p.FileName, 0);

                if (reader.Status != FirmwareUpdateState.FirmwareFileValid)
                {
                    p.Message = reader.Message;
                    p.Status = reader.Status;
                    CallUpdateProgressCallBack(p, FirmwareUpdateState.UploadError, 0);
                    return;
                }

                List<string> validPrefixes = new List<string> { "IB", "IR", "IL", "IS", "IY", "IZ" };
                // The file must decode to a known variant, and its version must begin with one of
                // these two-letter prefixes.
                if (reader.vInfo.Variant == EslVariant.UNKNOWN || !validPrefixes.Contains(reader.Version.Substring(0,2)))
                {
                    p.Message = "Firmware file not compatible";
                    CallUpdateProgressCallBack(p, FirmwareUpdateState.UploadError, 0);
                    return;
                }

                p.Version = reader.Version;
                // Cleared before sending, so a failed upload leaves no label firmware to offer.
                _FirmwareLoaded = null;

                uint StartOffset = reader.StartOffset;
                uint offset = StartOffset;
                uint lCount = 0;
                // The packet limit is masked to bits 2 to 11, which rounds values under 4096 down
                // to a multiple of 4. A limit of 250 gives 248.
                uint MaxPacketSize = (uint)(new EslCmd(false).MaxPacketSize & 0xFFC);
                byte[] data = new byte[MaxPacketSize];
                int seq = 0;

                while (offset < reader.TopAddress)
                {
                    lCount = reader.TopAddress - offset;
                    // Each packet takes up to MaxPacketSize bytes starting at offset. The last
                    // packet may be shorter, and SendEslFirmwareUpdatePacket pads it.
                    uint length = lCount < MaxPacketSize ? lCount : MaxPacketSize;
                    reader.CopyTo(data, 0, offset, length);
                    offset += length;
                    if (!SendEslFirmwareUpdatePacket(seq, data, (int)length))
                    {
                        CallUpdateProgressCallBack(p, FirmwareUpdateState.UploadError, 0);
                        return;
                    }
                    // Sequence numbers run 0, 1, ..., 255 and then continue at 1, so 0 appears
                    // only on the first packet.
                    if (seq++ == 255)
                        seq = 1;
                    // Percentage of the address range sent so far. A start of 0x1000, a top of
                    // 0x3000 and an offset of 0x2000 give 50.
                    float progress = (float)(offset - StartOffset) / (reader.TopAddress - StartOffset) * 100;
                    if (progress > 100)
                        progress = 100;
                    CallUpdateProgressCallBack(p, FirmwareUpdateState.UploadProgress, (uint)progress);
                }
                // Versions starting with "IBC", "IBM" or "IBU" are station firmware and are
                // executed at once through SOFTWARE_EXECUTE.
                if (p.Version.Length != 0 && (p.Version.Substring(0, 3).Equals("IBC") || p.Version.Substring(0, 3).Equals("IBM") || p.Version.Substring(0, 3).Equals("IBU")))
                {
                    if (BaseStationFirmwareUpdate())
                    {
                        EslNetworkController.LogMessage(this, "Firmware update completed!");
                        CallUpdateProgressCallBack(p, FirmwareUpdateState.UploadFirmwareComplete, 100);
                                    }
                    else
                    {
                        p.Message = "Firmware update failed!";
                        CallUpdateProgressCallBack(p, FirmwareUpdateState.UploadError, 0);
                    }
                }
                else
                {
                    EslNetworkController.LogMessage(this, "Firmware update loaded!");
                    _FirmwareLoaded = p.Version;
                    CallUpdateProgressCallBack(p, FirmwareUpdateState.UploadFirmwareComplete, 100);
                }
            }
            catch (ThreadAbortException t)
            {
                // A thread abort reports UploadAborted. Other exceptions end as UploadError,
                // including an interrupt from Stop or BeginFirmwareUpdate while a reply is
                // awaited.
                p.Message = "Aborted: " + t.Message;
                CallUpdateProgressCallBack(p, FirmwareUpdateState.UploadAborted, 0);
            }
            catch (Exception ex)
            {
                p.Message = ex.Message;
                CallUpdateProgressCallBack(p, FirmwareUpdateState.UploadError, 0);
            }
        }
        /// <summary>
        /// Picks a local adapter's MAC. An IPv4 address on the station's subnet wins, and a later
        /// matching adapter replaces an earlier one. If no adapter matches, the first non-loopback
        /// IPv4 adapter found is used.
        /// </summary>
        internal byte[] GetLocalMacAddress()
        {
            PhysicalAddress pa = null;
            try
            {
                NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();

                foreach (NetworkInterface ni in adapters)
                {
                    if (ni.OperationalStatus == OperationalStatus.Up)
                    {
                        foreach (UnicastIPAddressInformation uni in ni.GetIPProperties().UnicastAddresses)
                        {
                            if (uni.Address.AddressFamily == AddressFamily.InterNetwork && !uni.Address.ToString().Equals("127.0.0.1"))
                            {
                                byte[] bAdapter = uni.Address.GetAddressBytes();
                                byte[] bMask = uni.IPv4Mask.GetAddressBytes();
                                // IpAddress must be set. An adapter matches when every address
                                // byte ANDed with its mask equals the station's byte under the
                                // same mask.
                                byte[] bBase = this.IpAddress.GetAddressBytes();
                                int i = 0;
                                for (; i < bAdapter.Length; i++)
                                {
                                    if ((bAdapter[i] & bMask[i]) != (bBase[i] & bMask[i]))
                                    {
                                        break;
                                    }
                                }
                                if (i == bAdapter.Length)
                                {
                                    pa = ni.GetPhysicalAddress();
                                    break;
                                }
                                if (pa == null)
                                    pa = ni.GetPhysicalAddress();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                EslNetworkController.LogException("GetLocalMacAddress: " + e.Message);
            }
            if (pa != null)
                return pa.GetAddressBytes();
            else
                return null;
        }
        /// <summary>
        /// BOOTP update path. The file's embedded version is checked against the station variant
        /// and a local adapter is chosen. A bootp_server then drives the transfer, using
        /// CallUpdateProgressCallBack for progress. After a successful transfer, a reset event
        /// re-establishes the link after 5 s.
        /// </summary>
        private void DoEbs30FirmwareUpdate(object param) 
        {
            FirmwareUpdateParams p;
            try
            {
                FirmwareUpdateThreadParams parameters = (FirmwareUpdateThreadParams)param;
                this.UpdateProgressCallBack = parameters.UpdateProgress;
                p = parameters.Params;
            }
            catch (Exception ex)
            {
                EslNetworkController.LogException(this, "Firmware update: " + ex.Message);
                return;
            }
            EslNetworkController.LogMessage(this, "DoSendFirmwareUpdate()");

            if (!File.Exists(p.FileName))
            {
                p.Message = p.FileName + " doesn't exist";
                CallUpdateProgressCallBack(p, FirmwareUpdateState.UploadError, 0);
                return;
            }
            try
            {
                FileStream f = File.Open(p.FileName, FileMode.Open);
                byte[] versionBytes = new byte[9];
                // The 9-byte version text is read at offset 288 for EBS30 and at offset 512 for
                // EBS40. Other variants are refused.
                if (Variant == EslBaseStationVariant.EBS30)
                    f.Position = 288;
                else if (Variant == EslBaseStationVariant.EBS40)
                    f.Position = 512;
                else
                {
                    p.Message = "Base station variant unknown";
                    CallUpdateProgressCallBack(p, FirmwareUpdateState.UploadError, 0);
                    f.Close();
                    return;
                }
                f.Read(versionBytes, 0, 9);
                f.Close();
                p.Version = Encoding.ASCII.GetString(versionBytes);
            }
            catch (Exception ex)
            {
                p.Message = "Could not open file (" + ex.Message + ")";
                CallUpdateProgressCallBack(p, FirmwareUpdateState.UploadError, 0);
                return;
            }
            // The version must begin with "IBM" on an EBS30 and with "IBU" on an EBS40.
            if (this.Variant == EslBaseStationVariant.EBS30 && !p.Version.Substring(0, 3).Equals("IBM"))
            {
                p.Message = "File not for EBS30: " + p.FileName;
                CallUpdateProgressCallBack(p, FirmwareUpdateState.UploadError, 0);
                return;
            }
            if (this.Variant == EslBaseStationVariant.EBS40 && !p.Version.Substring(0, 3).Equals("IBU"))
            {
                p.Message = "File not for EBS40: " + p.FileName;
                CallUpdateProgressCallBack(p, FirmwareUpdateState.UploadError, 0);
                return;
            }
            _FirmwareLoaded = null;
            // ips collects local addresses on the station's subnet. uniTarget keeps the first
            // non-loopback IPv4 address of any adapter that is up, for use when no subnet matches.
            List<IPAddress> ips = new List<IPAddress>(0);
            UnicastIPAddressInformation uniTarget = null;
            bool TargetNetworkExists = false;
            try
            {
                NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface ni in adapters)
                {
                    if (ni.OperationalStatus == OperationalStatus.Up)
                    {
                        foreach (UnicastIPAddressInformation uni in ni.GetIPProperties().UnicastAddresses)
                        {
                            if (uni.Address.AddressFamily == AddressFamily.InterNetwork && !uni.Address.ToString().Equals("127.0.0.1"))
                            {
                                byte[] bAdapter = uni.Address.GetAddressBytes();
                                byte[] bMask = uni.IPv4Mask.GetAddressBytes();
                                byte[] bBase = this.IpAddress.GetAddressBytes();
                                int i = 0;
                                for (; i < bAdapter.Length; i++)
                                {
                                    if ((bAdapter[i] & bMask[i]) != (bBase[i] & bMask[i]))
                                    {
                                        break;
                                    }
                                }
                                if (i == bAdapter.Length)
                                {
                                    ips.Add(uni.Address);
                                    TargetNetworkExists = true;
                                }
                                if (uniTarget == null)
                                    uniTarget = uni;
                            }
                        }
                    }
                }

            }
            catch (Exception e)
            {
                EslNetworkController.LogMessage("Error finding local network adapter: " + e.Message);
            }
            if (uniTarget == null)
            {
                p.Message = "Failed to find local network adapter";
                CallUpdateProgressCallBack(p, FirmwareUpdateState.UploadError, 0);
                return;
            }

            bool SubnetError = false;

            #region EBS30 perform firmware update
            try
            {
                // When no adapter is on the station's subnet, firmware from "0018" on still allows
                // the update through the first adapter, and SubnetError adds a hint to later error
                // messages. Older first-family firmware stops here.
                if (ips.Count == 0)
                {
                    if (!EbsVersionCheck("0018",null))
                    {
                        p.Message = "Firmware versions IBMV0017 and lower do not support updating on different subnets";
                        p.Message += "\n\nTo upgrade the firmware, please make sure that the base station ("+ this.IpAddress.ToString() +") and ESL server ("+ uniTarget.Address.ToString() +") are on the same subnet.";
                        CallUpdateProgressCallBack(p, FirmwareUpdateState.UploadError, 0);
                        return;
                    }
                    SubnetError = true;
                    ips.Add(uniTarget.Address);
                }

                MAC_Address mac = this.CurrentMacAddress;
                if (mac != null)
                {
                    // The comm name is split at ':' and its first part is parsed as the station
                    // IP. A failed parse leaves stationIp null.
                    string[] target = this.comm.GetName().Split(new char[] { ':' });
                    // The address given to the BOOTP server is a fixed six-byte value when the
                    // current MAC is zero or equals 0xFFFFFF0000FFFFFF. Otherwise it is taken from
                    // CurrentMacAddress.
                    byte[] stationMac = new byte[6];
                    IPAddress.TryParse(target[0], out var stationIp);
                    //Ethernet connected base stations
                    if (mac.Int64 == 0xFFFFFF0000FFFFFF || mac.Int64 == 0)
                    {
                        //0, 26, 182 Silex
                        stationMac[0] = 0;
                        stationMac[1] = 0x1a;
                        stationMac[2] = 0xb6;
                        stationMac[3] = 0;
                        stationMac[4] = 100;
                        stationMac[5] = 0;
                    }
                    else
                    {
                        this.CurrentMacAddress.CopyTo(stationMac, 0);
                    }
                    this.BootpServer = new bootp_server(this, stationMac, ips[0], stationIp);
                    // Pushes the next keepalive read out to about 60 s while the transfer runs.
                    PingCountdown = PING_INTERVAL * 2;
                    Error_Code res = this.BootpServer.StartBOOTPUpdate(p, new FirmwareUpdateProgress(this.CallUpdateProgressCallBack), TargetNetworkExists);
                    if (res != Error_Code.ERROR_NONE)
                    {
                        if (SubnetError)
                        {
                            p.Message += "\n\nPlease make sure that the base station (" + this.IpAddress.ToString() + ") and ESL server (" + uniTarget.Address.ToString() + ") are on the same subnet.";
                        }
                        CallUpdateProgressCallBack(p, FirmwareUpdateState.UploadError, 0);
                        return;
                    }

                    // Reached only when StartBOOTPUpdate returned ERROR_NONE.
                    CallUpdateProgressCallBack(p, FirmwareUpdateState.UploadFirmwareComplete, 100);

                    OnBaseStationResetEvent();
                }
                else
                {
                    p.Message = "MAC address required for update";
                    CallUpdateProgressCallBack(p, FirmwareUpdateState.UploadError, 0);
                }

            }
            catch (Exception e)
            {
                try
                {
                    p.Message = e.Message;
                    if (SubnetError)
                    {
                        p.Message += "\n\nPlease make sure that the base station (" + this.IpAddress.ToString() + ") and ESL server (" + uniTarget.Address.ToString() + ") are on the same subnet.";
                    }
                    CallUpdateProgressCallBack(p, FirmwareUpdateState.UploadError, 0);
                }
                catch
                {
                    Trace.WriteLine("Firmware update error: " + e.Message);
                }
            } 
            #endregion
        }

        /// <summary>
        /// Any running update is stopped first: its BOOTP server is aborted and its thread
        /// interrupted and awaited. Files ending in .hex, in any case, take the packet path; every
        /// other file takes the BOOTP path. The call returns at once, and results arrive through
        /// UpdateProgress.
        /// </summary>
        public void BeginFirmwareUpdate(string name, FirmwareUpdateProgress UpdateProgress)
        {
            EslNetworkController.LogMessage(this, "BeginFirmwareUpdate(" + name + ")");
            FirmwareUpdateThreadParams parameters = new FirmwareUpdateThreadParams();
            parameters.Params = new FirmwareUpdateParams();
            parameters.Params.FileName = name;
            parameters.Params.BaseStation = this;
            parameters.UpdateProgress = UpdateProgress;

            if (FirmwareUpdateThread != null)
            {
                if (BootpServer != null)
                {
                    BootpServer.Abort();
                    BootpServer = null;
                }
                FirmwareUpdateThread.Interrupt();
                while (FirmwareUpdateThread.IsAlive) Thread.Sleep(1);
                FirmwareUpdateThread = null;
            }

            if (Path.GetExtension(name).ToLower().Equals(".hex"))
            {
                this.FirmwareUpdateThread = new Thread(new ParameterizedThreadStart(this.DoSendFirmwareUpdate));
                FirmwareUpdateThread.Start(parameters);
            }
            else
            {
                this.FirmwareUpdateThread = new Thread(new ParameterizedThreadStart(this.DoEbs30FirmwareUpdate));
                FirmwareUpdateThread.Start(parameters);
            }
        }

        /// <summary>
        /// 
        /// Disassociate all labels currently known 
        /// to the base station
        /// 
        /// </summary>
        public void DisassociateAllLabels()
        {
            // Labels are copied under the lock and disassociated outside it. OnDisassociateEvent
            // takes the same lock to remove each label and raises application events. The outer
            // loop repeats while labels remain, catching any added during a pass.
            while (Count > 0)
            {
                List<EslLabel> todisassociate = new List<EslLabel>();
                try
                {
                    Monitor.Enter(_LabelList);
                    foreach (KeyValuePair<ulong, EslLabel> entry in _LabelList)
                    {
                        todisassociate.Add(entry.Value);
                    }
                }
                finally
                {
                    Monitor.Exit(_LabelList);
                }
                foreach (EslLabel esl in todisassociate)
                {
                    this.OnDisassociateEvent((RfEslLabel)esl);
                }
                todisassociate.Clear();
            }
        }

        /// <summary>
        /// 
        /// Send a request to list all associated eslss 
        /// to the application. Only the WiFi/RF version 
        /// supports this command. The command should be
        /// sent when a new unit connects.
        /// 
        ///	It will generate an error event if the command
        ///	fails to get a response within the time limit.
        /// 
        /// </summary>
        /// <returns>Number of ESLs associated</returns>
        public int RequestEslList()
        {
            // Returns 0 without asking on first-family firmware below "0013k" and during the first
            // 60 s after a disconnect. Otherwise the first two reply bytes form a big-endian
            // count, so 01 02 gives 258. A shorter reply gives 0.
            if (!EbsVersionCheck("0013k", null))
                return 0;
            if (EbsReconnectedTime >= 0 && EbsReconnectedTime <= 60)
                return 0;
            BaseStationCmd cmd = new BaseStationCmd(BsCmdId.REPORT_ALL_ESLS);
            byte[] rsp;
            if ((rsp = SendAndWaitForResponse(cmd, ResponseTimeout)) == null)
                throw new BaseStationException("ESL List: No response from base station!", this);
            if (rsp.Length < 2)
                return 0;

            int num_labels = rsp[0];
            num_labels *= 256;
            num_labels += rsp[1];
            return num_labels;
        }
        /// <summary>
        /// Null until the value is read or written. CurrentDynamicPollIntervals treats unknown as
        /// on.
        /// </summary>
        private bool? _DynamicPollIntervals = null;

        /// 
	    /// Get the current dynamic poll intervals setting
	    /// 
        public bool CurrentDynamicPollIntervals { get => _DynamicPollIntervals ?? true; }

        /// 
	    /// Get or set dynamic poll intervals
	    /// 
        public bool DynamicPollIntervals
        {
            get
            {
                // Any failure, including a missing reply, reads as true and leaves the cached
                // value untouched.
                try
                {
                    _DynamicPollIntervals = SetDynamicPollIntervals(null);
                }
                catch
                {
                    return true;
                }
                return (bool)_DynamicPollIntervals;
            }
            set
            {
                _DynamicPollIntervals = SetDynamicPollIntervals(value);
            }
        }

        public bool SetDynamicPollIntervals(bool? enable)
        {
            // Dynamic poll intervals :0028
            // Remain off "beyond the 75% mark" 0064
            if (!EbsVersionCheck("0028", "0064"))
                return true;

            // Firmware below "0028"/"0064" reports true without asking. A null argument reads the
            // state; otherwise one byte, 1 or 0, sets it. Only a reply whose first byte is 1
            // counts as on.
            BaseStationCmd cmd = new BaseStationCmd(BsCmdId.DYNAMIC_POLL_INT_CMD);
            // Set specified dynamic poll interval state
            if (enable != null)
            {
                cmd.Data = new byte[1];
                cmd.Data[0] = (byte)((bool)enable ? 1 : 0);
            }
            byte[] rsp;
            if ((rsp = SendAndWaitForResponse(cmd, ResponseTimeout)) == null)
                throw new BaseStationException("Dynamic poll interval: No response from base station!", this);
            // Get dynamic poll interval state
            return (rsp.Length != 0 && rsp[0] == 1);
        }

        #region event
        public event EventHandler<EslEventArgs> BaseStationResetEvent;
        public event EventHandler<EslEventArgs> BaseStationTimeoutEvent;
        public event EventHandler<EslEventArgs> BaseStationConnectionEvent;
        public event EventHandler<EslEventArgs> EslAssociateEvent;
        public event EventHandler<EslEventArgs> EslPollEvent;
        public event EventHandler<EslEventArgs> EslReactivateEvent;
        public event EventHandler<EslEventArgs> EslInputEvent;
        public event EventHandler<EslEventArgs> EslCommandEvent;
        public event EventHandler<EslEventArgs> EslRfTestEvent;
        public event EventHandler<EslEventArgs> EslImageVerifyErrorEvent;
        public event EventHandler<EslEventArgs> EslFirmwareUpdateEvent;
        public event EventHandler<EslEventArgs> EslErrorEvent;
        public event EventHandler<EslEventArgs> EslImageUpdateEvent;
        public event EventHandler<EslEventArgs> EslImageUpdateRequestEvent;

        #endregion

        internal void OnCommandCompleteEvent(RfEslLabel e, EslCmdId CmdId, byte[] data)
        {
            EventHandler<EslEventArgs> h = EslCommandEvent;
            EslEventArgs args = new EslEventArgs();

            args.esl = e;

            // The event data is the command id followed by any payload, so id 5 with payload AA BB
            // becomes 05 AA BB.
            byte[] ret_data = new byte[1 + (data != null ? data.Length : 0)];
            ret_data[0] = (byte)CmdId;
            if(data != null)
            Array.Copy(data, 0, ret_data, 1, data.Length);
            args.data = ret_data;

            args.CommandTimeout = false;
            args.InfoChanged = true;
            if (h == null) return;
            h(this, args);
        }
        internal void OnDisassociateEvent(RfEslLabel e)
        {
            try
            {
                // The label leaves the table first. Any pending firmware or image work is then
                // failed with its own event before the disassociation is announced. Exceptions are
                // only traced.
                RemoveFromLabelList(e);

                if (e.IsFirmwareDirty)
                {
                    this.OnEslFirmwareUpdateError(e, EslCmdError.SOFTWARE_UPDATE_ERROR);
                }

                if (e.IsBusy)
                {
                    EslImage image = e.Images.ActiveImage;
                    // The second data byte carries the active image id, so OnImageUpdateError can
                    // dequeue that image.
                    this.OnImageUpdateError(e, EslCmdError.TIMEOUT_ERROR, (image != null) ? new byte[] { 0, image.ImageId } : null);
                }

                // A label already marked deactivated, address-changed or reactivated keeps that
                // state.
                if (e.Status != EslStatus.DEACTIVATED && e.Status != EslStatus.ADDRESS_CHANGED && e.Status != EslStatus.REACTIVATED)
                    e.Status = EslStatus.DISASSOCIATED;

                var h = EslAssociateEvent;
                EslEventArgs args = new EslEventArgs();

                args.esl = e;

                args.Disassociated = true;
                if (h == null)
                    return;
                h(this, args);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("OnDisassociateEvent: " + ex.Message);
            }
        }
        internal void OnAssociateEvent(RfEslLabel e)
        {

            // Polls are counted from zero again after each association, which restarts the verify
            // retry count.
            e.Status = EslStatus.ASSOCIATED;
            e.PollsReceived = 0;

            EventHandler<EslEventArgs> h = EslAssociateEvent;
            EslEventArgs args = new EslEventArgs();

            args.esl = e;

            args.Associated = true;
            if (h == null)
                return;
            h(this, args);
        }
        internal void OnPollEvent(RfEslLabel e)
        {
            e.PollsReceived = (e.PollsReceived + 1);

            if (e.ForwardPolls)
            {
                EventHandler<EslEventArgs> ph = EslPollEvent;
                EslEventArgs pargs = new EslEventArgs();

                pargs.esl = e;
                pargs.PollReceived = true;
                if (ph == null)
                {
                }
                else
                    ph(this, pargs);
            }

            // Work is chosen in priority order: firmware the label is waiting for, then a mismatch
            // check during a running label firmware update, then pending images. A firmware-dirty
            // label is offered the loaded firmware only while no station update runs. It must
            // match FirmwareVariantLoaded under VARIANT_COMPARE_MASK, or be in its boot loader
            // with the same type bits; otherwise it gets IMAGE_CONTENT_ERROR.
            if (e.IsFirmwareDirty && !e.IsFirmwareBusy && UpdateProgressCallBack == null)
            {
                if (HasFirmwareLoaded && ((((int)e.Variant & VARIANT_COMPARE_MASK) == ((int)FirmwareVariantLoaded & VARIANT_COMPARE_MASK))
                                                    || (e.IsBootLoader && ((int)e.Variant & VARIANT_TYPE_MASK) == ((int)FirmwareVariantLoaded & VARIANT_TYPE_MASK))))
                {
                    FirmwareUpdateRequest(e);
                }
                else
                {
                    OnEslFirmwareUpdateError(e, EslCmdError.IMAGE_CONTENT_ERROR);
                }
            }
            else if(e.IsFirmwareBusy && HasFirmwareLoaded)
            {
                // A label already taking firmware is failed and purged only when both tests fail:
                // the masked variants differ, and it is in its boot loader with different type
                // bits.
                if (((((int)e.Variant & VARIANT_COMPARE_MASK) != ((int)FirmwareVariantLoaded & VARIANT_COMPARE_MASK))
                                                    && (e.IsBootLoader && !(((int)e.Variant & VARIANT_TYPE_MASK) == ((int)FirmwareVariantLoaded & VARIANT_TYPE_MASK)))))
                {
                    OnEslFirmwareUpdateError(e, EslCmdError.IMAGE_CONTENT_ERROR);
                    Purge(e);
                }
            }
            else if (e.IsPending)
            {
                // A pending, idle label asks for image data unless its firmware is busy. A busy
                // label has its verify retried.
                if (!e.IsBusy)
                {
                    if (!e.IsFirmwareBusy)
                    {
                        ImageUpdateRequest(e, e.DoRefresh);
                    }
                }
                else
                {
                    EslImage image;
                    if (((e.WaitResponse & EslCmdFlag.VerifyImage) != 0) || e.PollsReceived == RETRY_VERIFY_POLL_INTERVALS)
                    {
                        e.PollsReceived = RETRY_VERIFY_POLL_INTERVALS;
                        image = e.Images.ActiveImage;
                        e.WaitResponse &= ~EslCmdFlag.VerifyImage;
                        if (image != null && image.ImagePacketList != null)
                        {
                            // The retry uses VERIFY_N_REFRESH only when the active image is the
                            // last one and a refresh is wanted.
                            byte image_id = e.Images.LastImageId;

                            EslNetworkController.LogMessage(e, "Retry Verify on image: " + image.ImageId);
                            e.RequestImageAction((ushort)image.ImagePacketList.Count, image.ImageId,
                                                    (image.ImageId == image_id && e.DoRefresh) ? EslCmdId.VERIFY_N_REFRESH : EslCmdId.VERIFY_IMAGE,
                                                    image.LedOptions, image.LedPeriod, image.LedDutyCycle);

                        }
                    }
                }
            }
        }
        internal void OnReactivateEvent(RfEslLabel e)
        {
            EventHandler<EslEventArgs> h = EslReactivateEvent;
            e.Status = EslStatus.REACTIVATED;

            EslEventArgs args = new EslEventArgs();

            args.esl = e;

            args.Reactivated = true;
            if (h == null)
                return;
            h(this, args);
        }
        internal void OnInputEvent(RfEslLabel e, byte[] data)
        {
            Trace.WriteLine(CurrentMacAddress + ": InputEvent " + DateTime.Now.ToLongTimeString() + ":" + DateTime.Now.Millisecond);
            EventHandler<EslEventArgs> h = EslInputEvent;
            if (h != null)
            {
                // The status change and the event happen only when someone subscribes to
                // EslInputEvent.
                e.Status = EslStatus.INPUT_RECEIVED;

                EslEventArgs args = new EslEventArgs();

                args.esl = e;

                args.data = data;

                args.InputReceived = true;
                h(this, args);
            }
        }
        internal void OnEncryptedInputEvent(RfEslLabel e, byte[] data)
        {
            Trace.WriteLine(CurrentMacAddress + ": InputEvent(Encrypted) " + DateTime.Now.ToLongTimeString() + ":" + DateTime.Now.Millisecond);
            EventHandler<EslEventArgs> h = EslInputEvent;
            if (h != null)
            {
                // Same as OnInputEvent, except that the event carries ENCRYPTED_CONTENT in error
                // next to the unchanged data.
                e.Status = EslStatus.INPUT_RECEIVED;

                EslEventArgs args = new EslEventArgs();
                args.error = EslCmdError.ENCRYPTED_CONTENT;
                args.esl = e;
                args.data = data;
                args.InputReceived = true;
                h(this, args);
            }
        }

        #region timeout / reconnect


        internal void OnPollTimeOut(RfEslLabel e)
        {
            // Reported through the associate event with both PollTimeout and Disassociated set.
            // The label stays in the table here.
            EslNetworkController.LogMessage(e, "OnPollTimeOut()");

            EventHandler<EslEventArgs> h = EslAssociateEvent;
            EslEventArgs args = new EslEventArgs();

            args.esl = e;

            args.PollTimeout = true;
            args.Disassociated = true;
            if (h == null)
                return;
            h(this, args);
        }
        internal void OnCommandTimeout(RfEslLabel e)
        {
            EventHandler<EslEventArgs> h = EslCommandEvent;
            EslEventArgs args = new EslEventArgs();

            args.esl = e;
            args.CommandTimeout = true;
            e.Status = EslStatus.COMMAND_TIMEOUT;

            if (h == null)
                return;
            h(this, args);
        }
        #endregion

        /// <summary>
        /// 
        /// Processes a RF TEST command arrived from a unit. 
        /// The data arriving is passed on to the application.
        /// 
        /// </summary>
        /// <param name="esl">who sent it</param>
        /// <param name="rf_test_data">The arrived data.</param>
        internal void OnRfTestCommand(RfEslLabel esl, byte[] rf_test_data)
        {
            if (rf_test_data == null || rf_test_data.Length == 0)
                return;

            // The payload is logged as hex digits only when message logging is on.
            if (Config.LogMessages)
            {
                StringBuilder s = new StringBuilder();
                s.AppendFormat("OnRfTestCommand(");
                foreach (byte m in rf_test_data)
                    s.AppendFormat("{0:x2}", m);
                s.Append(")");
                EslNetworkController.LogMessage(esl, s.ToString());
            }

            EslEventArgs eventArgs = new EslEventArgs();
            eventArgs.esl = esl;
            eventArgs.data = rf_test_data;
            EslRfTestEvent?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// 
        /// Invoked when an ESL reports an image verify error.
        /// The missing image data is resent if possible, otherwise
        /// the image update is reported as failed.
        /// 
        /// </summary>
        /// <param name="esl">Reporting ESL</param>
        /// <param name="ImageId">Image identifier</param>
        /// <param name="error">Error type</param>
        /// <param name="error_frames">Frames to resend</param>
        internal void OnImageVerifyError(RfEslLabel esl, byte ImageId, EslCmdError error, byte[] error_frames)
        {
            EventHandler<EslEventArgs> h = EslImageVerifyErrorEvent;
            EslEventArgs args = new EslEventArgs();
            args.esl = esl;
            // The label is asked to resend the listed frames. If it cannot, the update fails with
            // IMAGE_ID_ERROR, carrying the reported error and the image id, and no verify-error
            // event is raised.
            if (esl.ResendImageData(ImageId, error_frames))
            {
                EslNetworkController.LogMessage(esl, "OnImageVerifyError(" + ImageId + ")");
                if (h == null)
                {
                }
                else h(this, args);
            }
            else
            {
                this.OnImageUpdateError(esl, EslCmdError.IMAGE_ID_ERROR, new byte[] { (byte)error, ImageId });
            }
        }

        internal void OnImageUpdateError(RfEslLabel e, EslCmdError error, byte[] data)
        {
            // Frees the label's slot in ImageUpdateList, so another image update may start.
            // data[1] is read as the image id to drop. With an error, all queued image commands
            // are purged; with NONE, only the wait flags are cleared.
            e.Status = EslStatus.IMAGE_UPDATE_FAILED;
            EventHandler<EslEventArgs> h = EslImageUpdateEvent;
            EslEventArgs args = new EslEventArgs();
            args.esl = e;
            args.error = error;
            args.data = data;

            if (ImageUpdateList.ContainsKey(e.MAC64))
                ImageUpdateList.Remove(e.MAC64);
            args.ImageUpdateFailed = true;
            if (data != null && data.Length >= 2)
            {
                e.Dequeue(data[1]);
            }


            if (error != EslCmdError.NONE)
                e.Purge(EslCmdType.IMAGE_CMDS);
            else
                e.WaitResponse = 0;

            if (h == null)
                return;
            h(this, args);
        }

        /// <summary>
        /// 
        /// Invoked when a firmware update of an ESL fails.
        /// 
        /// </summary>
        /// <param name="esl">ESL being updated</param>
        /// <param name="error">Error type</param>
        internal void OnEslFirmwareUpdateError(RfEslLabel esl, EslCmdError error)
        {
            // Frees a firmware slot and clears the dirty mark and any pending address change. When
            // nobody listens, the failure is logged as an exception.
            EventHandler<EslEventArgs> h = EslFirmwareUpdateEvent;
            EslEventArgs args = new EslEventArgs();
            args.FirmwareUpdateFailed = true;
            args.esl = esl;
            args.error = error;
            esl.Status = EslStatus.FIRMWARE_UPDATE_FAILED;

            // The update failed, remove this ESL from the image update queue
            if (FirmwareUpdateList.ContainsKey(esl.MAC64))
            {
                FirmwareUpdateList.Remove(esl.MAC64);
            }
            esl.IsFirmwareDirty = false;
            esl.WaitResponse &= ~EslCmdFlag.RequestAddrChange;

            if (h == null)
            {
            }
            else h(this, args);
            if (h != null)
                EslNetworkController.LogMessage(esl, "OnEslFirmwareUpdateError(" + error + ")(" + FirmwareUpdateList.Count + ")");
            else
                EslNetworkController.LogException(esl, "OnEslFirmwareUpdateError(" + error + ")(" + FirmwareUpdateList.Count + ")");
        }

        /// <summary>
        /// 
        /// Invoked when an ESL is queued for a firmware update.
        /// 
        /// </summary>
        /// <param name="esl">ESL to update</param>
        internal void OnEslFirmwareUpdateQueued(RfEslLabel esl)
        {

            EslNetworkController.LogMessage(esl, "OnEslFirmwareUpdateQueued(" + FirmwareUpdateList.Count + ")");
            EventHandler<EslEventArgs> h = EslFirmwareUpdateEvent;
            EslEventArgs args = new EslEventArgs();
            esl.Status = EslStatus.FIRMWARE_UPDATE_STARTED;
            args.FirmwareUpdateQueued = true;
            args.esl = esl;

            // A label already in the list is not added twice. The list size counts against
            // MAX_FIRMWAREUPDATECOUNT.
            if (!FirmwareUpdateList.ContainsKey(esl.MAC64))
                FirmwareUpdateList.Add(esl.MAC64, esl);

            if (h == null)
                return;
            h(this, args);
        }
        internal void OnEslErrorReport(RfEslLabel esl, EslCmdError error, byte[] data)
        {
            EventHandler<EslEventArgs> h = EslErrorEvent;
            EslEventArgs args = new EslEventArgs();
            args.esl = esl;
            args.data = data;
            args.error = error;
            StringBuilder s = new StringBuilder("OnEslErrorReport(" + error.ToString() + ", ");
            // data must not be null. An empty array is logged as "-".
            if (data.Length == 0)
            {
                s.AppendFormat("-");
            }
            else
            {
                foreach (byte b in data)
                {
                    s.AppendFormat("{0:X2}", b);
                }
            }

            if (h == null)
            {
            }
            else h(this, args);
            if (h != null)
                EslNetworkController.LogMessage(esl, s.ToString());
            else
                EslNetworkController.LogException(esl, s.ToString());

        }

        internal void OnImageUpdateEvent(RfEslLabel e, bool done)
        {
            EventHandler<EslEventArgs> h = EslImageUpdateEvent;
            EslEventArgs args = new EslEventArgs();
            // Only a finished update frees the slot. The event is raised either way and needs
            // ImageId to hold a value.
            if (done)
            {
                if (ImageUpdateList.ContainsKey(e.MAC64))
                {
                    ImageUpdateList.Remove(e.MAC64);
                }
            }
            e.Status = EslStatus.IMAGE_UPDATE_COMPLETED;
            e.WaitResponse &= ~EslCmdFlag.VerifyImage;

            args.esl = e;
            args.ImageUpdateCompleted = true;
            args.data = new byte[] { (byte)e.ImageId.Value };
            if (h == null)
                return;
            h(this, args);
        }

        internal void OnImageVerifyingEvent(RfEslLabel e, byte[] data)
        {
            EventHandler<EslEventArgs> h = EslImageUpdateEvent;
            EslEventArgs args = new EslEventArgs();
            e.Status = EslStatus.IMAGE_PROCESSING;
            args.esl = e;
            args.ImageUpdateVerifying = true;
            args.data = data;
            if (h == null)
                return;
            h(this, args);
        }

        /// <summary>
        /// Earliest time for the next image update request. ImageUpdateRequest moves it 5 s ahead,
        /// and any incoming request moves it back to now.
        /// </summary>
        DateTime CurrentImageUpdateRequest = DateTime.UtcNow;
        internal void OnImageUpdateRequestEvent(RfEslLabel e, byte[] data)
        {
            EventHandler<EslEventArgs> h = EslImageUpdateRequestEvent;
            EslEventArgs args = new EslEventArgs();
            int i = 0;
            CurrentImageUpdateRequest = DateTime.UtcNow;
            // Any request from the station counts as traffic, so the keepalive read is postponed.
            PingCountdown = PING_INTERVAL;

            // Four or more bytes carry MemoryShortage, and eight or more also carry MemoryLeft.
            // Shorter data keeps the previous figures.
            if (data != null && data.Length >= 4)  //newer revisions also return the memory status
            {
                MemoryShortage = BinArray.ReadUInt32(data, ref i);
                if (data.Length >= 8)
                    MemoryLeft = BinArray.ReadUInt32(data, ref i);
            }

            // Data is sent only with no shortage and MemoryLeft below 0x8000. Otherwise MemoryLeft
            // is zeroed, so ImageUpdateRequest falls back to asking.
            if (MemoryShortage == 0 && MemoryLeft < 0x8000)
            {
                if (!e.IsBusy)
                {
                    if (!ImageUpdateList.ContainsKey(e.MAC64))
                    {
                        if (!CurrentDynamicPollIntervals)
                        {
                            // A label not yet in the list is refused while the parallel limit is
                            // reached. With dynamic polling off the limit is Count + 1; with it
                            // on, half of Count + 1. In both cases it is also capped by the
                            // seconds since connecting. For example, 9 labels with polling on
                            // allow 5. A refused request returns without raising the event.
                            if (ImageUpdateList.Count >= (int)((Count + 1) * ESL_TO_PARALLEL_IMG_UPDATE_RATIO_HIGH) || ImageUpdateList.Count >= EbsPowerOnTime)
                                return;
                        }
                        else
                        {
                            if (ImageUpdateList.Count >= (int)((Count + 1) * ESL_TO_PARALLEL_IMG_UPDATE_RATIO) || ImageUpdateList.Count >= EbsPowerOnTime)
                                return;
                        }
                    }
                    else {
                        EslNetworkController.LogMessage(e, "Unexpected image status!");
                    }

                    if (MemoryLeft != 0)
                    {
                        // This mirrors the station's memory use for one label, two bytes plus one
                        // per packet, so later requests can be sized locally. Example: 40 packets
                        // reserve 42.
                        // With less left than that, 0 makes the next request ask the station.
                        uint size = (uint)(2 + e.Images.PacketCount); // Pkt length + Pkt count
                        MemoryLeft = size < MemoryLeft ? MemoryLeft - size : 0;
                    }

                    if (!ImageUpdateList.ContainsKey(e.MAC64))
                        ImageUpdateList.Add(e.MAC64, e);

                    // The image is sent in full without asking first. The label stays in
                    // ImageUpdateList until the update completes or fails.
                    e.SendAllImageData(e.DoRefresh);

                }
            }
            else
            {
                // Zeroing the estimate makes ImageUpdateRequest ask before sending again.
                MemoryLeft = 0;
            }
            args.esl = e;

            if (h == null)
                return;
            h(this, args);

        }
        private void OnBaseStationResetEvent()
        {
            OnBaseStationResetEvent(5000);
        }
        /// <summary>
        /// Marks the station disconnected, which disassociates every label if it was connected. It
        /// then arms the reconnect timer to fire after retry_time ms and every retry_time ms after
        /// that. When the timer is null, as after Stop, no reconnect is scheduled.
        /// </summary>
        private void OnBaseStationResetEvent(int retry_time)
        {
            // The base station has reset. The application should display some 
            // sort of message to the user! Then activate automatic reconnect
            this.OnBaseStationConnectionEvent(false);

            EslNetworkController.LogMessage(this, "BaseStation Reset Event");
            if (AutoReconnectTimer != null)
                AutoReconnectTimer.Change(retry_time, retry_time);
        }
        private void OnBaseStationTimeoutEvent(BsCmdId CmdId)
        {

            // We lost connection to the base station. Status can still be read
            // but the application would display and error message to the user.
            // Then take action and try to reconnect!
            OnBaseStationConnectionEvent(false);
            // Counters are reset even when the station was already disconnected. The event data
            // holds the id of the command that timed out.
            ResetCounters();
            EventHandler<EslEventArgs> h = BaseStationTimeoutEvent;
            EslEventArgs args = new EslEventArgs();
            args.error = EslCmdError.TIMEOUT_ERROR;
            args.data = new byte[1];
            args.data[0] = (byte)CmdId;
            if (h == null)
                return;
            h(this, args);
        }
        internal void OnBaseStationConnectionEvent(bool connected)
        {

            // Only state changes act here. EbsPowerOnTime restarts, so parallel image updates ramp
            // up again. On disconnect, the loaded label firmware is dropped, every label is
            // disassociated and the post-disconnect clock starts.
            if (_connected == connected)
                return;

            ResetCounters();
            EbsPowerOnTime = 0;
            _connected = connected;
            if (!connected)
            {
                _FirmwareLoaded = null;
                DisassociateAllLabels();
                EbsReconnectedTime = 0;
            }
            BaseStationConnectionEvent?.Invoke(this, new EslEventArgs());
        }
        internal void OnEslFirmwareUpdateCompleteEvent(RfEslLabel e)
        {
            EventHandler<EslEventArgs> h = EslFirmwareUpdateEvent;
            EslEventArgs args = new EslEventArgs();

            // The update completed, remove this ESL from the image update queue
            if (FirmwareUpdateList.ContainsKey(e.MAC64))
                FirmwareUpdateList.Remove(e.MAC64);

            e.Status = EslStatus.FIRMWARE_UPDATE_COMPLETED;
            // Clearing HasInfo makes UpdatePollInterval skip the label until fresh info arrives.
            e.HasInfo = false;
            e.IsFirmwareDirty = false;
            e.WaitResponse &= ~EslCmdFlag.RequestAddrChange;

            args.esl = e;
            args.FirmwareUpdateCompleted = true;
            args.FirmwareUpdateQueued = false;
            if (h == null)
            {
            }
            else h(this, args);
            if (h != null)
                EslNetworkController.LogMessage(e, "OnEslFirmwareUpdateCompleteEvent(" + FirmwareUpdateList.Count + ")");
            else
                EslNetworkController.LogException(e, "OnEslFirmwareUpdateCompleteEvent(" + FirmwareUpdateList.Count + ")");
        }

        internal void EnqueueCmd(EslCmd cmd)
        {
            lock (txQueu)
            {
                txQueu.Enqueue(cmd);
            }
        }

        /// <summary>
        /// Returns true only when a new image update request went to the label. Data that fits the
        /// local MemoryLeft estimate is sent at once and reports false, as do throttled and capped
        /// cases.
        /// </summary>
        internal bool ImageUpdateRequest(RfEslLabel e, bool refresh)
        {
            if (!e.IsPending || e.IsBusy)
                return false;

            // Before the 5 s throttle expires, a label may proceed only while MemoryLeft still
            // holds an estimate.
            if (DateTime.UtcNow < CurrentImageUpdateRequest && MemoryLeft == 0)
                return false;

            if (!ImageUpdateList.ContainsKey(e.MAC64))
            {
                // The cap applies only while other updates run, so a first update always passes
                // it. With dynamic polling on, the limit is half of Count, which is 4 for 9
                // labels. With it off, the limit is Count + 1. Both are also capped by the seconds
                // since connecting.
                if (ImageUpdateList.Count != 0)
                {
                    if (!CurrentDynamicPollIntervals)
                    {
                        if (ImageUpdateList.Count >= (int)((Count + 1) * ESL_TO_PARALLEL_IMG_UPDATE_RATIO_HIGH) || ImageUpdateList.Count >= EbsPowerOnTime)
                            return false;
                    }
                    else
                    {
                        if (ImageUpdateList.Count >= (int)(Count * ESL_TO_PARALLEL_IMG_UPDATE_RATIO) || ImageUpdateList.Count >= EbsPowerOnTime)
                            return false;
                    }
                }
            }

            uint size = (uint)(2 + e.Images.PacketCount);

            // A label with no image packets fails with IMAGE_CONTENT_ERROR.
            if (size == 2)
            {

                OnImageUpdateError(e, EslCmdError.IMAGE_CONTENT_ERROR, null);
                return false;
            }

            // The size counts two bytes plus one per packet, so 40 packets need 42. That size must
            // be strictly below MemoryLeft for the data to go out directly.
            if (size != 2 && size < MemoryLeft)
            {
                if (!ImageUpdateList.ContainsKey(e.MAC64))
                    ImageUpdateList.Add(e.MAC64, e);

                MemoryLeft -= size;

                e.SendAllImageData(refresh);
                return false;
            }

            if (DateTime.UtcNow < CurrentImageUpdateRequest)
                return false;
            // Requests are otherwise limited to one every 5 s. PollsReceived is zeroed so the
            // verify retry counts from this request.
            CurrentImageUpdateRequest = DateTime.UtcNow.AddSeconds(5);

            e.RequestImageUpdate();
            e.PollsReceived = 0;
            return true;
        }

        /// <summary>
        /// Request a firmware update for the wireless label
        /// </summary>
        /// <param name="e">The ESL to update firmware</param>
        /// <returns>True if request is accepted if the ESL is pending for a new firmware</returns>
        internal bool FirmwareUpdateRequest(RfEslLabel e)
        {
            // Refused while MAX_FIRMWAREUPDATECOUNT labels are updating, or when the label does
            // not accept the request. Only an accepted request joins the list.
            if (FirmwareUpdateList.Count >= MAX_FIRMWAREUPDATECOUNT)
                return false;

            if (!e.RequestFirmwareUpdate())
                return false;

            OnEslFirmwareUpdateQueued(e);

            return true;
        }
        private void delayTimerCallback(Object stateInfo)
        {
            // Fires 1 s after a BUFFER_ERROR reply and lets sending resume. The hold that finds
            // the count above 100 purges the whole queue. The callback disposes its own timer.
            txHold = false;
            if (_tx_retry_count++ > 100)
            {
                _tx_retry_count = 0;
                Purge(null);
            }
            this.retryDelayTimer.Dispose();
        }
        private void timeoutTimerCallback(Object stateInfo)
        {

            // Fires 5 s after a station command with no reply. It counts a timeout and closes the
            // port, which makes the comm thread reopen it on its next pass.
            txHold = false;
            this.timeoutTimer.Change(-1, -1);
            if (expectResponse)
            {
                _rx_timeout++;
                comm.Close();
            }
            expectResponse = false;
            EslNetworkController.LogMessage(this, "No response from base station");
        }

        private Thread ESLCommThread;
        bool StopThreads = false;
        private bool txHold;
        private Thread RxEventThread;
        /// <summary>
        /// Sole reader and writer of the port. Each pass first writes queued commands until a
        /// station command is outstanding, sending is held or the queue empties. It then reads at
        /// most one frame. A closed port is reopened with pauses, and any exception closes the port
        /// so the next pass reopens it.
        /// </summary>
        private void ESLCommThread_DoWork(object sender)
        {
            int size;
            EbsBaseStation bs = (EbsBaseStation)sender;
            CrcTool crcTool = new CrcTool(CrcTool.CrcCodeTypes.Crc16);
            timeoutTimer = new Timer(this.timeoutTimerCallback, this, -1, -1);
            // Sized for the header, the largest payload a length byte can announce, and the two
            // CRC bytes.
            byte[] frame = new byte[Cmd.HEADER_LENGTH + byte.MaxValue + 2];
            ulong crc;
            Cmd cmd = null;
            Cmd rxCmd;
            int nread;
            int nbytes = 0;
            int outstanding_tx = 0;


            while (!StopThreads)
            {
                try
                {
                    if (this.comm.IsOpen())
                    {

                        lock (txQueu)
                        {
                            outstanding_tx = txQueu.Count;
                        }

                        if (outstanding_tx > 0 && !expectResponse && !(txHold))
                        {
                            while (outstanding_tx > 0 && !expectResponse && !(txHold))
                            {
                                lock (txQueu)
                                {
                                    // The command is only peeked here, so a short write leaves it
                                    // queued for the next pass.
                                    cmd = txQueu.Peek();
                                }

                                if (this.comm.Write(cmd) != cmd.Length())
                                {

                                    EslNetworkController.WriteLnIf(Config.LogComm, ">> " + this.comm.GetName() + " " + cmd.ToString() + "FAILED!!!");
                                    break;
                                }
                                EslNetworkController.WriteLnIf(Config.LogComm, ">> " + this.comm.GetName() + " " + cmd.ToString());
                                _tx_packets++;

                                if (cmd.Type == CmdType.BS)
                                {
                                    // A station command blocks further sends until its reply
                                    // arrives or the 5 s timer fires.
                                    this.timeoutTimer.Change(5000, 0);
                                    expectResponse = true;
                                }

                                lock (txQueu)
                                {
                                    txQueu.Dequeue(cmd);
                                    outstanding_tx = txQueu.Count;
                                }
                            }
                            this.comm.Flush();
                        }

                        // Reading starts only when a whole header is buffered. The first byte
                        // selects the frame kind. Any byte other than 'B', 'E' or 'P' is consumed
                        // and dropped, so the reader realigns on the next pass.
                        if (this.comm.BytesToRead() >= Cmd.HEADER_LENGTH)
                        {
                            this.comm.Read(frame, 0, 1);
                            if (frame[0] == 'B' || frame[0] == 'E')
                            {
                                this.comm.Read(frame, 1, 2);

                                // frame[2] is the payload length, and the 2 CRC bytes follow it.
                                size = frame[2];
                                size += 2;
                                nbytes = 0;
                                do
                                {
                                    // A read that returns 0 raises InvalidDataException, and the
                                    // outer handler then closes the port.
                                    nread = this.comm.Read(frame, Cmd.HEADER_LENGTH + nbytes, size - nbytes);
                                    if (nread == 0)
                                        throw new InvalidDataException();
                                    nbytes += nread;
                                } while ((nbytes < size) && nread != 0);

                                // Frame layout is [type][byte][payload length][payload][CRC
                                // low][CRC high]. With a payload length of 4, size is 6, and the
                                // six bytes read land in frame[3..8]. The CRC then sits in
                                // frame[7] and frame[8], which are frame[size+1] and
                                // frame[size+2]. The checksum is not checked when both CRC bytes
                                // are zero.
                                if (frame[size + 2] != 0 || frame[size + 1] != 0)
                                {
                                    // The CRC covers the header and payload, size+1 bytes from
                                    // frame[0]. For a payload of 4 that is 7 bytes, frame[0..6].
                                    crc = crcTool.ComputeCRC16(frame, size + Cmd.HEADER_LENGTH - 2, 0);
                                    crc &= 0xFFFF;

                                    // A frame is rejected here when either stored CRC byte
                                    // differs from the computed value. On rejection both flags are
                                    // cleared so the next queued command can go out.
                                    if (frame[size + 2] != (((crc & 0xFF00) >> 8)) || frame[size + 1] != (crc & 0xFF))
                                    {
                                        expectResponse = false;
                                        txHold = false;
                                        _rx_checksum_error++;
                                        EslNetworkController.LogException(bs, "RX Checksum error.");

                                        StringBuilder strb = new StringBuilder(100);
                                        strb.AppendFormat("RX Checksum error. ");
                                        for(int i = 0; i < size+2 ; i++)
                                            strb.AppendFormat("{0:x02} ", frame[i]);
                                        EslNetworkController.LogException(bs, strb.ToString());
                                        continue;
                                    }
                                }

                                rxCmd = Cmd.Create(frame);
                                _rx_packets++;
                                EslNetworkController.WriteLnIf(Config.LogComm, "<< " + this.comm.GetName() + " " + rxCmd.ToString());

                                // Any valid frame postpones the keepalive read. While
                                // disconnected, the read is instead pulled in to 2 s so the link
                                // is confirmed quickly, unless a station firmware update is
                                // running.
                                if (Connected)
                                {
                                    PingCountdown = PING_INTERVAL;
                                }
                                else
                                {
                                    if (PingCountdown > 2 && UpdateProgressCallBack == null)
                                        PingCountdown = 2;
                                }

                                // Label frames go to the event thread. They also count as activity
                                // for the sanity reset.
                                if (rxCmd.Type == CmdType.ESL)
                                {
                                    ResetCounter = RESET_COUNTDOWN;
                                    lock (rxQueu)
                                    {
                                        rxQueu.Enqueue(rxCmd);
                                    }

                                    rxQueuEvent.Set();
                                }
                                else if (rxCmd.Type == CmdType.BS)
                                {
                                    // Any station frame ends the wait for a reply, including
                                    // unsolicited ones such as BOOT_EVENT.
                                    this.timeoutTimer.Change(-1, -1);
                                    expectResponse = false;

                                    switch (((BaseStationCmd)rxCmd).CmdId)
                                    {
                                        // Boot events go to the event thread, which raises the
                                        // reset event from there.
                                        case BsCmdId.BOOT_EVENT:
                                            lock (rxQueu)
                                            {
                                                rxQueu.Enqueue(rxCmd);
                                            }

                                            rxQueuEvent.Set();
                                            _tx_retry_count = 0;
                                            break;
                                        case BsCmdId.BUFFER_ERROR:
                                            // Sending pauses for PING_CHECK ms until
                                            // delayTimerCallback lifts the hold.
                                            txHold = true;
                                            EslNetworkController.LogMessage(this.comm.GetName() + " NAK " + rxCmd.ToString());
                                            _tx_retried_packets++;
                                            retryDelayTimer = new Timer(this.delayTimerCallback, this, PING_CHECK, -1);
                                            break;
                                        case BsCmdId.ACKNOWLEDGED:
                                            _tx_retry_count = 0;
                                            break;
                                        default:
                                            _tx_retry_count = 0;
                                            // Every other station reply is handed to the waiting
                                            // SendAndWaitForResponse call.
                                            this.rxBsResponse = (BaseStationCmd)rxCmd;
                                            rxBsEvent.Set();
                                            break;
                                    }

                                }
                            }
                            else if (frame[0] == 'P')
                            {

                                // 'P' bytes carry no payload and only count as activity for the
                                // keepalive.
                                if (Connected)
                                {
                                    PingCountdown = PING_INTERVAL;
                                }
                                else
                                {
                                    if (PingCountdown > 2 && UpdateProgressCallBack == null)
                                        PingCountdown = 2;
                                }
                            }
                        }
                    }
                    else
                    {
                        try
                        {
                            // With the port closed, the thread closes it, waits a second and
                            // reopens it. If it is still closed, the thread waits another 5 s. An
                            // interrupt from Stop only cuts these waits short.
                            comm.Close();
                            try
                            {
                                Thread.Sleep(PING_CHECK);
                            }
                            catch (ThreadInterruptedException)
                            {
                            }
                            comm.Open();
                        }
                        catch (Exception e)
                        {
                            EslNetworkController.LogException(bs, "Comm.Open: " + e.Message);
                        }
                        if (!this.comm.IsOpen())
                        {
                            try
                            {
                                Thread.Sleep(5000);
                            }
                            catch (ThreadInterruptedException)
                            {
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    try
                    {
                        this.comm.Close();
                        EslNetworkController.LogException(bs, "Comm.Close: " + e.Message);
                    }
                    catch (Exception)
                    {
                        EslNetworkController.LogException(bs, "Comm.Close: " + e.Message);
                    }
                }
                try
                {
                    // A 1 ms pause per pass. An interrupt here is ignored, so the loop goes on to
                    // check StopThreads.
                    Thread.Sleep(1);
                }
                catch (ThreadInterruptedException)
                {
                }
            }
        }

        private void HandleBaseStationCommand(Cmd cmd)
        {
            RfEslLabel label = null;

            if (cmd.Type == CmdType.ESL)
            {
                EslCmd eslCmd = (EslCmd)cmd;
                MAC_Address mac = new MAC_Address(eslCmd.mac);
                // Frames with an invalid MAC are dropped.
                if (!mac.IsValid)
                {
                    EslNetworkController.LogMessage(this, "Invalid MAC: " + mac.ToLongString());
                    return;
                }
                try
                {
                    Monitor.Enter(_LabelList);
                    EslCmdId rcmd = (EslCmdId)cmd.CmdId;
                    if (!_LabelList.ContainsKey(mac.Int64))
                    {
                        // An unknown label is added only for these commands; anything else from an
                        // unknown MAC is ignored. A known label is marked POLLING, and its frame
                        // is processed after the lock is released.
                        if (rcmd == EslCmdId.ASSOCIATE
                            || rcmd == EslCmdId.POLL
                            || rcmd == EslCmdId.INFO
                            || rcmd == EslCmdId.ACTIVE_POLL_INTERVAL
                            || rcmd == EslCmdId.REACTIVATE_EVENT
                            )
                        {
                            label = new RfEslLabel(this, mac);
                            _LabelList.Add(label.MAC64, label);
                            label.Status = EslStatus.ASSOCIATED;
                        }
                    }
                    else
                    {
                        label = (RfEslLabel)_LabelList[mac.Int64];
                        label.Status = EslStatus.POLLING;
                    }
                }
                finally { Monitor.Exit(_LabelList); }
                if (label != null)
                {
                    label.ProcessEslCommand(eslCmd, this);
                }
            }
            else if (cmd.Type == CmdType.BS)
            {
                switch (cmd.CmdId)
                {
                    case (int)BsCmdId.BOOT_EVENT:
                        EslNetworkController.LogMessage(this, "Base station reboot");
                        // A station reboot is handled like any reset: disconnect, then reconnect
                        // after 5 s.
                        this.OnBaseStationResetEvent();
                        break;
                    default:
                        EslNetworkController.LogException(this, "Unhandled Base station event: " + cmd.CmdId);
                        break;
                }
            }
        }

        private void PingCallback(object state)
        {

            // With no labels and the port open, ResetCounter counts down, and at zero a reset is
            // sent. Otherwise PingCountdown counts down. At zero it restarts at PING_INTERVAL and
            // the channel is read as a keepalive, and a failed read disconnects the station. A
            // closed port raises the reset event directly. Ticks where PingCountdown is already 0
            // skip both countdowns.
            if (PingCountdown > 0)
            {
                CalculateDesiredPollIntervals(out int DesiredPollInterval, out int DesiredFastPollIntervalMs);
                if (Count == 0 && this.comm.IsOpen() && --ResetCounter == 0)
                {
                    SendReset();
                    ResetCounter = RESET_COUNTDOWN;
                }
                else if (--PingCountdown == 0)
                {
                    PingCountdown = PING_INTERVAL;
                    try
                    {
                        if (this.comm.IsOpen())
                        {
                            // With labels present, the sanity countdown restarts.
                            if (Count > 0 )
                                ResetCounter = RESET_COUNTDOWN;
                            _ = this.Channel;
                        }
                        else
                        {
                            ResetCounter = RESET_COUNTDOWN;
                            OnBaseStationResetEvent();
                        }
                    }
                    catch (Exception e)
                    {
                        EslNetworkController.LogException(this, "Reconnect: " + e.Message);
                    }
                }
            }
            // The uptime counters advance on every tick, independent of both countdowns.
            EbsPowerOnTime++;
            if (EbsReconnectedTime >= 0)
                EbsReconnectedTime++;
        }

        private void AutoReconnectTimer_Tick(object state)
        {
            try
            {
                // The tick stops its own timer, so a reconnect attempt cannot overlap the next
                // tick.
                if (AutoReconnectTimer != null)
                   AutoReconnectTimer.Change(-1, -1);
                // Reset performs Stop(false) and Start, and Start sets PingCountdown to 2. The 5
                // here overrides it, so the first keepalive comes about 5 s after the reconnect.
                Reset();
                // Start creates the reconnect timer only once the port is open; a station still
                // rebooting is tried again 5 s later.
                if (AutoReconnectTimer == null)
                {
                    AutoReconnectTimer = new Timer(AutoReconnectTimer_Tick, this, 5000, 5000);
                    return;
                }
                PingCountdown = 5;
                // The application is told the station reset only after a successful reopen.
                BaseStationResetEvent?.Invoke(this, new EslEventArgs());
            }
            catch (Exception e)
            {
                Trace.WriteLine("Reconnect exception: " + e.Message);
            }
        }


        void CalculateDesiredPollIntervals(out int DesiredPollInterval, out int DesiredFastPollIntervalMs)
        {
            // The label count includes one extra, so an empty station still divides by 1. For
            // example, 9 labels give clabels 10 and an interval of 1. With 4 image updates
            // running, the fast value is 4 * 1000 * 1 / 10 / 5 = 80.
            int clabels = Count + 1;
            // The division is done in float and then truncated. 24 labels give 25/25+1 = 2, and 23
            // labels give 24/25+1 = 1.96, which truncates to 1.
            DesiredPollInterval = (int)((clabels / ESL_TO_POLL_INTERVAL_RATIO) + 1);
            DesiredFastPollIntervalMs = (ImageUpdateList.Count * PING_CHECK * DesiredPollInterval) / clabels / FAST_POLL_FACTOR;
        }

        /// <summary>
        /// Perform a dynamic update of the poll intervals depending
        /// on the load. The desired poll intervals are calculated from
        /// the number of connected ESL and a large number of pending images.
        /// The poll intervals are used to decide the interval when the ESL sends
        /// poll messages to the base station. This is used to up/downgrade the
        /// update.
        /// 
        /// The number of labels are used to decide slow poll interval, where one slow
        /// poll is triggered every 20 packet by the ESL. At 75%, there is not room for
        /// 25 labels before (2 base station labels), and every third round would block
        /// all slots.
        /// 
        /// FastPollIntervals are used during firmware upgrades.
        /// </summary>
        /// <param name="esl">ESL</param>
        /// <param name="BusyUpdating">Firmware update running on this ESL</param>
        internal void UpdatePollInterval(RfEslLabel esl, bool BusyUpdating)
        {
            try
            {
                // Labels at version "0034" or later, read from index 4, and labels busy updating
                // get the computed intervals. Otherwise a label without info is asked for its
                // settings. Because && binds tighter than ||, BusyUpdating alone is enough.
                if (!string.IsNullOrEmpty(esl.Version) && esl.Version.Substring(4).CompareTo("0034") >= 0 || BusyUpdating)
                {
                    CalculateDesiredPollIntervals(out int DesiredPollInterval, out int DesiredFastPollIntervalMs);

                    UpdatePollInterval(esl, DesiredPollInterval, DesiredFastPollIntervalMs, BusyUpdating);
                }
                else if (!esl.HasInfo)
                {
                    esl.RequestSettings();
                }
            }
            catch (Exception e)
            {
                EslNetworkController.LogMessage(esl, "UpdatePollInterval: " + e.Message);
            }
        }

        /// <summary>
        /// Update the ESLs pollinterval.
        /// </summary>
        /// <param name="esl">ESL to update</param>
        /// <param name="DesiredPollInterval">new poll interval</param>
        /// <param name="DesiredFastPollIntervalMs">new fast poll interval</param>
        /// <param name="BusyUpdating">Is the ESL busy updating</param>
        private void UpdatePollInterval(RfEslLabel esl, int DesiredPollInterval, int DesiredFastPollIntervalMs, bool BusyUpdating)
        {
            // Needs label info. Outside a firmware update, and during the first 300 s after
            // connecting, a label is never moved to an interval at or below its active one. The
            // desired values are then raised to the configured poll interval, and the fast value
            // to 100 times it.
            if (!esl.HasInfo)
                return;

            int ConfiguredPollInterval = esl.Settings.PollInterval.Value;
            if (!BusyUpdating && (EbsPowerOnTime < 300 && DesiredPollInterval <= esl.ActivePollInterval))
                return;

            if (DesiredPollInterval < ConfiguredPollInterval)
            {
                DesiredPollInterval = ConfiguredPollInterval;
            }
            if (DesiredFastPollIntervalMs < (ConfiguredPollInterval * 100))
            {
                DesiredFastPollIntervalMs = ConfiguredPollInterval * 100;
            }

            //Do we need to update the ESL?
            bool update = true;

            //Did the active poll interval change?
            if (esl.ActivePollInterval >= DesiredPollInterval - 3 && esl.ActivePollInterval <= DesiredPollInterval + 3)
                update = false;

            // Together with the ±3 test above, this skips small moves. Active 10 against a target
            // of 12 stays (within 3), and 30 against 36 stays (within 20%), but 30 against 40 is
            // sent.
            if (update && esl.ActivePollInterval >= DesiredPollInterval * 0.8 && esl.ActivePollInterval <= DesiredPollInterval * 1.2)
                update = false;

            //Do we only need to update the fastpolls
            if (!update & BusyUpdating)
            {
                // During an update, an unchanged poll interval still triggers an update when the
                // label's fast interval, scaled by 100 to match the target, is more than 20% off.
                update = true;
                int efpms = esl.Settings.ActiveFastPollInterval * 100;
                if (efpms >= DesiredFastPollIntervalMs * 0.8 && efpms <= DesiredFastPollIntervalMs * 1.2)
                    update = false;
            }

            if (update & BusyUpdating)
            {
                // Updating labels below "0048" get a poll interval no slower than the fast value
                // rounded up to hundreds. A fast value of 250 with an interval of 5 gives (250 +
                // 99) / 100 = 3.
                if (string.IsNullOrEmpty(esl.Version) || esl.Version.Substring(4).CompareTo("0048") < 0)
                {
                    if (DesiredFastPollIntervalMs < (DesiredPollInterval * 100))
                    {
                        DesiredPollInterval = (DesiredFastPollIntervalMs + 99) / 100;
                    }
                }
            }
            if (update)
            {
                esl.SetActivePollIntervals((uint)DesiredPollInterval, (uint)DesiredFastPollIntervalMs, BusyUpdating);
            }
        }

        // Received event worker thread enters here

        /// <summary>
        /// 
        /// Interfaces to the thread responsible for pushing events to 
        /// the application, including responding to events with control 
        /// functions. This is not the GUI thread to make sure the gui
        /// always is responsive.
        /// 
        /// </summary>		
        private void RxEventThread_DoWork(object sender)
        {
            // Waits for the comm thread's signal. It then handles queued frames one at a time,
            // with 10 ms gaps, while the station is connected and no station reply is awaited.
            // Frames left over wait for the next signal. An interrupt from Stop ends the wait so
            // the loop can see StopThreads.
            EbsBaseStation bs = (EbsBaseStation)sender;

            do
            {
                try
                {
                    rxQueuEvent.WaitOne();

                    while (Connected && rxQueu.Count > 0 && !expectResponse)
                    {
                        Cmd cmd;
                        lock (rxQueu)
                        {
                            cmd = rxQueu.Dequeue();
                        }

                        HandleBaseStationCommand(cmd);

                        Thread.Sleep(10);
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

        private void RemoveFromLabelList(RfEslLabel esl)
        {
            try
            {
                Monitor.Enter(_LabelList);
                _LabelList.Remove(esl.MAC64);
            }
            finally { Monitor.Exit(_LabelList); }
        }

        public void Dispose()
        {
            // A full Stop, which also ends any firmware update thread.
            Stop();
        }

        public int CompareTo(object bs)
        {
            // Orders by address text, not by number, so an address ending in .10 sorts before one
            // ending in .9. Both stations must have an address.
            return IpAddress.ToString().CompareTo(((EslBaseStation)bs).IpAddress.ToString());
        }
    }
}
