namespace ixlaZo.Services
{
    /// <summary>
    /// Sleep-data types sent to the server as "sleepDataType", one per recorder kind
    /// (RecordingDevice.DeviceDescription, written as DEVTYPE in the recording's IDList).
    /// </summary>
    public static class DaltaRixDataType
    {
        public const int Unknown = 0;
        public const int ViatomCheckmeO2 = 1;
        public const int SIPO2 = 2;
        public const int SIPO4 = 3;
        public const int SIPO6 = 4;
        public const int Nonin3150 = 5;

        // Header: 1440 bytes + CRC16.
        const long HeaderLength = 1442;

        // A valid recording holds at least one minute of pleth samples (2 bytes each) after the
        // header: Viatom recorders sample pleth at 125 Hz (1442 + 60 * 125 * 2 = 16442 bytes),
        // the Nonin 3150 at 75 Hz (1442 + 60 * 75 * 2 = 10442 bytes). An unknown type gets the
        // lower figure.
        const long MinSeconds = 60;

        public static int FromDeviceDescription(string deviceDescription)
        {
            switch (deviceDescription)
            {
                case "ViatomCheckmeO2": return ViatomCheckmeO2;
                case "SIPO2": return SIPO2;
                case "SIPO4": return SIPO4;
                case "SIPO6": return SIPO6;
                case "Nonin3150": return Nonin3150;
                default: return Unknown;
            }
        }

        /// <summary>
        /// The minimum length in bytes of a recording of this type worth analysing; shorter files
        /// are uploaded as short recordings.
        /// </summary>
        public static long GetFileLenMinGood(int sleepDataType)
        {
            long plethRateHz;
            switch (sleepDataType)
            {
                case ViatomCheckmeO2:
                case SIPO2:
                case SIPO4:
                case SIPO6:
                    plethRateHz = 125;
                    break;
                default:
                    plethRateHz = 75;
                    break;
            }
            return HeaderLength + MinSeconds * plethRateHz * 2;
        }
    }
}
