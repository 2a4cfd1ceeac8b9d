using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

using Newtonsoft.Json;

using ixlaZo.Services;

namespace ixlaZo.Models
{
    /// <summary>
    /// One recording as the History list and the upload job see it. Mapped from the recording
    /// header by PropMapper and kept as JSON beside the .s18 file.
    /// </summary>
    public class Item : INotifyPropertyChanged
    {
        // Same names as the recording header (PatientFileBase), so PropMapper fills them.
        public string PatientID { get; set; }
        public string StudyID { get; set; }
        public string DeviceID { get; set; }
        public string IDList { get; set; }
        public double PhysicalStartDateEncoded { get; set; }

        public string FullPath { get; set; }
        public bool UploadPending { get; set; }
        public bool IsFileLenValid { get; set; }

        private string _uploadStatus;
        public string UploadStatus
        {
            get => _uploadStatus;
            set
            {
                if (_uploadStatus != value)
                {
                    _uploadStatus = value;
                    OnPropertyChanged();
                }
            }
        }

        // Derived from IDList by ParseIDList.
        public int daltaRixSleepDataType { get; set; }

        [JsonIgnore]
        public TimeZoneInfo tzInfo { get; set; } = TimeZoneInfo.Local;

        /// <summary>
        /// Reads the IDList the recorder writes ("SER|…,DEVTYPE|…,…,TZ|&lt;time zone display name&gt;")
        /// into DeviceID, daltaRixSleepDataType and tzInfo. TZ is last and its name may hold commas.
        /// </summary>
        public void ParseIDList()
        {
            string timeZone = null;
            var entries = (IDList ?? string.Empty).Split(',');
            for (int i = 0; i < entries.Length; i++)
            {
                var sep = entries[i].IndexOf('|');
                if (sep < 0)
                    continue;
                var key = entries[i].Substring(0, sep);
                var value = entries[i].Substring(sep + 1);
                if (key == "SER" && !string.IsNullOrEmpty(value))
                {
                    DeviceID = value;
                }
                else if (key == "DEVTYPE")
                {
                    daltaRixSleepDataType = DaltaRixDataType.FromDeviceDescription(value);
                }
                else if (key == "TZ")
                {
                    timeZone = string.Join(",", new[] { value }.Concat(entries.Skip(i + 1)));
                    break;
                }
            }

            tzInfo = TimeZoneInfo.Local;
            if (timeZone != null && timeZone != TimeZoneInfo.Local.DisplayName)
            {
                tzInfo = TimeZoneInfo.GetSystemTimeZones().FirstOrDefault(z => z.DisplayName == timeZone) ?? TimeZoneInfo.Local;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
