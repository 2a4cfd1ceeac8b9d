// Stand-in for Shiny's Bluetooth LE central manager on the phone's adapter: access from the adapter state,
// scanning and known peripherals over the simulated recorders, and the phone's Bluetooth hook.
#nullable enable
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;

namespace Shiny.BluetoothLE
{
    // Phone hook: the adapter switch and the finger on/off every simulated recorder.
    public static class PhoneBluetooth
    {
        static bool _isOn = true;

        public static bool IsOn
        {
            get => _isOn;
            set
            {
                if (_isOn == value)
                    return;
                _isOn = value;
                if (!value)
                {
                    foreach (var peripheral in SimulatedRecorders.All)
                        peripheral.Drop();
                }
                ShinyHost.Resolve<BleDelegate>()?.OnAdapterStateChanged(value ? AccessState.Available : AccessState.Disabled);
            }
        }

        public static bool SensorOn { get; set; } = true;
    }

    class BleManager : IBleManager
    {
        readonly Subject<Unit> _stopScan = new Subject<Unit>();
        int _scans;

        public bool IsScanning => _scans > 0;

        public IObservable<AccessState> RequestAccess() => Observable.Defer(() =>
            Observable.Return(PhoneBluetooth.IsOn ? AccessState.Available : AccessState.Disabled));

        // Every simulated device advertises about once a second while the adapter is on. As on an
        // Android phone, scan results are delivered on the main thread.
        public IObservable<ScanResult> Scan(ScanConfig? config = null) => Observable.Defer(() =>
            {
                Interlocked.Increment(ref _scans);
                return Observable.Timer(TimeSpan.FromMilliseconds(200), TimeSpan.FromSeconds(1))
                    .TakeUntil(_stopScan)
                    .Where(_ => PhoneBluetooth.IsOn)
                    .SelectMany(_ => SimulatedRecorders.All.Select(p => new ScanResult(p)))
                    .ObserveOn(new SynchronizationContextScheduler(MainThread));
            })
            .Finally(() => Interlocked.Decrement(ref _scans));

        static readonly SynchronizationContext MainThread = new MainThreadContext();

        class MainThreadContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object? state) => Xamarin.Forms.Device.BeginInvokeOnMainThread(() => d(state));
        }

        public void StopScan() => _stopScan.OnNext(Unit.Default);

        public IObservable<IPeripheral?> GetKnownPeripheral(string uuid) => Observable.Return<IPeripheral?>(
            SimulatedRecorders.All.FirstOrDefault(p => string.Equals(p.Uuid, uuid, StringComparison.OrdinalIgnoreCase)));
    }
}
