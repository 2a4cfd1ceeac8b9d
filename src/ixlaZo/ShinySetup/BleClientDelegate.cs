using Serilog;

using Shiny;
using Shiny.BluetoothLE;

using Xamarin.Forms;

namespace ixlaZo.ShinySetup
{
    /// <summary>
    /// Hears the phone's Bluetooth adapter: tells the dashboard ("BluetoothStatus") and the
    /// running recording about each change of its state.
    /// </summary>
    public class BleClientDelegate : BleDelegate
    {
        public override void OnAdapterStateChanged(AccessState state)
        {
            Log.Information("Bluetooth adapter state changed to {0}", state);
            Device.BeginInvokeOnMainThread(() => MessagingCenter.Send(this, "BluetoothStatus", state));
            DependencyService.Get<Services.Recording>()?.UpdateAccessState(state);
        }
    }
}
