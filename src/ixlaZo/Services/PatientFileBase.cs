/*
 * Reads and writes the fixed binary header of a recording file through one shared stream, fs, and
 * defines a millisecond timestamp type. Open in write mode preallocates the file and writes the
 * header; in read mode it checks the header's CRC16 before parsing. FinalizeRecording trims the
 * file at the stream position, and Close releases the stream. UpdateHeader rewrites the header of
 * an existing file, but only while no stream is open.
 */
using System;
using System.Text;
using System.IO;
using Serilog;
using System.Runtime.InteropServices;

namespace ixlaZo.Services {
  class PatientFileBase {
    //=============//
    // Public data //
    //=============//

    public enum EUtDataFileType : uint
    {
      /// <summary>
      /// Members are numbered from 0 and stored as a uint in the header, so their order fixes how
      /// files are read. EDF_FILE equals POWER_SPECTRUM_1_FILE (13), MIT_FILE equals
      /// POWER_SPECTRUM_2_FILE (14), and the last member is 18.
      /// </summary>
      BINARY_INTEGER,
	    BINARY_DOUBLE,
	    TEXT_INTEGER,
	    TEXT_DOUBLE,
	    DUMB_TEXT,                    // Used to save out summaries, etc.
	    BINARY_UINT8,
	    BINARY_UINT16,
	    BINARY_M1B,                   // The data file saved as compressed format
	    EVENT_FILE,
	    FILE_TYPE_NOT_SET,
	    LOAD_FROM_FILE,
	    ANNOTATED_TEXT,
	    CPC_FILE,
	    POWER_SPECTRUM_1_FILE, EDF_FILE = POWER_SPECTRUM_1_FILE,
	    POWER_SPECTRUM_2_FILE, MIT_FILE = POWER_SPECTRUM_2_FILE,
	    CROSS_POWER_SPECTRUM_FILE,    // Information == MagnitudeSquaredCoherence
	    COHERANCE_FILE,               // Information == RelativePhaseAngle
      BINARY_UINT32,                // Archaic
	    DATA_FILE_TYPE_18,
    };

    //==============//
    // Public index //
    //==============//

    public EUtDataFileType FileType { get { return _fileType; } set { _fileType = value; } }
    public string PatientID { get { return _patientID; } set { _patientID = value; } }
    public string StudyID { get { return _studyID; } set { _studyID = value; } }
    public string DeviceID { get { return _deviceID; } set { _deviceID = value; } }
    public string IDList { get { return _idList; } set { _idList = value; } }
    public double Frequency { get { return _frequency; } set { _frequency = value; } }
    public double PhysicalStartDateEncoded { get { return _startTime; } set { _startTime = value; } }
    public ushort FileVersionMajor { get { return _fileVersionMajor; } set { _fileVersionMajor = value; } }
    public ushort FileVersionMinor { get { return _fileVersionMinor; } set { _fileVersionMinor = value; } }
    //=============//
    // Protected data //
    //=============//

    protected EUtDataFileType _fileType = EUtDataFileType.FILE_TYPE_NOT_SET;

    /// <summary>
    /// Should match eventMajorVersion in Informative Study
    /// </summary>
    UInt16 _headerVersionMajor = 5;
    /// <summary>
    /// Both header version fields are written first. The minor one stays 0, and ReadHeader reads
    /// past both without storing them.
    /// </summary>
    UInt16 _headerVersionMinor;
    protected double _frequency;
    protected string _patientID = "N/A";
    protected string _studyID = "N/A";
    protected string _deviceID = "N/A";
    protected string _idList = "serialNumber|Unknown";
    protected double _startTime;
    protected ushort _fileVersionMajor;
    protected ushort _fileVersionMinor;

    /// <summary>
    /// Open and UpdateHeader set this stream; Close disposes it and resets it to null.
    /// </summary>
    protected FileStream fs;

    //==========//
    // Methods  //
    //==========//

    /// <summary>
    /// Opens a recording file.
    /// </summary>
    /// <param name="fileName">File name.</param>
    /// <param name="access">File access.</param>
    public bool Open(string fileName, FileAccess access) {
      bool result = false;
      try {
        if (access == FileAccess.Write) {
          fs = new FileStream(fileName, FileMode.Create);
          //
          // Create large but empty.
          //
          fs.Seek(0x00EFFFFF, SeekOrigin.Begin);
          // FileMode.Create truncates any existing file. Writing one byte at 0x00EFFFFF grows the
          // file to 0x00F00000 bytes (15,728,640), and the header then goes in at offset 0.
          fs.WriteByte(0x00);
          fs.Flush();
          //
          // Create the header.
          //
          fs.Seek(0, SeekOrigin.Begin);
          result = WriteHeader();
        }
        else {
          // Any access other than Write takes this path, and the header must pass its CRC check
          // for Open to succeed.
          fs = new FileStream(fileName, FileMode.Open);
          result = ReadHeader();
        }
      }
      catch (Exception ex) {
        Log.Error(ex,"Recording file open failed.");
      }
      // A false result never leaves the stream open.
      if (result == false && fs != null) {
        Close();
      }
      return result;
    }

    public bool FinalizeRecording() {
      try {
        if (fs != null) {
          // Cuts off the unused preallocated tail. With the position at 1442 + 4000, the file
          // shrinks to 5442 bytes; with no file open the result is false.
          fs.SetLength(fs.Position);
          return true;
        }
      }
      catch (Exception ex) {
        Log.Error(ex,"Recording file final length adjustment failed.");
      }
      return false;
    }

