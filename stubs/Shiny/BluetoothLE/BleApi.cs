// Stand-in for Shiny's Bluetooth LE client API (Shiny.BluetoothLE): the types and members the app calls,
// served by the phone's simulated adapter and recorders (BleManager.cs, SimulatedRecorders.cs).
#nullable enable
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Shiny.BluetoothLE;

namespace Shiny.BluetoothLE
{
    public interface IBleManager
    {
        bool IsScanning { get; }
        IObservable<AccessState> RequestAccess();
        IObservable<ScanResult> Scan(ScanConfig? config = null);
        void StopScan();
        IObservable<IPeripheral?> GetKnownPeripheral(string uuid);
    }

    public interface IPeripheral
    {
        string Name { get; }
        string Uuid { get; }
        ConnectionState Status { get; }
        int MtuSize { get; }
        void Connect(ConnectionConfig? config = null);
        void CancelConnection();
        IObservable<BleException> WhenConnectionFailed();
        IObservable<ConnectionState> WhenStatusChanged();
        IObservable<IList<IGattService>> GetServices();
        IObservable<IGattService> GetKnownService(string serviceUuid, bool throwIfNotFound = false);
        IObservable<string> WhenNameUpdated();
        IObservable<int> ReadRssi();
    }

    public interface ICanPairPeripherals : IPeripheral
    {
        PairingState PairingStatus { get; }
        IObservable<bool> PairingRequest(string? pin = null);
    }

    public interface IGattService
    {
        string Uuid { get; }
        IObservable<IList<IGattCharacteristic>> GetCharacteristics();
    }

    public interface IGattCharacteristic
    {
        string Uuid { get; }
        IObservable<GattCharacteristicResult> Read();
        IObservable<GattCharacteristicResult> Write(byte[] data, bool withResponse = true);
        // Completes once the notification state is set (emits the new state).
        IObservable<bool> EnableNotifications(bool enable = true, bool useIndicationsIfAvailable = false);
        // Enables notifications and hands back their stream.
        Task<IObservable<GattCharacteristicResult>> SubscribeToNotifications();
    }

    public class GattCharacteristicResult
    {
        public GattCharacteristicResult(byte[]? data) => Data = data;
        public byte[]? Data { get; }
    }

    public class ScanResult
    {
        public ScanResult(IPeripheral peripheral) => Peripheral = peripheral;
        public IPeripheral Peripheral { get; }
    }

    public class ScanConfig
    {
    }

    public class ConnectionConfig
    {
        public bool AutoConnect { get; set; } = true;
    }

    public enum ConnectionState
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting
    }

    public enum PairingState
    {
        NotPaired,
        Paired
    }

    public class BleException : Exception
    {
        public BleException(string message) : base(message) { }
    }

    // Receives the adapter's state changes (PhoneBluetooth.IsOn).
    public abstract class BleDelegate
    {
        public virtual void OnAdapterStateChanged(AccessState state) { }
    }

    public static class FeaturePairing
    {
        public static bool CanViewPairedPeripherals(IBleManager manager) => manager != null;

        public static PairingState? TryGetPairingStatus(IPeripheral peripheral) => (peripheral as ICanPairPeripherals)?.PairingStatus;
    }

    public static class BleClientExtensions
    {
        public static bool IsNullOrDefault(this IBleManager? manager) => manager == null;

        [Obsolete]
        public static IObservable<bool> TrySetAdapterState(this IBleManager manager, bool enable) => Observable.Defer(() =>
        {
            PhoneBluetooth.IsOn = enable;
            return Observable.Return(true);
        });

        public static Task<IList<IGattService>> GetServicesAsync(this IPeripheral peripheral, CancellationToken cancellationToken = default)
            => peripheral.GetServices().ToTask(cancellationToken);

        public static Task<IList<IGattCharacteristic>> GetCharacteristicsAsync(this IGattService service, CancellationToken cancellationToken = default)
            => service.GetCharacteristics().ToTask(cancellationToken);

        public static Task<GattCharacteristicResult> ReadAsync(this IGattCharacteristic characteristic, CancellationToken cancellationToken = default)
            => characteristic.Read().ToTask(cancellationToken);
    }
}

namespace Shiny
{
    public static partial class ShinyServices
    {
        public static void UseBleClient<TDelegate>(this IServiceCollection services) where TDelegate : BleDelegate
        {
            services.AddSingleton<IBleManager, BleManager>();
            services.AddSingleton<BleDelegate, TDelegate>();
        }
    }
}
