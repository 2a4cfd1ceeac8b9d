namespace ixlaZo.Services
{
    /// <summary>
    /// Anything a recorder queues for the recording file: channel data or an event.
    /// </summary>
    public abstract class S18Packet
    {
        // Packet types are channel numbers (S18ChannelDescriptor.eChannelNum).
        public enum ePacketType
        {
            PapMinSamples = 1,  // pleth
            SpO2Samples = 2,
            BatPctSamples = 3
        }

        // Payload sizes count 17 + the sample bytes, as RecordingDeviceViatom counts them: a Nonin
        // pleth frame gives 50 sample bytes, its SpO2 and battery frames one each.
        public enum ePayloadLength
        {
            PlethLength = 17 + 50,
            SpO2Length = 17 + 1,
            BatPctLength = 17 + 1
        }

        public abstract RecordingTimeStamp GetRecorderTime();
    }

    /// <summary>
    /// A block of samples of one channel.
    /// </summary>
    public class S18ChannelData : S18Packet
    {
        public ushort sequenceNumber;
        public int packetType;
        public ushort payloadSize;
        public uint recorderTimeStampSec;
        public uint recorderTimeStampMSec;
        public uint recvTimeStampSec;
        public uint recvTimeStampMSec;
        public byte statusByte;
        public byte[] samples;

        public override RecordingTimeStamp GetRecorderTime()
            => new RecordingTimeStamp(recorderTimeStampSec * 1000ul + recorderTimeStampMSec);
    }

    public abstract class EventBase : S18Packet
    {
        public enum EventClass
        {
            RecorderClass = 1
        }

        public enum EventType
        {
            E_TYPE_RECORDING_CHANNEL_CONNECTED = 1,
            E_TYPE_RECORDING_CHANNEL_DISCONNECTED = 2
        }

        public EventClass eventClass;
        public EventType eventType;
    }

    /// <summary>
    /// A recorder event (a channel connected or disconnected) at a recorder time.
    /// </summary>
    public class S18EventSISystemV4 : EventBase
    {
        public double recordingStartSec;
        public double eventTimeSec;
        public float eventDuration;
        public int channel;
        public float eventValue;

        public S18EventSISystemV4(EventClass eventClass, EventType eventType, double recordingStartSec, double eventTimeSec, float eventDuration, int channel, float eventValue)
        {
            this.eventClass = eventClass;
            this.eventType = eventType;
            this.recordingStartSec = recordingStartSec;
            this.eventTimeSec = eventTimeSec;
            this.eventDuration = eventDuration;
            this.channel = channel;
            this.eventValue = eventValue;
        }

        public override RecordingTimeStamp GetRecorderTime()
            => new RecordingTimeStamp((ulong)(eventTimeSec * 1000.0 + 0.5));
    }
}
