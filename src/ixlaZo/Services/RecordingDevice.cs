using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using Serilog;
using ixlaZo.DependencyInterfaces;
using ixlaZo.Infrastructure;
using ixlaZo.Resources;
using Shiny;
using Shiny.BluetoothLE;
using Shiny.Extensions.Dialogs;
using Xamarin.Essentials;
using Xamarin.Forms;
using static Xamarin.Essentials.Permissions;

namespace ixlaZo.Services
{
    public abstract partial class RecordingDevice : IRecordingDevice
    {
        static readonly IBleManager _bleMgr = ShinyHost.Resolve<IBleManager>();
        static bool _firstAdapterStatePoll = true;
        static readonly TimeSpan _scanPeriod = TimeSpan.FromSeconds(15);
        static readonly TimeSpan _scanDutyOnTime = _scanPeriod * 2/3;   // Allow time for connection, on duty cycle equal to 2/3
        static readonly TimeSpan _scanDutyOffTime = _scanPeriod / 3;
        static bool _firstScan = true;
        static Stopwatch _stopWatchLastScanStart = null;
        Stopwatch _stopWatch;
        bool _isConnectionPending;
        IDisposable unsubDisconnect, unsubConnectFailed;

        AccessState _accessState = AccessState.Available;

        // Constructor needed so generic method "Create" of the RecordingDeviceFactory class can do its polymorphism thing
        //  with the same exact signatures as the constructors of derived classes.
        public RecordingDevice(IPeripheral peripheral, RecordingTimeStamp recordingStartTime)
        {
            DeviceRef = peripheral;
            RecordingStartTime = recordingStartTime;
            _stopWatch = Stopwatch.StartNew();
            DeviceSerialNum = string.Empty;
            DeviceDescription = string.Empty;
            BootloaderRunning = false;
            FirmwareUpgradeRequired = false;
            FWVersionMin = new Version();
            FWVersionCurr = new Version();
            FWImageName = string.Empty;
        }

        #region attributes common to both recording device types

        public IPeripheral DeviceRef { get; protected set; }
        public RecordingTimeStamp RecordingStartTime { get; protected set; }
        public string DeviceSerialNum { get; protected set; }
        public string DeviceDescription { get; protected set; }

        #endregion

        #region methods

        #region BLE functions

