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
        [Fact]
        public void PatientRecordsWithTheRingAndTheRecordingIsQueuedForUpload()
        {
            using var test = TestPhone.Start();
            test.StorePatient();
            test.PairRing();
            test.Restart();

            test.Phone.Tap("[play]");
            test.Answer(AppResources.BeforeYouStartRecordingRecommendations_Android, AppResources.Start);
            var recording = test.Phone.Run(() => DependencyService.Get<Recording>());
            Assert.True(test.Phone.WaitFor(() => recording.RecordingState == Recording.eRecordingState.Recording && recording.SpO2Indicator >= 95
                && recording.HRIndicator >= 60 && Directory.GetFiles(test.Recordings, "*.s18").Any(), 30000), test.Phone.Screen());
            Thread.Sleep(3000);
            test.Phone.Tap("[stop]");
            test.Answer(AppResources.AreYouSureStopRecording, AppResources.Yes);
            test.Answer(AppResources.PendingUploadDialog, AppResources.OK);

            var path = Directory.GetFiles(test.Recordings, "*.s18").Single();
            Assert.Matches(@"/SIPO4-P4R21047-\d{4}(-\d\d){5}\.s18$", path);
            var file = new S18RecordingFile();
            Assert.True(file.Open(path, FileAccess.Read));
            file.Close();
            Assert.Equal("P-1001", file.PatientID);
            Assert.Equal(TestPhone.RingSerial, file.DeviceID);
            Assert.StartsWith("SER|P4R21047,DEVTYPE|SIPO4,CDMAN|", file.IDList);
            var records = RecordingFileTests.ReadRecords(path);
            Assert.Equal(new object[] { "Pleth", "SpO2", "ActivityCount", "Battery Percentage" }, records.Where(r => (string)r[0] == "D").Select(r => r[2]));
            Assert.Contains(records, r => (string)r[0] == "E");
            foreach (var channel in new[] { 1, 2, 3, 4 })
                Assert.Contains(records, r => (string)r[0] == "P" && (int)r[2] == channel);

            var json = JsonConvert.DeserializeObject<Item>(File.ReadAllText(Path.ChangeExtension(path, ".json")));
            Assert.Equal(file.StudyID, json.StudyID);
            Assert.True(json.UploadPending);
            Assert.Contains(test.Phone.Run(() => DependencyService.Get<IDataStore<Item>>().GetItemsAsync()), i => i.StudyID == file.StudyID);
            Assert.Contains(test.Phone.Run(() => ShinyHost.Resolve<IHttpTransferManager>().GetTransfers()), t => t.Identifier == file.StudyID);
            Assert.Equal(1, test.Phone.Run(() => ((TabbedPage)test.Phone.App.MainPage).Children.IndexOf(((TabbedPage)test.Phone.App.MainPage).CurrentPage)));
        }
    }
}
