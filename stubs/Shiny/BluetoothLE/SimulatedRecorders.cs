// Stand-in for the pulse-oximetry recorders around the phone: simulated Bluetooth LE devices that speak
// the recorder's side of the protocols the app uses, with synthetic vitals made here (no recorded data).
#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Shiny.BluetoothLE
{
    static class SimulatedRecorders
    {
        // Fixed names, UUIDs and serials, the same on every run.
        public static readonly SimulatedPeripheral[] All =
        {
            new SimulatedViatom("SI PO4 P4R21047", "00000000-0000-0000-0000-c4a1f0d21047", "P4R21047", "1656", "1.4.1", hasAcc: true),
            new SimulatedViatom("O2 O2C30512", "00000000-0000-0000-0000-c4a1f0d30512", "O2C30512", "1641", "1.2.0", hasAcc: false),
            new SimulatedNonin3150("Nonin3150_501234567", "00000000-0000-0000-0000-001c05a34567", "501234567"),
            new SimulatedPeripheral("HR Belt 5A3F", "00000000-0000-0000-0000-e8b1aa5a3f01")   // no recorder
        };
    }

    // SpO2 ~95-98 and pulse ~60-80 drifting beat by beat, a pleth wave at the pulse rate, a slowly falling battery.
    class SimulatedVitals
    {
        readonly Random _random = new Random();
        readonly Stopwatch _clock = Stopwatch.StartNew();
        double _spO2 = 96.5, _pulse = 68, _phase;

        public byte SpO2 => PhoneBluetooth.SensorOn ? (byte)Math.Round(_spO2) : (byte)0;
        public ushort Pulse => PhoneBluetooth.SensorOn ? (ushort)Math.Round(_pulse) : (ushort)0;
        public byte Battery => (byte)Math.Max(5, 90 - (int)(_clock.Elapsed.TotalMinutes / 3));

        // The next pleth sample (0..1) at the given sampling rate.
        public double NextPleth(double rate)
        {
            _phase += _pulse / 60 / rate;
            if (_phase >= 1)
            {
                _phase -= 1;
                _spO2 = Math.Max(95, Math.Min(98, _spO2 + (_random.NextDouble() - 0.5) * 0.6));
                _pulse = Math.Max(60, Math.Min(80, _pulse + (_random.NextDouble() - 0.5) * 3));
            }
            return 0.75 * Math.Exp(-Math.Pow((_phase - 0.2) / 0.09, 2)) + 0.3 * Math.Exp(-Math.Pow((_phase - 0.5) / 0.12, 2))
                + 0.02 * _random.NextDouble();
        }

        public int Next(int max) => _random.Next(max);
    }

    // Viatom protocol: requests (0xAA, CMD, ~CMD, PKT_NR LE, size LE, payload, CRC-8) arrive in written chunks;
    // answers (0x55, 0 = ack or 1 = nak, ~, the request's PKT_NR LE, size LE, data, CRC-8) go out as notifications of at most 20 bytes.
    class SimulatedViatom : SimulatedPeripheral
    {
        const byte CmdGetDeviceInfo = 0x14, CmdSetParameters = 0x16, CmdGetWaveform = 0x17, CmdGetAcc = 0x18;
        readonly string _serial, _model, _softwareVer;
        readonly bool _hasAcc;
        readonly SimulatedVitals _vitals = new SimulatedVitals();
        readonly SimulatedCharacteristic _notify;
        readonly List<byte> _request = new List<byte>();
        readonly object _sendGate = new object();
        readonly Stopwatch _clock = Stopwatch.StartNew();
        double _lastWave, _lastAcc, _owedSamples = 250;   // on the finger before the first connect: it holds its last 2 s

        public SimulatedViatom(string name, string uuid, string serial, string model, string softwareVer, bool hasAcc) : base(name, uuid)
        {
            _serial = serial;
            _model = model;
            _softwareVer = softwareVer;
            _hasAcc = hasAcc;
            _notify = new SimulatedCharacteristic(this, "0734594A-A8E7-4B1A-A6B1-CD5243059A57");
            Services = new[]
            {
                new SimulatedService("14839ac4-7d7e-415c-9a42-167340cf2339",
                    new SimulatedCharacteristic(this, "8B00ACE7-EB0B-49B0-BBE9-9AEE0A26E1A3", write: OnWrite), _notify)
            };
        }

        protected override void OnConnected()
        {
            lock (_request)
                _request.Clear();
            // The pleth is measured while disconnected too, so the first poll after a connect hands over what it holds.
            _lastAcc = _clock.Elapsed.TotalSeconds;
        }

        void OnWrite(byte[] chunk)
        {
            byte[] frame;
            lock (_request)
            {
                _request.AddRange(chunk);
                if (_request.Count > 0 && _request[0] != 0xAA)
                    _request.Clear();   // not the start of a request
                if (_request.Count < 7 || _request.Count < 8 + (_request[5] | _request[6] << 8))
                    return;
                frame = _request.Take(8 + (_request[5] | _request[6] << 8)).ToArray();
                _request.Clear();
            }
            var response = Answer(frame);
            Task.Run(async () =>
            {
                await Task.Delay(15);
                lock (_sendGate)
                {
                    for (int i = 0; i < response.Length; i += 20)
                        _notify.Notify(response.Skip(i).Take(20).ToArray());
                }
            });
        }

        byte[] Answer(byte[] request)
        {
            var cmd = request[1];
            var pktNr = (ushort)(request[3] | request[4] << 8);
            if (request[2] != (byte)~cmd || Crc8(request, request.Length - 1) != request[request.Length - 1])
                return Frame(1, pktNr, new byte[0]);
            switch (cmd)
            {
                case CmdGetDeviceInfo:
                    return Frame(0, pktNr, Encoding.UTF8.GetBytes($"{{\"SN\":\"{_serial}\",\"SoftwareVer\":\"{_softwareVer}\",\"Model\":\"{_model}\"}}"));
                case CmdSetParameters:
                    return Frame(0, pktNr, new byte[] { 0 });   // ack carries one status byte
                case CmdGetWaveform:
                    return Frame(0, pktNr, Waveform());
                case CmdGetAcc when _hasAcc:
                    return Frame(0, pktNr, Acc());
                default:
                    return Frame(1, pktNr, new byte[0]);
            }
        }

        // SpO2, pulse LE, battery %, finger flag, sample count LE, 5 reserved, then the 125 Hz pleth samples since the last request.
        byte[] Waveform()
        {
            var now = _clock.Elapsed.TotalSeconds;
            _owedSamples = PhoneBluetooth.SensorOn ? Math.Min(_owedSamples + (now - _lastWave) * 125, 250) : 0;
            _lastWave = now;
            var n = (int)_owedSamples;
            _owedSamples -= n;
            var data = new byte[12 + n];
            for (int i = 0; i < n; i++)
                data[12 + i] = (byte)(20 + 200 * _vitals.NextPleth(125));
            data[0] = _vitals.SpO2;
            data[1] = (byte)_vitals.Pulse;
            data[2] = (byte)(_vitals.Pulse >> 8);
            data[3] = _vitals.Battery;
            data[4] = (byte)(PhoneBluetooth.SensorOn ? 1 : 0);
            data[5] = (byte)n;
            data[6] = (byte)(n >> 8);
            return data;
        }

        // Byte count LE, then one 32-bit LE activity count per 0.1 s since the last request (1 to 9 of them).
        byte[] Acc()
        {
            var now = _clock.Elapsed.TotalSeconds;
            var counts = Math.Max(1, Math.Min(9, (int)((now - _lastAcc) * 10)));
            _lastAcc = now;
            var data = new byte[2 + counts * 4];
            data[0] = (byte)(counts * 4);
            for (int i = 0; i < counts; i++)
            {
                var count = _vitals.Next(PhoneBluetooth.SensorOn ? 400 : 5);
                data[2 + i * 4] = (byte)count;
                data[3 + i * 4] = (byte)(count >> 8);
            }
            return data;
        }

        static byte[] Frame(byte cmd, ushort pktNr, byte[] data)
        {
            var frame = new byte[8 + data.Length];
            frame[0] = 0x55;
            frame[1] = cmd;
            frame[2] = (byte)~cmd;
            frame[3] = (byte)pktNr;
            frame[4] = (byte)(pktNr >> 8);
            frame[5] = (byte)data.Length;
            frame[6] = (byte)(data.Length >> 8);
            data.CopyTo(frame, 7);
            frame[frame.Length - 1] = Crc8(frame, frame.Length - 1);
            return frame;
        }

        // CRC-8, polynomial 0x07, initial 0, over the first count bytes.
        static byte Crc8(byte[] bytes, int count)
        {
            byte crc = 0;
            for (int i = 0; i < count; i++)
            {
                crc ^= bytes[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (byte)((crc & 0x80) != 0 ? crc << 1 ^ 0x07 : crc << 1);
            }
            return crc;
        }
    }

    // Nonin 3150: Device Information Service and the oximetry service; while connected it notifies a pleth frame
    // (25 samples at 75 Hz) about 3 times a second, and SpO2/pulse and device status frames once a second.
    class SimulatedNonin3150 : SimulatedPeripheral, ICanPairPeripherals
    {
        readonly SimulatedCharacteristic _pleth, _oximetry, _status;
        readonly SimulatedVitals _vitals = new SimulatedVitals();
        volatile object _session = new object();
        ushort _plethSeq, _oximetrySeq, _statusSeq;

        public SimulatedNonin3150(string name, string uuid, string serial) : base(name, uuid)
        {
            _pleth = new SimulatedCharacteristic(this, "EC0A883A-4D24-11E7-B114-B2F933D5FE66");
            _oximetry = new SimulatedCharacteristic(this, "0AAD7EA0-0d60-11e2-8e3c-0002a5d5c51b");
            _status = new SimulatedCharacteristic(this, "EC0A9302-4D24-11E7-B114-B2F933D5FE66");
            Services = new[]
            {
                new SimulatedService("0000180a-0000-1000-8000-00805f9b34fb",
                    new SimulatedCharacteristic(this, "00002a29-0000-1000-8000-00805f9b34fb", read: () => Encoding.ASCII.GetBytes("Nonin Medical, Inc.")),
                    new SimulatedCharacteristic(this, "00002a24-0000-1000-8000-00805f9b34fb", read: () => Encoding.ASCII.GetBytes("3150")),
                    new SimulatedCharacteristic(this, "00002a25-0000-1000-8000-00805f9b34fb", read: () => Encoding.ASCII.GetBytes(serial))),
                new SimulatedService("46a970e0-0d5f-11e2-8b5e-0002a5d5c51b", _pleth, _oximetry, _status)
            };
        }

        public PairingState PairingStatus => PairingState.Paired;

        public IObservable<bool> PairingRequest(string? pin = null) => Observable.Return(true);

        protected override void OnConnected()
        {
            var session = _session = new object();
            _ = Stream(session);
        }

        protected override void OnDisconnected()
        {
            _session = new object();
            base.OnDisconnected();
        }

        async Task Stream(object session)
        {
            for (int tick = 1; session == _session; tick++)
            {
                await Task.Delay(333);
                if (session != _session)
                    return;
                if (PhoneBluetooth.SensorOn)
                    _pleth.Notify(PlethFrame());
                if (tick % 3 == 0)
                {
                    _oximetry.Notify(OximetryFrame());
                    _status.Notify(StatusFrame());
                }
            }
        }

        byte SensorStatus => (byte)(PhoneBluetooth.SensorOn ? 0x00 : 0x01);   // bit 0: no finger

        // Status, 25 big-endian 16-bit samples, sequence number (big-endian).
        byte[] PlethFrame()
        {
            var frame = new byte[53];
            frame[0] = SensorStatus;
            for (int i = 0; i < 25; i++)
            {
                var sample = (ushort)(8000 + 40000 * _vitals.NextPleth(75));
                frame[1 + i * 2] = (byte)(sample >> 8);
                frame[2 + i * 2] = (byte)sample;
            }
            _plethSeq++;
            frame[51] = (byte)(_plethSeq >> 8);
            frame[52] = (byte)_plethSeq;
            return frame;
        }

        // Length, status, 3 reserved, sequence number, SpO2, pulse (big-endian).
        byte[] OximetryFrame()
        {
            _oximetrySeq++;
            return new byte[] { 10, SensorStatus, 0, 0, 0, (byte)(_oximetrySeq >> 8), (byte)_oximetrySeq, _vitals.SpO2, (byte)(_vitals.Pulse >> 8), (byte)_vitals.Pulse };
        }

        // Length, status, 2 reserved, battery %, sequence number.
        byte[] StatusFrame()
        {
            _statusSeq++;
            return new byte[] { 7, SensorStatus, 0, 0, _vitals.Battery, (byte)(_statusSeq >> 8), (byte)_statusSeq };
        }
    }
}
