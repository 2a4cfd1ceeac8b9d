using System.IO;
using System.Linq;
using System.Threading;

using Newtonsoft.Json;
using Shiny;
using Shiny.Net.Http;
using Xamarin.Forms;
using Xunit;

using ixlaZo.Models;
using ixlaZo.Resources;
using ixlaZo.Services;

namespace ixlaZo.Tests
{
    public class RecordingTests
    {
        [Theory]
        [InlineData("SI PO4 P4R21047", TestPhone.RingSerial, "SIPO4", new[] { "Pleth", "SpO2", "ActivityCount", "Battery Percentage" })]
        [InlineData("O2 O2C30512", "O2C30512", "ViatomCheckmeO2", new[] { "Pleth", "SpO2", "Battery Percentage" })]
        public void PatientPairsRecordsAndTheRecordingIsQueuedForUpload(string name, string serial, string deviceType, string[] channels)
        {
            using var test = TestPhone.Start();
            test.StorePatient();
            test.Restart();
            test.ConnectRecorder(name);

            test.Phone.Tap("[play]");
            test.Answer(AppResources.BeforeYouStartRecordingRecommendations_Android, AppResources.Start);
            var recording = test.Phone.Run(() => DependencyService.Get<Recording>());
            Assert.True(test.Phone.WaitFor(() => recording.RecordingState == Recording.eRecordingState.Recording && recording.SpO2Indicator >= 95
                && recording.HRIndicator >= 60 && Directory.GetFiles(test.Recordings, "*.s18").Any(), 30000), test.Phone.Screen());
            Thread.Sleep(3000);
            using (var log = new StreamReader(new FileStream(Path.Combine(test.Phone.DataFolder, "phone.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                Assert.DoesNotContain("Streaming Interrupted", log.ReadToEnd());
            test.Phone.Tap("[stop]");
            test.Answer(AppResources.AreYouSureStopRecording, AppResources.Yes);
            test.Answer(AppResources.PendingUploadDialog, AppResources.OK);

            var path = Directory.GetFiles(test.Recordings, "*.s18").Single();
            Assert.Matches($@"/{deviceType}-{serial}-\d{{4}}(-\d\d){{5}}\.s18$", path);
            var file = new S18RecordingFile();
            Assert.True(file.Open(path, FileAccess.Read));
            file.Close();
            Assert.Equal("P-1001", file.PatientID);
            Assert.Equal(serial, file.DeviceID);
            Assert.StartsWith($"SER|{serial},DEVTYPE|{deviceType},CDMAN|", file.IDList);
            var records = RecordingFileTests.ReadRecords(path);
            var described = records.Where(r => (string)r[0] == "D").ToList();
            Assert.Equal(channels, described.Select(r => (string)r[2]));
            Assert.Contains(records, r => (string)r[0] == "E");
            // Every described channel has packets, and no packet is for a channel without a descriptor.
            Assert.Equal(described.Select(r => (int)r[1]).OrderBy(c => c), records.Where(r => (string)r[0] == "P").Select(r => (int)r[2]).Distinct().OrderBy(c => c));

            var json = JsonConvert.DeserializeObject<Item>(File.ReadAllText(Path.ChangeExtension(path, ".json")));
            Assert.Equal(file.StudyID, json.StudyID);
            Assert.True(json.UploadPending);
            Assert.Contains(test.Phone.Run(() => DependencyService.Get<IDataStore<Item>>().GetItemsAsync()), i => i.StudyID == file.StudyID);
            Assert.Contains(test.Phone.Run(() => ShinyHost.Resolve<IHttpTransferManager>().GetTransfers()), t => t.Identifier == file.StudyID);
            Assert.Equal(1, test.Phone.Run(() => ((TabbedPage)test.Phone.App.MainPage).Children.IndexOf(((TabbedPage)test.Phone.App.MainPage).CurrentPage)));
        }
    }
}
