/*
 * Drives a three-step, button-driven flow for picking a Bluetooth LE recorder. Each run of
 * DeviceSelectionCommand first advances deviceSelectionState and then acts on the new state:
 * preparing clears the lists and asks for Bluetooth, scanning fills DeviceItems and peripherals
 * with matching device names, and connecting finds the selected peripheral, reads its serial
 * number, saves it and navigates away. Failures in the connect step set the state back to
 * PrepareForScan and call the method again, which restarts scanning. IsBusy blocks overlapping
 * runs, and the scan subscription kept in unsubscriber is disposed before each new scan, on
 * connect and in VModelInactive.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Multilingual;
using Xamarin.Forms;

using Rg.Plugins.Popup.Pages;
using ixlaZo.Services;
using ixlaZo.Resources;
using Plugin.Settings.Abstractions;
using ixlaZo.Infrastructure;
using Serilog;

using Plugin.Settings;
using Shiny;
using Shiny.BluetoothLE;
using Shiny.Extensions.Dialogs;
using Shiny.Extensions.Localization;
using Shiny.Notifications;

namespace ixlaZo.ViewModels;

public class DeviceSelectionViewModel : BaseViewModel
{
    enum DeviceSelectionState
    {
        PrepareForScan,
        ScanForDevices,
        ConnectToDevice
    }
    /// <summary>
    /// Starts as PrepareForScan, the enum's default zero value, so the first press prepares and
    /// then begins scanning.
    /// </summary>
    DeviceSelectionState deviceSelectionState;


    /// <summary>
    /// Filled in step with DeviceItems by the scan callback; the connect step searches it by name
    /// to find the peripheral behind the chosen list entry.
    /// </summary>
    List<IPeripheral> peripherals;
    IDisposable? unsubscriber;

    public ObservableCollection<String> DeviceItems { get; set; }
    /// <summary>
    /// Holds the chosen device name, not a serial number; empty means nothing is selected and
    /// blocks moving on to connect.
    /// </summary>
    string _curSelectedSerNum = String.Empty;
    /// <summary>
    /// Survives the reset in PrepareForScan, so a rescan reselects the device automatically when
    /// the same name appears again.
    /// </summary>
    string _prevSelectedSerNum = String.Empty;

    readonly Dialogs _dialogs = (Dialogs)ShinyHost.Resolve<IDialogs>();
    private static readonly TimeSpan _scanPeriod = TimeSpan.FromSeconds(15);
    /// <summary>
    /// With a 15 second period the scan runs for 10 seconds and then pauses for 5 seconds.
    /// </summary>
    private static readonly TimeSpan _scanDutyOnTime = _scanPeriod * 2 / 3;
    private static readonly TimeSpan _scanDutyOffTime = _scanPeriod / 3;
    readonly IBleManager _bleMgr = ShinyHost.Resolve<IBleManager>();


    public DeviceSelectionViewModel()
    {
        Title = AppResources.About;
        Header = AppResources.ClickButtonToScan;

        peripherals = new List<IPeripheral>();
        // The button is disabled while in ConnectToDevice; ChangeCanExecute must be called after
        // every state change for this to take effect.
        DeviceSelectionCommand =
            new Command(async () => await ExecuteDeviceSelection(), () =>
            {
                if (deviceSelectionState == DeviceSelectionState.ConnectToDevice)
                    return false;

                return true;
            });
        DeviceItems = new ObservableCollection<string>();
    }

    public Command DeviceSelectionCommand { get; set; }

    string header = String.Empty;
    public string Header
    {
        get { return header; }
        set
        {
            SetProperty(ref header, value);
        }
    }

    string buttonIcon = AppResources.Scan;
    public string ButtonIcon
    {
        get { return buttonIcon; }
        set
        {
            SetProperty(ref buttonIcon, value);
        }
    }

    bool _isBusyIndicatorVisible = false;
    public bool IsBusyIndicatorVisible
    {
        get => _isBusyIndicatorVisible;
        set => SetProperty(ref _isBusyIndicatorVisible, value);
    }

    bool _needToClickScanButton = true;
    public bool NeedToClickScanButton
    {
        get => _needToClickScanButton;
        set => SetProperty(ref _needToClickScanButton, value);
    }

    int _selectedDeviceIndex = 0;
    public int SelectedDeviceIndex
    {
        get => _selectedDeviceIndex;
        set
        {
            // The index is stored even when out of range (for example -1), but the selected names
            // change only for a valid index, so the earlier selection is kept.
            _selectedDeviceIndex = value;

            if (DeviceItems?.Count > 0 && _selectedDeviceIndex >= 0 && _selectedDeviceIndex < DeviceItems.Count)
            {
                _curSelectedSerNum = DeviceItems[_selectedDeviceIndex];
                _prevSelectedSerNum = _curSelectedSerNum;
            }
        }
    }

    public async Task ExecuteDeviceSelection(bool fromOnAppear = false)
    {
        // The retry paths set IsBusy to false before calling back in, because otherwise this guard
        // would reject them.
        if (IsBusy)
        {
            Log.Information("ExecuteDeviceSelection busy, try again later.");
            return;
        }
        IsBusy = true;

        Log.Information("ExecuteDeviceSelection: state={0}", deviceSelectionState.ToString());
        // This switch only moves the state forward; the switch after ChangeCanExecute acts on the
        // state it lands in.
        switch (deviceSelectionState)
        {

            case DeviceSelectionState.PrepareForScan:
                // Stops any running scan so its callback cannot add entries while the lists are
                // being cleared.
                unsubscriber?.Dispose();
                unsubscriber = null;

                _curSelectedSerNum = String.Empty;
                peripherals.Clear();
                // Removes from the end so the remaining indices stay valid while the collection is
                // emptied one item at a time.
                for (int i = DeviceItems.Count - 1; i >= 0; i--)
                {
                    DeviceItems.RemoveAt(i);
                }

                var blePermGranted = await RecordingDevice.EnableBluetooth(fromOnAppear);

                // If Bluetooth is refused, the state stays PrepareForScan and the next press tries
                // again.
                if (blePermGranted)
                {
                    deviceSelectionState = DeviceSelectionState.ScanForDevices;
                }

                break;

            case DeviceSelectionState.ScanForDevices:
                // Returns before the state changes, so the scan keeps running and the user can
                // still pick a device.
                if (String.IsNullOrEmpty(_curSelectedSerNum))
                {
                    await _dialogs.Alert(AppResources.MustSelectRecorderToContinue);
                    IsBusy = false;
                    return;
                }
                deviceSelectionState = DeviceSelectionState.ConnectToDevice;
                break;


            case DeviceSelectionState.ConnectToDevice:
                deviceSelectionState = DeviceSelectionState.PrepareForScan;
                break;
        }
        DeviceSelectionCommand.ChangeCanExecute();

        switch (deviceSelectionState)
        {
            case DeviceSelectionState.PrepareForScan:
                IsBusyIndicatorVisible = false;
                NeedToClickScanButton = true;
                ButtonIcon = AppResources.Scan;
                Header = AppResources.ClickButtonToScan;

                break;

            case DeviceSelectionState.ScanForDevices:

                IsBusyIndicatorVisible = true;
                NeedToClickScanButton = false;
                ButtonIcon = AppResources.Connect;

                unsubscriber?.Dispose();
                unsubscriber = null;



                Header = AppResources.SelectRecorder;
                // Callbacks are marshalled onto the synchronization context captured here, so
                // DeviceItems changes on that context.
                unsubscriber = _bleMgr
                    .ScanIntervalImproved(_scanDutyOnTime, _scanDutyOffTime)
                    .ObserveOn(SynchronizationContext.Current)
                    .Subscribe(x =>
                    {
                        if (!String.IsNullOrEmpty(x.Peripheral.Name))
                        {
                            // Only names that contain one of these substrings are listed. "O2 "
                            // includes its trailing space.
                            if (x.Peripheral.Name.Contains("Nonin3150") ||
                                x.Peripheral.Name.Contains("O2Vibe") ||
                                x.Peripheral.Name.Contains("O2 ") ||
                                x.Peripheral.Name.Contains("SI PO2") ||
                                x.Peripheral.Name.Contains("SI PO4") ||
                                x.Peripheral.Name.Contains("SI PO6"))
                            {
                                // Deduplicates by name, so a second peripheral with an
                                // already-listed name is dropped and only the first one is kept in
                                // peripherals.
                                if (!DeviceItems.Contains(x.Peripheral.Name))
                                {
                                    var curDevices = DeviceItems;
                                    curDevices.Add(x.Peripheral.Name);

                                    // Replaces the collection with a copy and raises
                                    // PropertyChanged, so bindings pick up the new instance as
                                    // well as the added item.
                                    DeviceItems = new ObservableCollection<String>();

                                    foreach (var p in curDevices)
                                    {
                                        DeviceItems.Add(p);
                                    }
                                    OnPropertyChanged("DeviceItems");

                                    peripherals.Add(x.Peripheral);
                                }

                                // When the previously chosen name shows up again, the selection is
                                // restored without user input.
                                if (String.Compare(x.Peripheral.Name, _prevSelectedSerNum) == 0)
                                {
                                    _curSelectedSerNum = _prevSelectedSerNum;
                                }
                            }
                        }
                    },
                    (ex) =>
                    {
                        Log.Warning(ex, "ExecuteDeviceSelection Scan Error:");

                        // A scan error resets to PrepareForScan and reruns the flow on the main
                        // thread; the rerun is not awaited.
                        deviceSelectionState = DeviceSelectionState.PrepareForScan;
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            ExecuteDeviceSelection();
                        });
                    },
                    () =>
                    {
                        Console.WriteLine("OnCompleted");
                    });

                break;

            case DeviceSelectionState.ConnectToDevice:
                IRecordingDevice? recorder = null;
                string finalSerialNumber = String.Empty;

                unsubscriber?.Dispose();
                unsubscriber = null;

                // Takes the first peripheral whose name equals the selection and allows 30 seconds
                // to create the recorder. If no name matches, recorder stays null and the failure
                // branch below runs.
                foreach (var p in peripherals)
                {
                    if (String.Compare(p.Name, _curSelectedSerNum) == 0)
                    {
                        using (var cts = new CancellationTokenSource(30000))
                            recorder = await RecordingDeviceFactory.CreateRecordingDevice(p.Uuid, cts.Token);
                        break;
                    }
                }

                if (recorder != null)
                {
                    try
                    {
                        Header = AppResources.LoadingDeviceInformation;

                        if (FeaturePairing.CanViewPairedPeripherals(_bleMgr))
                        {
                            // A null pairing status counts as paired, so only a known unpaired
                            // state stops the connection here.
                            if ((FeaturePairing.TryGetPairingStatus(recorder) ?? PairingState.Paired) != PairingState.Paired)
                            {
                                await _dialogs.Alert(AppResources.NeedToPairNoninFirst, AppResources.NeedToPairNoninFirst_Title, null);
                                deviceSelectionState = DeviceSelectionState.PrepareForScan;
                                IsBusy = false;
                                // Rerunning from PrepareForScan clears the lists, requests
                                // Bluetooth and, if granted, starts a new scan within the same
                                // call.
                                await ExecuteDeviceSelection();
                                break;
                            }

                        }

                        await _dialogs.LoadingTask(async () =>
                        {
                            int numTries = 0;
                            // The post-increment checks 0, 1 and 2, giving at most three attempts
                            // with 60 seconds each, and stops once a serial number has been read.
                            while (numTries++ < 3 && String.IsNullOrEmpty(finalSerialNumber))
                            {
                                CancellationTokenSource cts = new CancellationTokenSource(60000);
                                try
                                {
                                    await recorder.Connect(cts.Token);
                                    await recorder.GetDeviceInformation(cts.Token);
                                    finalSerialNumber = recorder.DeviceSerialNum;
                                    await recorder.Disconnect();

                                }
                                catch (Exception ex)
                                {
                                    Log.Warning(ex, "Device Selection: Connection attempt failed.");
                                }
                                finally
                                {
                                    cts.Dispose();
                                }
                            }
                        }, AppResources.LoadingDeviceInformation);
                    }
                    catch (Exception e)
                    {
                        // If the loading task throws, the recorder is disconnected; the finally
                        // block then cancels the connection in every case.
                        await (recorder?.Disconnect() ?? Task.CompletedTask);
                    }
                    finally
                    {
                        recorder?.CancelConnection();
                    }
                }

                // Success requires both a recorder and a non-empty serial number; anything else
                // goes to the failure alerts and a rescan.
                if (recorder != null && !string.IsNullOrEmpty(finalSerialNumber))
                {
                    await Task.Delay(500);
                    Header = AppResources.DeviceSN + finalSerialNumber + " is paired.";
                    // The serial number and the UUID are saved together and identify the chosen
                    // recorder for later connections.
                    secureAppSettings.SetDeviceID(finalSerialNumber);
                    secureAppSettings.SetDeviceUUID(recorder.Uuid.ToString());

                    // A stored patient ID sends the app to the active recording page, otherwise to
                    // the login form.
                    if (!string.IsNullOrEmpty(secureAppSettings.patientID))
                    {
                        // Return to formerly selected patient screen.
                        MessagingCenter.Send(new MessageSenderNavigationChange(), "ChangeRecordingPage", "ActiveRecordingPage");
                    }
                    else
                    {
                        MessagingCenter.Send(new MessageSenderNavigationChange(), "ChangeRecordingPage", "LoginForm");
                    }

                }
                else
                {
                    // A Nonin3150 that fails gets the pairing message, because an unpaired device
                    // may be why the serial number could not be read.
                    if (recorder != null && RecordingDeviceFactory.IsNonin3150(recorder))
                    {
                        await _dialogs.Alert(AppResources.NeedToPairNoninFirst);
                    }
                    else
                    {
                        await _dialogs.Alert(AppResources.ConnectionToRecorderFailed);
                    }
                    deviceSelectionState = DeviceSelectionState.PrepareForScan;
                    IsBusy = false;
                    await ExecuteDeviceSelection();
                }
                break;
        }
        // This also runs after the recursive retries above, and leaves the command state and
        // IsBusy consistent with the final state.
        DeviceSelectionCommand.ChangeCanExecute();
        IsBusy = false;
    }

    /// <summary>
    /// Stops scanning when the page becomes inactive. deviceSelectionState is left unchanged, so
    /// the next press continues from the current state.
    /// </summary>
    public void VModelInactive(Page sender, EventArgs eventArgs)
    {
        if ((_bleMgr != null) && (_bleMgr.IsScanning)) _bleMgr.StopScan();
        unsubscriber?.Dispose();
        unsubscriber = null;
    }

    /// <summary>
    /// Resolved through DependencyService on every access, not cached.
    /// </summary>
    private SecureAppSettings secureAppSettings => DependencyService.Get<SecureAppSettings>();


}
