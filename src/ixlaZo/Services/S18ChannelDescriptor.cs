namespace ixlaZo.Services
{
    /// <summary>
    /// Describes one recorded channel; sent once per channel before its data.
    /// </summary>
    public struct S18ChannelDescriptor
    {
        public enum eChannelNum
        {
            CH_1 = 1,
            CH_2,
            CH_3
        }

        public int channelNum;
        public byte[] channelName;          // ASCII
        public double channelStartDate;     // recorder time, s since the Unix epoch
        public int samplingRateNumerator;
        public int samplingRateDenom;
        public int dataSize;                // bits per sample
        public byte traceTypeClass;
        public byte traceTypeType;
        public byte traceTypeSensor;
        public byte traceTypeLocation;
        public int measurementUnits;
        public uint maxADCValue;
        public uint minADCValue;
        public float maxRealValue;
        public float minRealValue;
    }
}
