using System.IO;
using System.Linq;
using System.Threading;

using Shiny;
using Shiny.Net.Http;
using Shiny.Net.Http.Infrastructure;
using Xamarin.Forms;
using Xunit;

using ixlaZo.Models;
using ixlaZo.Resources;
using ixlaZo.Services;
using ixlaZo.ViewModels;

namespace ixlaZo.Tests
{
    public class HistoryTests
    {
        [Fact]
        public void HistoryListsTheRecordingsNewestFirst()
        {
            var folder = TestPhone.NewFolder();
            var recordings = Path.Combine(folder, "PelleLorRecordings");
            TestPhone.WriteRecording(recordings, "older", 1797500000);
            TestPhone.WriteRecording(recordings, "newer", 1797600000);
            using var test = TestPhone.Start(dataFolder: folder);
            var history = test.Phone.Run(() => (ItemsViewModel)((NavigationPage)((TabbedPage)test.Phone.App.MainPage).Children[1]).CurrentPage.BindingContext);

            // An upload finishing before History is first opened must not keep the stored recordings out of the list.
            test.Phone.Run(async () =>
            {
                var item = await DependencyService.Get<IDataStore<Item>>().GetItemAsync("newer");
                item.UploadStatus = AppResources.UploadStatusCompleted;
                MessagingCenter.Send(new SITransferJob(null, null, null, null, null), "UpdateItem", item);
            });
            Assert.True(test.Phone.WaitFor(() => history.Items.Count == 1), test.Phone.Screen());
            test.Phone.Execute("tab 1");
            Assert.True(test.Phone.WaitFor(() => history.Items.Count == 2), test.Phone.Screen());
            Assert.Equal(new[] { "newer", "older" }, test.Phone.Run(() => history.Items.Select(i => i.StudyID).ToArray()));
            Assert.Equal(AppResources.UploadStatusCompleted, test.Phone.Run(() => history.Items[0].UploadStatus));
        }

        [Fact]
        public void StartRebuildsHistoryFromTheRecordingsFolder()
        {
            var folder = TestPhone.NewFolder();
            var recordings = Path.Combine(folder, "PelleLorRecordings");
            var uploaded = TestPhone.WriteRecording(recordings, "uploaded", 1797500000);
            File.WriteAllText(uploaded + ".stamp_upload_completed", "");
            var pending = TestPhone.WriteRecording(recordings, "pending", 1797600000);
            var withoutJson = TestPhone.WriteRecording(recordings, "without-json", 1797700000, json: false);
            var truncated = TestPhone.WriteRecording(recordings, "truncated-json", 1797800000);
            File.WriteAllText(Path.ChangeExtension(truncated, ".json"), "{\"StudyID\":\"trunc");
            using var test = TestPhone.Start(dataFolder: folder);

            var items = test.Phone.Run(() => DependencyService.Get<IDataStore<Item>>().GetItemsAsync()).ToDictionary(i => i.StudyID);
            Assert.Equal(new[] { "pending", "truncated-json", "uploaded", "without-json" }, items.Keys.OrderBy(k => k));
            Assert.False(items["uploaded"].UploadPending);
            Assert.Equal(AppResources.UploadStatusCompleted, items["uploaded"].UploadStatus);
            Assert.False(File.Exists(uploaded));
            Assert.True(items["pending"].UploadPending);
            Assert.Equal(AppResources.UploadStatusPending, items["pending"].UploadStatus);
            Assert.True(items["without-json"].UploadPending);
            Assert.True(File.Exists(Path.ChangeExtension(withoutJson, ".json")));
            Assert.True(SpinWait.SpinUntil(() => test.Phone.Run(() => ShinyHost.Resolve<IHttpTransferManager>().GetTransfers())
                .Select(t => t.Identifier).OrderBy(t => t).SequenceEqual(new[] { "pending", "truncated-json", "without-json" }), 10000));
        }
    }
}
