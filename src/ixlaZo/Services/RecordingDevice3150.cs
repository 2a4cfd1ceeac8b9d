/*
 * Adapts a Bluetooth LE pulse oximeter to the RecordingDevice base class. Connect discovers the
 * GATT services into _services. GetDeviceInformation and SetParameters both read _services, so
 * Connect has to run first. SetParameters subscribes three characteristics to ProcessNONINPacket.
 * That handler tells packets apart by length, raises SpO2, heart rate and battery events, and
 * queues S18ChannelData per channel. Nothing is forwarded until every channel queue holds a
 * packet; then three channel descriptors are raised once and the queues are drained. Errors from
 * the notification streams are stored in _cachedException and rethrown by the next
 * RequestWaveformData call.
 */
namespace ixlaZo.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    using System.Reactive.Disposables;
    using System.Reactive.Linq;

    using System.Threading;
    using System.Threading.Tasks;

    using ixlaZo.Models;
    using Shiny.BluetoothLE;
    using Serilog;

    public class RecordingDevice3150 : RecordingDevice, ICanPairPeripherals
    {
        // we don't want to start the flow of ANY data until we have all three data channel descriptors. 
        // the surest way to guarantee we have all descriptors is to wait for the first packet of
        // sample data to arrive on all three of the data channels.
        private bool _allChannelsStarted = false;

        // data channel index constants
        private const int _chIdxPleth = 0;
        /// <summary>
        /// Each index picks a queue in _channels, and the array order sets the drain order: pleth
        /// first, then SpO2, then battery.
        /// </summary>
        private const int _chIdxSpO2 = 1;
        private const int _chIdxBatPct = 2;

        // services
        IList<IGattService> _services = null;

        /// <summary>
        /// Each characteristic is kept with the subscription handle SetParameters creates for it.
        /// The old handle is disposed before a new subscription replaces it, so calling
        /// SetParameters twice does not deliver each packet twice.
        /// </summary>
        IGattCharacteristic _noninPPGCharacteristic = null;
        IDisposable _noninPPGCharacteristicUnsubscribe = null;
        IGattCharacteristic _noninContinuousOximetryCharacteristic = null;
        IDisposable _noninContinuousOximetryCharacteristicUnsubscribe = null;
        IGattCharacteristic _noninDeviceStatusCharacteristic = null;
        IDisposable _noninDeviceStatusCharacteristicUnsubscribe = null;

        // temp
        const int _pollingInterval = 1000;    // in ms

        // temp
        Exception _cachedException = null;

        /// <summary>
        /// Both pairing members cast DeviceRef to ICanPairPeripherals on every use, so a peripheral
        /// that does not implement that interface makes them throw InvalidCastException.
        /// </summary>
        public PairingState PairingStatus => ((ICanPairPeripherals)DeviceRef).PairingStatus;

        public IObservable<bool> PairingRequest(string pin = null)
        {
            return ((ICanPairPeripherals)DeviceRef).PairingRequest(pin);
        }

        // PPG data processing
        Queue<S18ChannelData>[] _channels = new Queue<S18ChannelData>[3];

        /// <summary>
        /// Creates the three empty channel queues the packet handler relies on and hands the 1000
        /// ms interval to the base class through PollingInterval; no Bluetooth traffic happens
        /// here.
        /// </summary>
        public RecordingDevice3150(IPeripheral recorder, RecordingTimeStamp recordingStartTime) : base(recorder, recordingStartTime)
        {
            DeviceDescription = "Nonin3150";

            _channels[_chIdxPleth] = new Queue<S18ChannelData>();
            _channels[_chIdxSpO2] = new Queue<S18ChannelData>();
            _channels[_chIdxBatPct] = new Queue<S18ChannelData>();

            PollingInterval = _pollingInterval;
        }

        /// <summary>
        /// Runs the base connection first, then asks for the peripheral's services with a 10 second
        /// budget that also ends if the caller's token is cancelled. A failure or timeout is logged
        /// and rethrown, and _services keeps its previous value.
        /// </summary>
        public override async Task Connect(CancellationToken cancellationToken)
        {
            await base.Connect(cancellationToken);

            var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            try
            {
                cts.CancelAfter(new TimeSpan(0, 0, 10));
                _services = await DeviceRef.GetServicesAsync(cts.Token);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "RecordingDevice3150::Connect(): Exception trapped getting Nonin3150 services.");
                throw;
            }
        }

        public override async Task Disconnect()
        {
            await base.Disconnect();
        }

        /// <summary>
        /// Fills Manufacturer, Model and DeviceSerialNum by reading each characteristic of the
        /// device information service as ASCII text. A missing service or characteristic leaves
        /// that property untouched. Any failure, including a timeout, is only logged, so this
        /// method completes normally without those values.
        /// </summary>
        public override async Task GetDeviceInformation(CancellationToken cancellationToken)
        {
            // Find the device information service
            var guidDeviceInfoSvc = "0000180a-0000-1000-8000-00805f9b34fb";
            var deviceInfoSvc = _services.FirstOrDefault(y => y.Uuid.Equals(guidDeviceInfoSvc, StringComparison.InvariantCultureIgnoreCase));
            if (deviceInfoSvc != null)
            {
                try
                {
                    var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    cts.CancelAfter(new TimeSpan(0, 0, 10));  // Wait up to X sec for GetDescriptorsAsync().

                    var chars = await deviceInfoSvc.GetCharacteristicsAsync(cancellationToken: cts.Token);
                    if (chars != null)
                    {
                        // Find manufacturer name and get the value.

                        var guidManuf = "00002a29-0000-1000-8000-00805f9b34fb";
                        var charManuf = chars.FirstOrDefault(y => y.Uuid.Equals(guidManuf, StringComparison.InvariantCultureIgnoreCase));
                        if (charManuf != null)
                        {
                            // Each read gets a fresh 10 second window linked to the caller's
                            // token, so a slow earlier step does not shorten the time left for
                            // this one.
                            cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                            cts.CancelAfter(new TimeSpan(0, 0, 10));  // Wait up to X sec for GetDescriptorsAsync().

                            var valueManuf = await charManuf.ReadAsync(cts.Token);
                            // Encoding.ASCII turns any byte above 0x7F into '?', and any zero
                            // bytes the device sends stay in the string as characters.
                            Manufacturer = Encoding.ASCII.GetString(valueManuf.Data);
                        }

                        // Find model number and get the value.

                        var guidModel = "00002a24-0000-1000-8000-00805f9b34fb";
                        var charModel = chars.FirstOrDefault(y => y.Uuid.Equals(guidModel, StringComparison.InvariantCultureIgnoreCase));
                        if (charModel != null)
                        {
                            cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                            cts.CancelAfter(new TimeSpan(0, 0, 10));  // Wait up to X sec for GetDescriptorsAsync().

                            var valueModel = await charModel.ReadAsync(cts.Token);
                            Model = Encoding.ASCII.GetString(valueModel.Data);
                        }

                        // Find serial number and get the value.

                        var guidSerNum = "00002a25-0000-1000-8000-00805f9b34fb";
                        var charSerNum = chars.FirstOrDefault(y => y.Uuid.Equals(guidSerNum, StringComparison.InvariantCultureIgnoreCase));
                        if (charSerNum != null)
                        {
                            cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                            cts.CancelAfter(new TimeSpan(0, 0, 10));  // Wait up to X sec for GetDescriptorsAsync().

                            var valueSerNum = await charSerNum.ReadAsync(cts.Token);
                            DeviceSerialNum = Encoding.ASCII.GetString(valueSerNum.Data);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "RecordingDevice3150::GetDeviceInformation(): Exception trapped retrieving device information.");
                }
            }
       }

        /// <summary>
        /// Finds the oximetry service and subscribes the waveform, continuous oximetry and device
        /// status characteristics, in that order, all to ProcessNONINPacket. If the service is
        /// absent, the method returns without subscribing anything. If one characteristic is
        /// absent, subscriptions already made stay in place, and the exception is logged and
        /// rethrown by the outer catch.
        /// </summary>
        public override async Task SetParameters(CancellationToken cancellationToken)
        {
            // Find the Nonin oximetry service
            var guidNoninOximetrySvc = "46a970e0-0d5f-11e2-8b5e-0002a5d5c51b";
            var noninOximetrySvc = _services.FirstOrDefault(y => y.Uuid.Equals(guidNoninOximetrySvc, StringComparison.InvariantCultureIgnoreCase));
            if (noninOximetrySvc != null)
            {
                try
                {
                    var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    cts.CancelAfter(new TimeSpan(0, 0, 10));  // Wait up to X sec for GetDescriptorsAsync().

                    var chars = await noninOximetrySvc.GetCharacteristicsAsync(cancellationToken: cts.Token);
                    if (chars != null)
                    {
                        // Find single shot waveform stream characteristic.

                        var guidNoninPPGSingleShot = "EC0A883A-4D24-11E7-B114-B2F933D5FE66";
                        _noninPPGCharacteristic = chars.FirstOrDefault(y => y.Uuid.Equals(guidNoninPPGSingleShot, StringComparison.InvariantCultureIgnoreCase));
                        if (_noninPPGCharacteristic == null)
                        {
                            Log.Error("Malformed Nonin3150 characteristics received; missing single-shot PPG waveform stream characteristic.");
                            throw new Exception("The Nonin 3150 device characteristics from Bluetooth are improperly specified. The PPG single-shot characteristic is missing.");
                        }
                        if (_noninPPGCharacteristic != null)
                        {
                            _noninPPGCharacteristicUnsubscribe?.Dispose();
                            // Stream errors go to _cachedException instead of being thrown on the
                            // notification thread. A later error overwrites an earlier one that
                            // RequestWaveformData has not yet picked up.
                            _noninPPGCharacteristicUnsubscribe = (await _noninPPGCharacteristic.SubscribeToNotifications()).Subscribe(ProcessNONINPacket, ex => _cachedException = ex);
                        }

                        var guidNoninContOx = "0AAD7EA0-0d60-11e2-8e3c-0002a5d5c51b";
                        _noninContinuousOximetryCharacteristic = chars.FirstOrDefault(y => y.Uuid.Equals(guidNoninContOx, StringComparison.InvariantCultureIgnoreCase));
                        if (_noninContinuousOximetryCharacteristic == null)
                        {
                            Log.Error("Malformed Nonin3150 characteristics received; missing continuous oximetry characteristic.");
                            throw new Exception("The Nonin 3150 device characteristics from Bluetooth are improperly specified. The continuous oximetry characteristic is missing.");
                        }
                        if (_noninContinuousOximetryCharacteristic != null)
                        {
                            _noninContinuousOximetryCharacteristicUnsubscribe?.Dispose();
                            _noninContinuousOximetryCharacteristicUnsubscribe = (await _noninContinuousOximetryCharacteristic.SubscribeToNotifications()).Subscribe(ProcessNONINPacket, ex => _cachedException = ex);
                        }

                        var guidNoninDeviceStatus = "EC0A9302-4D24-11E7-B114-B2F933D5FE66";
                        _noninDeviceStatusCharacteristic = chars.FirstOrDefault(y => y.Uuid.Equals(guidNoninDeviceStatus, StringComparison.InvariantCultureIgnoreCase));
                        if (_noninDeviceStatusCharacteristic == null)
                        {
                            Log.Error("Malformed Nonin3150 characteristics received; missing device status characteristic.");
                            throw new Exception("The Nonin 3150 device characteristics from Bluetooth are improperly specified. The device status characteristic is missing.");
                        }
                        if (_noninDeviceStatusCharacteristic != null)
                        {
                            _noninDeviceStatusCharacteristicUnsubscribe?.Dispose();
                            _noninDeviceStatusCharacteristicUnsubscribe = (await _noninDeviceStatusCharacteristic.SubscribeToNotifications()).Subscribe(ProcessNONINPacket, ex => _cachedException = ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "RecordingDevice3150::SetParameters(): Exception trapped setting parameters.");
                    throw;
                }
            }
        }

        /// <summary>
        /// Sends nothing to the device, since samples arrive by notification. Its only effect is to
        /// rethrow, once, an error stored by a notification stream.
        /// </summary>
        public override async Task RequestWaveformData(CancellationToken cancellationToken)
        {
            // Check if an earlier background thread had a problem.
            if (_cachedException != null)
            {
                var trappedException = _cachedException;
                // Cleared before throwing, so the same error is raised only once.
                _cachedException = null;

                // Since all the streaming activity was on background threads, the main
                // thread never saw these exceptions. Do that now.
                throw trappedException;
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// Called for every notification from the three subscribed characteristics, which are told
        /// apart only by payload length: 53 bytes is a waveform packet, 10 bytes an SpO2 and heart
        /// rate packet, and 7 bytes a battery packet. Any other length queues nothing but still
        /// runs the start check and the drain below.
        /// </summary>
        private void ProcessNONINPacket(GattCharacteristicResult x)
        {
            // The recording time is read once up front, so every timestamp built from this packet
            // is the same.
            var recorderNow = RecordingTime;

            if (x.Data == null)
            {
                // Apparently the notification came but the data didn't arrive for some reason.
                return;
            }

            S18ChannelData samples = new S18ChannelData();

            int n;
            byte[] values = x.Data;

            if (values.Length == 53)
            {
                // The sequence number is big-endian in the last two bytes: 0x01 and 0x2C give 300.
                var seq = (ushort)(values[51] << 8 | values[52]);

                samples.sequenceNumber = seq;
                samples.packetType = (int)(S18Packet.ePacketType.PapMinSamples);
                samples.payloadSize = (int)(S18Packet.ePayloadLength.PlethLength);
                // Splits milliseconds into whole seconds and a remainder: 12345 ms gives 12 s and
                // 345 ms. The receive time is set to the same pair.
                samples.recorderTimeStampSec = (uint)(recorderNow.MSec/1000);
                samples.recorderTimeStampMSec = (uint)(recorderNow.MSec - ((samples.recorderTimeStampSec)*1000ul));
                samples.recvTimeStampSec = samples.recorderTimeStampSec;
                samples.recvTimeStampMSec = samples.recorderTimeStampMSec;

                samples.samples = new byte[50];
                // Copies bytes 1 to 50 as 25 two-byte samples, swapping each pair: values[1] and
                // values[2] become samples[1] and samples[0]. values[0] and the two sequence bytes
                // are not copied. 25 samples of 16 bits match the pleth descriptor's data size.
                for (n = 1; n < (values.Length - 2); n += 2)
                {
                    samples.samples[n] = values[n];
                    samples.samples[n - 1] = values[n + 1];
                }

                _channels[_chIdxPleth].Enqueue(samples);
            }
            else if (values.Length == 10)
            {
                // Byte 7 is the SpO2 value and becomes the packet's single one-byte sample.
                byte spo2val = values[7];
                if(127 == spo2val)
                {
                    // The device sends a value of 127 for SpO2 when it first gets the Pleth waveform firing. This very
                    // quickly falls to zero. We report it as zero.
                    spo2val = 0;
                }

                OnSpO2ReadyEvent(spo2val);
                
                // Heart rate is big-endian in bytes 8 and 9; 0x01 and 0xFF give 511, which is
                // reported as 0. Heart rate is only raised as an event and is never queued.
                var hr = (ushort)(values[8] << 8 | values[9]);
                if(511 == hr)
                {
                    // Values displayed by other Nonin 3150s use 0 for pleth too low and 511 for pleth too high.
                    // With X-Minute recordings, the EMR wants x=0 for pleth too low. We'll map 511 to 0 too.
                    hr = 0;
                }

                OnHRReadyEvent(hr);

                // In this packet the sequence number sits in bytes 5 and 6; byte 1 is kept as the
                // status byte.
                var seq = (ushort)(values[5] << 8 | values[6]);

                samples.sequenceNumber = seq;
                samples.packetType = (int)(S18Packet.ePacketType.SpO2Samples);
                samples.payloadSize = (int)(S18Packet.ePayloadLength.SpO2Length);
                samples.recorderTimeStampSec = (uint)(recorderNow.MSec / 1000);
                samples.recorderTimeStampMSec = (uint)(recorderNow.MSec - ((samples.recorderTimeStampSec) * 1000ul));
                samples.recvTimeStampSec = samples.recorderTimeStampSec;
                samples.recvTimeStampMSec = samples.recorderTimeStampMSec;
                samples.statusByte = values[1];     // raw sensor status byte

                samples.samples = new byte[1];
                samples.samples[0] = spo2val;

                _channels[_chIdxSpO2].Enqueue(samples);

            }
            else if (values.Length == 7)
            {
                // Battery percentage is byte 4 clamped to 100, so a raw 120 is reported as 100.
                var batpct = Math.Min(values[4],(byte)100);
                OnBatteryPctReadyEvent(batpct);

                var seq = (ushort)(values[5] << 8 | values[6]);
                samples.sequenceNumber = seq;
                samples.packetType = (int)(S18Packet.ePacketType.BatPctSamples);
                samples.payloadSize = (int)(S18Packet.ePayloadLength.BatPctLength);
                samples.recorderTimeStampSec = (uint)(recorderNow.MSec / 1000);
                samples.recorderTimeStampMSec = (uint)(recorderNow.MSec - ((samples.recorderTimeStampSec) * 1000ul));
                samples.recvTimeStampSec = samples.recorderTimeStampSec;
                samples.recvTimeStampMSec = samples.recorderTimeStampMSec;
                samples.statusByte = 0x00;

                samples.samples = new byte[1];
                samples.samples[0] = batpct;

                _channels[_chIdxBatPct].Enqueue(samples);
            }

            // Set only once every queue holds at least one packet; packets that arrive before then
            // stay queued. Once true it is never cleared here, so the descriptors below are raised
            // once per instance.
            if(!_allChannelsStarted)
            {
                _allChannelsStarted = true;
                foreach(var channelQueue in _channels)
                {
                    if(channelQueue.Count == 0)
                    {
                        _allChannelsStarted = false;
                        break;
                    }
                    else
                    {
                        channelQueue.Peek();
                    }
                }

                if(_allChannelsStarted)
                {
                    // when we first start, we want to send out the array of channel definitions to the transfer manager
                    S18ChannelDescriptor channelDescriptor = new S18ChannelDescriptor();

                    // The one descriptor object is refilled and raised three times, so a handler
                    // that keeps the reference will see its fields change and has to copy what it
                    // needs.
                    channelDescriptor.channelNum = (int)(S18ChannelDescriptor.eChannelNum.CH_1);
                    channelDescriptor.channelName = Encoding.ASCII.GetBytes("Pleth");
                    // Each channel's start is the recorder second of the oldest packet still
                    // queued on it, which is why descriptors are built before any draining.
                    channelDescriptor.channelStartDate = _channels[_chIdxPleth].Peek().GetRecorderTime().Sec;
                    // 75 samples per second at 16 bits, with the unsigned 16-bit range 0 to 65535
                    // mapped one to one onto real values.
                    channelDescriptor.samplingRateNumerator = 75;
                    channelDescriptor.samplingRateDenom = 1;
                    channelDescriptor.dataSize = 16;
                    channelDescriptor.traceTypeClass = 0x11;
                    channelDescriptor.traceTypeType = 0x0D;
                    channelDescriptor.traceTypeSensor = 0x0c;
                    channelDescriptor.traceTypeLocation = 0x17;
                    channelDescriptor.measurementUnits = 0;
                    channelDescriptor.maxADCValue = 65535;
                    channelDescriptor.minADCValue = 0;
                    channelDescriptor.maxRealValue = 65535.0F;
                    channelDescriptor.minRealValue = 0.0F;

                    try
                    {
                        // A NullReferenceException is logged as a warning and any other exception
                        // as an error, and both are rethrown to whatever invoked this handler.
                        // _allChannelsStarted is already true by then, so the descriptors are not
                        // raised again on later packets.
                        OnChannelDescriptorReadyEvent(channelDescriptor);
                    }
                    catch (NullReferenceException ex)
                    {
                        Serilog.Log.Warning(ex, "ProcessNONINPacket: Event not registered during pleth descriptor processing.");
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Error(ex, "ProcessNONINPacket: Exception trapped during pleth descriptor processing.");
                        throw;
                    }

                    channelDescriptor.channelNum = (int)(S18ChannelDescriptor.eChannelNum.CH_2);
                    channelDescriptor.channelName = Encoding.ASCII.GetBytes("SpO2");
                    channelDescriptor.channelStartDate = _channels[_chIdxSpO2].Peek().GetRecorderTime().Sec;
                    // The SpO2 and battery channels are each one 8-bit sample per second on a 0 to
                    // 100 scale.
                    channelDescriptor.samplingRateNumerator = 1;
                    channelDescriptor.samplingRateDenom = 1;
                    channelDescriptor.dataSize = 8;
                    channelDescriptor.traceTypeClass = 0x11;
                    channelDescriptor.traceTypeType = 0x0b;
                    channelDescriptor.traceTypeSensor = 0x0c;
                    channelDescriptor.traceTypeLocation = 0x17;
                    channelDescriptor.measurementUnits = 50;
                    channelDescriptor.maxADCValue = 100;
                    channelDescriptor.minADCValue = 0;
                    channelDescriptor.maxRealValue = 100.0F;
                    channelDescriptor.minRealValue = 0.0F;

                    try
                    {
                        OnChannelDescriptorReadyEvent(channelDescriptor);
                    }
                    catch (NullReferenceException ex)
                    {
                        Serilog.Log.Warning(ex, "ProcessNONINPacket: Event not registered during SpO2 descriptor processing.");
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Error(ex, "ProcessNONINPacket: Exception trapped during SpO2 descriptor processing.");
                        throw;
                    }

                    channelDescriptor.channelNum = (int)(S18ChannelDescriptor.eChannelNum.CH_3);
                    channelDescriptor.channelName = Encoding.ASCII.GetBytes("Battery Percentage");
                    channelDescriptor.channelStartDate = _channels[_chIdxBatPct].Peek().GetRecorderTime().Sec;
                    channelDescriptor.samplingRateNumerator = 1;
                    channelDescriptor.samplingRateDenom = 1;
                    channelDescriptor.dataSize = 8;
                    channelDescriptor.traceTypeClass = 0x1A;
                    channelDescriptor.traceTypeType = 0x0C;
                    channelDescriptor.traceTypeSensor = 0xBF;
                    channelDescriptor.traceTypeLocation = 0x05;
                    channelDescriptor.measurementUnits = 50;
                    channelDescriptor.maxADCValue = 100;
                    channelDescriptor.minADCValue = 0;
                    channelDescriptor.maxRealValue = 100.0F;
                    channelDescriptor.minRealValue = 0.0F;

                    try
                    {
                        OnChannelDescriptorReadyEvent(channelDescriptor);
                    }
                    catch (NullReferenceException ex)
                    {
                        Serilog.Log.Warning(ex, "ProcessNONINPacket: Event not registered during battery pct descriptor processing.");
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Error(ex, "ProcessNONINPacket: Exception trapped during battery pct descriptor processing.");
                        throw;
                    }
                }
            }

            // Drains channel by channel, pleth then SpO2 then battery, so packets buffered before
            // start-up leave grouped by channel rather than in arrival order. After start-up each
            // call usually finds only the packet it just queued.
            if(_allChannelsStarted)
            {
                foreach (var channelQueue in _channels)
                {
                    while(channelQueue.Count > 0)
                    {
                        // If a handler throws, the packet already dequeued is lost, and the rest
                        // stay queued for the next notification.
                        try
                        {
                            // pass the sample data to any channel data handlers
                            OnChannelDataReadyEvent(channelQueue.Dequeue());
                        }
                        catch (NullReferenceException ex)
                        {
                            Serilog.Log.Warning(ex, "ProcessNONINPacket: Event not registered during channel data processing.");
                            throw;
                        }
                        catch (Exception ex)
                        {
                            Serilog.Log.Error(ex, "ProcessNONINPacket: Exception trapped during channel data processing.");
                            throw;
                        }
                    }
                }
            }
        }
    }
}
