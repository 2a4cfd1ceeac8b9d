/*
 * Keeps the history list. LoadItemsCommand clears Items and refills it from DataStore, newest
 * first by PhysicalStartDateEncoded. MessagingCenter messages keep the list and the store in step
 * without a full reload: "AddItem" from Recording puts a new item at the top and saves it.
 * "UpdateItem" from SITransferJob copies the upload status onto the item with the same StudyID, or
 * inserts the item if none matches, then writes it back to the store.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using ixlaZo.Models;
using ixlaZo.Services;
using Shiny.Net.Http.Infrastructure;

using Xamarin.Forms;
using Serilog;

namespace ixlaZo.ViewModels
{
    public class ItemsViewModel : BaseViewModel
    {
        public ObservableCollection<Item> Items { get; set; }
        public Command LoadItemsCommand { get; set; }

        public ItemsViewModel()
        {
            Title = Resources.AppResources.History;
            Items = new ObservableCollection<Item>();
            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());

            MessagingCenter.Subscribe<Recording, Item>(
                this,
                "AddItem",
                async (obj, item) =>
                {
                    // Inserting at index 0 keeps the newest-first order that loading produces; the
                    // store write follows.
                    Items.Insert(0, item);
                    await DataStore.AddItemAsync(item);
                });

            MessagingCenter.Subscribe<SITransferJob, Item>(
                this,
                "UpdateItem",
                async (obj, item) =>
                {
                    Device.BeginInvokeOnMainThread(
                        () =>
                        {
                            // Matches on StudyID. Only UploadStatus is copied onto an existing
                            // entry, and every other field of the listed item stays as loaded.
                            var refreshIndex = Items.ToList().FindIndex(x => x.StudyID.Equals(item.StudyID));
                            if (refreshIndex >= 0)
                            {
                                Items[refreshIndex].UploadStatus = item.UploadStatus;
                            }
                            else
                            {
                                Items.Insert(0, item);
                            }
                        });
                    // Runs right after the UI change is queued, so the store update may finish
                    // before the list itself changes.
                    await DataStore.UpdateItemAsync(item);
                });
        }

        private async Task ExecuteLoadItemsCommand()
        {
            // A load requested while another is running returns immediately instead of queuing.
            if (IsBusy)
                return;

            IsBusy = true;

            try
            {
                // The list is cleared before the fetch. If the fetch throws, the list stays empty
                // or partly filled and the exception is only logged.
                Items.Clear();
                var items = new ObservableCollection<Item>(await DataStore.GetItemsAsync(true));
                foreach (var item in new ObservableCollection<Item>(items.OrderByDescending(x => x.PhysicalStartDateEncoded)))
                {
                    Items.Add(item);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "ExecuteLoadItemsCommand raised exception");
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
