using System;
using System.IO;

using Serilog;

namespace ixlaZo.Services
{
    /// <summary>
    /// A recording (.s18): the PatientFileBase header (1440 bytes + CRC16), then one record per
    /// descriptor, data packet or event, in arrival order. All numbers little-endian; byte arrays
    /// are an int32 length followed by the bytes.
    ///   'D' (0x44) descriptor: int32 channelNum, channelName, double channelStartDate,
    ///       int32 samplingRateNumerator, int32 samplingRateDenom, int32 dataSize,
    ///       byte traceTypeClass, byte traceTypeType, byte traceTypeSensor, byte traceTypeLocation,
    ///       int32 measurementUnits, uint32 maxADCValue, uint32 minADCValue,
    ///       float maxRealValue, float minRealValue
    ///   'P' (0x50) channel data: uint16 sequenceNumber, int32 packetType, uint16 payloadSize,
    ///       uint32 recorderTimeStampSec, uint32 recorderTimeStampMSec, uint32 recvTimeStampSec,
    ///       uint32 recvTimeStampMSec, byte statusByte, samples
    ///   'E' (0x45) event: int32 eventClass, int32 eventType, double recordingStartSec,
    ///       double eventTimeSec, float eventDuration, int32 channel, float eventValue
    /// Records are appended at the stream's position, which Open(…, Write) leaves after the header;
    /// FinalizeRecording trims the pre-sized file there.
    /// </summary>
    internal class S18RecordingFile : PatientFileBase
    {
        public const byte DescriptorTag = (byte)'D';
        public const byte ChannelDataTag = (byte)'P';
        public const byte EventTag = (byte)'E';

        public bool Write(S18ChannelDescriptor cd)
        {
            return Append(bw =>
            {
                bw.Write(DescriptorTag);
                bw.Write(cd.channelNum);
                WriteBytes(bw, cd.channelName);
                bw.Write(cd.channelStartDate);
                bw.Write(cd.samplingRateNumerator);
                bw.Write(cd.samplingRateDenom);
                bw.Write(cd.dataSize);
                bw.Write(cd.traceTypeClass);
                bw.Write(cd.traceTypeType);
                bw.Write(cd.traceTypeSensor);
                bw.Write(cd.traceTypeLocation);
                bw.Write(cd.measurementUnits);
                bw.Write(cd.maxADCValue);
                bw.Write(cd.minADCValue);
                bw.Write(cd.maxRealValue);
                bw.Write(cd.minRealValue);
            });
        }

        public bool Write(S18Packet packet)
        {
            return Append(bw =>
            {
                switch (packet)
                {
                    case S18ChannelData data:
                        bw.Write(ChannelDataTag);
                        bw.Write(data.sequenceNumber);
                        bw.Write(data.packetType);
                        bw.Write(data.payloadSize);
                        bw.Write(data.recorderTimeStampSec);
                        bw.Write(data.recorderTimeStampMSec);
                        bw.Write(data.recvTimeStampSec);
                        bw.Write(data.recvTimeStampMSec);
                        bw.Write(data.statusByte);
                        WriteBytes(bw, data.samples);
                        break;
                    case S18EventSISystemV4 ev:
                        bw.Write(EventTag);
                        bw.Write((int)ev.eventClass);
                        bw.Write((int)ev.eventType);
                        bw.Write(ev.recordingStartSec);
                        bw.Write(ev.eventTimeSec);
                        bw.Write(ev.eventDuration);
                        bw.Write(ev.channel);
                        bw.Write(ev.eventValue);
                        break;
                    default:
                        throw new ArgumentException("Unknown packet type " + packet?.GetType().Name);
                }
            });
        }

        public bool Flush()
        {
            try
            {
                fs.Flush();
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Recording file flush failed.");
            }
            return false;
        }

        // Builds the record in memory, then appends it whole.
        private bool Append(Action<BinaryWriter> write)
        {
            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    using (BinaryWriter bw = new BinaryWriter(ms))
                    {
                        write(bw);
                        bw.Flush();
                        fs.Write(ms.GetBuffer(), 0, (int)ms.Length);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Recording file write failed.");
            }
            return false;
        }

        private static void WriteBytes(BinaryWriter bw, byte[] bytes)
        {
            bytes = bytes ?? Array.Empty<byte>();
            bw.Write(bytes.Length);
            bw.Write(bytes);
        }
    }
}
