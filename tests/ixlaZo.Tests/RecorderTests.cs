using System;
using System.Linq;
using System.Reflection;
using System.Threading;

using Shiny;
using Shiny.BluetoothLE;
using Xamarin.Forms;
using Xunit;

using ixlaZo.Services;
using ixlaZo.Views;

namespace ixlaZo.Tests
{
    public class RecorderTests
    {
        [Theory]
        [InlineData("Nonin3150_501234567", "501234567", "00000000-0000-0000-0000-001c05a34567")]
        public void PatientPairsARecorder(string name, string serial, string uuid)
        {
            using var test = TestPhone.Start();
            test.StorePatient();
            test.Restart();
            var picker = test.Phone.Run(() => ((DeviceSelectionPage)test.FirstTab).FindByName<Picker>("picker"));
            Assert.True(test.Phone.WaitFor(() => picker.Items.Count == 3), test.Phone.Screen());
            Assert.DoesNotContain(test.Phone.Run(() => picker.Items.ToList()), n => n.StartsWith("HR Belt"));
            // A recorder picked as soon as it is listed stays picked; a cleared selection is taken.
            test.Phone.Run(() => picker.SelectedIndex = 0);
            Thread.Sleep(1500);
            Assert.Equal((3, 0), test.Phone.Run(() => (picker.Items.Count, picker.SelectedIndex)));
            test.Phone.Run(() => picker.SelectedIndex = -1);

            test.ConnectRecorder(name);
            Assert.Equal(serial, test.Settings.deviceID);
            Assert.Equal(uuid, test.Settings.deviceUUID);
        }

        [Fact]
        public void RecorderScanPausesAndResumesCycleAfterCycle()
        {
            using var test = TestPhone.Start();
            var ble = test.Phone.Run(() => ShinyHost.Resolve<IBleManager>());
            using (ble.ScanIntervalImproved(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1)).Subscribe(_ => { }))
            {
                for (int cycle = 0; cycle < 2; cycle++)
                {
                    Assert.True(test.Phone.WaitFor(() => ble.IsScanning, 5000), $"scan {cycle}");
                    Assert.True(test.Phone.WaitFor(() => !ble.IsScanning, 5000), $"pause {cycle}");
                }
            }
        }

        [Fact]
        public void RequestFramesCarryCommandPacketNumberLengthAndCrc()
        {
            var cmd = new CheckMeO2Cmd();
            foreach (var frame in new[] { cmd.BuildCommandGetDeviceInfo(0), cmd.BuildCommandSetParameters(0x0012), cmd.BuildCommandGetWaveformData(0x4123), cmd.BuildCommandGetAccData(0x2ABC) })
            {
                Assert.Equal((byte)~frame[1], frame[2]);
                Assert.Equal(frame.Length - 8, frame[5] | frame[6] << 8);
                Assert.Equal(Crc8(frame, frame.Length - 1), frame[^1]);
            }
            var waveform = cmd.BuildCommandGetWaveformData(0x4123);
            Assert.Equal(new byte[] { 0x23, 0x41 }, waveform[3..5]);
        }

        [Fact]
        public void ReceiverTakesAGoodResponseAndDropsABadCrcOrAnUnexpectedPacketNumber()
        {
            var data = new byte[30];
            new Random(5).NextBytes(data);
            var good = Receive(Response(0x0000, data, crcFix: 0));
            Assert.Equal(data, good.DATA);
            Assert.Equal(0, good.PKT_NR);
            // An acknowledgement without data.
            Assert.Empty(Receive(Response(0x0000, new byte[0], crcFix: 0)).DATA);

            Assert.Null(Receive(Response(0x0000, data, crcFix: 1)));
            // A pleth answer when no pleth request is outstanding.
            Assert.Null(Receive(Response(0x4005, data, crcFix: 0)));
        }

        static byte Crc8(byte[] bytes, int count)
        {
            byte crc = 0;
            for (int i = 0; i < count; i++)
                crc = CheckMeO2Cmd.Table_CRC8[crc ^ bytes[i]];
            return crc;
        }

        static byte[] Response(ushort pktNr, byte[] data, byte crcFix)
        {
            var frame = new byte[] { 0x55, 0x00, 0xFF, (byte)pktNr, (byte)(pktNr >> 8), (byte)data.Length, (byte)(data.Length >> 8) }.Concat(data).ToList();
            frame.Add((byte)(Crc8(frame.ToArray(), frame.Count) ^ crcFix));
            return frame.ToArray();
        }

        // Feeds a response to the recorder's receiver in notifications of 20 bytes and returns what it hands on.
        static CheckMeO2Cmd Receive(byte[] response)
        {
            var device = new RecordingDeviceViatom(null, new RecordingTimeStamp());
            var handedOn = (IObservable<CheckMeO2Cmd>)typeof(RecordingDeviceViatom).GetField("subject", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(device);
            CheckMeO2Cmd received = null;
            var count = 0;
            using (handedOn.Subscribe(r => { received = r; count++; }))
            {
                for (int i = 0; i < response.Length; i += 20)
                    device.ProcessRecv(new GattCharacteristicResult(response.Skip(i).Take(20).ToArray()));
            }
            Assert.Equal(1, count);
            return received;
        }
    }
}