        public static async Task<bool> EnableBluetooth(bool fromOnAppear = false)
        {
            Dialogs dialogs = (Dialogs)ShinyHost.Resolve<IDialogs>();
            IBleManager ble = ShinyHost.Resolve<IBleManager>();

            // We assume Bluetooth permission was already requested by Shiny before this
            if (ble.IsNullOrDefault())
            {
                await dialogs.Alert("Bluetooth adapter is not available. Please use a supported mobile device.");
                return false;
            }
            else if (Device.RuntimePlatform == Device.Android)
            {
                if (DeviceInfo.Version.Major < 12)
                {
                    PermissionStatus locationRes = await CheckAndRequestLocationPermission(dialogs);
                    if (locationRes != PermissionStatus.Granted)
                    {
                        await dialogs.Alert(AppResources.PermissionNotGrantedAndroid_Location);
                        return false;
                    }
                }
                else if (!DependencyService.Get<IBluetoothService>().IsNearByDeviceEnabled())
                {
                    if (!fromOnAppear)
                    {
                        await dialogs.Alert(AppResources.PermissionNotGrantedAndroid_BT);
                    }
                    return false;
                }
            }
            
            AccessState state = await ble.RequestAccess();
            if (state == AccessState.Denied)
            {
                if (Device.RuntimePlatform == Device.iOS)
                {
                    var doLaunchSettingsMenu = await dialogs.Confirm(AppResources.PermissionNotGrantediOS_BT, null, AppResources.Settings, AppResources.Cancel);
                    if (doLaunchSettingsMenu)
                    {
                        DependencyService.Get<IBluetoothService>().OpenSettings();
                    }
                }
                else
                {
                    if (DeviceInfo.Version.Major < 12)
                    {
                        // As of Android 12 (API 31), startup permission requests do not have option for "never ask again", so we need to handle denial here.
                        await dialogs.Alert(AppResources.PermissionNotGrantedAndroid_BT);
                    }
                    else
                    {
                        var doLaunchSettingsMenu = await dialogs.Confirm(AppResources.PleaseEnableBluetooth, null, AppResources.Settings, AppResources.Cancel);
                        if (doLaunchSettingsMenu)
                        {
                            DependencyService.Get<IBluetoothService>().OpenSettings();
                        }
                    }
                }
                return false;
            }
            else if (state == AccessState.Disabled)
            {
                // The Android app should never get here since it has its own native start up routine requiring permissions when the app is installed
                // The iOS app is supposed to get here for the permission dialog is generated when the attempting to the BLE state
                // iOS can be slow to reach PoweredOn/Unauthorized state. Android baseline tests show response on 1st pass. 
                if (_firstAdapterStatePoll)
                {
                    _firstAdapterStatePoll = false;
                    if (Device.RuntimePlatform == Device.iOS)
                        return false;   //  iOS user can ignore the dialog until ready.
                }
                //  Xamarin.Essentials does not support enabling BT, so we use Shiny.
                //  Raw code for reference @ https://android.googlesource.com/platform/frameworks/base/+/6aafafe3b0f5d34d57ed931939eb1c90733cb060/core/java/android/bluetooth/BluetoothAdapter.java
                if (DeviceInfo.Version.Major < 12 && Device.RuntimePlatform == Device.Android)
                {
#pragma warning disable CS0612 // Type or member is obsolete
                    bool result = await ble.TrySetAdapterState(true);
#pragma warning restore CS0612 // Type or member is obsolete
                    if (result)
                    {
                        // Observing state doesn't work on Android
                        for (var i = 0; i < 10; i++)
                        {
                            await Task.Delay(1000);
                            state = await ble.RequestAccess();

                            if (state == AccessState.Available)
                                return true;
                        }
                    }
                }
            }
            else if (state == AccessState.Available)
            {
                RecordingDevice._firstAdapterStatePoll = false;
            }

            if (state != AccessState.Available)
            {
                if (Device.RuntimePlatform == Device.iOS)
                {
                    await dialogs.Alert(AppResources.PleaseEnableBluetooth);
                }
                else
                {
                    var doLaunchSettingsMenu = await dialogs.Confirm(AppResources.PleaseEnableBluetooth, null, AppResources.Settings, AppResources.Cancel);
                    if (doLaunchSettingsMenu)
                    {
                        DependencyService.Get<IBluetoothService>().OpenSettings();
                    }
                }
                return false;
            }
            
            return true;
        }
        
        /// <summary>
        ///  Checks and asks for location permission if not granted.
        ///  Respects and returns current setting if already granted.
        /// </summary>
        /// <returns>Current or newly granted permission status</returns>
        public static async Task<PermissionStatus> CheckAndRequestLocationPermission(IDialogs dialogs)
        {
            PermissionStatus status = await CheckStatusAsync<LocationWhenInUse>();
            if (status != PermissionStatus.Granted)
            {
                if (Device.RuntimePlatform == Device.Android)
                {
                    await dialogs.Alert(AppResources.PermissionNotGrantedAndroid_Location2); // Explain BT location permission on Android (even though we don't use it).
                }
                
                status = await RequestAsync<LocationWhenInUse>();

                if ((Device.RuntimePlatform == Device.Android) &&
                    (status == PermissionStatus.Granted) &&
                    (DependencyService.Get<IBluetoothService>().IsLocationEnabled() == false))
                {
                    return PermissionStatus.Denied;
                }
            }
            else if ((Device.RuntimePlatform == Device.Android) &&
                     (DependencyService.Get<IBluetoothService>().IsLocationEnabled() == false))
            {
                // Android needs Location on to support BLE
                return PermissionStatus.Denied;
            }
            return status;
        }

