using System.Linq;

using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

using ixlaZo.Controls;
using ixlaZo.Resources;
using ixlaZo.ViewModels;
using ixlaZo.Views.Forms;

namespace ixlaZo.Tests
{
    public class SettingsTests
    {
        static SettingsViewModel OpenSettings(TestPhone test)
        {
            test.Phone.Execute("tab 2");
            return test.Phone.Run(() => (SettingsViewModel)((NavigationPage)((TabbedPage)test.Phone.App.MainPage).Children[2]).CurrentPage.BindingContext);
        }

        // Types into the password popup and taps OK.
        static void EnterPasswords(TestPhone test, string password, string confirmation = null)
        {
            Assert.True(test.Phone.WaitFor(() => PopupNavigation.Instance.PopupStack.LastOrDefault() is ConfirmPasswordPopUp), test.Phone.Screen());
            test.Phone.Run(() =>
            {
                var popup = (ConfirmPasswordPopUp)PopupNavigation.Instance.PopupStack.Last();
                popup.FindByName<Entry>("EnterPasswordEntry").Text = password;
                popup.FindByName<Entry>("ConfirmPasswordEntry").Text = confirmation;
            });
            test.Phone.Tap(AppResources.OK);
        }

        [Fact]
        public void ResearchModeTurnsOnWithAChosenPasswordAndOffOnlyWithThatPassword()
        {
            using var test = TestPhone.Start();
            var settings = OpenSettings(test);

            test.Phone.Tap("Version");
            EnterPasswords(test, "one", "two");
            test.Answer(AppResources.ConfirmPasswordNotMatching, AppResources.OK);
            EnterPasswords(test, "", "");
            test.Answer(AppResources.EmptyPassword, AppResources.OK);
            Assert.False(settings.IsReserachModeOn);
            EnterPasswords(test, "secret", "secret");
            Assert.True(test.Phone.WaitFor(() => settings.IsReserachModeOn && PopupNavigation.Instance.PopupStack.Count == 0));

            // With no stored password (storage reset), no password turns it off.
            test.Phone.Run(() => SecureStorage.Remove("researchmodepassword"));
            test.Phone.Tap(AppResources.TurnOff);
            EnterPasswords(test, "secret");
            test.Answer(AppResources.PassWordDoesNotMatch, AppResources.OK);
            test.Phone.Run(() => SecureStorage.SetAsync("researchmodepassword", "secret"));
            EnterPasswords(test, "wrong");
            test.Answer(AppResources.PassWordDoesNotMatch, AppResources.OK);
            Assert.True(settings.IsReserachModeOn);
            EnterPasswords(test, "secret");
            Assert.True(test.Phone.WaitFor(() => !settings.IsReserachModeOn && PopupNavigation.Instance.PopupStack.Count == 0));
        }

        [Fact]
        public void SignOutClearsTheSession()
        {
            using var test = TestPhone.Start();
            test.Phone.Run(async () =>
            {
                await test.Settings.SetRegionCode("US");
                await test.Settings.SetAuthID("auth");
                await test.Settings.SetAccessToken("token");
                await test.Settings.SetPatientID("P-1001");
            });
            test.Restart();
            OpenSettings(test);

            test.Phone.Tap(AppResources.SignOut);
            test.Answer(AppResources.SignOutConfirm, AppResources.SignOut);

            Assert.True(test.Phone.WaitFor(() => test.FirstTab is LoginForm && ((TabbedPage)test.Phone.App.MainPage).CurrentPage == ((TabbedPage)test.Phone.App.MainPage).Children[0]));
            foreach (var key in new[] { "patientID", "regionCode", "authID", "accessToken" })
                Assert.Null(test.Phone.Run(() => SecureStorage.GetAsync(key)));
            Assert.True(string.IsNullOrEmpty(test.Settings.patientID));
            Assert.True(string.IsNullOrEmpty(test.Settings.accessToken));
        }
    }
}
