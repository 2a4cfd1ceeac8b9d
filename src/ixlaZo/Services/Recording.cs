/*
 * Runs a Bluetooth recording session. Start finds the saved device, then loops: it connects a
 * recorder from RecordingDeviceFactory, checks its firmware and polls it for waveform data until
 * cancellation. The recorder's events call back into this class. Measurement events update
 * bindable indicator properties and the recording state. The first channel descriptor creates and
 * opens an .s18 file, and each data packet is appended to it and marks the session as still
 * streaming. After the loop, Start unsubscribes and drops the recorder, closes the file, writes a
 * JSON sidecar, announces the item and queues an HTTP PUT upload. Stop only cancels the token that
 * Start checks.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

using Jitbit.Utils;

using Newtonsoft.Json;

using Serilog;

using Shiny;
using Shiny.BluetoothLE;
using Shiny.Extensions.Dialogs;
using Shiny.Net.Http;
using Shiny.Notifications;

using Xamarin.Essentials;
using Xamarin.Forms;

using ixlaZo;

using ixlaZo.DependencyInterfaces;
using ixlaZo.Infrastructure;
using ixlaZo.Models;
using ixlaZo.Resources;


namespace ixlaZo.Services
{
    /// <summary>
    /// Drives one recording session from connect to upload and exposes live heart rate, SpO2,
    /// battery and state to bound UI. The state returns to Idle at the end of Start, or at once
    /// when the selected recorder is not known.
    /// </summary>
    public class Recording : INotifyPropertyChanged
    {
        /// <summary>
        /// Resolved from the dependency service on every access, so each read of deviceUUID or
        /// patientID goes through a fresh lookup.
        /// </summary>
        private SecureAppSettings _secureAppSettings => DependencyService.Get<SecureAppSettings>();

        /// <summary>
        /// One source per Start call. Stop cancels it, and the firmware check and the
        /// critical-error handler also cancel it, which is what ends the outer recording loop.
        /// </summary>
        private CancellationTokenSource _userCancellation;
        /// <summary>
        /// Stays null until the first channel descriptor of a session arrives. Start sets it back
        /// to null after teardown so the next session's DescriptorReceived creates a new file.
        /// </summary>
        private S18RecordingFile outputFile;
        /// <summary>
        /// Full path of the current .s18 file, set in DescriptorReceived. Teardown uses it for the
        /// JSON sidecar, the length check and the upload, then resets it to empty.
        /// </summary>
        private string filePath = "";

        /// <summary>
        /// Counts packets written since the last flush. It is reset to zero on each connection and
        /// after every flush.
        /// </summary>
        private int counter;
        private readonly Dialogs _dialogs = (Dialogs)ShinyHost.Resolve<IDialogs>();
        private readonly INotificationManager _notifications = ShinyHost.Resolve<INotificationManager>();
        private readonly IHttpTransferManager httpTransfers = ShinyHost.Resolve<IHttpTransferManager>();
        private readonly IBleManager _bleMgr = ShinyHost.Resolve<IBleManager>();

        private IRecordingDevice _recorder;

        public enum eRecordingState
        {
            Idle,
            ConnectingToDevice,
            RecordingLeadOff,
            Recording
        }
        private eRecordingState _recordingState = eRecordingState.Idle;
        public eRecordingState RecordingState
        {
            get => _recordingState;
            set
            {
                if (_recordingState != value)
                {
                    _recordingState = value;
                    OnPropertyChanged("RecordingState");
                }
            }
        }

        private bool _isIndicationAvailable = false;
        public bool IsIndicationAvailable
        {
            get => _isIndicationAvailable;
            set
            {
                if (_isIndicationAvailable != value)
                {
                    _isIndicationAvailable = value;
                    OnPropertyChanged("IsIndicationAvailable");
                }
            }
        }

        public Recording()
        {
        }

        /// <summary>
        /// Used only to tag log lines with whether the app is in the background.
        /// </summary>
        private string BackGroundStr => DependencyService.Get<IBluetoothService>().IsAppInBackground() ? "background" : "foreground";

        /// <summary>
        /// Start recording.  Recording is conducted in background.
        /// Stop recording with <see cref="Stop"/> function.
        /// </summary>
        public async Task Start()
        {
            // If something is already in progress, exit
            if (RecordingState != eRecordingState.Idle)
            {
                Log.Information($"Resume requested in {BackGroundStr}, thread ID {Task.CurrentId}, already in progress");
                return;
            }
            // Leaves Idle before the first await, so a second Start returns at the check above.
            RecordingState = eRecordingState.ConnectingToDevice;
            // The device is looked up by the UUID saved in secure settings.
            var peripheral = await _bleMgr.GetKnownPeripheral(_secureAppSettings.deviceUUID);
            // With no known device, Start returns to Idle.
            if (peripheral == null)
            {
                Log.Information("Unable to retrieve selected device from BLE manager.");
                RecordingState = eRecordingState.Idle;
                return;
            }

            // Paired with the Stop call near the end of this method, which runs even when the loop
            // or teardown failed.
            await ShinyHost.Resolve<IRecording>().Start(AppResources.RecordingInProgress);

            // Reset all data and recreate the critical async objects
            _userCancellation?.Dispose();
            _userCancellation = new CancellationTokenSource();


            do //The whole recording loop
            {
                Log.Information($"Resuming recording in {BackGroundStr}, thread ID {Thread.CurrentThread.ManagedThreadId}");
                await Task.Delay(1000);  // 1 Second delay to make sure appropriate dialogs have been dismissed

                try
                {
                    if (_recorder != null)
                        await _recorder.Disconnect();
                    // Each pass of the outer loop builds a new recorder, so a reconnect after a
                    // slow request or lost stream starts from a fresh device object.
                    _recorder = await RecordingDeviceFactory.CreateRecordingDevice(_secureAppSettings.deviceUUID, _userCancellation.Token);

                    if (_recorder != null)
                    {

                        // These handlers are the only way data reaches this class. PacketReceived
                        // and LossOfSignalIndicator set _streaming, which keeps the polling loop
                        // below alive.
                        _recorder.HRReadyEvent += new HRPush(UpdateHRIndicator);
                        _recorder.SpO2ReadyEvent += new SpO2Push(UpdateSpO2Indicator);
                        _recorder.BatteryPctReadyEvent += new BatteryPctPush(UpdateBatteryPctIndicator);
                        _recorder.ChannelDescriptorReadyEvent += new ChannelDescriptorPush(DescriptorReceived);
                        _recorder.ChannelDataReadyEvent += new ChannelDataPush(PacketReceived);
                        _recorder.LossOfSignalEvent += new LossOfSignalPush(LossOfSignalIndicator);
                    }

                    await _recorder.Connect(_userCancellation.Token);

                    await _recorder.GetDeviceInformation(_userCancellation.Token);
                    // When the device firmware is older than its minimum, the session is abandoned
                    // and the user is told through a notification or a dialog, depending on
                    // whether the app is in the background.
                    if (_recorder.FirmwareUpgradeRequired)
                    {
                        await _recorder.Disconnect();
                        _recorder.CancelConnection();
                        // Tell the user that a firmware upgrade is required
                        if (DependencyService.Get<IBluetoothService>().IsAppInBackground())
                            await _notifications.Send(AppResources.RecordingStopped, $"{AppResources.FWUpgradeRequired} ({_recorder.FWVersionCurr.ToString()} < {_recorder.FWVersionMin.ToString()})");
                        else
                            await _dialogs.Alert($"{AppResources.FWUpgradeRequired} ({_recorder.FWVersionCurr.ToString()} < {_recorder.FWVersionMin.ToString()})");
                        _userCancellation.Cancel();
                        // Throws OperationCanceledException. The general catch below logs it as a
                        // warning, and the do-while condition then fails because cancellation is
                        // requested.
                        _userCancellation.Token.ThrowIfCancellationRequested();
                    }
                    // Primed to true so the polling loop runs its first pass. After that, each
                    // pass needs a packet or a loss-of-signal event to set it again.
                    _streaming = true;

                    RecordingState = eRecordingState.Recording;
                    // Starting from zero on each connection means the first flush comes 180
                    // packets after it.
                    counter = 0;

                    await _recorder.SetParameters(_userCancellation.Token);

                    Log.Information($"{_recorder.RecordingTime.Sec:f3}: Polling loop entered.");

                    // The loop keeps polling only while the state is Recording or
                    // RecordingLeadOff, the token is not cancelled, and the previous request
                    // produced data. If any of these fails, control falls to the outer do-while,
                    // which reconnects unless cancelled or Idle.
                    while ((RecordingState == eRecordingState.RecordingLeadOff || RecordingState == eRecordingState.Recording) && !_userCancellation.IsCancellationRequested && _streaming)
                    {
                        // Cleared before each request. If no event sets it during the request, the
                        // loop ends and the device is reconnected.
                        _streaming = false;
                        _stopWatchCommand = Stopwatch.StartNew();
                        await _recorder.RequestWaveformData(_userCancellation.Token);
                        _stopWatchCommand.Stop();
                        Log.Information($"{_recorder.RecordingTime.Sec:f3}: Request took {_stopWatchCommand.ElapsedMilliseconds} ms.");
                        // Keeps requests on a fixed period. With PollingInterval 1000 and a
                        // request taking 300 ms, the loop waits 700 ms. A request taking 1200 ms
                        // instead sets ConnectingToDevice, which exits this loop and forces a
                        // reconnect.
                        if (_stopWatchCommand.ElapsedMilliseconds > _recorder.PollingInterval) // take a break, re-phase the requests
                        {
                            RecordingState = eRecordingState.ConnectingToDevice;
                            Log.Information($"{_recorder.RecordingTime.Sec:f3}: Request took {_stopWatchCommand.ElapsedMilliseconds} ms.");
                        }
                        else
                            await Task.Delay((int)(_recorder.PollingInterval - _stopWatchCommand.ElapsedMilliseconds));
                    }
                    Log.Information($"{_recorder.RecordingTime.Sec:f3}: Cancellation {(_userCancellation.IsCancellationRequested ? "Requested" : "Not Requested" )} Streaming {(_streaming ? "Normally" : "Interrupted" )}");
                }
                catch (CriticalRecordingException e)
                {
                    // Critical errors end the session by cancelling the token. The message goes to
                    // a notification in the background and to a dialog in the foreground.
                    Log.Error(e, "Recording task raised exception.");
                    if (DependencyService.Get<IBluetoothService>().IsAppInBackground())
                        await _notifications.Send(AppResources.RecordingStopped, e.Message);
                    else
                        _dialogs.Alert(e.Message);
                    _userCancellation.Cancel();
                }
                catch (Exception e)
                {
                    // Any other error is only logged, and the outer loop retries with a new
                    // recorder unless cancellation was already requested.
                    Log.Warning(e, "Recording task raised exception.");
                }
            } while (RecordingState != eRecordingState.Idle && !_userCancellation.IsCancellationRequested);// When recording stops, recording state is set to idle.
                                                                                                            // If cancellation is requested, user has done so and we must reset the state.


            // A failed teardown is logged, and the foreground recording still stops and the state
            // returns to Idle below.
            try
            {
                // Removing new delegates works because delegates for the same method on the same
                // instance compare equal.
                if (_recorder != null)
                {
                    await _recorder.Disconnect();
                    _recorder.HRReadyEvent -= new HRPush(UpdateHRIndicator);
                    _recorder.SpO2ReadyEvent -= new SpO2Push(UpdateSpO2Indicator);
                    _recorder.BatteryPctReadyEvent -= new BatteryPctPush(UpdateBatteryPctIndicator);
                    _recorder.ChannelDescriptorReadyEvent -= new ChannelDescriptorPush(DescriptorReceived);
                    _recorder.ChannelDataReadyEvent -= new ChannelDataPush(PacketReceived);
                    _recorder.LossOfSignalEvent -= new LossOfSignalPush(LossOfSignalIndicator);
                    _recorder.CancelConnection();
                    _recorder = null;
                }

                // The file exists only if a channel descriptor was received during the session.
                if (outputFile != null)
                {
                    outputFile.FinalizeRecording();
                    outputFile.Close();
                    // The Item is copied from the file's properties, then marked pending upload so
                    // the list shows it before the transfer completes.
                    var recordingItem = PropMapper<S18RecordingFile, Item>.From(outputFile);
                    recordingItem.FullPath = filePath;
                    recordingItem.UploadPending = true;
                    recordingItem.UploadStatus = "Upload Status: Pending";
                    recordingItem.ParseIDList();
                    var fileInfo = new FileInfo(filePath);
                    // Recordings shorter than the minimum length for their data type are kept but
                    // flagged as not valid.
                    recordingItem.IsFileLenValid = fileInfo.Length >= DaltaRixDataType.GetFileLenMinGood(recordingItem.daltaRixSleepDataType);
                    // The sidecar sits beside the recording with the same base name, so a file
                    // named A-1.s18 gets A-1.json in the same folder.
                    var jsonName = Path.GetFileNameWithoutExtension(recordingItem.FullPath) + ".json";
                    var justDirectory = Path.GetDirectoryName(recordingItem.FullPath);
                    var justJsonName = Path.Combine(justDirectory, jsonName);
                    File.WriteAllText(justJsonName, JsonConvert.SerializeObject(recordingItem));
                    MessagingCenter.Send(this, "AddItem", recordingItem);
                    // The first argument is the study ID from the file, and the third marks the
                    // transfer as an upload of filePath.
                    var outputTransfer = new HttpTransferRequest(outputFile.StudyID, filePath, true)
                    {
                        HttpMethod = HttpMethod.Put,
                        UseMeteredConnection = true,
                    };
                    await httpTransfers.Enqueue(outputTransfer);
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Recording teardown raised exception.");
            }

            filePath = "";
            IsIndicationAvailable = false;
            await ShinyHost.Resolve<IRecording>().Stop();
            RecordingState = eRecordingState.Idle;
            // The upload notice appears only when a recording file was produced. Clearing
            // outputFile here lets the next Start create a new file.
            if (outputFile != null)
            {
                outputFile = null;
                var msg = AppResources.PendingUploadDialog;
                if (DependencyService.Get<IBluetoothService>().IsAppInBackground())
                    await _notifications.Send(AppResources.RecordingStopped, msg);
                else
                    await _dialogs.Alert(msg);
            }
        }

        /// <summary>
        /// Stop recording.  Stop recording is conducted in background.
        /// The recording loop in <see cref="Start"/> will stop and close the device object on next pass.
        /// </summary>
        public async Task Stop()
        {
            // Returns at once. Start sees the cancelled token at its next loop check or through
            // the token passed to device calls, then runs the teardown.
            _userCancellation?.Cancel();
            await Task.CompletedTask;
        }

        /// <summary>
        /// Update the device access state, if we can.
        /// </summary>
        /// <param name="state">New authorization state</param>
        public void UpdateAccessState(AccessState state)
        {
            try
            {
                // Forwards to the current recorder, if any. Failures are logged and not rethrown.
                _recorder?.UpdateAccessState(state);
            }
            catch (Exception e)
            {
                Log.Warning(e, "Exception while adjusting access state.");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));


        private byte _lastSpO2 = 0;
        public byte SpO2Indicator
        {
            get { return _lastSpO2; }
            set
            {
                if (_lastSpO2 != value)
                {
                    _lastSpO2 = value;
                    OnPropertyChanged("SpO2Indicator");
                }
            }
        }

        /// <summary>
        /// An SpO2 value of zero is treated as the lead being off, and any other value as normal
        /// recording. Because this sets RecordingState, it keeps the polling loop's state condition
        /// true.
        /// </summary>
        private void UpdateSpO2Indicator(byte data)
        {
            SpO2Indicator = data;
            if (SpO2Indicator == 0)
                RecordingState = eRecordingState.RecordingLeadOff;
            else
                RecordingState = eRecordingState.Recording;
            IsIndicationAvailable = true;
        }

        /// <summary>
        /// The setters skip notification when the value is unchanged, so the explicit
        /// OnPropertyChanged calls force bound views to re-read the last readings.
        /// </summary>
        public void UpdateSPO2AndBPMWithLastValue()
        {
            SpO2Indicator = _lastSpO2;
            OnPropertyChanged("SpO2Indicator");
            
            HRIndicator = _lastPulse;
            OnPropertyChanged("HRIndicator");
        }

        private ushort _lastPulse = 0;
        public ushort HRIndicator
        {
            get { return _lastPulse; }
            set
            {
                if (_lastPulse != value)
                {
                    _lastPulse = value;
                    OnPropertyChanged("HRIndicator");
                }
            }
        }

        private void UpdateHRIndicator(ushort data)
        {
            HRIndicator = data;
            IsIndicationAvailable = true;
        }

        /// <summary>
        /// Shows 50 until the device reports a battery level.
        /// </summary>
        private byte _batteryPct = 50;
        public byte BatteryPctIndicator
        {
            get { return _batteryPct; }
            set
            {
                if (_batteryPct != value)
                {
                    _batteryPct = value;
                    OnPropertyChanged("BatteryPctIndicator");
                }
            }
        }

        private void UpdateBatteryPctIndicator(byte data)
        {
            BatteryPctIndicator = data;
        }

        /// <summary>
        /// Counts as activity, so the polling loop continues. Any state passed in is applied. A
        /// lead-off state also zeroes the SpO2 and heart rate readings, and the zero SpO2 sets
        /// RecordingLeadOff again.
        /// </summary>
        private void LossOfSignalIndicator(eRecordingState recordingState)
        {
            _streaming = true;
            RecordingState = recordingState;
            if (eRecordingState.RecordingLeadOff == recordingState) // reset hr,spo2
            {
                UpdateSpO2Indicator(0);
                UpdateHRIndicator(0);
            }

        }

        private bool _streaming = false;
        private Stopwatch _stopWatchCommand;
        /// <summary>
        /// Thrown by the data handlers for file failures. Start's catch cancels the session and
        /// shows the message to the user.
        /// </summary>
        public class CriticalRecordingException : Exception
        {
            public CriticalRecordingException()
            {
            }

            public CriticalRecordingException(string message) : base(message)
            {
            }

            public CriticalRecordingException(string message, Exception inner) : base(message, inner)
            {
            }
        }
        /// <summary>
        /// Receive channel descriptor from device.
        /// </summary>
        /// <param name="channelDescriptor">Descriptor data</param>
        private void DescriptorReceived(S18ChannelDescriptor channelDescriptor)
        {
            // Only the first descriptor of a session creates the file. Later descriptors are
            // appended to the same file.
            if (_recorder != null && outputFile == null)
            {
                try
                {
                    outputFile = new S18RecordingFile();
                    outputFile.FileType = PatientFileBase.EUtDataFileType.DATA_FILE_TYPE_18;
                    outputFile.PatientID = _secureAppSettings.patientID;
                    outputFile.StudyID = Guid.NewGuid().ToString();

                    outputFile.DeviceID = _recorder.DeviceSerialNum;
                    // Builds key|value pairs separated by commas. Commas in device-supplied values
                    // are replaced with '-' so they cannot be read as separators.
                    outputFile.IDList = "SER|" + _recorder.DeviceSerialNum + ",DEVTYPE|" + _recorder.DeviceDescription + // write full string to file
                                                ",CDMAN|" + DeviceInfo.Manufacturer.Replace(",", "-") +
                                                ",CDMOD|" + DeviceInfo.Model.Replace(",", "-") +
                                                ",CDFF|" + DeviceInfo.Idiom.ToString() +
                                                ",CDOS|" + DeviceInfo.Platform.ToString() +
                                                ",CDOSVER|" + DeviceInfo.VersionString.Replace(",", "-") +
                                                ",APPVER|" + AppInfo.VersionString +
                                                ",TZ|" + TimeZoneInfo.Local.DisplayName;

                    outputFile.PhysicalStartDateEncoded = _recorder.RecordingStartTime.Sec;
                    outputFile.Frequency = 1000;
                    outputFile.FileVersionMajor = 1;
                    outputFile.FileVersionMinor = 0;
                    filePath = Path.Combine(FileSystem.AppDataDirectory, "PelleLorRecordings");
                    Directory.CreateDirectory(filePath);
                    // Slashes in the serial number become '-' so they do not split the path.
                    // Adding 0.5 before the cast rounds the start time to the nearest second: 12.6
                    // becomes 13 and 12.4 becomes 12. The time is formatted in UTC.
                    var fileName = $"{_recorder.DeviceDescription}-{_recorder.DeviceSerialNum.Replace("/", "-")}-{DateTimeOffset.FromUnixTimeSeconds((long)(_recorder.RecordingStartTime.Sec + 0.5)).ToString("yyyy-MM-dd-HH-mm-ss")}.s18";
                    filePath = Path.Combine(filePath, fileName);
                    // A failed open leaves outputFile null, so a later descriptor would try to
                    // create the file again.
                    if (!outputFile.Open(filePath, FileAccess.Write))
                    {
                        outputFile = null;
                        throw new CriticalRecordingException(AppResources.CriticalRecordingException1);
                    }
                }
                catch (Exception e) when (!(e is CriticalRecordingException))
                {
                    Log.Error(e, "Failed to create recording file object.");
                    throw new CriticalRecordingException(AppResources.CriticalRecordingException2);
                }
            }

            // Fails when the file write fails, or when no file exists because _recorder was null.
            if (!(outputFile?.Write(channelDescriptor) ?? false))
            {
                throw new CriticalRecordingException(AppResources.CriticalRecordingException3);
            }
        }

        /// <summary>
        /// Receive channel data from device.
        /// </summary>
        /// <param name="channelData">Channel StandardData</param>
        private void PacketReceived(S18Packet channelData)
        {
            // Tells the polling loop in Start that the last request produced data.
            _streaming = true; // we got some data data, so assume it's because the device is recording

            IsIndicationAvailable = true;

            if (outputFile == null)
            {
                throw new CriticalRecordingException("File not open to receive channeld data. Try freeing up some space.");
            }

            if (!outputFile.Write(channelData))
            {
                throw new CriticalRecordingException("Failed to write the channel data to the recording file. Try freeing up some space.");
            }

            ++counter;
            // Flushes every 180 packets: packets 1 to 179 are only written, the 180th triggers a
            // flush, and the count restarts at zero.
            if (counter >= 180)
            {
                counter = 0;
                if (!outputFile.Flush())
                {
                    throw new CriticalRecordingException("Failed to flush the channel data to the recording file. Try freeing up some space.");
                }
            }
        }
    }

}
