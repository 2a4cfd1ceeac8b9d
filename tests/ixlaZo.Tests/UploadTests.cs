using System;
using System.IO;
using System.Linq;
using System.Net.Http;

using Shiny;
using Shiny.Infrastructure;
using Shiny.Jobs;
using Shiny.Net.Http;
using Shiny.Net.Http.Infrastructure;
using Xamarin.Forms;
using Xunit;

using ixlaZo.Models;
using ixlaZo.Resources;
using ixlaZo.Services;

namespace ixlaZo.Tests
{
    public class UploadTests
    {
        string status;

        public UploadTests() => MessagingCenter.Subscribe<SITransferJob, Item>(this, "UpdateItem", (job, item) => status = item.UploadStatus);

        // Queues the file as Recording does, then runs its job now.
        static void Upload(TestPhone test, string path, string studyId)
        {
            test.Phone.Run(() => ShinyHost.Resolve<IHttpTransferManager>().Enqueue(new HttpTransferRequest(studyId, path, true) { HttpMethod = HttpMethod.Put, UseMeteredConnection = true }));
            test.Phone.Run(() => ShinyHost.Resolve<IJobManager>().Run(studyId));
        }

        static bool Queued(TestPhone test, string studyId) =>
            test.Phone.Run(() => ShinyHost.Resolve<IHttpTransferManager>().GetTransfers()).Any(t => t.Identifier == studyId)
            && test.Phone.Run(() => ShinyHost.Resolve<IRepository>().Get<JobInfo>(studyId)) != null;

        [Fact]
        public void RecordingIsAuthorizedUploadedStampedAndDeleted()
        {
            using var test = TestPhone.Start(withServer: true);
            test.SignIn("P-1001");
            var studyId = Guid.NewGuid().ToString();
            var path = TestPhone.WriteRecording(test.Recordings, studyId, 1797593928);
            var original = File.ReadAllBytes(path);

            Upload(test, path, studyId);

            Assert.Equal(AppResources.UploadStatusCompleted, status);
            var stored = Directory.GetFiles(Path.Combine(test.ServerHome, "ixlazo-us", "upload")).Single();
            var uploaded = File.ReadAllBytes(stored);
            Assert.Equal(original[1442..], uploaded[1442..]);
            var header = new S18RecordingFile();
            Assert.True(header.Open(stored, FileAccess.Read));
            header.Close();
            Assert.Equal(Path.GetFileNameWithoutExtension(stored), header.StudyID);
            Assert.Equal("P-1001", header.PatientID);
            Assert.False(File.Exists(path));
            Assert.True(File.Exists(path + ".stamp_upload_completed"));
            Assert.False(Queued(test, studyId));
        }

        [Fact]
        public void RecorderOfAnotherPatientKeepsTheJobAndItsFile()
        {
            using var test = TestPhone.Start(withServer: true);
            test.SignIn("P-1001");
            var first = Guid.NewGuid().ToString();
            Upload(test, TestPhone.WriteRecording(test.Recordings, first, 1797593928), first);
            Assert.Equal(AppResources.UploadStatusCompleted, status);

            test.SignIn("P-2002");
            var second = Guid.NewGuid().ToString();
            var path = TestPhone.WriteRecording(test.Recordings, second, 1797600000);
            Upload(test, path, second);

            Assert.Equal(AppResources.UploadStatusRecorderAlreadyAssignedToDifferentPatient, status);
            Assert.True(File.Exists(path));
            Assert.True(Queued(test, second));
        }

        [Fact]
        public void QueuedFileThatNoLongerExistsCancelsTheJob()
        {
            using var test = TestPhone.Start();
            var studyId = Guid.NewGuid().ToString();
            var path = TestPhone.WriteRecording(test.Recordings, studyId, 1797593928);
            test.Phone.Run(() => ShinyHost.Resolve<IHttpTransferManager>().Enqueue(new HttpTransferRequest(studyId, path, true) { HttpMethod = HttpMethod.Put, UseMeteredConnection = true }));
            Assert.True(Queued(test, studyId));
            File.Delete(path);

            test.Phone.Run(() => ShinyHost.Resolve<IJobManager>().Run(studyId));

            Assert.False(Queued(test, studyId));
        }
    }
}
