// Stand-in for a Bluetooth LE peripheral and its GATT services and characteristics (Shiny.BluetoothLE):
// the connection life cycle of a simulated device on the phone's adapter; SimulatedRecorders.cs gives the devices.
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;

namespace Shiny.BluetoothLE
{
    class SimulatedPeripheral : IPeripheral
    {
        readonly object _gate = new object();
        readonly BehaviorSubject<ConnectionState> _status = new BehaviorSubject<ConnectionState>(ConnectionState.Disconnected);
        readonly Subject<BleException> _connectionFailed = new Subject<BleException>();
        int _attempt;

        public SimulatedPeripheral(string name, string uuid, params SimulatedService[] services)
        {
            Name = name;
            Uuid = uuid;
            Services = services;
        }

        public string Name { get; }
        public string Uuid { get; }
        public ConnectionState Status => _status.Value;
        public int MtuSize => 23;
        internal SimulatedService[] Services { get; set; }

        // Connects after a short delay when the phone's Bluetooth is on; otherwise the attempt fails.
        public void Connect(ConnectionConfig? config = null)
        {
            int attempt;
            lock (_gate)
            {
                if (Status != ConnectionState.Disconnected)
                    return;
                attempt = ++_attempt;
                _status.OnNext(ConnectionState.Connecting);
            }
            Task.Delay(300).ContinueWith(_ =>
            {
                lock (_gate)
                {
                    if (attempt != _attempt || Status != ConnectionState.Connecting)
                        return;
                    if (PhoneBluetooth.IsOn)
                    {
                        OnConnected();
                        _status.OnNext(ConnectionState.Connected);
                        return;
                    }
                    _status.OnNext(ConnectionState.Disconnected);
                }
                _connectionFailed.OnNext(new BleException($"{Name}: connection failed, Bluetooth is off"));
            });
        }

        public void CancelConnection()
        {
            lock (_gate)
            {
                if (Status == ConnectionState.Disconnected)
                    return;
                _attempt++;
                OnDisconnected();
                _status.OnNext(ConnectionState.Disconnected);
            }
        }

        // The adapter went off.
        internal void Drop()
        {
            if (Status == ConnectionState.Connected)
                CancelConnection();
        }

        protected virtual void OnConnected() { }

        protected virtual void OnDisconnected()
        {
            foreach (var characteristic in Services.SelectMany(s => s.Characteristics))
                characteristic.EndNotifications();
        }

        public IObservable<BleException> WhenConnectionFailed() => _connectionFailed.AsObservable();

        // The current state first, then each change.
        public IObservable<ConnectionState> WhenStatusChanged() => _status.AsObservable();

        public IObservable<IList<IGattService>> GetServices() => WhenConnected<IList<IGattService>>(() => Services.ToList<IGattService>());

        public IObservable<IGattService> GetKnownService(string serviceUuid, bool throwIfNotFound = false) => WhenConnected<IGattService>(() =>
        {
            var service = Services.FirstOrDefault(s => s.Uuid.Equals(serviceUuid, StringComparison.OrdinalIgnoreCase));
            if (service == null && throwIfNotFound)
                throw new BleException($"{Name}: no service {serviceUuid}");
            return service!;
        });

        public IObservable<string> WhenNameUpdated() => Observable.Never<string>();

        public IObservable<int> ReadRssi() => WhenConnected(() => -50 - new Random().Next(15));

        // One result, then completion; a BleException when the device is not connected.
        internal IObservable<T> WhenConnected<T>(Func<T> action) => Observable.Defer(() =>
        {
            if (Status != ConnectionState.Connected)
                throw new BleException($"{Name} is not connected");
            return Observable.Return(action());
        });
    }

    class SimulatedService : IGattService
    {
        public SimulatedService(string uuid, params SimulatedCharacteristic[] characteristics)
        {
            Uuid = uuid;
            Characteristics = characteristics;
        }

        public string Uuid { get; }
        internal SimulatedCharacteristic[] Characteristics { get; }

        public IObservable<IList<IGattCharacteristic>> GetCharacteristics() => Observable.Return<IList<IGattCharacteristic>>(Characteristics.ToList<IGattCharacteristic>());
    }

    class SimulatedCharacteristic : IGattCharacteristic
    {
        readonly SimulatedPeripheral _peripheral;
        readonly Func<byte[]>? _read;
        readonly Action<byte[]>? _write;
        Subject<GattCharacteristicResult> _notifications = new Subject<GattCharacteristicResult>();

        public SimulatedCharacteristic(SimulatedPeripheral peripheral, string uuid, Func<byte[]>? read = null, Action<byte[]>? write = null)
        {
            _peripheral = peripheral;
            Uuid = uuid;
            _read = read;
            _write = write;
        }

        public string Uuid { get; }
        internal bool IsNotifying { get; private set; }

        public IObservable<GattCharacteristicResult> Read() => _peripheral.WhenConnected(() =>
            new GattCharacteristicResult((_read ?? throw new BleException($"{Uuid} cannot be read"))()));

        public IObservable<GattCharacteristicResult> Write(byte[] data, bool withResponse = true) => _peripheral.WhenConnected(() =>
        {
            (_write ?? throw new BleException($"{Uuid} cannot be written"))(data);
            return new GattCharacteristicResult(data);
        });

        public IObservable<bool> EnableNotifications(bool enable = true, bool useIndicationsIfAvailable = false) =>
            _peripheral.WhenConnected(() => IsNotifying = enable);

        public async Task<IObservable<GattCharacteristicResult>> SubscribeToNotifications()
        {
            await EnableNotifications();
            return _notifications.AsObservable();
        }

        // A disconnect turns notifications off and completes their stream.
        internal void EndNotifications()
        {
            IsNotifying = false;
            var ended = _notifications;
            _notifications = new Subject<GattCharacteristicResult>();
            ended.OnCompleted();
        }

        // The device sends a notification; it reaches subscribers while connected and notifying.
        internal void Notify(byte[] data)
        {
            if (!IsNotifying || _peripheral.Status != ConnectionState.Connected)
                return;
            try
            {
                _notifications.OnNext(new GattCharacteristicResult(data));
            }
            catch (Exception ex)
            {
                // A subscriber's fault must not stop the device.
                System.Diagnostics.Debug.WriteLine($"{_peripheral.Name} {Uuid}: subscriber raised {ex}");
            }
        }
    }
}
