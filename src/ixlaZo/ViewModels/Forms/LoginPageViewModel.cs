using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Serilog;

using Shiny;
using Shiny.Extensions.Dialogs;

using Xamarin.Forms;

using ixlaZo.Infrastructure;
using ixlaZo.Resources;

namespace ixlaZo.ViewModels.Forms
{
    /// <summary>
    /// Sign-in form: the patient picks a region, enters the patient ID and date of birth, and the
    /// server answers with the session's authId and accessToken.
    /// </summary>
    public class LoginPageViewModel : BaseViewModel
    {
        // The region codes SecureAppSettings accepts, in the order of CountryNameCollection.
        static readonly string[] RegionCodes = { "US", "CN", "AE", "ZA", "CA" };

        readonly Dialogs _dialogs = (Dialogs)ShinyHost.Resolve<IDialogs>();

        SecureAppSettings secureAppSettings => DependencyService.Get<SecureAppSettings>() ?? new SecureAppSettings();

        public LoginPageViewModel()
        {
            CountryNameCollection = new List<string> { "United States", "China", "United Arab Emirates", "South Africa", "Canada" };
            LoginCommand = new Command(async () => await ExecuteLoginCommand());
        }

        public List<string> CountryNameCollection { get; }

        public ICommand LoginCommand { get; }

        int selectedCountryIndex = 0;
        public int SelectedCountryIndex
        {
            get => selectedCountryIndex;
            set => SetProperty(ref selectedCountryIndex, value);
        }

        string patientID = string.Empty;
        public string PatientID
        {
            get => patientID;
            set => SetProperty(ref patientID, value);
        }

        DateTime dateOfBirth = DateTime.Today;
        public DateTime DateOfBirth
        {
            get => dateOfBirth;
            set => SetProperty(ref dateOfBirth, value);
        }

        /// <summary>
        /// Shows the stored region and patient, if any; otherwise leaves what the form holds.
        /// </summary>
        public void UpdateSignInStatus()
        {
            SetSelectedCountryBasedOnRegioncode(secureAppSettings.patientID, secureAppSettings.regionCode);
        }

        /// <summary>
        /// Selects the region of the code and fills in the patient ID (from an app link or the
        /// stored session). Unknown codes and empty IDs leave the form as it is.
        /// </summary>
        public void SetSelectedCountryBasedOnRegioncode(string patientId, string regionCode)
        {
            var index = Array.IndexOf(RegionCodes, regionCode?.ToUpperInvariant());
            if (index >= 0)
                SelectedCountryIndex = index;

            if (!string.IsNullOrEmpty(patientId))
                PatientID = patientId;
        }

        async Task ExecuteLoginCommand()
        {
            if (IsBusy)
                return;

            var patientId = PatientID?.Trim();
            if (string.IsNullOrEmpty(patientId))
            {
                await _dialogs.Alert(AppResources.PatientIDRequired);
                return;
            }

            IsBusy = true;
            try
            {
                var regionCode = RegionCodes[SelectedCountryIndex >= 0 && SelectedCountryIndex < RegionCodes.Length ? SelectedCountryIndex : 0];
                ServerSettings.SelectCredentialsByRegionCode(regionCode);
                var credentials = ServerSettings.GetCredentials();

                // The app's UUID is made once and kept across sign-ins.
                var appUUID = secureAppSettings.appUUID;
                if (string.IsNullOrEmpty(appUUID))
                    appUUID = Guid.NewGuid().ToString();

                var body = new JObject
                {
                    ["patientId"] = patientId,
                    ["dateOfBirth"] = DateOfBirth.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    ["appUUID"] = appUUID
                };

                JObject data;
                using (var httpClient = new HttpClient())
                {
                    httpClient.DefaultRequestHeaders.Add("X-api-version", "1.0.0");
                    httpClient.DefaultRequestHeaders.Add("accessToken", credentials.accessToken);
                    httpClient.DefaultRequestHeaders.Add("authId", credentials.authId);
                    var response = await httpClient.PostAsync(credentials.serverURL + "/patient/signIn",
                        new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json"));

                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        Log.Warning("Sign-in refused with status {0}", response.StatusCode);
                        await _dialogs.Alert(AppResources.SignInFailed);
                        return;
                    }
                    data = JObject.Parse(await response.Content.ReadAsStringAsync());
                }

                var authId = data["siData"]?["authId"]?.ToString();
                var accessToken = data["siData"]?["accessToken"]?.ToString();
                if (data["error"]?.ToString() != "0" || string.IsNullOrEmpty(authId) || string.IsNullOrEmpty(accessToken))
                {
                    Log.Warning("Sign-in refused with error {0}", data["error"]);
                    await _dialogs.Alert(AppResources.SignInFailed);
                    return;
                }

                var settings = secureAppSettings;
                var stored = await settings.SetRegionCode(regionCode)
                    && await settings.SetAppUUID(appUUID)
                    && await settings.SetAuthID(authId)
                    && await settings.SetAccessToken(accessToken)
                    && await settings.SetPatientID(patientId);
                if (!stored)
                    Log.Warning("Sign-in: the session could not be stored completely.");
                Log.Information("Signed in patient {0} in region {1}", patientId, regionCode);

                var nextPage = string.IsNullOrEmpty(settings.deviceID) || string.IsNullOrEmpty(settings.deviceUUID)
                    ? "DeviceSelectionPage"
                    : "ActiveRecordingPage";
                MessagingCenter.Send(new MessageSenderNavigationChange(), "ChangeRecordingPage", nextPage);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Sign-in failed.");
                await _dialogs.Alert(AppResources.ServerUnreachable);
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
