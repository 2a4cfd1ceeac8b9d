using System;
using System.Threading;
using System.Threading.Tasks;

using Shiny;
using Shiny.BluetoothLE;

namespace ixlaZo.Services
{
    public delegate void HRPush(ushort data);
    public delegate void SpO2Push(byte data);
    public delegate void BatteryPctPush(byte data);
    public delegate void ChannelDescriptorPush(S18ChannelDescriptor channelDescriptor);
    public delegate void ChannelDataPush(S18Packet channelPkt);
    public delegate void LossOfSignalPush(Recording.eRecordingState recordingState);

    /// <summary>
    /// A Bluetooth recorder: the peripheral plus the recording protocol and its data events.
    /// </summary>
    public interface IRecordingDevice : IPeripheral
    {
        event HRPush HRReadyEvent;
        event SpO2Push SpO2ReadyEvent;
        event BatteryPctPush BatteryPctReadyEvent;
        event ChannelDescriptorPush ChannelDescriptorReadyEvent;
        event ChannelDataPush ChannelDataReadyEvent;
        event LossOfSignalPush LossOfSignalEvent;

        Task Connect(CancellationToken cancellationToken);
        Task Disconnect();
        Task GetDeviceInformation(CancellationToken cancellationToken);
        Task SetParameters(CancellationToken cancellationToken);
        Task RequestWaveformData(CancellationToken cancellationToken);
        void UpdateAccessState(AccessState state);

        bool FirmwareUpgradeRequired { get; }
        Version FWVersionCurr { get; }
        Version FWVersionMin { get; }
        RecordingTimeStamp RecordingTime { get; }
        RecordingTimeStamp RecordingStartTime { get; }
        int PollingInterval { get; }
        string DeviceSerialNum { get; }
        string DeviceDescription { get; }
    }
}