        // Implementation of BLE device connection ("bonding" in Android)
        // https://learn.microsoft.com/en-us/dotnet/standard/asynchronous-programming-patterns/task-based-asynchronous-pattern-tap
        public virtual async Task Connect(CancellationToken cancellationToken)  //  The derived classes should have their own the DiscoverServices, etc.
        {
            if (_accessState == AccessState.Available && _isConnectionPending == false)
            {
                IPeripheral cachedPeripheral = await GetCachedPeripheral(DeviceRef, cancellationToken);

                if (cachedPeripheral == null)
                {
                    throw new Exception("Recording Device not present in Bluetooth cache");
                }

                DeviceRef = cachedPeripheral;

                //  https://shinylib.net/client/bluetoothle/central/
                if (Device.RuntimePlatform == Device.iOS)
                {
                    unsubDisconnect?.Dispose();
                    unsubDisconnect = WhenDisconnected().Skip(1)
                        .Subscribe(async _ =>
                            {    // Retry on iOS requires loop delay.
                                await Task.Delay(100);  //  Changing this fixed hanging issue on a fresh install.
                                Connect(new ConnectionConfig() { AutoConnect = false });
                                Log.Information("iOS Disconnected, started new connection attempt after delay.");
                            });
                }

                unsubConnectFailed?.Dispose();
                unsubConnectFailed = DeviceRef.WhenConnectionFailed()
                    .Subscribe(async _ =>
                    {
                        if (Device.RuntimePlatform == Device.iOS)
                        {    // Retry on iOS requires loop delay.
                            await Task.Delay(100);  //  Changing this fixed hanging issue on a fresh install.
                            Connect(new ConnectionConfig() { AutoConnect = false });
                            Log.Information("iOS connection failed, started new connection attempt after delay.");
                        }
                        else
                        {
                            //  Android connection retry will be handled by the Recording task, so that the device's service channels are properly initialized upon successful connection.
                            Log.Information("Android connection failed, allowing recording task to recycle.");
                            _isConnectionPending = false;
                        }
                    });

                _isConnectionPending = true;
                if (Device.RuntimePlatform == Device.iOS)
                {
                    Connect(new ConnectionConfig() { AutoConnect = false });
                }
                else
                {
                    Connect(new ConnectionConfig() { AutoConnect = true });
                }
                Log.Information("RecordingDevice: Started connect attempt");
                await Task.Delay(250);    // Allow for BLE device connection procedure to begin
            }
            //  Since user can interrupt a connection attempt by canceling from the app UI (and not the recording task), the following loop should not check for recording cancelation.
            //  The RecordingTask will check whether the BLE connection has successfully completed after connect returns, and if not, it will attempt to reconnect.
            int logMsgDelayCtr = 30;
            while (_accessState == AccessState.Available && (IsConnected() == false) && _isConnectionPending)
            {
                if (++logMsgDelayCtr >= 30)
                {
                    Log.Information("RecordingDevice: Polling for connection");
                    logMsgDelayCtr = 0;
                }
                await Task.Delay(1000, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
            }
            if (IsConnected())
            {
                Log.Information("RecordingDevice: Connected");
            }
            else
            {
                throw new Exception("RecordingDevice: Connection attempt was aborted");
            }
        }

        public static async Task<IPeripheral> GetCachedPeripheral(IPeripheral peripheral, CancellationToken cancellationToken)
        {
            var scannedPeripheral = peripheral;
            if (Device.RuntimePlatform == Device.Android &&
                DependencyService.Get<IBluetoothService>().IsLEType(peripheral) == false)  // Skip forced scan for LE type devices
            {
                scannedPeripheral = null;
                while (scannedPeripheral == null && cancellationToken.IsCancellationRequested == false)  //  Assume this routine may throw an exception
                {
                    string lastDeviceScanned = "";
                    if (_stopWatchLastScanStart != null)
                    {
                        _stopWatchLastScanStart.Stop();
                        if ((_firstScan == false) && (_stopWatchLastScanStart.Elapsed < _scanPeriod))
                        {
                            var delayTime = _scanPeriod - _stopWatchLastScanStart.Elapsed;
                            Log.Information("Waiting " + delayTime.ToString() + " s until next scan.");
                            await Task.Delay(delayTime);  // Ensure consistent time between beginning of each scan.
                        }
                    }
                    _stopWatchLastScanStart = Stopwatch.StartNew();

                    _firstScan = false;
                    try
                    {
                        scannedPeripheral = await _bleMgr.ScanIntervalImproved(_scanDutyOnTime, _scanDutyOffTime)   //  First scan or find BLE recording device; since it won't match most of the next scan due to being already bonded.
                            .Do(x =>
                            {
                                if (lastDeviceScanned != x.Peripheral.Name)
                                {
                                    lastDeviceScanned = x.Peripheral.Name;
                                    if (string.IsNullOrWhiteSpace(lastDeviceScanned))
                                    {
                                        Log.Information("Detected unknown device.");
                                    }
                                    else
                                    {
                                        Log.Information("Detected " + lastDeviceScanned);
                                    }
                                }
                            })
                            .Where(x => peripheral.Uuid == x.Peripheral?.Uuid.ToString())
                            .Take(1)
                            .Select(x => x.Peripheral)
                            .ToTask(cancellationToken);
                    }
                    catch (OperationCanceledException recordingTaskCancelEx)
                    {
                        Log.Warning(recordingTaskCancelEx, "Recording Device Factory scan operation cancelled via token.");
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "Recording Device Factory scan operation has exception.");
                        throw new Exception("Scan operation raised exception", ex);
                    }
                }
            }
            return scannedPeripheral;
        }

