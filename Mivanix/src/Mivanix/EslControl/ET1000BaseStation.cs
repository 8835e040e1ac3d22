/*
 * Keeps a base station whose labels are found through periodic mDNS (Zeroconf) queries. Each
 * advertised service becomes an ET1000_Label in a sorted list keyed by MAC, and an ASSOCIATE or
 * POLL event is queued for it. A thread started by Start drains that queue and turns each event
 * into the matching public Esl* event. A second timer checks every 3 s for labels that stopped
 * being seen or left a command unanswered, and disassociates them. Firmware and image files reach
 * labels through each label's SFTP client, and upload completion returns through
 * UploadCompleteEvent; Stop disposes both timers, ends the event thread and drops every label by
 * raising a disconnect.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.NetworkInformation;
using Zeroconf;

namespace Mivanix.EslControl
{
    /// <summary>
    /// The discovery timer, the timeout timer, the event thread and outside callers all share
    /// _LabelList, so every place that changes or walks it takes a lock on the list itself.
    /// </summary>
    internal class ET1000BaseStation : EslBaseStation, IDisposable, IComparable
    {
        /// <summary>
        /// Start creates it with a 3 s period and SendAndWaitForResponse reschedules it while
        /// waiting, so it stays null until Start has run.
        /// </summary>
        private Timer TimeoutCheckTimer = null;
        private Timer ServiceBrowserCheck = null;

        public bool Connected { get; private set; } = false;
        public int HeapMemoryLeft {get;} = 0;

        internal bool StopThreads = false;
        private string LastException = null;
        /// <summary>
        /// Holds five entries, all null, and GetStats hands out this same array.
        /// </summary>
        private string[] stats = new string[5];

        /// <summary>
        /// Service_Resolved and EnqueueCmd fill it, and HandleEvents drains it. The reset event is
        /// set under the same lock as each enqueue, and several sets collapse into one wake-up, so
        /// the consumer empties the whole queue on every signal.
        /// </summary>
        private readonly Queue<ET1000Event> EventQueue = new Queue<ET1000Event>();
        private readonly AutoResetEvent EventQueuedEvent = new AutoResetEvent(false);
        /// <summary>
        /// Keyed by the label MAC as a 64-bit number, so a label seen again at a new address is
        /// found and updated rather than added twice.
        /// </summary>
        private readonly SortedList<UInt64, ET1000_Label> _LabelList = new SortedList<UInt64, ET1000_Label>(100);

        /// <summary>
        /// BeginFirmwareUpdate sets it, and CallUpdateProgressCallBack clears it once a terminal
        /// state has been reported.
        /// </summary>
        public FirmwareUpdateProgress UpdateProgressCallBack = null;
        public FirmwareUpdateParams UpdateParams = null;

        public UInt16 Port { get; set; } = 22;

        public EslVariant FirmwareVariantLoaded { get; } = EslVariant.UNKNOWN;
        public String LoadedFirmwareVersion { get; } = "";
        public EslLoadVars EslLoadConfig { get; set; } = null;
        public EslBaseStationVariant Variant { get; set; } = EslBaseStationVariant.TBS1000;
        public int EncryptionStatus { get; } = 0;
   
        public string FirmwareUpdateStatus { get; set; } = "Unknown";
        public int FirmwareUpdateProgress { get; set; } = 1;

        /// <summary>
        /// The IP check runs first, so a null address throws before any other state is set. A null
        /// mac makes the station use the hardware address of the local machine instead; if that
        /// lookup fails, the error is only traced and MAC and Name stay null.
        /// </summary>
        public ET1000BaseStation(IPAddress ip, UInt16 port, MAC_Address mac)
        {
            IpAddress = ip ?? throw new BaseStationException("Base station not found", this);

            Port = port;
            Connected = false;

            // Set application version as Station module Version 
            Version = EslNetworkController.AssemblyVersion;

            try
            {
                MAC = mac != null ? mac : new MAC_Address(GetMacAddress());
                // Only the low 16 bits of the MAC form the name, printed as four upper-case hex
                // digits: a MAC whose number ends in 0x3A7F gives TBS1000_3A7F.
                Name = "TBS1000_" + string.Format("{0:X04}", MAC.Int64 & 0xffff);
            }
            catch (Exception e)
            {
                Trace.WriteLine("Error retrieving MAC address: " + e.Message);
            }
        }
        

        /// <summary>
        /// Returns the hardware address of the first interface that is up, in colon form.
        /// PhysicalAddress.ToString yields bare hex such as 001122AABBCC, which is split into
        /// 00:11:22:AA:BB:CC.
        /// </summary>
        string GetMacAddress()
        {
            var macId = new StringBuilder();
            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Interfaces without a hardware address, such as loopback, are passed over.
                if (n.OperationalStatus == OperationalStatus.Up && n.GetPhysicalAddress().GetAddressBytes().Length >= 6)
                {
                    macId.Append(n.GetPhysicalAddress().ToString());
                    break;
                }
            }

            var mac = macId.ToString();
            // This expects at least 12 hex characters. If no interface with a hardware address is
            // up, Substring throws, and the constructor catch handles it.
            return $"{mac.Substring(0,2)}:{mac.Substring(2,2)}:{mac.Substring(4,2)}:{mac.Substring(6,2)}:{mac.Substring(8,2)}:{mac.Substring(10,2)}";
        }

        /// <summary>
        /// Runs on the timer thread every 20 s. Being async void, it cannot report back to the
        /// timer, so any failure of the mDNS query is handled here: the browse timer is disposed
        /// and the whole station is stopped, which also disassociates every label.
        /// </summary>
        private async void ServiceBrowserCheckTimer(object state)
        {
            try
            {
                var result = await ZeroconfResolver.ResolveAsync("_mivanix-esl-service._tcp.local.");
                if (result.Count > 0)
                {
                    foreach (IZeroconfHost host in result)
                    {
                        // Each resolved host refreshes or creates its labels; one host can carry
                        // several services and property sets.
                        Service_Resolved(host);
                    }
                }
            }
            catch (Exception e)
            {
                EslNetworkController.LogException(this, "Service browser: " + e.Message);
                ServiceBrowserCheck.Dispose();
                Stop();
            }
        }

        /// <summary>
        /// A host whose address text does not parse is ignored before any label is touched.
        /// </summary>
        private void Service_Resolved(IZeroconfHost host)
        {
            if (!IPAddress.TryParse(host.IPAddress, out var hostAddress))
                return;

            foreach (var service in host.Services)
            {
                // Each property set is decoded into one label candidate. The variables are reset
                // here for every set, so values from an earlier set never carry into the next.
                foreach (var service_prop in service.Value.Properties)
                {
                    // Decode the data
                    MAC_Address labelMac = new MAC_Address();
                    EslVariant labelVariant = EslVariant.UNKNOWN;
                    string version = null;
                    string serialString = "";

                    foreach (var property in service_prop.Keys)
                    {
                        if (!service_prop.TryGetValue(property, out var property_value))
                            continue;
                        // Empty values are skipped, so an empty serial leaves the MAC unset
                        // instead of reaching the length check.
                        if (string.IsNullOrEmpty(property_value))
                            continue;

                        // Keys are matched case-insensitively, and unknown keys are ignored.
                        switch (property.ToLower())
                        {
                            case "serial":
                                serialString = property_value;
                                if (serialString.Length < 7)
                                {
                                    Trace.WriteLine("Failed to parse ET1xxx MAC address " + serialString);
                                    break;
                                }
                                // The last seven serial characters, prefixed with A, form the
                                // label MAC text: serial SN0012345678 gives A2345678.
                                labelMac = new MAC_Address("A" + serialString.Substring(serialString.Length - 7));
                                if (!labelMac.IsValid) Trace.WriteLine("Failed to parse ET1xxx MAC address " + serialString);
                                break;
                            case "variant":
                                // Only names defined in EslVariant are accepted, matched
                                // case-sensitively, so any other variant text leaves the variant
                                // UNKNOWN.
                                if (Enum.IsDefined(typeof(EslVariant), property_value))
                                    labelVariant = (EslVariant)Enum.Parse(typeof(EslVariant), property_value);
                                break;
                            case "version":
                                version = property_value;
                                break;
                        }
                    }

                    // A property set without a valid serial is skipped; later services or property
                    // sets on the same host are still processed.
                    if (!labelMac.IsValid)
                        continue;

                    // Lookup, creation, version update and queueing all run under the list lock,
                    // and RemoveFromLabelList needs the same lock, so a label cannot be removed
                    // between its lookup and the refresh of LastPoll.
                    lock (_LabelList)
                    {
                        EslCmdId cmd;
                        ET1000_Label label;
                        if (!_LabelList.ContainsKey(labelMac.Int64))
                        {
                            // A label first seen without a known variant is taken to be an ET1002.
                            if (labelVariant == EslVariant.UNKNOWN)
                                labelVariant = EslVariant.ET1002;

                            Trace.WriteLine($"ESL MAC = {labelMac}");
                            label = new ET1000_Label(this, labelMac, hostAddress, labelVariant, serialString);

                            _LabelList.Add(label.MAC.Int64, label);
                            // A new label is announced with ASSOCIATE; a known one only gets its
                            // address updated and a POLL.
                            cmd = EslCmdId.ASSOCIATE;
                        }
                        else
                        {
                            label = _LabelList[labelMac.Int64];
                            label.UpdateIP(hostAddress);
                            cmd = EslCmdId.POLL;
                        }

                        if (version != null)
                        {
                            // A version longer than eight characters is replaced by a fixed
                            // eight-character string; a version of eight characters or fewer is
                            // kept as sent.
                            if (version.Length > 8)
                                label.Version = "IBSV0001";
                            else
                                label.Version = version;
                        }

                        // Refreshing LastPoll on every resolution is what keeps CheckForEslTimeout
                        // from timing the label out. With discovery every 20 s, about nine missed
                        // resolutions pass before the 3-minute limit is reached.
                        label.LastPoll = DateTime.UtcNow;

                        var ev = new ET1000Event();
                        ev.Cmd = cmd;
                        ev.Label = label;

                        lock (EventQueue)
                        {
                            EventQueue.Enqueue(ev);
                            EventQueuedEvent.Set();
                        }
                    }
                }
            }
        }

        public delegate void UploadCompleteDelegate(string path, EslLabel esl);
        public event UploadCompleteDelegate UploadCompleteEvent;
        /// <summary>
        /// Forwards upload completion to subscribers; UploadFirmwareFile subscribes
        /// FirmwareUploadCallback to it.
        /// </summary>
        internal void UploadComplete(string path, EslLabel esl)
        {
            UploadCompleteEvent?.Invoke(path, esl);
        }


        /// <summary>
        /// Lets label code queue a command for the event thread; the handler runs later on that
        /// thread, not on the caller's.
        /// </summary>
        internal void EnqueueCmd(ET1000_Label label, EslCmdId cmd)
        {
            var ev = new ET1000Event();
            ev.Cmd = cmd;
            ev.Label = label;

            lock (EventQueue)
            {
                EventQueue.Enqueue(ev);
                EventQueuedEvent.Set();
            }
        }
        /// <summary>
        /// Body of the event thread. The queue lock is held while handlers run, so Service_Resolved
        /// and EnqueueCmd block until the current batch is handled. When Stop sets StopThreads and
        /// signals, the thread wakes once more, drains whatever is queued, and then leaves the
        /// loop.
        /// </summary>
        private void HandleEvents()
        {
            try
            {
                while (!StopThreads)
                {
                    EventQueuedEvent.WaitOne();
                    lock (EventQueue)
                    {
                        while (EventQueue.Count > 0)
                        {
                            ET1000Event ev = EventQueue.Dequeue();
                            // An unhandled command id or a failing handler is logged, and the
                            // next event is handled.
                            try
                            {
                                switch (ev.Cmd)
                                {
                                    case EslCmdId.POLL: OnPollEvent(ev.Label); break;
                                    case EslCmdId.ASSOCIATE: OnAssociateEvent(ev.Label); break;
                                    case EslCmdId.IMAGE_UPDATE_REQ: OnImageUpdateEvent(ev.Label); break;
                                    // Only POLL, ASSOCIATE and IMAGE_UPDATE_REQ have handlers. Any
                                    // other command throws here and is caught below, so it is
                                    // dropped with a trace line.
                                    default: throw new NotImplementedException($"ET1100 Basestation {ev.Cmd} event not implementd");
                                }
                            }
                            catch (Exception e)
                            {
                                Trace.WriteLine(e.Message);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Timers and the event thread are set up before the connected event is raised, so
        /// subscribers reacting to it can already queue events. The timeout check first runs after
        /// 3 s and repeats every 3 s; the mDNS browse first runs after 2 s and repeats every 20 s.
        /// On any failure the station raises a disconnect through SendReset and logs the error.
        /// </summary>
        public void Start()
        {
            try
            {
                StopThreads = false;
                TimeoutCheckTimer = new Timer(CheckForEslTimeout, this, 3000, 3000);
                ServiceBrowserCheck = new Timer(ServiceBrowserCheckTimer, this, 2000, 20000);

                // The thread is left as a foreground thread, so it keeps the process alive until
                // Stop ends its loop.
                Thread SessionThread = new Thread(() =>
                {
                    HandleEvents();
                });
                SessionThread.Start();
                OnBaseStationConnectionEvent(true);
            }
            catch (Exception e)
            {
                SendReset();
                LogException("ET1000 Start: " + e.Message);
            }
        }

        /// <summary>
        /// Sends TxCommand, or only listens when it is null, and collects reads until OkResponse
        /// appears, ErrorResponse appears, or the SSH session closes. It returns true only when the
        /// collected text contains OkResponse, so a reply holding both texts still counts as
        /// success; Response holds everything read.
        /// </summary>
        private bool SendAndWaitForResponse(ET1000_Label label, string TxCommand, string OkResponse, string ErrorResponse, out string Response)
        {
            // The shared timeout timer's next check comes 5 s into the wait; the periodic 3 s
            // check goes on, and the success and error-response paths restart it afterwards.
            TimeoutCheckTimer.Change(5000, 3000);

            SSHClientPortComm sshClient = label.SshClient;

            Response = "";

            if (TxCommand != null)
            {
                // A failed write returns false at once, with Response empty.
                if (!sshClient.WriteCommand(TxCommand))
                    return false;
            }

            // Wait for the response
            do
            {
                // The session is checked before each read, so a closed session ends the wait with
                // false and whatever text had arrived so far.
                if (!sshClient.IsOpen())
                {
                    Trace.WriteLineIf(Config.LogComm, Response);
                    return false;
                }

                Response += sshClient.Read();
                if (ErrorResponse != null && Response.Contains(ErrorResponse))
                {
                    break;
                }

            } while (!Response.Contains(OkResponse));

            Trace.WriteLineIf(Config.LogComm, Response);
            TimeoutCheckTimer.Change(3000, 3000);

            return Response.Contains(OkResponse);
        }



        public IPAddress IpAddress { get; set; }
        /// <summary>
        /// Stores the parameters and callback in shared fields, so a new call replaces any update
        /// still being tracked; the upload itself starts in UploadFirmwareFile.
        /// </summary>
        public void BeginFirmwareUpdate(String name, FirmwareUpdateProgress UpdateProgress)
        {
            EslNetworkController.LogMessage(this, "BeginFirmwareUpdate(" + name + ")");
            UpdateParams = new FirmwareUpdateParams();
            UpdateParams.FileName = name;
            UpdateParams.BaseStation = this;
            UpdateProgressCallBack = UpdateProgress;
            UploadFirmwareFile(UpdateParams);
        }

        /// <summary>
        /// Acts only on completions with no label attached; per-label completions pass through
        /// untouched. The file name becomes FirmwareLoaded and 100 % is reported, which also clears
        /// the progress callback.
        /// </summary>
        internal void FirmwareUploadCallback(String filename, EslLabel esl)
        {
            if (esl == null)
            {
                FirmwareLoaded = Path.GetFileName(filename);
                CallUpdateProgressCallBack(UpdateParams, FirmwareUpdateState.UploadFirmwareComplete, 100);
                // A file name containing IBC in any letter case triggers a reset, which raises a
                // disconnect and so disassociates all labels.
                if (FirmwareLoaded.ToUpper().Contains("IBC"))
                {
                    SendReset();
                }
            }
        }

        /// <summary>
        /// Reports to the registered callback while both it and the parameters are non-null. After
        /// an error, abort or completion the callback is cleared, so later reports fall to the log:
        /// errors and aborts as exceptions with the parameter message, completion as a plain
        /// message, and other states are dropped.
        /// </summary>
        private void CallUpdateProgressCallBack(FirmwareUpdateParams p, FirmwareUpdateState state, UInt32 progress)
        {
            if (UpdateProgressCallBack != null && p != null)
            {
                UpdateProgressCallBack(p, state, progress);
                if (state == FirmwareUpdateState.UploadError || state == FirmwareUpdateState.UploadAborted || state == FirmwareUpdateState.UploadFirmwareComplete)
                    UpdateProgressCallBack = null;
            }
            else if (state == FirmwareUpdateState.UploadError || state == FirmwareUpdateState.UploadAborted)
                EslNetworkController.LogException(this, "Firmware update: " + p?.Message);
            else if (state == FirmwareUpdateState.UploadFirmwareComplete)
                EslNetworkController.LogMessage(this, "Firmware update completed");
        }

        public int ReactivateESLs(Boolean enable, int time)
        {
            return -2;
        }
        public int ReactivateESLs(Boolean enable, int time, MAC_Address  RangeStart, MAC_Address  RangeEnd, EslVariant Variant)
        {
            return -2;
        }

        public int RfTestmode(UInt16 time, Byte channel, RfTestMode mode)
        {
            return -1;
        }
        public int RfTestmode(UInt16 time, Byte channel, RfTestMode mode, Byte on_time, Byte off_time)
        {
            return -1;
        }

        public UInt16? CurrentChannel { get; set; }
        public UInt16? CurrentPanId { get { return LanId; } }

        public UInt16? CurrentLanId { get { return LanId; } }

        public string CurrentName { get { return Name; } }

        public UInt16? Channel { get; set; }

        /// <summary>
        /// Read without the list lock, so the value is only a snapshot.
        /// </summary>
        public int Count { get { return _LabelList.Count; } }

        /// <summary>
        /// The label decides whether the request is accepted; only an accepted request marks the
        /// label as started and raises the queued event.
        /// </summary>
        internal Boolean FirmwareUpdateRequest(EslLabel e)
        {
            if (!e.RequestFirmwareUpdate()) return false;

            OnEslFirmwareUpdateQueued(e);
            return true;
        }

        public void Purge()
        {
		    EslNetworkController.LogMessage(this, "Purge()");
		    Purge(null);
        }

		internal void Purge(EslLabel esl)
        {

        }

		/// <summary>
		/// Marks the label associated and raises the associate event. The label is already in the
		/// list, since Service_Resolved adds it before queueing.
		/// </summary>
		internal void OnAssociateEvent(EslLabel e)
        {
            EslNetworkController.LogMessage(e, "OnAssociateEvent()");
		    e.Status = EslStatus.ASSOCIATED;
		    EslAssociateEvent?.Invoke(this, new EslEventArgs() { esl = e, Associated = true });
        }
        internal void OnCommandCompleteEvent(EslLabel e, EslCmdId CmdId, Byte[] data)
        {
            EslCommandEvent?.Invoke(this, new EslEventArgs() { esl = e, data = data, CommandTimeout = false, InfoChanged = true });
        }
		/// <summary>
		/// Finds the label by value rather than by MAC key; a label not in the list is ignored.
		/// </summary>
		internal void RemoveFromLabelList(ET1000_Label e)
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
        /// Removes the label first. It then reports an unfinished firmware update and a busy image
        /// transfer as failures, before raising the final disassociate event.
        /// </summary>
        internal void OnDisassociateEvent(ET1000_Label e)
        {
            RemoveFromLabelList(e);

            if (e.IsFirmwareDirty)
            {
                OnEslFirmwareUpdateError(e, EslCmdError.SOFTWARE_UPDATE_ERROR);
            }
            if (e.IsBusy)
            {
                OnImageUpdateError(e, EslCmdError.UNKNOWN, null);
            }

            // The deactivated, address-changed and reactivated states are kept as they are and
            // passed on with the event. Any other status, POLL_TIMEOUT included, becomes
            // DISASSOCIATED.
            if (e.Status != EslStatus.DEACTIVATED && e.Status != EslStatus.ADDRESS_CHANGED && e.Status != EslStatus.REACTIVATED)
                e.Status = EslStatus.DISASSOCIATED;
            EslAssociateEvent?.Invoke(this, new EslEventArgs() { esl = e, Disassociated = true });
        }

        internal void OnReactivateEvent(ET1000_Label e)
        {
            e.Status = EslStatus.REACTIVATED;
            EslReactivateEvent?.Invoke(this, new EslEventArgs() { esl = e, Reactivated = true });
        }

        internal void OnInputEvent(ET1000_Label e, byte[] data)
        {
            e.Status = EslStatus.INPUT_RECEIVED;
            EslInputEvent?.Invoke(this, new EslEventArgs() { esl = e, data = data, InputReceived = true });
        }
        /// <summary>
        /// Polls reach subscribers only for labels with ForwardPolls set; otherwise the status
        /// stays unchanged and nothing is raised.
        /// </summary>
        internal void OnPollEvent(EslLabel e)
        {
            if (e.ForwardPolls)
            {
                var eventArgs = new EslEventArgs() { esl = e, PollReceived = true };
                e.Status = EslStatus.POLLING;
                EslPollEvent?.Invoke(this, eventArgs);
            }
        }
        /// <summary>
        /// Raises the associate event with both the timeout and the disassociated flags;
        /// CheckForEslTimeout removes the label afterwards.
        /// </summary>
        private void OnPollTimeOut(ET1000_Label e)
        {
            EslNetworkController.LogMessage(e, "OnPollTimeOut()");
            EslAssociateEvent?.Invoke(this, new EslEventArgs() { esl = e, PollTimeout = true, Disassociated = true });
        }

        private void OnCommandTimeout(ET1000_Label e)
        {
            EslEventArgs eventArgs = new EslEventArgs() { esl = e, CommandTimeout = true };
            e.Status = EslStatus.COMMAND_TIMEOUT;
            EslCommandEvent?.Invoke(this, eventArgs);
        }

		/// <summary>
		/// A null or empty payload is ignored, because the first byte is logged.
		/// </summary>
		internal void OnRfTestCommand(ET1000_Label esl, byte[] rf_test_data)
        {
            if (rf_test_data == null || rf_test_data.Length == 0) return;
            EslNetworkController.LogMessage(esl, "OnRfTestCommand Label(" + rf_test_data[0] + ")");
            EslRfTestEvent?.Invoke(this, new EslEventArgs() { esl = esl, data = rf_test_data });
		}

		/// <summary>
		/// Besides marking the label failed, this purges its pending SFTP work and clears
		/// WaitResponse, so CheckForEslTimeout no longer treats the label as waiting on a command.
		/// </summary>
		internal void OnImageUpdateError(ET1000_Label esl, EslCmdError error, Byte[] data)
        {
            esl.Status = EslStatus.IMAGE_UPDATE_FAILED;
            var eventArgs = new EslEventArgs() { esl = esl, error = error, data = data, ImageUpdateFailed = true };
            esl.SftpClient.Purge(esl);
            esl.WaitResponse = EslCmdFlag.None;
            EslImageUpdateEvent?.Invoke(this, eventArgs);
        }

		/// <summary>
		/// The label may be null, as UploadFirmwareFile passes it when the file is missing; then
		/// only the event or the log carries the error. Without subscribers, the error is logged
		/// instead.
		/// </summary>
		internal void OnEslFirmwareUpdateError(EslLabel esl, EslCmdError error)
        {
            var eventHandle = EslFirmwareUpdateEvent;
            var eventArgs = new EslEventArgs();
            eventArgs.FirmwareUpdateFailed = true;
            eventArgs.esl = esl;
            eventArgs.error = error;
            if (esl != null)
                esl.Status = EslStatus.FIRMWARE_UPDATE_FAILED;

            if (eventHandle != null)
            {
                eventHandle(this, eventArgs);
            }
            else
            {
                EslNetworkController.LogException(esl, "OnEslFirmwareUpdateError(" + error + ")");
            }
        }

    

        /// <summary>
        /// The label must not be null, because its status is set unconditionally.
        /// </summary>
        internal void OnEslFirmwareUpdateQueued(EslLabel esl)
        {
            EslNetworkController.LogMessage(esl, "OnEslFirmwareUpdateQueued()");
            EventHandler<EslEventArgs> eventHandle = EslFirmwareUpdateEvent;
            EslEventArgs eventArgs = new EslEventArgs();

            esl.Status = EslStatus.FIRMWARE_UPDATE_STARTED;
            eventArgs.FirmwareUpdateQueued = true;
            eventArgs.esl = esl;
            eventHandle?.Invoke(this, eventArgs);
        }

		/// <summary>
		/// data must be non-null. An empty array is logged as -, and otherwise only its first byte
		/// is shown.
		/// </summary>
		internal void OnEslErrorReport(EslLabel esl, EslCmdError error, Byte[] data)
        {
            EslNetworkController.LogException(esl, "OnEslErrorReport(" + error.ToString() + ", " + (data.Length == 0 ? "-" : data[0].ToString()) + ")");
            EslErrorEvent?.Invoke(this, new EslEventArgs() { esl = esl, data = data, error = error });
        }

        /// <summary>
        /// The image id goes out as one byte, so only its low eight bits survive: id 300 arrives as
        /// 44.
        /// </summary>
        internal void OnImageUpdateEvent(EslLabel e)
        {
            EslEventArgs eventArgs;
            var eventHandle = EslImageUpdateEvent;
            
            e.Status = EslStatus.IMAGE_UPDATE_COMPLETED;
            eventArgs = new EslEventArgs() { esl = e, ImageUpdateCompleted=true, data=new byte[]{(byte)e.ImageId.Value} };
            eventHandle?.Invoke(this, eventArgs);
        }
        
		public event EventHandler<EslEventArgs> BaseStationResetEvent;
        internal void OnBaseStationResetEvent()
        {
            BaseStationResetEvent?.Invoke(this, new EslEventArgs());
        }
        public event EventHandler<EslEventArgs> BaseStationTimeoutEvent;
        /// <summary>
        /// Treats a timeout as a lost connection. The disconnect, with its disassociation of all
        /// labels, happens before subscribers hear of the timeout.
        /// </summary>
        void OnBaseStationTimeoutEvent(BsCmdId CmdId)
        {
            OnBaseStationConnectionEvent(false);
            BaseStationTimeoutEvent?.Invoke(this, new EslEventArgs());
        }
        
		public event EventHandler<EslEventArgs> EslImageUpdateRequestEvent;
        internal void OnEslImageUpdateRequestEvent()
        {
            EslImageUpdateRequestEvent?.Invoke(this, new EslEventArgs());
        }

		/// <summary>
		/// Acts only on a real change, so repeated calls with the same value raise nothing. A
		/// disconnect clears the loaded firmware and disassociates every label; a connect clears
		/// LastException, so the next error is logged as an exception again.
		/// </summary>
		internal void OnBaseStationConnectionEvent(Boolean connected)
        {
            if (Connected == connected)
                return;

            Connected = connected;

            if (connected)
            {
                LastException = null;
            }
            else
            {
                FirmwareLoaded = null;
                DisassociateAllLabels();
            }

            BaseStationConnectionEvent?.Invoke(this, new EslEventArgs());
        }

        internal void OnEslFirmwareUpdateCompleteEvent(EslLabel e)
        {
            EventHandler<EslEventArgs> eventHandle = EslFirmwareUpdateEvent;
            EslEventArgs eventArgs = new EslEventArgs();
            
            e.Status = EslStatus.FIRMWARE_UPDATE_COMPLETED;
            eventArgs.esl = e;
                eventArgs.FirmwareUpdateCompleted = true;
                eventArgs.FirmwareUpdateQueued = false;
            if (eventHandle != null)
            {
                eventHandle(this, eventArgs);
            }
            else
            {
                EslNetworkController.LogException(e, "OnEslFirmwareUpdateCompleteEvent()");
            }
        }

        /// <summary>
        /// Logs a message as an exception only when it differs from the previous one; repeats go
        /// out as plain messages. For A, A, B the calls log an exception, a message, then an
        /// exception.
        /// </summary>
        void LogException(string message)
        {
            if (LastException == null || !LastException.Equals(message))
            {
                EslNetworkController.LogException(this, "ET1002: " + message);
                LastException = message;
            }
            else
                EslNetworkController.LogMessage(this, "ET1002: " + message);
        }
        
		public event EventHandler<EslEventArgs> BaseStationConnectionEvent;
        public event EventHandler<EslEventArgs> EslAssociateEvent;
        public event EventHandler<EslEventArgs> EslPollEvent;
        public event EventHandler<EslEventArgs> EslReactivateEvent;
        public event EventHandler<EslEventArgs> EslInputEvent;
        public event EventHandler<EslEventArgs> EslCommandEvent;
        public event EventHandler<EslEventArgs> EslRfTestEvent;
        public event EventHandler<EslEventArgs> EslFirmwareUpdateEvent;
        public event EventHandler<EslEventArgs> EslErrorEvent;
        public event EventHandler<EslEventArgs> EslImageUpdateEvent;

        /// <summary>
        /// Returns the internal array itself, so a caller's changes are seen by later callers.
        /// </summary>
        public String[] GetStats()
        {
            return stats;
        }

        public MAC_Address MAC { get; set; }
        public MAC_Address CurrentMacAddress
        {
            get
            {
                return MAC;
            }

            set
            {
                MAC = value;
            }
        }
        public String Name { get; set; }

        public UInt16? PanId { get; set; }
        public UInt16? LanId { get; set; }

        public Boolean Scan(ref byte[] data)
        {
            return false;
        }

        public Boolean Scan(int start, int end, ref Byte[] data)
        {
            return false;
        }

        /// <summary>
        /// A reset is a disconnect followed by the reset log message; the disconnect step
        /// disassociates every label.
        /// </summary>
        public void SendReset()
        {
            OnBaseStationConnectionEvent(false);
            OnBaseSationResetEvent();
        }

        public Boolean EnableEncryption(Byte[] Key)
        {
            return false;
        }
        public Boolean DisableEncryption(Byte[] Key)
        {
            return false;
        }
        /// <summary>
        /// The timeout and discovery timers are disposed, so a stopped station finds no label again.
        /// </summary>
        public void Stop()
        {
            if (TimeoutCheckTimer != null)
                TimeoutCheckTimer.Dispose();
            ServiceBrowserCheck?.Dispose();

            // The flag is set before the reset event, so the woken event thread sees it and leaves
            // its loop.
            StopThreads = true;
            EventQueuedEvent.Set();

            lock (_LabelList)
            {
                // For each label, the SFTP client is stopped and its session thread is interrupted
                // and waited for in 1 ms steps. Only then is the client disconnected, so no
                // session thread is still alive when it closes.
                foreach (ET1000_Label label in _LabelList.Values)
                {
                    label.SftpClient.sftpClient_Stop();
                    label.SftpClient.SftpSessionThread?.Interrupt();
                    while (label.SftpClient.SftpSessionThread?.IsAlive ?? false) Thread.Sleep(1);
                    label.SftpClient?.Disconnect();
                }
            }
            // The disconnect clears FirmwareLoaded and disassociates every label; if the station
            // was already disconnected, it raises and clears nothing.
            OnBaseStationConnectionEvent(false);
        }
        /// <summary>
        /// Copies the labels under the lock and disassociates them outside it, so subscriber code
        /// does not run while the list is locked. The outer loop repeats while labels remain, which
        /// picks up any label added during a pass.
        /// </summary>
        public void DisassociateAllLabels()
        {
            while (Count > 0)
            {
                List<ET1000_Label> labels = new List<ET1000_Label>();
                lock (_LabelList)
                {
                    foreach (KeyValuePair<UInt64, ET1000_Label> pair in _LabelList)
                    {
                        labels.Add(pair.Value);
                    }
                }
                foreach (ET1000_Label label in labels)
                {
                    OnDisassociateEvent(label);
                }
                labels.Clear();
            }
        }

        public bool CurrentDynamicPollIntervals => true;

        public int RequestEslList()
        {
            return _LabelList.Count;
        }

	    public  Boolean DynamicPollIntervals { get; set; }

        public string Version { get; private set; }
        public bool HasFirmwareLoaded => !String.IsNullOrEmpty(FirmwareLoaded);
        public String FirmwareLoaded { get; private set; }

	    public override string ToString()
        {
            return IpAddress.ToString();
        }

        public String VariantAsText { get { return Variant.ToString(); } }

        /// <summary>
        /// Explicit interface property with its own storage; it is not the StopThreads field that
        /// HandleEvents reads.
        /// </summary>
        bool EslBaseStation.StopThreads { get; set; }

        bool _EnergyScanning = false;
        System.Timers.Timer EnergyScanTimer = new System.Timers.Timer();
        System.Timers.ElapsedEventHandler EnergyScanHandler;
        /// <summary>
        /// Setting true starts or restarts a 10 s one-shot timer whose handler clears the flag. The
        /// handler is attached only on the first true, so repeated sets never stack handlers.
        /// </summary>
        public bool EnergyScanning
        {
            get
            {
                return _EnergyScanning;
            }
            set
            {
                if (value)
                {
                    if (EnergyScanHandler == null)
                    {
                        EnergyScanHandler = (object source, System.Timers.ElapsedEventArgs e) =>
                        {
                            EnergyScanTimer.Enabled = false;
                            _EnergyScanning = false;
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

        bool _Reactivating = false;
        System.Timers.Timer ReactivateTimer = new System.Timers.Timer();
        System.Timers.ElapsedEventHandler ReactivateHandler;
        /// <summary>
        /// Works like EnergyScanning: each true restarts a 10 s one-shot timer that clears the flag
        /// again.
        /// </summary>
        public bool Reactivating
        {
            get
            {
                return _Reactivating;
            }
            set
            {
                if (value)
                {
                    if (ReactivateHandler == null)
                    {
                        ReactivateHandler = (object source, System.Timers.ElapsedEventArgs e) =>
                        {
                            ReactivateTimer.Enabled = false;
                            _Reactivating = false;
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

        /// <summary>
        /// Runs every 3 s on a timer thread. The list is copied under the lock and checked outside
        /// it, and labels to drop are collected and disassociated only after the loop, so removal
        /// never changes the collection being walked. An exception for one label is logged, and the
        /// next label is still checked.
        /// </summary>
        private void CheckForEslTimeout(object state)
        {
            List<ET1000_Label> labels = new List<ET1000_Label>();
            Dictionary<UInt64, EslLabel> cloned_labels = new Dictionary<UInt64, EslLabel>();
            lock (_LabelList)
            {
                foreach (KeyValuePair<UInt64, ET1000_Label> pair in _LabelList)
                {
                    cloned_labels.Add(pair.Key, pair.Value);
                }
            }
            foreach (ET1000_Label label in cloned_labels.Values)
            {
                try
                {
                    // Labels already marked as gone are collected for removal on this pass without
                    // the poll check.
                    if (label.Status == EslStatus.DISASSOCIATED || label.Status == EslStatus.DEACTIVATED || label.Status == EslStatus.ADDRESS_CHANGED || label.Status == EslStatus.REACTIVATED)
                    {
                        labels.Add(label);
                    }
                    else if (label.Status != EslStatus.POLL_TIMEOUT)
                    {
                        // A label times out after 3 minutes without a poll, or earlier when
                        // PollTimeout is set. Then the limit is PollTimeout times
                        // ActivePollInterval seconds, but never less than 1 minute. With 5 and 30
                        // the label times out after 150 s; with 4 and 5 the 20 s product is raised
                        // to 60 s. Labels already in POLL_TIMEOUT are not reported again.
                        if (DateTime.UtcNow - label.LastPoll > TimeSpan.FromMinutes(3) || (label.PollTimeout.HasValue && (DateTime.UtcNow - label.LastPoll) > TimeSpan.FromMinutes(1) && (DateTime.UtcNow - label.LastPoll) > TimeSpan.FromSeconds(label.PollTimeout.Value * label.ActivePollInterval)))
                        {
                            EslNetworkController.LogMessage(this, "POLL timeout ET-1002 **");
                            label.Status = EslStatus.POLL_TIMEOUT;
                            OnPollTimeOut(label);
                            labels.Add(label);
                        }
                    }
                    // Command waits use the same limits, measured from CmdStart instead of
                    // LastPoll, so a label can time out on a command while still polling.
                    if (label.WaitResponse != EslCmdFlag.None)
                    {
                        if (DateTime.UtcNow - label.CmdStart > TimeSpan.FromMinutes(3) || (label.PollTimeout.HasValue && (DateTime.UtcNow - label.CmdStart) > TimeSpan.FromMinutes(1) && (DateTime.UtcNow - label.CmdStart) > TimeSpan.FromSeconds(label.PollTimeout.Value * label.ActivePollInterval)))
                        {
                            // A busy label has its image transfer failed. Otherwise, a dirty
                            // firmware state is reported as a firmware failure, and only a plain
                            // command gets the timeout event and has WaitResponse cleared.
                            if (label.IsBusy)
                            {
                                EslNetworkController.LogMessage(this, "timeout ET-1002 busy **");
                                label.Status = EslStatus.COMMAND_TIMEOUT;
                                OnImageUpdateError(label, EslCmdError.TIMEOUT_ERROR, null);
                            }
                            else
                            {
                                EslNetworkController.LogMessage(this, "timeout ET-1002 not busy **");
                                label.Status = EslStatus.COMMAND_TIMEOUT;
                                if (label.IsFirmwareDirty)
                                {
                                    OnEslFirmwareUpdateError(label, EslCmdError.TIMEOUT_ERROR);
                                    Purge(label);
                                }
                                else
                                {
                                    OnCommandTimeout(label);
                                    label.WaitResponse = EslCmdFlag.None;
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine("ET1002 timeout check: " + e.Message);
                    EslNetworkController.LogMessage(this, "ET1002 timeout check: " + e.Message);
                }
            }
            if (labels.Count > 0)
            {
                foreach (ET1000_Label label in labels)
                {
                    OnDisassociateEvent(label);
                }
            }
            labels.Clear();
        }

        private void OnBaseSationResetEvent()
        {
            EslNetworkController.LogMessage(this, "BaseSation Reset Event");
        }

        /// <summary>
        /// An image folder is accepted only if it exists and holds nxplay.ini; otherwise the label
        /// gets an image-content error. Only the files directly in the folder, not in subfolders,
        /// are uploaded to the label's ImagePath under the given id.
        /// </summary>
        internal void UploadDirectory(string filepath, ET1000_Label esl, int Id)
        {
			if (!Directory.Exists(filepath) || !File.Exists(Path.Combine(filepath, "nxplay.ini")))
			{
                OnImageUpdateError(esl, EslCmdError.IMAGE_CONTENT_ERROR, null);
                return;
            }
            esl.SftpClient.UploadFiles(Directory.GetFiles(filepath), esl.ImagePath, Id);
        }
        /// <summary>
        /// Checks the file, then uploads it to every label listed at that moment; completion
        /// returns through UploadCompleteEvent to FirmwareUploadCallback. A missing file is first
        /// reported as a firmware error with no label.
        /// </summary>
        internal void UploadFirmwareFile(FirmwareUpdateParams Params)
        {
            if (!File.Exists(Params.FileName))
            {
                OnEslFirmwareUpdateError(null, EslCmdError.IMAGE_CONTENT_ERROR);
                return;
            }

            // Removed first, so repeated updates keep one subscription.
            UploadCompleteEvent -= FirmwareUploadCallback;
            UploadCompleteEvent += FirmwareUploadCallback;

            if (!File.Exists(Params.FileName))
            {
                Params.Message = Params.FileName + " doesn't exist";
                CallUpdateProgressCallBack(Params, FirmwareUpdateState.UploadError, 0);
                return;
            }

            try
            {
                string name = Path.GetFileName(Params.FileName);
                // A file whose name contains broadcaster, in any letter case, skips the hex check
                // and gets a fixed version name.
                if (name.ToLower().Contains("broadcaster"))
                {
                    Params.Version = "broadcaster.bin";
                }
                else 
                {
				    const UInt32 expectedFlashAddress = 0xFFF80000;
                    UInt32 flashPos = 0;

                    IntellHexReader fileReader = new IntellHexReader(Params.FileName, expectedFlashAddress);

                    // The version is taken from the bytes at offsets 0 to 8. A file whose top
                    // address is below 10 is rejected before they are read, and the exception
                    // becomes an upload error below.
                    if (fileReader.TopAddress < 10)
                    {
                        throw new InvalidDataException("File not for this base station");
                    }

                    // Read the firmware version in fixed position in the flash - can't be changed
                    flashPos = 0;
                    StringBuilder sb = new StringBuilder(9);
                    sb.Append((char)fileReader[flashPos]);
                    sb.Append((char)fileReader[flashPos + 1]);
                    sb.Append((char)fileReader[flashPos + 2]);
                    sb.Append((char)fileReader[flashPos + 3]);
                    sb.Append((char)fileReader[flashPos + 4]);
                    sb.Append((char)fileReader[flashPos + 5]);
                    sb.Append((char)fileReader[flashPos + 6]);
                    sb.Append((char)fileReader[flashPos + 7]);
                    sb.Append((char)fileReader[flashPos + 8]);
                    Params.Version = sb.ToString();

                    // The third version character selects the variant, and only ET350, ET1002 and
                    // ET1100 firmware is accepted.
                    VariantInfo variant = EslVariantInfo.Info(Params.Version[2]);
                    if (variant.Variant != EslVariant.ET350 && variant.Variant != EslVariant.ET1002 && variant.Variant != EslVariant.ET1100)
                    {
                        Params.Message = "Invalid firmware file (" + Params.FileName + ")";
                        CallUpdateProgressCallBack(Params, FirmwareUpdateState.UploadError, 0);
                        return;
                    }
                }
            }
			catch(Exception ex)
            {
                Params.Message = "Incompatible firmware file (" + ex.Message + ")";
                CallUpdateProgressCallBack(Params, FirmwareUpdateState.UploadError, 0);
                return;
            }

            // FirmwareLoaded is cleared before the uploads start, so HasFirmwareLoaded stays false
            // until FirmwareUploadCallback records the new file. Labels without an image id upload
            // under id 0.
            FirmwareLoaded = null;
            string[] filenames = new string[] { Params.FileName };
            lock (_LabelList)
            {
                foreach (ET1000_Label label in _LabelList.Values)
                    label.SftpClient.UploadFiles(filenames, label.ImagePath, label.ImageId ?? 0);
            }
        }
        public virtual void Dispose()
        {
            Stop();
        }

        public int CompareTo(object bs)
        {
            return (this.IpAddress.ToString().CompareTo(((EslBaseStation)bs).IpAddress.ToString()));
        }
    }
}
