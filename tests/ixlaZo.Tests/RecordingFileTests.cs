using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using Xunit;

using ixlaZo.Services;

namespace ixlaZo.Tests
{
    public class RecordingFileTests
    {
        const int HeaderLength = 1442;

        static S18RecordingFile NewFile() => new S18RecordingFile
        {
            FileType = PatientFileBase.EUtDataFileType.DATA_FILE_TYPE_18,
            PatientID = "P-1001",
            StudyID = "5f0c9a51-7d3e-4d64-9a57-1b6f3c2d0e11",
            DeviceID = "P4R21047",
            IDList = "SER|P4R21047,DEVTYPE|SIPO4,TZ|(UTC) Coordinated Universal Time",
            PhysicalStartDateEncoded = 1797593928.5,
            Frequency = 1000,
            FileVersionMajor = 1,
            FileVersionMinor = 2
        };

        [Fact]
        public void HeaderReadsBackFieldForField()
        {
            var path = Path.Combine(Directory.CreateTempSubdirectory("ixlazo-test-").FullName, "a.s18");
            var written = NewFile();
            Assert.True(written.Open(path, FileAccess.Write));
            written.Close();

            var read = new S18RecordingFile();
            Assert.True(read.Open(path, FileAccess.Read));
            read.Close();
            Assert.Equal(written.FileType, read.FileType);
            Assert.Equal(written.PatientID, read.PatientID);
            Assert.Equal(written.StudyID, read.StudyID);
            Assert.Equal(written.DeviceID, read.DeviceID);
            Assert.Equal(written.IDList, read.IDList);
            Assert.Equal(written.PhysicalStartDateEncoded, read.PhysicalStartDateEncoded);
            Assert.Equal(written.Frequency, read.Frequency);
            Assert.Equal(written.FileVersionMajor, read.FileVersionMajor);
            Assert.Equal(written.FileVersionMinor, read.FileVersionMinor);
        }

        [Fact]
        public void FileWithWrongHeaderCrcDoesNotOpen()
        {
            var path = Path.Combine(Directory.CreateTempSubdirectory("ixlazo-test-").FullName, "a.s18");
            var file = NewFile();
            Assert.True(file.Open(path, FileAccess.Write));
            file.Close();
            var bytes = File.ReadAllBytes(path);
            bytes[HeaderLength - 1] ^= 0xFF;
            File.WriteAllBytes(path, bytes);

            Assert.False(new S18RecordingFile().Open(path, FileAccess.Read));
        }

        [Fact]
        public void RecordsReadBackAndFinalizeTrimsThePresizedFile()
        {
            var path = Path.Combine(Directory.CreateTempSubdirectory("ixlazo-test-").FullName, "a.s18");
            var file = NewFile();
            Assert.True(file.Open(path, FileAccess.Write));
            Assert.Equal(0xF00000, new FileInfo(path).Length);
            var descriptor = new S18ChannelDescriptor
            {
                channelNum = 2, channelName = Encoding.ASCII.GetBytes("SpO2"), channelStartDate = 1797593929.25,
                samplingRateNumerator = 1, samplingRateDenom = 1, dataSize = 8, traceTypeClass = 17, traceTypeType = 11,
                traceTypeSensor = 12, traceTypeLocation = 23, measurementUnits = 50, maxADCValue = 0xffffff9f,
                minADCValue = 0, maxRealValue = 100f, minRealValue = -1f
            };
            var data = new S18ChannelData
            {
                sequenceNumber = 7, packetType = 2, payloadSize = 18, recorderTimeStampSec = 1797593930, recorderTimeStampMSec = 250,
                recvTimeStampSec = 1797593931, recvTimeStampMSec = 5, statusByte = 3, samples = new byte[] { 97 }
            };
            var connected = new S18EventSISystemV4(EventBase.EventClass.RecorderClass, EventBase.EventType.E_TYPE_RECORDING_CHANNEL_CONNECTED,
                1797593928.5, 1797593929.25, 0.5f, 2, 1.5f);
            Assert.True(file.Write(descriptor));
            Assert.True(file.Write(connected));
            Assert.True(file.Write(data));
            Assert.True(file.Flush());
            Assert.True(file.FinalizeRecording());
            file.Close();

            var records = ReadRecords(path).SelectMany(r => r);
            Assert.Equal(new object[]
            {
                "D", 2, "SpO2", 1797593929.25, 1, 1, 8, (byte)17, (byte)11, (byte)12, (byte)23, 50, 0xffffff9fu, 0u, 100f, -1f,
                "E", 1, 1, 1797593928.5, 1797593929.25, 0.5f, 2, 1.5f,
                "P", (ushort)7, 2, (ushort)18, 1797593930u, 250u, 1797593931u, 5u, (byte)3, "a"
            }, records);
        }

        /// <summary>Reads the records after the header as S18RecordingFile lays them out; fails on leftovers.</summary>
        internal static List<object[]> ReadRecords(string path)
        {
            var records = new List<object[]>();
            using var reader = new BinaryReader(File.OpenRead(path));
            reader.BaseStream.Position = HeaderLength;
            string Bytes() => Encoding.Latin1.GetString(reader.ReadBytes(reader.ReadInt32()));
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                var tag = (char)reader.ReadByte();
                var fields = new List<object> { tag.ToString() };
                switch (tag)
                {
                    case 'D':
                        fields.AddRange(new object[] { reader.ReadInt32(), Bytes(), reader.ReadDouble(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(),
                            reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), reader.ReadInt32(), reader.ReadUInt32(), reader.ReadUInt32(),
                            reader.ReadSingle(), reader.ReadSingle() });
                        break;
                    case 'E':
                        fields.AddRange(new object[] { reader.ReadInt32(), reader.ReadInt32(), reader.ReadDouble(), reader.ReadDouble(), reader.ReadSingle(),
                            reader.ReadInt32(), reader.ReadSingle() });
                        break;
                    case 'P':
                        fields.AddRange(new object[] { reader.ReadUInt16(), reader.ReadInt32(), reader.ReadUInt16(), reader.ReadUInt32(), reader.ReadUInt32(),
                            reader.ReadUInt32(), reader.ReadUInt32(), reader.ReadByte(), Bytes() });
                        break;
                    default:
                        throw new InvalidDataException($"Unknown record tag {tag} at {reader.BaseStream.Position - 1}");
                }
                records.Add(fields.ToArray());
            }
            return records;
        }
    }
}
