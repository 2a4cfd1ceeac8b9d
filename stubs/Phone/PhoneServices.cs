// Stand-ins for the DependencyService implementations a phone head holds: Bluetooth helper,
// recording foreground service and crash reporting.
using System;

using Serilog;

using ixlaZo.DependencyInterfaces;

namespace Phone
{
    /// <summary>
    /// Bluetooth permissions and settings of the phone: everything granted; the app is in the
    /// background while the phone sleeps.
    /// </summary>
    sealed class PhoneBluetoothService : IBluetoothService
    {
        readonly PhoneHost phone;

        public PhoneBluetoothService(PhoneHost phone) => this.phone = phone;

        public bool IsNearByDeviceEnabled() => true;

        public bool IsLEType(Shiny.BluetoothLE.IPeripheral device) => true;

        public void SetPermission(int attr)
        {
        }

        public void OpenSettings() => phone.Print("opened Bluetooth settings");

        public bool IsLocationEnabled() => true;

        public bool IsAppInBackground() => phone.Asleep;
    }

    /// <summary>The foreground service: the screen shows its line while it runs.</summary>
    sealed class PhoneRecordingService : IRecordingService
    {
        readonly PhoneHost phone;

        public PhoneRecordingService(PhoneHost phone) => this.phone = phone;

        public void Start()
        {
            phone.ServiceRunning = true;
            phone.Print("foreground service started: " + phone.ServiceLine);
        }

        public void Stop()
        {
            phone.ServiceRunning = false;
            phone.Print("foreground service stopped");
        }
    }

    /// <summary>Crash reporting goes to the phone's log.</summary>
    sealed class PhoneCrashlyticsService : ICrashlyticsService
    {
        public void RecordException(Exception exception) => Log.Error(exception, "Recorded exception");
    }
}
