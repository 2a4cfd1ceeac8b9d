using System;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

using Shiny.BluetoothLE;

namespace ixlaZo.Services
{
    public abstract partial class RecordingDevice
    {
        public IPeripheral Recorder => DeviceRef;
        public string Manufacturer { get; protected set; }
        public string Model { get; protected set; }

        public abstract Task GetDeviceInformation(CancellationToken cancellationToken);

        /// <summary>
        /// Drops the connection and its subscriptions; subclasses release their own first.
        /// </summary>
        public virtual Task Disconnect()
        {
            CancelConnection();
            return Task.CompletedTask;
        }

        public bool IsConnected() => DeviceRef.Status == ConnectionState.Connected;

        public IObservable<ConnectionState> WhenDisconnected()
            => DeviceRef.WhenStatusChanged().Where(x => x == ConnectionState.Disconnected);
    }
}
