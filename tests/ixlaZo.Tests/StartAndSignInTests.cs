using System.Linq;

using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

using ixlaZo.Resources;
using ixlaZo.Views;
using ixlaZo.Views.Forms;

namespace ixlaZo.Tests
{
    public class StartAndSignInTests
    {
        [Fact]
        public void FirstTabFollowsTheStoredState()
        {
            using var test = TestPhone.Start();
            Assert.IsType<LoginForm>(test.FirstTab);
            Assert.Equal(new[] { AppResources.SignIn, AppResources.History, AppResources.Settings },
                test.Phone.Run(() => ((TabbedPage)test.Phone.App.MainPage).Children.Select(c => c.Title).ToArray()));

            test.StorePatient();
            test.Restart();
            Assert.IsType<DeviceSelectionPage>(test.FirstTab);

            test.PairRing();
            test.Restart();
            Assert.IsType<ActiveRecordingPage>(test.FirstTab);
        }

        [Fact]
        public void PatientSignsInAndTheSessionIsStored()
        {
            using var test = TestPhone.Start(withServer: true);
            test.SignIn("P-1001", regionIndex: 2);

            Assert.True(test.Phone.WaitFor(() => test.FirstTab is DeviceSelectionPage));
            var settings = test.Settings;
            Assert.Equal("AE", settings.regionCode);
            Assert.Matches("^[0-9a-f]{32}$", settings.authID);
            Assert.Matches("^[0-9a-f]{32}$", settings.accessToken);
            Assert.NotEmpty(settings.appUUID);
            Assert.Equal("P-1001", test.Phone.Run(() => SecureStorage.GetAsync("patientID")));

            test.Restart();
            Assert.IsType<DeviceSelectionPage>(test.FirstTab);
        }

        [Theory]
        [InlineData("", true)]
        [InlineData("P-1001", false)]
        public void EmptyPatientIdOrNoServerGetsAnAlertAndStoresNothing(string patientId, bool withServer)
        {
            using var test = TestPhone.Start(withServer);
            test.Phone.Run(() => ((Entry)test.Phone.Find("Patient ID")).Text = patientId);
            test.Phone.Tap(AppResources.SignIn);

            test.Answer(withServer ? AppResources.PatientIDRequired : AppResources.ServerUnreachable, AppResources.OK);
            Assert.Null(test.Phone.Run(() => SecureStorage.GetAsync("patientID")));
            Assert.Null(test.Phone.Run(() => SecureStorage.GetAsync("authID")));
            Assert.IsType<LoginForm>(test.FirstTab);
        }
    }
}
