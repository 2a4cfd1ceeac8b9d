using System;
using System.IO;
using System.Linq;

using Shiny;
using Shiny.Jobs;
using Xunit;

using ixlaZo.Resources;
using ixlaZo.ViewModels.Forms;

namespace ixlaZo.Tests
{
    public class LinkAndNoticeTests
    {
        [Fact]
        public void SignInLinkFillsTheFormOrTellsWhoIsSignedIn()
        {
            using var test = TestPhone.Start();
            test.Phone.Execute("link https://vendor.example/login?patientId=P-3003&region=AE");
            var form = test.Phone.Run(() => (LoginPageViewModel)test.FirstTab.BindingContext);
            Assert.Equal(2, form.SelectedCountryIndex);
            Assert.Equal("P-3003", form.PatientID);

            test.StorePatient();
            test.Phone.Execute("link https://vendor.example/login?patientId=P-1001&region=US");
            test.Answer(AppResources.AlreadyLogingWithUser + "P-1001", AppResources.OK);
            test.Phone.Execute("link https://vendor.example/login?patientId=P-3003&region=AE");
            test.Answer(AppResources.LogoutFromCurrentUser + "P-3003", AppResources.OK);
        }

        [Fact]
        public void PendingUploadNoticeShowsWhileAnUploadIsPendingAndIsCancelledOnceItIsDone()
        {
            using var test = TestPhone.Start(withServer: true);
            test.SignIn("P-1001");
            TestPhone.WriteRecording(test.Recordings, "pending", 1797600000);
            test.Restart();
            string LastNotice() => test.Phone.Printed.LastOrDefault(l => l.StartsWith("notification " + App.PendingUploadNotificationId + " "));

            test.Phone.Execute("sleep");
            Assert.True(test.Phone.WaitFor(() => LastNotice()?.Contains("sent: " + AppResources.LocalNotificationTitle_Upload) == true), LastNotice());

            test.Phone.Run(() => ShinyHost.Resolve<IJobManager>().Run("pending"));
            Assert.False(File.Exists(Path.Combine(test.Recordings, "SIPO4-P4R21047-1797600000.s18")));
            test.Phone.Execute("resume");
            Assert.True(test.Phone.WaitFor(() => LastNotice()?.EndsWith("cancelled") == true), LastNotice());
        }
    }
}
