namespace ixlaZo.DependencyInterfaces
{
    public interface IBluetoothService
    {
        bool IsNearByDeviceEnabled(); // Nearby Devices Permission. Needed for Android 12 (API 31) and above.
        bool IsLEType(Shiny.BluetoothLE.IPeripheral device);
        void SetPermission(int attr);
        void OpenSettings();
        bool IsLocationEnabled();
        bool IsAppInBackground();
    }
}
