/*
 * Builds the matching IRecordingDevice for a Bluetooth peripheral identifier.
 * CreateRecordingDevice looks the peripheral up in the shared BLE manager, then gets a cached
 * peripheral through RecordingDevice.GetCachedPeripheral. If IsNonin3150 matches the name it
 * returns RecordingDevice3150, otherwise RecordingDeviceViatom, each with a new
 * RecordingTimeStamp. A null from either lookup makes it return null.
 */
namespace ixlaZo.Services
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Reactive.Linq;

    using Shiny;
    using Shiny.BluetoothLE;

    using ixlaZo.Models;

    using Serilog;

    public class RecordingDeviceFactory
    {
        // IBleManager is an ugly interface. Do your due diligence. In particular:
        // https://github.com/shinyorg/bluetoothle/issues/57#issuecomment-565177023
        // In particular, don't even instantiate this until a permission pre-request
        // has successfully completed.
        private static readonly IBleManager _bleMgr = ShinyHost.Resolve<IBleManager>();

        public static async Task<IRecordingDevice> CreateRecordingDevice(string deviceUUID, CancellationToken cancellationToken)
        {
            var selectedDevice = await _bleMgr.GetKnownPeripheral(deviceUUID);

            if (selectedDevice == null)
            {
                Log.Error("Unable to retrieve selected device from BLE manager.");
                return null;
            }
            else
            {
                var cachedDevice = await RecordingDevice.GetCachedPeripheral(selectedDevice, cancellationToken);

                if(cachedDevice == null)
                {
                    return null;
                }

                if(IsNonin3150(cachedDevice))
                {
                    RecordingTimeStamp recStart = new RecordingTimeStamp();
                    return new RecordingDevice3150(cachedDevice, recStart);
                }

                // If we get here we're presuming it's a Viatom.
                RecordingTimeStamp recordingTime = new RecordingTimeStamp();
                return new RecordingDeviceViatom(cachedDevice, recordingTime);
            }
        }

        public static bool IsNonin3150(IPeripheral recorder)
        {
            // Ordinal, case-sensitive substring match on the peripheral's name, so a name that
            // differs only in letter case is not recognised.
            return recorder.Name.Contains("Nonin3150");
        }
    }
}
