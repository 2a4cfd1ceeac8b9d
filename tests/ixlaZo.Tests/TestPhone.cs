using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xunit;

using ixlaZo;
using ixlaZo.Models;
using ixlaZo.Resources;
using ixlaZo.Services;
using ixlaZo.ViewModels.Forms;
using ixlaZo.Views;
using Jitbit.Utils;
using Phone;
using Server;

// The app keeps state in statics (settings, Forms services), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ixlaZo.Tests
{
    /// <summary>
    /// A phone (and, when asked, the server stand-in) for one test, each with fresh folders.
    /// </summary>
    sealed class TestPhone : IDisposable
    {
        public const string RingUuid = "00000000-0000-0000-0000-c4a1f0d21047";
        public const string RingSerial = "P4R21047";

        WebApplication server;

        static TestPhone() => Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", "http://127.0.0.1:5080");

        public PhoneHost Phone { get; private set; }
        public string ServerHome { get; private set; }
        public string Recordings => Path.Combine(Phone.DataFolder, "PelleLorRecordings");
        public SecureAppSettings Settings => Phone.Run(() => DependencyService.Get<SecureAppSettings>());

        public static string NewFolder() => Directory.CreateTempSubdirectory("ixlazo-test-").FullName;

        public static TestPhone Start(bool withServer = false, string dataFolder = null)
        {
            var test = new TestPhone();
            if (withServer)
            {
                test.ServerHome = NewFolder();
                Environment.SetEnvironmentVariable("SERVER_HOME", test.ServerHome);
                test.server = ServerApp.Build(new[] { "--urls", "http://127.0.0.1:5080" });
                test.server.StartAsync().GetAwaiter().GetResult();
            }
            test.Phone = PhoneHost.Start(dataFolder ?? NewFolder());
            return test;
        }

        /// <summary>Starts the app again on the same phone, as after the user closed it.</summary>
        public void Restart()
        {
            var folder = Phone.DataFolder;
            Phone.Dispose();
            Phone = PhoneHost.Start(folder);
        }

        /// <summary>Signs in through the sign-in form's view model.</summary>
        public void SignIn(string patientId, int regionIndex = 0)
        {
            Phone.Run(() =>
            {
                var form = new LoginPageViewModel { PatientID = patientId, SelectedCountryIndex = regionIndex, DateOfBirth = new DateTime(1980, 4, 2) };
                form.LoginCommand.Execute(null);
            });
            Assert.True(Phone.WaitFor(() => DependencyService.Get<SecureAppSettings>().patientID == patientId), Phone.Screen());
        }

        /// <summary>Stores a signed-in patient in the app's settings, as sign-in does (without a server session).</summary>
        public void StorePatient(string patientId = "P-1001") => Phone.Run(async () =>
        {
            var settings = DependencyService.Get<SecureAppSettings>();
            await settings.SetRegionCode("US");
            await settings.SetPatientID(patientId);
        });

        /// <summary>Stores the simulated ring as the paired recorder, as recorder selection does.</summary>
        public void PairRing() => Phone.Run(async () =>
        {
            var settings = DependencyService.Get<SecureAppSettings>();
            await settings.SetDeviceID(RingSerial);
            await settings.SetDeviceUUID(RingUuid);
        });

        /// <summary>Picks the recorder on recorder selection and taps Connect, as the patient does; waits for the dashboard.</summary>
        public void ConnectRecorder(string name)
        {
            var picker = Phone.Run(() => ((DeviceSelectionPage)FirstTab).FindByName<Picker>("picker"));
            Assert.True(Phone.WaitFor(() => picker.Items.Contains(name)), Phone.Screen());
            Phone.Run(() => picker.SelectedIndex = picker.Items.IndexOf(name));
            Phone.Tap(AppResources.Connect);
            Assert.True(Phone.WaitFor(() => FirstTab is ActiveRecordingPage, 30000), Phone.Screen());
        }

        public Page FirstTab => Phone.Run(() => ((NavigationPage)((TabbedPage)Phone.App.MainPage).Children[0]).CurrentPage);

        public string TopDialog => Phone.Run(() => XF.Material.Forms.UI.Dialogs.MaterialDialog.OpenDialogs.LastOrDefault() is ContentPage page
            ? string.Join("\n", ((IElementController)page).Descendants().OfType<Label>().Select(l => l.Text))
            : null);

        /// <summary>Waits for a dialog whose text contains text and answers it with the button.</summary>
        public void Answer(string text, string button)
        {
            Assert.True(Phone.WaitFor(() => TopDialog?.Contains(text) == true, 20000), Phone.Screen());
            Phone.Answer(button);
        }

        /// <summary>Writes a recording as the recorder would have made it, with its JSON when asked.</summary>
        internal static string WriteRecording(string folder, string studyId, double startSec, string serial = RingSerial, bool json = true, int seconds = 90)
        {
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, $"SIPO4-{serial}-{startSec}.s18");
            var file = new S18RecordingFile
            {
                FileType = PatientFileBase.EUtDataFileType.DATA_FILE_TYPE_18,
                PatientID = "P-1001",
                StudyID = studyId,
                DeviceID = serial,
                IDList = "SER|" + serial + ",DEVTYPE|SIPO4,TZ|" + TimeZoneInfo.Local.DisplayName,
                PhysicalStartDateEncoded = startSec,
                Frequency = 1000,
                FileVersionMajor = 1
            };
            Assert.True(file.Open(path, FileAccess.Write));
            for (var i = 0; i < seconds * 125 / 94; i++)
                Assert.True(file.Write(new S18ChannelData { sequenceNumber = (ushort)i, packetType = 1, samples = new byte[188] }));
            file.FinalizeRecording();
            file.Close();
            if (json)
            {
                var item = PropMapper<S18RecordingFile, Item>.From(file);
                item.FullPath = path;
                item.UploadPending = true;
                item.ParseIDList();
                item.IsFileLenValid = new FileInfo(path).Length >= DaltaRixDataType.GetFileLenMinGood(item.daltaRixSleepDataType);
                File.WriteAllText(Path.ChangeExtension(path, ".json"), JsonConvert.SerializeObject(item));
            }
            return path;
        }

        public void Dispose()
        {
            Phone?.Dispose();
            if (server != null)
            {
                server.StopAsync().GetAwaiter().GetResult();
                ((IAsyncDisposable)server).DisposeAsync().AsTask().GetAwaiter().GetResult();
            }
        }
    }
}