    /// <summary>
    /// Closes the recording file.
    /// </summary>
    public void Close() {
      try {
        if (fs != null) {
          fs.Dispose();
        }
      }
      catch (Exception ex) {
        Log.Error(ex,"Recording file close failed.");
      }
      fs = null;
    }

    private bool ReadHeader() {
      try {
        using (MemoryStream ms = new MemoryStream()) {
          // leaveOpen is true so that disposing the reader keeps fs usable. If the file ends
          // before the 1440 header bytes and the 2-byte CRC, ReadUInt16 throws, which is logged
          // and returns false.
          using (System.IO.BinaryReader br = new System.IO.BinaryReader(fs, Encoding.UTF8, true)) {
            byte[] b = br.ReadBytes(1440);
            UInt16 x = CRC16.crc16(b);
            if (br.ReadUInt16() != x) {
              return false;
            }
            // Rewinds to parse the fields: 2+2+4+3×128+1024+8+8+4+2+2 bytes make up the 1440 bytes
            // checked above.
            br.BaseStream.Position = 0;

            br.ReadUInt16();
            br.ReadUInt16();
            _fileType = (EUtDataFileType)br.ReadUInt32();
            _patientID = System.Text.Encoding.ASCII.GetString(br.ReadBytes(128));
            // Fixed-width fields are zero-padded on write, so trailing NULs are trimmed.
            _patientID = _patientID.TrimEnd('\0');
            _studyID = System.Text.Encoding.ASCII.GetString(br.ReadBytes(128));
            _studyID = _studyID.TrimEnd('\0');
            _deviceID = System.Text.Encoding.ASCII.GetString(br.ReadBytes(128));
            _deviceID = _deviceID.TrimEnd('\0');
            _idList = System.Text.Encoding.ASCII.GetString(br.ReadBytes(1024));
            _idList = _idList.TrimEnd('\0');
            _startTime = br.ReadDouble();
            _frequency = br.ReadDouble();
            // Skips the 4-byte constant that WriteHeader puts between the frequency and the file
            // version.
            _ = br.ReadBytes(4);
            _fileVersionMajor = br.ReadUInt16();
            _fileVersionMinor = br.ReadUInt16();
            // Consumes the CRC, leaving the stream at offset 1442.
            _ = br.ReadUInt16();
          }
        }
        return true;
      }
      catch (Exception ex) {
        Log.Error(ex,"Recording header read failed.");
      }

      return false;
    }

    private bool WriteHeader() {
      if (fs != null) {
        try {
          using (MemoryStream ms = new MemoryStream()) {
            // The header is built in memory so its CRC16 covers exactly those bytes. Both then go
            // to fs at its current position, which callers set to 0.
            using (System.IO.BinaryWriter bw = new System.IO.BinaryWriter(ms)) {
              bw.Write(_headerVersionMajor);
              bw.Write(_headerVersionMinor);
              bw.Write((UInt32)_fileType);
              byte[] b = System.Text.Encoding.ASCII.GetBytes(PatientID);
              // Array.Resize zero-pads shorter strings and cuts longer ones, so each ID takes
              // exactly 128 bytes (1024 for IDList). Characters outside ASCII are encoded as '?'.
              Array.Resize(ref b, 128);
              bw.Write(b);
              b = System.Text.Encoding.ASCII.GetBytes(StudyID);
              Array.Resize(ref b, 128);
              bw.Write(b);
              b = System.Text.Encoding.ASCII.GetBytes(DeviceID);
              Array.Resize(ref b, 128);
              bw.Write(b);
              b = System.Text.Encoding.ASCII.GetBytes(IDList);
              Array.Resize(ref b, 1024);
              bw.Write(b);
              bw.Write(PhysicalStartDateEncoded);
              bw.Write(Frequency);
              bw.Write(0x46494953);
              bw.Write(FileVersionMajor);
              bw.Write(FileVersionMinor);
              ms.WriteTo(fs);
              fs.Write(BitConverter.GetBytes(CRC16.crc16(ms.ToArray())), 0, 2);
              fs.Flush();
            }
          }
          return true;
        }
        catch (Exception ex) {
          Log.Error(ex,"Recording header failed write.");
        }
      }
      return false;
    }

    public bool UpdateHeader(string fileName) {
      bool result = false;
      // With a stream already open nothing happens and false is returned. Otherwise the file is
      // opened for writing only, its 1442-byte header is overwritten in place from the current
      // properties, the data after it is left alone, and the stream is closed again.
      if (fs == null) {
        try {
          fs = new FileStream(fileName, FileMode.Open, FileAccess.Write);
          fs.Seek(0, SeekOrigin.Begin);
          result = WriteHeader();
        }
        catch (Exception ex) {
          Log.Error(ex,"Recording header failed to update.");
          result = false;
        }
        if (fs != null) {
          Close();
        }
      }
      return result;
    }
  };
}

namespace ixlaZo.Services {
  public class RecordingTimeStamp {
    private ulong _timeStampMSec;

    public RecordingTimeStamp() {
      // Current UTC time in milliseconds since the Unix epoch.
      _timeStampMSec = (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    public RecordingTimeStamp(ulong timeStampMSec) {
      _timeStampMSec = timeStampMSec;
    }

    /// <summary>
    /// The setter rounds to the nearest millisecond: 1.0625 s gives 1062.5 + 0.5 = 1063 ms, and the
    /// getter then returns 1.063.
    /// </summary>
    public double Sec { get { return (double)_timeStampMSec / 1000; } set { _timeStampMSec = (ulong)((value * 1000.0) + 0.5); } }
    public ulong MSec { get { return _timeStampMSec;} set { _timeStampMSec = value; } }
  }
}