        public void UpdateAccessState(AccessState state)
        {
            _accessState = state;
            if (_accessState != AccessState.Available)
            {
                CancelConnection();
            }
        }

        #endregion

        #region Bootloader/FW functions

        public bool BootloaderRunning { get; protected set; }
        public virtual bool FirmwareUpgradeRequired { get; }
        public Version FWVersionMin { get; protected set; }
        public Version FWVersionCurr { get; protected set; }
        public string FWImageName { get; protected set; }
        public abstract Task RequestWaveformData(CancellationToken cancellationToken);

        #endregion

        public virtual async Task SetParameters(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
        }

        #endregion

        #region attributes

        public RecordingTimeStamp RecordingTime => new RecordingTimeStamp(RecordingStartTime.MSec + (ulong)_stopWatch.ElapsedMilliseconds);

        public int PollingInterval { get; protected set; }

        #endregion

        #region IPeripheral

        public string Name => DeviceRef.Name;
        public string Uuid => DeviceRef.Uuid;
        public ConnectionState Status => DeviceRef.Status;
        public int MtuSize => DeviceRef.MtuSize;

        #region Event handlers

        public event HRPush HRReadyEvent;
        public event SpO2Push SpO2ReadyEvent;
        public event BatteryPctPush BatteryPctReadyEvent;
        public event ChannelDescriptorPush ChannelDescriptorReadyEvent;
        public event ChannelDataPush ChannelDataReadyEvent;
        public event LossOfSignalPush LossOfSignalEvent; //  Existing mechanism users use in script for catching signal loss

        protected virtual void OnHRReadyEvent(ushort data)
        {
            HRReadyEvent?.Invoke(data);
        }

        protected virtual void OnSpO2ReadyEvent(byte data)
        {
            SpO2ReadyEvent?.Invoke(data);
        }

        protected virtual void OnBatteryPctReadyEvent(byte data)
        {
            BatteryPctReadyEvent?.Invoke(data);
        }

        protected virtual void OnChannelDescriptorReadyEvent(in S18ChannelDescriptor channelDescriptor)
        {
            ChannelDescriptorReadyEvent?.Invoke(channelDescriptor);
        }

        protected virtual void OnChannelDataReadyEvent(in S18Packet channelPkt)
        {
            ChannelDataReadyEvent?.Invoke(channelPkt);
        }

        protected virtual void OnLossOfSignalEvent(Recording.eRecordingState recordingState)
        {
            LossOfSignalEvent?.Invoke(recordingState);
        }

        #endregion

        public void Connect(ConnectionConfig config = null)=> DeviceRef.Connect(config);

        public void CancelConnection()
        {
            unsubConnectFailed?.Dispose();
            unsubDisconnect?.Dispose();
            _isConnectionPending = false;
            DeviceRef.CancelConnection();
        }

        public IObservable<BleException> WhenConnectionFailed() => DeviceRef.WhenConnectionFailed();

        public IObservable<ConnectionState> WhenStatusChanged() => DeviceRef.WhenStatusChanged();

        public IObservable<IList<IGattService>> GetServices() => DeviceRef.GetServices();

        public IObservable<IGattService> GetKnownService(string serviceUuid, bool throwIfNotFound = false) => DeviceRef.GetKnownService(serviceUuid, throwIfNotFound);

        public IObservable<string> WhenNameUpdated() => DeviceRef.WhenNameUpdated();

        public IObservable<int> ReadRssi() => DeviceRef.ReadRssi();

        #endregion
    }
}
