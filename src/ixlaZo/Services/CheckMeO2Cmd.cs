using System;
using System.Text;

namespace ixlaZo.Services
{
    /// <summary>
    /// One Viatom protocol frame. A request is 0xAA, CMD, ~CMD, PKT_NR (LE), payload size (LE), payload,
    /// CRC-8 over all preceding bytes. The recorder answers 0x55, 0 (ack), 0xFF, the request's PKT_NR, size,
    /// data, CRC-8 (parsed by RecordingDeviceViatom.ProcessRecv into the fields below).
    /// </summary>
    public class CheckMeO2Cmd
    {
        public const byte CMD_GET_DEVICE_INFO = 0x14;
        public const byte CMD_PARA_SYNC = 0x16;
        public const byte CMD_GET_WAVEFORM = 0x17;
        public const byte CMD_GET_ACC = 0x18;

        public byte CRC;
        public byte CMD;
        public byte NCMD;
        public ushort PKT_NR;
        public ushort PKT_BUF_SIZE;
        public byte[] DATA = new byte[0];

        // CRC-8, polynomial 0x07: entry i is the CRC of the single byte i.
        public static readonly byte[] Table_CRC8 = BuildTableCRC8();

        static byte[] BuildTableCRC8()
        {
            var table = new byte[256];
            for (int i = 0; i < 256; i++)
            {
                var crc = (byte)i;
                for (int bit = 0; bit < 8; bit++)
                    crc = (byte)((crc & 0x80) != 0 ? crc << 1 ^ 0x07 : crc << 1);
                table[i] = crc;
            }
            return table;
        }

        public byte[] BuildCommandGetDeviceInfo(ushort pktNr) => BuildCommand(CMD_GET_DEVICE_INFO, pktNr, new byte[0]);

        // Parameter sync: sets the recorder's clock to the phone's local time.
        public byte[] BuildCommandSetParameters(ushort pktNr) =>
            BuildCommand(CMD_PARA_SYNC, pktNr, Encoding.UTF8.GetBytes($"{{\"SetTime\":\"{DateTime.Now:yyyy-MM-ddTHH:mm:ss}\"}}"));

        public byte[] BuildCommandGetWaveformData(ushort pktNr) => BuildCommand(CMD_GET_WAVEFORM, pktNr, new byte[0]);

        public byte[] BuildCommandGetAccData(ushort pktNr) => BuildCommand(CMD_GET_ACC, pktNr, new byte[0]);

        byte[] BuildCommand(byte cmd, ushort pktNr, byte[] payload)
        {
            CMD = cmd;
            NCMD = (byte)~cmd;
            PKT_NR = pktNr;
            PKT_BUF_SIZE = (ushort)payload.Length;
            DATA = payload;

            var frame = new byte[8 + payload.Length];
            frame[0] = 0xAA;
            frame[1] = CMD;
            frame[2] = NCMD;
            frame[3] = (byte)PKT_NR;
            frame[4] = (byte)(PKT_NR >> 8);
            frame[5] = (byte)PKT_BUF_SIZE;
            frame[6] = (byte)(PKT_BUF_SIZE >> 8);
            payload.CopyTo(frame, 7);
            CRC = 0;
            for (int i = 0; i < frame.Length - 1; i++)
                CRC = Table_CRC8[CRC ^ frame[i]];
            frame[frame.Length - 1] = CRC;
            return frame;
        }
    }
}
