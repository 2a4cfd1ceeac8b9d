/*
 * Drives a Bluetooth LE pulse-oximetry recorder. Connect subscribes to its notify characteristic,
 * SendCommandGetResponse writes each command in 20-byte pieces, and ProcessRecv reassembles
 * notification bytes into a response frame that is handed back through one shared subject.
 * GetDeviceInformation must run before polling, because the reported model decides which channels
 * the map holds and whether the accelerometer workaround is armed. Each RequestWaveformData poll
 * fetches pleth data and, where that channel exists, accelerometer data, and the response handlers
 * queue connect/disconnect events and data packets per channel. Once every channel has queued
 * something, descriptors are raised once and each poll then drains the queues into the base class
 * events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ixlaZo.Services
{
    /// <summary>
    /// The subject does not match responses to requests: whichever call is waiting on it receives
    /// the next frame. Commands are therefore issued one after another, as RequestWaveformData does
    /// by awaiting each exchange before sending the next.
    /// </summary>
    public class RecordingDeviceViatom : RecordingDevice
    {
        /// <summary>
        /// States of ProcessRecv's byte parser, in the order the fields appear in a response frame:
        /// magic byte, command, inverted command, packet number (low then high byte), buffer size
        /// (low then high byte), payload, CRC8.
        /// </summary>
        public enum RecvState
        {
            Process_ACK_MAGIC,
            Process_ACK_CMD,
            Process_ACK_nCMD,
            Process_ACK_PKT_NR1,
            Process_ACK_PKT_NR2,
            Process_ACK_BUF_SIZE1,
            Process_ACK_BUF_SIZE2,
            Process_ACK_DAT,
            Process_ACK_CRC8
        }

        /// <summary>
        /// Count of payload bytes stored into the current frame's DATA. It is reset when the buffer
        /// size is complete and compared against PKT_BUF_SIZE to decide when to move on to the CRC
        /// byte.
        /// </summary>
        public ushort numBytesRead;
        /// <summary>
        /// Current parser state. It persists between notifications, so a frame may be split across
        /// several of them, and it returns to the magic state after each complete or rejected
        /// frame.
        /// </summary>
        private RecvState recvState;
        /// <summary>
        /// Set once every channel in the map has queued at least one item. From then on descriptors
        /// are not raised again, and each poll drains all queues.
        /// </summary>
        private bool _allChannelsStarted = false;
        private const int _chIdxNone = 0;
        /// <summary>
        /// Channel indices serve as keys in the channel map, as channel numbers in descriptors and
        /// as packetType in data packets. The sorted map visits them in ascending order: pleth,
        /// SpO2, accelerometer, battery.
        /// </summary>
        private const int _chIdxPleth = 1;
        private const int _chIdxSpO2 = 2;
        private const int _chIdxAcc = 3;
        private const int _chIdxBatPct = 4;

        /// <summary>
        /// A packet number carries a 12-bit counter in its low bits and a stream tag in its top
        /// four bits. So 0x4001 is pleth request 1, 0x2001 is accelerometer request 1, and the
        /// counter wraps from 0xFFF to 0.
        /// </summary>
        private const ushort PKT_NR_MASK = 0x0fff;
        /// <summary>
        /// ProcessRecv's tag switch does not match 0x8000, so a reply carrying it falls to the
        /// branch that accepts any number.
        /// </summary>
        private const ushort PKT_NR_FLAG_CMD = 0x8000;
        private const ushort PKT_NR_FLAG_PLETH = 0x4000;
        private const ushort PKT_NR_FLAG_ACC = 0x2000;
        private const ushort PKT_NR_FLAG_SPO2 = 0x1000;
        /// <summary>
        /// Passed to the device-information and parameter command builders; ProcessRecv does not
        /// check these replies against it.
        /// </summary>
        public ushort _PKT_NR_CMD = 0; // Last CMD PKT_NR

        /// <summary>
        /// BLE handles found by Connect. _write receives commands, _noti delivers response bytes,
        /// and _notiUnsubscribe ends that delivery; it is replaced on each Connect.
        /// </summary>
        private IList<Shiny.BluetoothLE.IGattService> _services;
        private Shiny.BluetoothLE.IGattCharacteristic _write;
        private Shiny.BluetoothLE.IGattCharacteristic _noti;
        private IDisposable _notiUnsubscribe;

        /// <summary>
        /// Frame being assembled by ProcessRecv. It is null between frames and after a rejection,
        /// and is published on the subject once its CRC byte has been read.
        /// </summary>
        private CheckMeO2Cmd recvBuff;
        /// <summary>
        /// Per-channel state. The queue holds events and data packets waiting for
        /// RequestWaveformData to hand them on, and _channelConnected records whether a connected
        /// event is the latest one queued. _PKT_NR counts requests for tagging and reply matching,
        /// and _seqNum numbers the data packets.
        /// </summary>
        public class ChannelInfo
        {
            public bool _channelConnected;
            public Queue<S18Packet> _channel;
            public ushort _PKT_NR; // Packet Number of latest cmd sent
            public ushort _seqNum;

            public ChannelInfo()
            {
                _channelConnected = false;
                _channel = new();
                _PKT_NR = 0;
                _seqNum = 0;
            }
        }
        /// <summary>
        /// Filled by GetDeviceInformation according to the device model. The keys present decide
        /// which requests are sent and which descriptors are raised, and iteration follows their
        /// numeric order.
        /// </summary>
        private SortedDictionary<int, ChannelInfo> _channelMap = new();
        /// <summary>
        /// Starts at the mask value so that its successor computes to 0x4000. The first pleth reply
        /// is 0x4001, so it never counts as contiguous and it restarts the sample count.
        /// </summary>
        private ushort _lastPlethPktNum = PKT_NR_MASK;
        /// <summary>
        /// Pleth samples counted since the last SpO2 sample was emitted. At 125 samples per second,
        /// it decides when to emit the next SpO2 sample and how far back to timestamp it.
        /// </summary>
        private uint _sampleCntPleth = 0;
        /// <summary>
        /// Armed for the ring models by GetDeviceInformation, and again whenever an accelerometer
        /// length is bad. While it is set, a poll reports loss of signal instead of delivering
        /// channel data; the next valid accelerometer reply clears it and is discarded.
        /// </summary>
        private bool _largeAccPktBugWorkaround = false;
        public RecordingDeviceViatom(Shiny.BluetoothLE.IPeripheral recorder, RecordingTimeStamp recordingStartTime) : base(recorder, recordingStartTime)
        {
            // PollingInterval also becomes the timeout of each RequestWaveformData call, and that
            // one timeout covers both the pleth and the accelerometer exchanges.
            if (_largeAccPktBugWorkaround)
            { PollingInterval = 2000; } // workaround specifically to address OxyRing hang on large ACC payload size
            else
            { PollingInterval = 750; } // request repeated at 750 ms for stable updates. can be changed in future if needed
        }

        /// <summary>
        /// The base connection is made first. Services and characteristics are then looked up by
        /// UUID, and a missing one turns its step into a no-op rather than an error, so Connect can
        /// complete with no command or notification path at all.
        /// </summary>
        public async override Task Connect(CancellationToken cancellationToken)
        {
            await base.Connect(cancellationToken);

            try
            {
                _services = await Recorder.GetServices().ToTask();

                var service = _services.FirstOrDefault(y => y.Uuid.Equals("14839ac4-7d7e-415c-9a42-167340cf2339", StringComparison.InvariantCultureIgnoreCase));
                var taskCharacteristic = service?.GetCharacteristics();

                if (taskCharacteristic != null)
                {
                    var characteristics = await taskCharacteristic;

                    _write = characteristics.FirstOrDefault(y => y.Uuid.Equals("8B00ACE7-EB0B-49B0-BBE9-9AEE0A26E1A3", StringComparison.InvariantCultureIgnoreCase));
                    // Notifications are enabled on the write characteristic as well as subscribed
                    // on the notify characteristic, but only the notify characteristic's stream is
                    // observed here.
                    var taskNotiTags = _write?.EnableNotifications();
                    if (taskNotiTags != null)
                    {
                        await taskNotiTags;
                    }

                    _noti = characteristics.FirstOrDefault(y => y.Uuid.Equals("0734594A-A8E7-4B1A-A6B1-CD5243059A57", StringComparison.InvariantCultureIgnoreCase));
                    var taskNoti = _noti?.SubscribeToNotifications();
                    if (taskNoti != null)
                    {
                        var notiObservable = await taskNoti;
                        if (notiObservable != null)
                        {
                            // Any previous subscription is disposed first, so two subscriptions
                            // never feed the same parser state.
                            _notiUnsubscribe?.Dispose();
                            _notiUnsubscribe =
                                notiObservable.Subscribe(do_this_on_newdata,
                                    do_this_on_exception,
                                    do_this_on_unsubscribe);

                            // Runs once for each notification. A parser exception is turned into a
                            // failed response, so the waiting command ends at once instead of
                            // running into its timeout.
                            void do_this_on_newdata(Shiny.BluetoothLE.GattCharacteristicResult x)
                            {
                                try
                                {
                                    ProcessRecv(x);
                                }
                                catch (Exception e)
                                {
                                    // Handed on as a failed response, as the parser does, so the
                                    // subject stays open for later commands.
                                    Serilog.Log.Warning(e, "Notification processing raised exception");
                                    // Resetting both the state and the frame means the next
                                    // notification is parsed from a fresh magic byte.
                                    recvState = RecvState.Process_ACK_MAGIC;
                                    recvBuff = null;
                                    subject.OnNext(null);
                                }
                            }

                            // Under Rx rules, an error also ends the subscription. Publishing null
                            // fails any command that is waiting, rather than leaving it until its
                            // token fires.
                            void do_this_on_exception(Exception ex)
                            {
                                Serilog.Log.Warning(ex, "Notifications raised exception");
                                subject.OnNext(null);
                            }

                            void do_this_on_unsubscribe()
                            {
                                Serilog.Log.Information("Noti unsubscribed");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "RecordingDeviceViatom.Connect raised exception");
                // Logged here and rethrown, so the caller still sees the failure.
                throw e;
            }
        }

        /// <summary>
        /// Stops notifications before the base disconnect so that no further bytes reach
        /// ProcessRecv. The channel map is dropped along with the BLE handles.
        /// </summary>
        public async override Task Disconnect()
        {
            if (_notiUnsubscribe != null)
            {
               _notiUnsubscribe.Dispose();
               _notiUnsubscribe = null;
            }

            _write = null;
            _noti = null;
            _services = null;
            _channelMap = null;

            await base.Disconnect();
        }

        /// <summary>
        /// Carries each parsed response, or null for a rejected frame, to the waiting sender. A
        /// plain Subject keeps nothing, so a value published while no one is subscribed is lost.
        /// </summary>
        private Subject<CheckMeO2Cmd> subject = new();

        private async Task<CheckMeO2Cmd?> SendCommandGetResponse(byte[] cmdBytes, CancellationToken cancellationToken)
        {
            CheckMeO2Cmd? recvBuff = null;
            try
            {
                // The Take(1) subscription is made before any bytes are written, so a reply that
                // arrives during the write cannot be missed. Its task completes with the next
                // published value, null included, or is cancelled by the token.
                var responseTask = subject.Take(1).ToTask(cancellationToken);
                int bytesRemaining = cmdBytes.Length;
                while (bytesRemaining > 0)
                {
                    // Commands go out in pieces of at most 20 bytes, each taken from offset Length
                    // minus bytesRemaining. For example, a 45-byte command is sent as 20, 20 and 5
                    // bytes.
                    int bytesToRead = Math.Min(bytesRemaining, 20);

                    // With no write characteristic nothing is sent, and the call simply waits on
                    // the response task until a frame arrives or the token fires.
                    await (_write?.Write(cmdBytes.Skip(cmdBytes.Length - bytesRemaining).Take(bytesToRead).ToArray(),
                        false).ToTask(cancellationToken) ?? Task.CompletedTask);

                    bytesRemaining -= bytesToRead;
                }

                // A null result means the parser rejected a frame or the notification stream
                // failed, and callers treat it as no response.
                recvBuff = await responseTask;
            }
            catch (OperationCanceledException oce)
            {
                Serilog.Log.Warning(oce, "SendCommandGetResponse cancelled via token.");
                // Cancellation is rethrown as a new exception tied to the given token, so callers
                // can check which source fired.
                throw new OperationCanceledException("SendCommandGetResponse cancelled via token.", cancellationToken);
            }
            catch (Exception e)
            {
                Serilog.Log.Warning(e, "SendCommandGetResponse raised exception");
                throw e;
            }
            return recvBuff;
        }
        /// <summary>
        /// Requests the device information record, which is a UTF-8 JSON object in the response
        /// payload. Its SN, SoftwareVer and Model fields set the device identity, the firmware
        /// limits and the channel map.
        /// </summary>
        public override async Task GetDeviceInformation(CancellationToken cancellationToken)
        {
            var devInfoRequestMsg = new CheckMeO2Cmd().BuildCommandGetDeviceInfo(_PKT_NR_CMD);
            try
            {
                // Bytes 3 and 4 of the built request are joined low byte first, the position the
                // packet number takes in the frames ProcessRecv parses. If reading RecordingTime
                // throws, the catch logs the same message without the time.
                Serilog.Log.Information("{0:f3}: Dispatch request 0x{1:X} for CMD_GET_DEVICE_INFO", RecordingTime.Sec,
                    (ushort)(devInfoRequestMsg[4] << 8 | devInfoRequestMsg[3]));
            }
            catch (Exception e)
            {
                Serilog.Log.Information("Dispatch request 0x{0:X} for CMD_GET_DEVICE_INFO",
                    (ushort)(devInfoRequestMsg[4] << 8 | devInfoRequestMsg[3]));
            }
            var timeoutTokenSource = new CancellationTokenSource();
            timeoutTokenSource.CancelAfter(10000); // 10 sec timeout
            // The linked token fires on either the caller's cancellation or the 10-second timeout;
            // the timeout source is kept so the catch below can tell which one fired.
            var comboTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutTokenSource.Token);
            try
            {
                var devInfoResponseMsg = await SendCommandGetResponse(devInfoRequestMsg, comboTokenSource.Token);

                // A null reply fails the call. The record is parsed only while DeviceSerialNum is
                // empty, so after the first success a repeat call leaves the model settings and
                // the channel map as they were.
                if (devInfoResponseMsg == null)
                {
                    throw new Exception("GetDeviceInformation: No response from recorder");
                }
                else if (string.IsNullOrEmpty(DeviceSerialNum))
                {
                    var jObj = Newtonsoft.Json.Linq.JObject.Parse(Encoding.UTF8.GetString(devInfoResponseMsg.DATA));
                    DeviceSerialNum = jObj["SN"]?.ToString() ?? string.Empty;

                    // A missing SoftwareVer gives 0.0.0, which is below every minimum set here. A
                    // value that Version.Parse rejects throws, and the catch below logs and
                    // rethrows it.
                    FWVersionCurr = Version.Parse(jObj["SoftwareVer"]?.ToString() ?? "0.0.0");

                    // A missing Model field is treated as 1641, and any model not listed takes the
                    // same branch: pleth, SpO2 and battery channels only, with no accelerometer
                    // and no workaround.
                    var deviceModel = jObj["Model"]?.ToString() ?? "1641";
                    switch (deviceModel)
                    {
                        case "1641":
                        default:
                            _largeAccPktBugWorkaround = false;
                            DeviceDescription = "ViatomCheckmeO2";
                            FWVersionMin = Version.Parse("1.0.0");
                            FWImageName = "SICMFW.CheckO2_app";

                            _channelMap[_chIdxPleth] = new ChannelInfo();
                            _channelMap[_chIdxSpO2] = new ChannelInfo();
                            _channelMap[_chIdxBatPct] = new ChannelInfo();
                            break;

                        // The ring models add an accelerometer channel and arm the workaround, so
                        // polls report loss of signal until a valid accelerometer reply clears it.
                        case "1652": // Model A
                            _largeAccPktBugWorkaround = true;
                            DeviceDescription = "SIPO2";
                            FWVersionMin = Version.Parse("1.0.2");
                            FWImageName = "SIPO2_app.O2Ring_app";

                            _channelMap[_chIdxPleth] = new ChannelInfo();
                            _channelMap[_chIdxSpO2] = new ChannelInfo();
                            _channelMap[_chIdxAcc] = new ChannelInfo();
                            _channelMap[_chIdxBatPct] = new ChannelInfo();
                            break;

                        case "1656": // Model B
                            _largeAccPktBugWorkaround = true;
                            DeviceDescription = "SIPO4";
                            FWVersionMin = Version.Parse("1.0.2");
                            FWImageName = "SIPO4_app.O2Ring_app";

                            _channelMap[_chIdxPleth] = new ChannelInfo();
                            _channelMap[_chIdxSpO2] = new ChannelInfo();
                            _channelMap[_chIdxAcc] = new ChannelInfo();
                            _channelMap[_chIdxBatPct] = new ChannelInfo();
                            break;

                        case "1654": // Model S
                            _largeAccPktBugWorkaround = true;
                            DeviceDescription = "SIPO6";
                            FWVersionMin = Version.Parse("0.0.3");
                            FWImageName = "SIPO4_app.O2Ring_app";

                            _channelMap[_chIdxPleth] = new ChannelInfo();
                            _channelMap[_chIdxSpO2] = new ChannelInfo();
                            _channelMap[_chIdxAcc] = new ChannelInfo();
                            _channelMap[_chIdxBatPct] = new ChannelInfo();
                            break;
                    }
                }
            }
            catch (OperationCanceledException oce)
            {
                // The caller's token is checked first, so if both sources have fired the caller's
                // cancellation wins. Otherwise a fired timeout is reported as a timeout, and any
                // other cancellation as unexpected.
                if (cancellationToken.IsCancellationRequested)
                {
                    Serilog.Log.Warning(oce, "GetDeviceInformation operation cancelled by user.");
                    cancellationToken.ThrowIfCancellationRequested();
                }
                else if (timeoutTokenSource.Token.IsCancellationRequested)
                {
                    Serilog.Log.Warning(oce, "GetDeviceInformation operation timed out.");
                    throw new OperationCanceledException("GetDeviceInformation operation timed out.", timeoutTokenSource.Token);
                }
                else
                {
                    Serilog.Log.Error(oce, "GetDeviceInformation operation has unexpected cancellation.");
                    throw new OperationCanceledException("GetDeviceInformation operation has unexpected cancellation.");
                }
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "GetDeviceInformation operation raised exception");
                throw e;
            }
        }

        /// <summary>
        /// Compares the reported firmware version with the model's minimum; for example, 1.0.1
        /// against a minimum of 1.0.2 requires an upgrade.
        /// </summary>
        public override bool FirmwareUpgradeRequired => FWVersionCurr < FWVersionMin;

        /// <summary>
        /// Sends the parameter command under the same 10-second linked timeout as
        /// GetDeviceInformation. The reply, even a null one, is not examined, so only cancellation
        /// or an exception fails the call.
        /// </summary>
        public override async Task SetParameters(CancellationToken cancellationToken)
        {
            var setParametersRequestMsg = new CheckMeO2Cmd().BuildCommandSetParameters(_PKT_NR_CMD);
            try
            {
                Serilog.Log.Information("{0:f3}: Dispatch request 0x{1:X} for CMD_PARA_SYNC", RecordingTime.Sec,
                    (ushort)(setParametersRequestMsg[4] << 8 | setParametersRequestMsg[3]));
            }
            catch (Exception e)
            {
                Serilog.Log.Information("Dispatch request 0x{0:X} for CMD_PARA_SYNC",
                    (ushort)(setParametersRequestMsg[4] << 8 | setParametersRequestMsg[3]));
            }
            var timeoutTokenSource = new CancellationTokenSource();
            timeoutTokenSource.CancelAfter(10000); // 10 sec timeout
            var comboTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutTokenSource.Token);
            try
            {
               await SendCommandGetResponse(setParametersRequestMsg, comboTokenSource.Token);
            }
            catch (OperationCanceledException oce)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    Serilog.Log.Warning(oce, "SetParameters operation cancelled by user.");
                    cancellationToken.ThrowIfCancellationRequested();
                }
                else if (timeoutTokenSource.Token.IsCancellationRequested)
                {
                    Serilog.Log.Warning(oce, "SetParameters operation timed out.");
                    throw new OperationCanceledException("SetParameters operation timed out.", timeoutTokenSource.Token);
                }
                else
                {
                    Serilog.Log.Error(oce, "SetParameters operation has unexpected cancellation.");
                    throw new OperationCanceledException("SetParameters operation has unexpected cancellation.");
                }
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "SetParameters operation raised exception");
                throw e;
            }
        }

        /// <summary>
        /// Performs one poll: it requests pleth data, then accelerometer data if that channel
        /// exists, awaiting each in turn, and then either forwards queued channel items or reports
        /// loss of signal. A single timeout of PollingInterval milliseconds covers the whole call,
        /// so a slow pleth reply leaves less time for the accelerometer exchange.
        /// </summary>
        public override async Task RequestWaveformData(CancellationToken cancellationToken)
        {
            using var timeoutTokenSource = new CancellationTokenSource();
            timeoutTokenSource.CancelAfter(PollingInterval);
            using var comboTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutTokenSource.Token);
            try
            {
                if (_channelMap.ContainsKey(_chIdxPleth))
                {
                    // The & operator binds tighter than |, so the pre-incremented counter is
                    // masked to 12 bits before the tag is added: counter 1 gives 0x4001 and
                    // counter 0x1000 gives 0x4000. ProcessRecv checks the reply against this same
                    // stored counter.
                    ushort pktNr = (ushort) (PKT_NR_FLAG_PLETH | ++_channelMap[_chIdxPleth]._PKT_NR & PKT_NR_MASK);
                    // _seqNum rises once per request, so the data packet built from this reply
                    // carries this poll's number.
                    _channelMap[_chIdxPleth]._seqNum++;
                    Serilog.Log.Information("{0:f3}: Dispatch request 0x{1:X} for pleth", RecordingTime.Sec, pktNr);
                    var pleth = new CheckMeO2Cmd().BuildCommandGetWaveformData(pktNr);

                    var plethResponse = await SendCommandGetResponse(pleth, comboTokenSource.Token);

                    if (plethResponse != null)
                    {
                        // ProcessPlethResponse returns true on every path; its failures arrive as
                        // exceptions from the events it raises.
                        if (!ProcessPlethResponse(plethResponse))
                        {
                            throw new Exception("RequestWaveform: Error processing Pleth.");
                        }
                    }
                    else
                    {
                        // A null reply, meaning a rejected frame or a failed stream, ends the poll
                        // with an exception.
                        throw new Exception("RequestWaveform: No response from recorder during pleth poll.");
                    }
                }

                if (_channelMap.ContainsKey(_chIdxAcc)) // Acc
                {
                    // Tagged the same way with 0x2000; for example, counter 5 gives 0x2005.
                    ushort pktNr = (ushort)(PKT_NR_FLAG_ACC | ++_channelMap[_chIdxAcc]._PKT_NR & PKT_NR_MASK);
                    _channelMap[_chIdxAcc]._seqNum++;
                    Serilog.Log.Information("{0:f3}: Dispatch request 0x{1:X} for acc", RecordingTime.Sec, pktNr);
                    var acc = new CheckMeO2Cmd().BuildCommandGetAccData(pktNr);

                    var accResponse = await SendCommandGetResponse(acc, comboTokenSource.Token);

                    if (accResponse != null)
                    {
                        if (!ProcessAccResponse(accResponse))
                        {
                            throw new Exception("RequestWaveform: Error processing Acc.");
                        }
                    }
                    else
                    {
                        throw new Exception("RequestWaveform: No response from recorder during acc poll.");
                    }

                }

                // Checked after the accelerometer reply has been handled. A valid reply that
                // clears the flag lets this same poll forward data, while a bad reply arms the
                // flag and this poll reports loss of signal.
                if (_largeAccPktBugWorkaround == false)
                {
                    // handle descriptors and data dependent on 1st desciptor read-
                    if (_allChannelsStarted == false)
                    {
                        // Each descriptor needs a start time taken from its channel's oldest
                        // queued item, so descriptors wait until every channel in the map has one.
                        // For model 1641 that takes at least 125 contiguous pleth samples, because
                        // SpO2 and battery items are only queued when an SpO2 sample is emitted.
                        _allChannelsStarted = true;
                        foreach (var kvp in _channelMap)
                        {
                            if (!(kvp.Value._channel.Count > 0))
                            {
                                _allChannelsStarted = false;
                                break;
                            }
                        }

                        if (_allChannelsStarted)
                        {

                            // One descriptor value is reused for every channel. Each block below
                            // sets the same fields before raising it, so nothing carries over from
                            // the previous channel.
                            S18ChannelDescriptor Channel_Descriptor = new S18ChannelDescriptor();

                            // Pleth
                            if (_channelMap.ContainsKey(_chIdxPleth))
                            {
                                Channel_Descriptor.channelNum = _chIdxPleth;
                                Channel_Descriptor.channelName = Encoding.ASCII.GetBytes("Pleth");
                                // The start date comes from the oldest item still queued for the
                                // channel. It is read with Peek, so the item stays in the queue
                                // and is forwarded below.
                                Channel_Descriptor.channelStartDate = _channelMap[_chIdxPleth]._channel.Peek().GetRecorderTime().Sec;
                                // 125 samples per second matches the 125-sample second and the 8
                                // ms per sample used in ProcessPlethResponse.
                                Channel_Descriptor.samplingRateNumerator = 125;
                                Channel_Descriptor.samplingRateDenom = 1;
                                Channel_Descriptor.dataSize = 16; // bits
                                Channel_Descriptor.traceTypeClass = 17; //      NonInvasive
                                Channel_Descriptor.traceTypeType = 13; //      Photoplesmography 
                                Channel_Descriptor.traceTypeSensor = 12; //      Processed; i.e., the analysis software can compute derived parameters from the data.
                                Channel_Descriptor.traceTypeLocation = 23; //     Finger
                                Channel_Descriptor.measurementUnits = 0;
                                Channel_Descriptor.maxADCValue = Byte.MaxValue;
                                Channel_Descriptor.minADCValue = Byte.MinValue;
                                Channel_Descriptor.maxRealValue = -128.0f;
                                Channel_Descriptor.minRealValue = 127.0f;
                                try
                                {
                                    // A failure of the descriptor event is logged and rethrown,
                                    // which aborts this poll. Because _allChannelsStarted is
                                    // already true, a later poll will not raise the descriptors
                                    // again.
                                    OnChannelDescriptorReadyEvent(in Channel_Descriptor);
                                }
                                catch (NullReferenceException e)
                                {
                                    Serilog.Log.Warning(e, "RequestWaveform: Event not registered during pleth descriptor processing.");
                                    throw e;
                                }
                                catch (Exception e)
                                {
                                    Serilog.Log.Error(e, "RequestWaveform: Exception trapped during pleth descriptor processing.");
                                    throw e;
                                }
                            }

                            // SpO2
                            if (_channelMap.ContainsKey(_chIdxSpO2))
                            {
                                Channel_Descriptor.channelNum = _chIdxSpO2;
                                Channel_Descriptor.channelName = Encoding.ASCII.GetBytes("SpO2");
                                Channel_Descriptor.channelStartDate = _channelMap[_chIdxSpO2]._channel.Peek().GetRecorderTime().Sec;
                                // SpO2 runs at one value per second, because ProcessPlethResponse
                                // emits one for every 125 pleth samples.
                                Channel_Descriptor.samplingRateNumerator = 1;
                                Channel_Descriptor.samplingRateDenom = 1;
                                Channel_Descriptor.dataSize = 8; // bits
                                Channel_Descriptor.traceTypeClass = 17; //     NonInvasive
                                Channel_Descriptor.traceTypeType = 11; //      SpO2
                                Channel_Descriptor.traceTypeSensor = 12; //      Processed; i.e., the analysis software can compute derived parameters from the data.
                                Channel_Descriptor.traceTypeLocation = 23; //     Finger
                                Channel_Descriptor.measurementUnits = 50; //     %
                                Channel_Descriptor.maxADCValue = 100;
                                Channel_Descriptor.minADCValue = 0;
                                Channel_Descriptor.maxRealValue = 100.0f;
                                Channel_Descriptor.minRealValue = 0.0f;
                                try
                                {
                                    OnChannelDescriptorReadyEvent(in Channel_Descriptor);
                                }
                                catch (NullReferenceException e)
                                {
                                    Serilog.Log.Warning(e, "RequestWaveform: Event not registered during SpO2 descriptor processing.");
                                    throw e;
                                }
                                catch (Exception e)
                                {
                                    Serilog.Log.Error(e, "RequestWaveform: Exception trapped during SpO2 descriptor processing.");
                                    throw e;
                                }
                            }

                            // Activity
                            if (_channelMap.ContainsKey(_chIdxAcc))
                            {
                                Channel_Descriptor.channelNum = _chIdxAcc;
                                Channel_Descriptor.channelName = Encoding.ASCII.GetBytes("ActivityCount");
                                Channel_Descriptor.channelStartDate = _channelMap[_chIdxAcc]._channel.Peek().GetRecorderTime().Sec;
                                // Accelerometer payloads are forwarded as received, minus their
                                // two length bytes.
                                Channel_Descriptor.samplingRateNumerator = 10;
                                Channel_Descriptor.samplingRateDenom = 1;
                                Channel_Descriptor.dataSize = 32; // bits
                                Channel_Descriptor.traceTypeClass = 11; //     Activity Module
                                Channel_Descriptor.traceTypeType = 12; //      xyz counts
                                Channel_Descriptor.traceTypeSensor = 15; //      Pedometer (Accelerometer); accel counts x, y, z implied
                                Channel_Descriptor.traceTypeLocation = 17; //     Wrist
                                Channel_Descriptor.measurementUnits = 17; //     Counts / 0.1 sec.
                                Channel_Descriptor.maxADCValue = 0xffffff9f;   // -97 + 2^32
                                Channel_Descriptor.minADCValue = 0;
                                Channel_Descriptor.maxRealValue = 138547332.0f;
                                Channel_Descriptor.minRealValue = -1.0f;
                                try
                                {
                                    OnChannelDescriptorReadyEvent(in Channel_Descriptor);
                                }
                                catch (NullReferenceException e)
                                {
                                    Serilog.Log.Warning(e, "RequestWaveform: Event not registered during actigraphy descriptor processing.");
                                    throw e;
                                }
                                catch (Exception e)
                                {
                                    Serilog.Log.Error(e, "RequestWaveform: Exception trapped during actigraphy descriptor processing.");
                                    throw e;
                                }
                            }

                                // Battery Percentage
                                if (_channelMap.ContainsKey(_chIdxBatPct))
                                {
                                    Channel_Descriptor.channelNum = _chIdxBatPct;
                                    Channel_Descriptor.channelName =
                                        Encoding.ASCII.GetBytes("Battery Percentage");
                                    Channel_Descriptor.channelStartDate =
                                        _channelMap[_chIdxBatPct]._channel.Peek().GetRecorderTime().Sec;
                                    // Battery items are queued together with each SpO2 sample and
                                    // share its timestamp, hence the same 1 Hz rate.
                                    Channel_Descriptor.samplingRateNumerator = 1;
                                    Channel_Descriptor.samplingRateDenom = 1;
                                    Channel_Descriptor.dataSize = 8; // bits
                                    Channel_Descriptor.traceTypeClass = 26; //     Power
                                    Channel_Descriptor.traceTypeType = 12; //      Battery Level
                                    Channel_Descriptor.traceTypeSensor = 191; //      Invalid
                                    Channel_Descriptor.traceTypeLocation = 5; //     Unknown
                                    Channel_Descriptor.measurementUnits = 50; //     %
                                    Channel_Descriptor.maxADCValue = 100;
                                    Channel_Descriptor.minADCValue = 0;
                                    Channel_Descriptor.maxRealValue = 100.0f;
                                    Channel_Descriptor.minRealValue = 0f;
                                    try
                                    {
                                        OnChannelDescriptorReadyEvent(in Channel_Descriptor);
                                    }
                                    catch (NullReferenceException e)
                                    {
                                        Serilog.Log.Warning(e, "RequestWaveform: Event not registered during battery pct descriptor processing.");
                                        throw e;
                                    }
                                    catch (Exception e)
                                    {
                                        Serilog.Log.Error(e, "RequestWaveform: Exception trapped during battery pct descriptor processing.");
                                        throw e;
                                    }
                                }
                        }
                    }

                    // handle channel data so long as channel map is populated-
                    if (_allChannelsStarted)
                    {
                        // Each queue is drained completely in key order, so all pleth items of
                        // this poll go out before any SpO2 item. Each item is removed before its
                        // event is raised, so an item whose event throws is not forwarded again.
                        foreach (var kvp in _channelMap)
                        {
                            while (kvp.Value._channel.Count>0)
                            {
                                try
                                {
                                    OnChannelDataReadyEvent(kvp.Value._channel.Dequeue() );
                                }
                                catch (NullReferenceException e)
                                {
                                    Serilog.Log.Warning(e, "RequestWaveform: Event not registered during channel data processing.");
                                    throw e;
                                }
                                catch (Exception e)
                                {
                                    Serilog.Log.Error(e, "RequestWaveform: Exception trapped during channel data processing.");
                                    throw e;
                                }
                            }
                        }
                    }
                }
                else
                {
                    try
                    {
                        // While the workaround is armed, queued items stay where they are and loss
                        // of signal is reported with the recording state; a later poll forwards
                        // them.
                        OnLossOfSignalEvent(Recording.eRecordingState.Recording);
                    }
                    catch (NullReferenceException e)
                    {
                        Serilog.Log.Warning(e, "RequestWaveform: Event not registered during LOS processing.");
                        throw e;
                    }
                    catch (Exception e)
                    {
                        Serilog.Log.Error(e, "RequestWaveform: Exception trapped during LOS processing.");
                        throw e;
                    }
                }
            }
            catch (OperationCanceledException oce)
            {
                // Cancellation is sorted as in GetDeviceInformation, except that the timeout here
                // is PollingInterval rather than 10 seconds.
                if (cancellationToken.IsCancellationRequested)
                {
                    Serilog.Log.Warning(oce, "RequestWaveformData operation cancelled by user.");
                    cancellationToken.ThrowIfCancellationRequested();
                }
                else if (timeoutTokenSource.Token.IsCancellationRequested)
                {
                    Serilog.Log.Warning(oce, "RequestWaveformData operation timed out.");
                    throw new OperationCanceledException("RequestWaveformData operation timed out.", timeoutTokenSource.Token);
                }
                else
                {
                    Serilog.Log.Error(oce, "RequestWaveformData operation has unexpected cancellation.");
                    throw new OperationCanceledException("RequestWaveformData operation has unexpected cancellation.");
                }
            }
            catch (Exception e)
            {
                // Exceptions from the inner handlers, already logged there, are logged again here
                // and rethrown to the caller.
                Serilog.Log.Error(e, "RequestWaveformData operation raised exception");
                throw e;
            }
        }

        /// <summary>
        /// Feeds each notification byte through the frame state machine. A frame is 0x55, command
        /// 0x00, its inverse 0xFF, the packet number and payload size each low byte first, the
        /// payload, and finally a CRC8 over every earlier byte of the frame. A complete frame, or
        /// null for a frame rejected after its magic byte, is published once, and bytes after the
        /// CRC in the same notification are ignored.
        /// </summary>
        public void ProcessRecv(Shiny.BluetoothLE.GattCharacteristicResult x)
        {
            // A notification with no data fails the waiting command at once and leaves the parser
            // state as it was.
            if (x.Data == null)
            {
                subject.OnNext(null);
                return;
            }
            for (int i = 0; i < x.Data.Length; i++)
            {
                // The frame object is created when needed and survives across notifications until
                // its frame ends.
                if (recvBuff == null)
                {
                    recvBuff = new CheckMeO2Cmd();
                }
               switch (recvState)
                {
                    case RecvState.Process_ACK_MAGIC:
                        // A wrong first byte drops the rest of this notification without
                        // publishing anything, so a waiting command keeps waiting for a later
                        // frame or its timeout.
                        if (x.Data[i] == 0x55)
                        {
                            // The CRC restarts at zero here; after the switch it folds in the
                            // magic byte itself.
                            recvBuff.CRC = 0;
                            recvState = RecvState.Process_ACK_CMD;
                        }
                        else
                        {
                            Serilog.Log.Warning("Failed magic {0}", x.Data[i]);
                            return;
                        }
                        break;
                    case RecvState.Process_ACK_CMD:
                        recvBuff.CMD = x.Data[i];
                        // Only command byte 0 is accepted; any other value rejects the frame and
                        // publishes null.
                        if (recvBuff.CMD == 0)
                        {
                            recvState = RecvState.Process_ACK_nCMD;
                        }
                        else
                        {
                            Serilog.Log.Warning("Failed ack cmd {0}", x.Data[i]);
                            recvState = RecvState.Process_ACK_MAGIC;
                            recvBuff = null;
                            subject.OnNext(recvBuff);
                            return;
                        }
                        break;
                    case RecvState.Process_ACK_nCMD:
                        recvBuff.NCMD = x.Data[i];
                        // Because of the inverse check, the command byte 0 must be followed by
                        // 0xFF.
                        if (recvBuff.NCMD == ((byte)~recvBuff.CMD))
                        {
                            recvState = RecvState.Process_ACK_PKT_NR1;
                        }
                        else
                        {
                            Serilog.Log.Warning("Failed ack ncmd {0}", x.Data[i]);
                            recvState = RecvState.Process_ACK_MAGIC;
                            recvBuff = null;
                            subject.OnNext(recvBuff);
                            return;
                        }
                        break;
                    case RecvState.Process_ACK_PKT_NR1:
                        recvBuff.PKT_NR = x.Data[i];
                        recvState = RecvState.Process_ACK_PKT_NR2;
                        break;
                    case RecvState.Process_ACK_PKT_NR2:
                        // The packet number is little-endian: bytes 0x01 and then 0x40 give
                        // 0x4001.
                        recvBuff.PKT_NR = (ushort)(x.Data[i] << 8 | recvBuff.PKT_NR);

                        ushort expectedPktNr = (ushort)(recvBuff.PKT_NR + 1);
                        try
                        {
                            Serilog.Log.Information("{0:f3}: Receive response 0x{1:X}", RecordingTime.Sec, recvBuff.PKT_NR);
                        }
                        catch (Exception e)
                        {
                            Serilog.Log.Information("Receive response 0x{0:X}", recvBuff.PKT_NR);
                        }

                        // The top four bits pick the check. Pleth- and accelerometer-tagged
                        // replies must equal the latest request number on that channel, so a late
                        // reply to an earlier poll is rejected, while any other tag is accepted as
                        // it is. If the tagged channel is not in the map, the starting value of
                        // one above the received number can never match, and the frame is
                        // rejected.
                        switch (recvBuff.PKT_NR & ~PKT_NR_MASK)
                        {
                            case PKT_NR_FLAG_ACC:
                                if (_channelMap.ContainsKey(_chIdxAcc))
                                {
                                    expectedPktNr = (ushort) (PKT_NR_FLAG_ACC |
                                                              _channelMap[_chIdxAcc]._PKT_NR & PKT_NR_MASK);
                                }
                                break;
                            case PKT_NR_FLAG_PLETH:
                                if (_channelMap.ContainsKey(_chIdxPleth))
                                {
                                    expectedPktNr = (ushort) (PKT_NR_FLAG_PLETH |
                                                              _channelMap[_chIdxPleth]._PKT_NR & PKT_NR_MASK);
                                }
                                break;
                            default:
                                expectedPktNr = recvBuff.PKT_NR;
                                break;
                        }
                        
                        if (recvBuff.PKT_NR == expectedPktNr)
                        {
                            recvState = RecvState.Process_ACK_BUF_SIZE1;
                        }
                        else
                        {
                            Serilog.Log.Warning("expected: 0x{0:X} actual: 0x{1:X}", expectedPktNr, recvBuff.PKT_NR);
                            recvState = RecvState.Process_ACK_MAGIC;
                            recvBuff = null;
                            subject.OnNext(recvBuff);
                            return;
                        }
                        break;
                    case RecvState.Process_ACK_BUF_SIZE1:
                        recvBuff.PKT_BUF_SIZE = x.Data[i];
                        recvState = RecvState.Process_ACK_BUF_SIZE2;
                        break;
                    case RecvState.Process_ACK_BUF_SIZE2:
                        // The size is little-endian as well: 0x20 and then 0x00 give a 32-byte
                        // payload. A size of zero goes straight to the CRC byte.
                        recvBuff.PKT_BUF_SIZE = (ushort)(x.Data[i] << 8 | recvBuff.PKT_BUF_SIZE);
                        recvBuff.DATA = new byte[recvBuff.PKT_BUF_SIZE];
                        numBytesRead = 0;
                        recvState = recvBuff.PKT_BUF_SIZE == 0 ? RecvState.Process_ACK_CRC8 : RecvState.Process_ACK_DAT;
                        break;
                    case RecvState.Process_ACK_DAT:
                        // numBytesRead counts within this payload only; it was reset when the size
                        // was read.
                        recvBuff.DATA[numBytesRead++] = x.Data[i];
                        if (numBytesRead >= recvBuff.PKT_BUF_SIZE)
                        {
                            recvState = RecvState.Process_ACK_CRC8;
                        }
                        break;
                    case RecvState.Process_ACK_CRC8:
                        // calcCrc holds the CRC of every byte before this one. The CRC byte itself
                        // is never folded in, because this case returns first.
                        byte calcCrc = recvBuff.CRC;
                        byte readCrc = x.Data[i];
                        recvState = RecvState.Process_ACK_MAGIC;
                        if (calcCrc != readCrc)
                        {
                            Serilog.Log.Warning("bad crc ");
                            recvBuff = null;
                        }
                        else
                        {
                            Serilog.Log.Information("{0:f3}: Valid CRC for request 0x{1:X}", RecordingTime.Sec, recvBuff.PKT_NR);
                        }
                        // Published whether or not the CRC matched, with a mismatch sending null.
                        // The state is already back at the magic byte for the next frame.
                        subject.OnNext(recvBuff);
                        return;
                }

                // Runs for every byte that does not end the frame, including the magic byte, and
                // looks up the table at the running value XOR the new byte.
                recvBuff.CRC = CheckMeO2Cmd.Table_CRC8[recvBuff.CRC ^ x.Data[i]];
            }
        }

        /// <summary>
        /// Handles a pleth reply. The first four payload bytes are SpO2, heart rate (two bytes, low
        /// byte first) and battery percent, and they are raised at once as events; bytes from
        /// offset 12 onward are pleth samples. A payload of 12 bytes or fewer is taken as no signal
        /// and disconnects the pleth, SpO2 and battery channels.
        /// </summary>
        private bool ProcessPlethResponse(CheckMeO2Cmd recvBuff)
        {
            var ts = RecordingTime;
            // A reply without the pleth tag is left unprocessed.
            if ((recvBuff.PKT_NR & PKT_NR_FLAG_PLETH) == PKT_NR_FLAG_PLETH)
            {
                if (recvBuff.DATA.Length >= 4)
                {
                    try
                    {
                        OnSpO2ReadyEvent(recvBuff.DATA[0]);
                    }
                    catch (Exception e)
                    {
                        Serilog.Log.Warning("SpO2ReadyEvent not registered during packet processing.");
                        throw e;
                    }

                    try
                    {
                        OnHRReadyEvent((ushort)(recvBuff.DATA[2] << 8 | recvBuff.DATA[1]));
                    }
                    catch (Exception e)
                    {
                        Serilog.Log.Warning("HRReadyEvent not registered during packet processing.");
                        throw e;
                    }

                    try
                    {
                        // Battery values above 100 are clamped to 100, both here and in the queued
                        // battery item.
                        OnBatteryPctReadyEvent(Math.Min(recvBuff.DATA[3],(byte) 100));
                    }
                    catch (Exception e)
                    {
                        Serilog.Log.Warning("BatteryPctReadyEvent not registered during packet processing.");
                        throw e;
                    }
                }
                if (recvBuff.DATA.Length > 12)
                {
                    Serilog.Log.Information("{0:f3}: Processing Pleth of Len {1} in thread {2}", ts.Sec, recvBuff.DATA.Length, Thread.CurrentThread.ManagedThreadId);
                    S18ChannelData pacP;
                    // A connected event is queued ahead of the first data packet, both at start
                    // and after a disconnect.
                    if (!_channelMap[_chIdxPleth]._channelConnected)
                    {
                        var connEvP = new S18EventSISystemV4(EventBase.EventClass.RecorderClass,
                            EventBase.EventType.E_TYPE_RECORDING_CHANNEL_CONNECTED,
                            RecordingStartTime.Sec, ts.Sec, 0.0f, _chIdxPleth, 0.0f);

                        _channelMap[_chIdxPleth]._channel.Enqueue(connEvP);

                        _channelMap[_chIdxPleth]._channelConnected = true;
                    }
                    pacP = new S18ChannelData();
                    pacP.sequenceNumber = _channelMap[_chIdxPleth]._seqNum;
                    pacP.packetType = _chIdxPleth;                          // Pleth data
                    // Each sample takes two bytes. A 37-byte payload gives 25 samples and 50
                    // sample bytes, so payloadSize is 17 + 50 = 67.
                    pacP.payloadSize = (ushort)(17 + (recvBuff.DATA.Length - 12)*2);
                    // The millisecond recording time is split into whole seconds and a remainder;
                    // for example, 12345 ms gives 12 s and 345 ms.
                    pacP.recorderTimeStampSec = (uint) (ts.MSec / 1000);
                    pacP.recorderTimeStampMSec = (uint)(ts.MSec - pacP.recorderTimeStampSec * 1000UL);
                    pacP.recvTimeStampSec = pacP.recorderTimeStampSec;
                    pacP.recvTimeStampMSec = pacP.recorderTimeStampMSec;
                    pacP.statusByte = 0;
                    pacP.samples = new byte[(recvBuff.DATA.Length - 12) * 2];
                    for (int i = 12; i < recvBuff.DATA.Length; i++)
                    {
                        // The sample byte goes first and a zero byte second, widening each value
                        // to 16 bits.
                        pacP.samples[(i-12) * 2] = recvBuff.DATA[i];
                        pacP.samples[(i-12) * 2 + 1] = 0;
                    }
                    _channelMap[_chIdxPleth]._channel.Enqueue(pacP);

                    /* Note that we have laxed a bit on strictness of detecting contiguity due to some
                     * glitchyness seen in firmware 1.4.1.
                     */

                    if (_sampleCntPleth > 250 || recvBuff.PKT_NR != (PKT_NR_FLAG_PLETH | _lastPlethPktNum + 1 & PKT_NR_MASK))
                    {
                        // Reached when this reply is not the 12-bit successor of the last pleth
                        // reply (after 0x4FFF that successor is 0x4000), or when more than 250
                        // samples have built up. The count then restarts with this reply's
                        // samples, and the SpO2 sequence numbers restart at 0.
                        _sampleCntPleth = (uint)(recvBuff.DATA.Length - 12);
                        _channelMap[_chIdxSpO2]._seqNum = 0; // restart sequence counter for SpO2
                    }
                    else
                    {
                        _sampleCntPleth += (uint)(recvBuff.DATA.Length - 12);
                    }

                    // Stored with its tag, which the mask in the successor check strips again.
                    _lastPlethPktNum = recvBuff.PKT_NR;

                    // Each group of 125 pleth samples yields one SpO2 item and one battery item.
                    // Only one pair is emitted per reply, even when 250 or more samples have built
                    // up.
                    if (_sampleCntPleth >= 125) // send sample for SpO2, every 1 second
                    {
                        var pacS = new S18ChannelData();
                        _sampleCntPleth -= 125;
                        // The SpO2 time is moved back by the samples left over, at 8 ms each. With
                        // 130 samples counted, 5 remain, so the time is 40 ms before this reply's
                        // time.
                        ulong msec = (ulong)(ts.MSec - _sampleCntPleth * 8);

                        if (!_channelMap[_chIdxSpO2]._channelConnected)
                        {
                            // The SpO2 and battery connected events carry this back-dated time in
                            // seconds, not the reply time.
                            var connEvP = new S18EventSISystemV4(EventBase.EventClass.RecorderClass,
                                EventBase.EventType.E_TYPE_RECORDING_CHANNEL_CONNECTED,
                                RecordingStartTime.Sec, msec / 1000.0, 0.0f, _chIdxSpO2, 0.0f);

                            _channelMap[_chIdxSpO2]._channel.Enqueue(connEvP);

                            _channelMap[_chIdxSpO2]._channelConnected = true;
                        }
                        // SpO2 and battery use their own sequence counters and then increase them,
                        // whereas the pleth and accelerometer counters rise once per request.
                        pacS.sequenceNumber = _channelMap[_chIdxSpO2]._seqNum++;
                        pacS.packetType = _chIdxSpO2;                       // SpO2 data
                        pacS.payloadSize = 18;
                        pacS.recorderTimeStampSec = (uint) (msec / 1000);
                        pacS.recorderTimeStampMSec =
                            (uint) msec - pacS.recorderTimeStampSec * 1000;
                        pacS.recvTimeStampSec = pacS.recorderTimeStampSec;
                        pacS.recvTimeStampMSec = pacS.recorderTimeStampMSec;
                        pacS.statusByte = 0;
                        pacS.samples = new byte[1];
                        pacS.samples[0] = recvBuff.DATA[0];
                        _channelMap[_chIdxSpO2]._channel.Enqueue(pacS);

                        Serilog.Log.Information("{0:f3}: Stored SpO2 sample in thread {1}", ts.Sec, Thread.CurrentThread.ManagedThreadId);

                        // Battery Percentage
                        if (!_channelMap[_chIdxBatPct]._channelConnected)
                        {
                            var connEvBatPct = new S18EventSISystemV4(EventBase.EventClass.RecorderClass,
                                EventBase.EventType.E_TYPE_RECORDING_CHANNEL_CONNECTED,
                                RecordingStartTime.Sec, msec / 1000.0, 0.0f, _chIdxBatPct, 0.0f);

                            _channelMap[_chIdxBatPct]._channel.Enqueue(connEvBatPct);

                            _channelMap[_chIdxBatPct]._channelConnected = true;
                        }
                        S18ChannelData pacBp = new S18ChannelData();
                        pacBp.sequenceNumber = _channelMap[_chIdxBatPct]._seqNum++;
                        pacBp.packetType = _chIdxBatPct;                       // Battery Percentage data
                        pacBp.payloadSize = 18;
                        // The battery item copies the SpO2 item's timestamps.
                        pacBp.recorderTimeStampSec = pacS.recorderTimeStampSec;
                        pacBp.recorderTimeStampMSec = pacS.recorderTimeStampMSec;
                        pacBp.recvTimeStampSec = pacS.recorderTimeStampSec;
                        pacBp.recvTimeStampMSec = pacS.recorderTimeStampMSec;
                        pacBp.statusByte = 0;
                        pacBp.samples = new byte[1];
                        pacBp.samples[0] = Math.Min(recvBuff.DATA[3],(byte) 100);
                        _channelMap[_chIdxBatPct]._channel.Enqueue(pacBp);

                        Serilog.Log.Information("{0:f3}: Stored battery sample in thread {1}", ts.Sec, Thread.CurrentThread.ManagedThreadId);
                    }
                }
                else // maintain synchronization
                {
                    // Disconnected events are queued only for channels marked connected, so
                    // repeated short replies add none after the first. The sample count restarts
                    // at zero.
                    if (_channelMap[_chIdxPleth]._channelConnected)
                    {
                        var discEvP = new S18EventSISystemV4(EventBase.EventClass.RecorderClass,
                            EventBase.EventType.E_TYPE_RECORDING_CHANNEL_DISCONNECTED,
                            RecordingStartTime.Sec, ts.Sec, 0.0f, _chIdxPleth, 0.0f);
                        _channelMap[_chIdxPleth]._channel.Enqueue(discEvP);
                        _channelMap[_chIdxPleth]._channelConnected = false;
                    }
                    _sampleCntPleth = 0;
                    if (_channelMap[_chIdxSpO2]._channelConnected)
                    {
                       var discEvS = new S18EventSISystemV4(EventBase.EventClass.RecorderClass,
                            EventBase.EventType.E_TYPE_RECORDING_CHANNEL_DISCONNECTED,
                            RecordingStartTime.Sec, ts.Sec, 0.0f, _chIdxSpO2, 0.0f);
                        _channelMap[_chIdxSpO2]._channel.Enqueue(discEvS);
                        _channelMap[_chIdxSpO2]._channelConnected = false;
                    }

                    if (_channelMap[_chIdxBatPct]._channelConnected)
                    {
                        var discBatPct = new S18EventSISystemV4(EventBase.EventClass.RecorderClass,
                            EventBase.EventType.E_TYPE_RECORDING_CHANNEL_DISCONNECTED,
                            RecordingStartTime.Sec, ts.Sec, 0.0f, _chIdxBatPct, 0.0f);
                        _channelMap[_chIdxBatPct]._channel.Enqueue(discBatPct);
                        _channelMap[_chIdxBatPct]._channelConnected = false;
                    }
                    
                    try
                    {
                        // Reported with the lead-off state, whereas the accelerometer path reports
                        // the recording state.
                        OnLossOfSignalEvent(Recording.eRecordingState.RecordingLeadOff);
                    }
                    catch (Exception e)
                    {
                        Serilog.Log.Warning("LossOfSignalEvent not registered during packet processing.");
                        throw e;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Handles an accelerometer reply whose payload starts with a two-byte little-endian length
        /// of the data that follows. The reply is valid only when that length is between 1 and 39
        /// and equals the remaining byte count; for example, a 32-byte payload needs a length of
        /// 30.
        /// </summary>
        private bool ProcessAccResponse(CheckMeO2Cmd recvBuff)
        {
            var ts = RecordingTime;
            if ((recvBuff.PKT_NR & PKT_NR_FLAG_ACC) == PKT_NR_FLAG_ACC && recvBuff.DATA.Length > 2)
            {
                Serilog.Log.Information("{0:f3}: Processing ACC of Len {1} in thread {2}", ts.Sec, recvBuff.DATA.Length, Thread.CurrentThread.ManagedThreadId);
                int len = recvBuff.DATA[1] << 8 | recvBuff.DATA[0];
                if (recvBuff.DATA.Length-2 == len && len > 0 && len < 40)
                {
                    // While the workaround is armed, the first valid reply only clears it and
                    // reports the recording state; its data is not queued.
                    if (_largeAccPktBugWorkaround)
                    {
                        OnLossOfSignalEvent(Recording.eRecordingState.Recording);
                        _largeAccPktBugWorkaround = false; // reset flag when secessful large ACC data is received
                    }
                    else
                    {
                        S18ChannelData pacA;
                        if (!_channelMap[_chIdxAcc]._channelConnected)
                        {
                            var connEvA = new S18EventSISystemV4(EventBase.EventClass.RecorderClass,
                                EventBase.EventType.E_TYPE_RECORDING_CHANNEL_CONNECTED,
                                RecordingStartTime.Sec, ts.Sec, 0.0f, _chIdxAcc, 0.0f);

                            _channelMap[_chIdxAcc]._channel.Enqueue(connEvA);

                            _channelMap[_chIdxAcc]._channelConnected = true;
                        }

                        pacA = new S18ChannelData();
                        // Carries the request count raised in RequestWaveformData.
                        pacA.sequenceNumber = _channelMap[_chIdxAcc]._seqNum;
                        pacA.packetType = _chIdxAcc;                        // Acc data
                        // The payload size is 17 plus the data bytes after the length field, so 30
                        // data bytes give 47.
                        pacA.payloadSize = (ushort)(17 + (recvBuff.DATA.Length-2));
                        pacA.recorderTimeStampSec = (uint)(ts.MSec / 1000);
                        pacA.recorderTimeStampMSec= (uint)(ts.MSec - pacA.recorderTimeStampSec * 1000UL);
                        pacA.recvTimeStampSec = pacA.recorderTimeStampSec;
                        pacA.recvTimeStampMSec = pacA.recorderTimeStampMSec;
                        pacA.statusByte = 0;
                        // The two length bytes are left out of the samples.
                        pacA.samples = recvBuff.DATA[2..];
                        _channelMap[_chIdxAcc]._channel.Enqueue(pacA);
                    }
                }
                else
                {
                    // A length that does not match, or falls outside 1 to 39, queues a
                    // disconnected event if the channel was connected.
                    if (_channelMap[_chIdxAcc]._channelConnected)
                    {
                        var discEvA = new S18EventSISystemV4(EventBase.EventClass.RecorderClass,
                            EventBase.EventType.E_TYPE_RECORDING_CHANNEL_DISCONNECTED,
                            RecordingStartTime.Sec, ts.Sec, 0.0f, _chIdxAcc, 0.0f);

                        _channelMap[_chIdxAcc]._channel.Enqueue(discEvA);
                        _channelMap[_chIdxAcc]._channelConnected = false;
                    }

                    // workaround specifically to address OxyRing hang on large ACC payload size
                    _largeAccPktBugWorkaround = true; // on next exchange, replace ACC packet with
                                                      // LOS event immediately instead of waiting for timeout.
                    try
                    {
                        OnLossOfSignalEvent(Recording.eRecordingState.Recording);
                    }
                    catch (Exception e)
                    {
                        Serilog.Log.Warning("LossOfSignalEvent not registered during packet processing.");
                        throw e;
                    }
                    Serilog.Log.Warning("Bad length in ACC data.");
                }
            }
            // Always returns true, as ProcessPlethResponse does. Replies without the tag, or with
            // two or fewer payload bytes, are left unprocessed.
            return true;
        }
    }
}
