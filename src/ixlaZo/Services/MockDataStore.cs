/*
 * Keeps an in-memory list of recording items and rebuilds it when constructed, by scanning a
 * recordings folder in app data for .json metadata and .s18 recordings. During that scan, an item
 * whose recording has an upload-completed stamp file is marked complete and its local recording is
 * deleted. Every other item is marked pending and queued as a PUT background transfer, unless a
 * transfer with its StudyID already exists. AllUploadsCompleted records whether any item is still
 * pending; add, update and delete recompute it and raise PropertyChanged. The add, update, delete
 * and get methods change or read only the list, not the files.
 */
using ixlaZo.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using Serilog;

using Xamarin.Forms;
using ixlaZo.Infrastructure;
using ixlaZo.Resources;
using Shiny;
using Shiny.Net.Http;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Shiny.Extensions.Dialogs;

namespace ixlaZo.Services
{
    public class MockDataStore : IDataStore<Item>, INotifyPropertyChanged
    {
        /// <summary>
        /// Lookups match on StudyID and take the first match.
        /// </summary>
        List<Item> items;
        /// <summary>
        /// Field initializers run before the constructor body, so a failure resolving these
        /// services escapes the constructor's catch.
        /// </summary>
        private readonly Dialogs dialogs = (Dialogs)ShinyHost.Resolve<IDialogs>();

        private readonly IHttpTransferManager httpTransfers = ShinyHost.Resolve<IHttpTransferManager>();

        /// <summary>
        /// Starts true; the constructor writes the field directly, so no PropertyChanged is raised
        /// during the scan.
        /// </summary>
        private bool _allUploadsCompleted = true;
        public bool AllUploadsCompleted
        {
            get => _allUploadsCompleted;
            set
            {
                // The event is raised only on a real change.
                if (value != this._allUploadsCompleted)
                {
                    this._allUploadsCompleted = value;
                    OnPropertyChanged("AllUploadsCompleted");
                }
            }
        }

        public MockDataStore()
        {
            items = new List<Item>();
            try //catch any exceptions to make sure that our constructor doesn't fail
            {
                //Get any pending uploads
                var transfers = Task.Run(async () => await httpTransfers.GetTransfers()).Result;

                //Find all files with JSON file of metadata, reconstruct Item
                string folderPath = Path.Combine(Xamarin.Essentials.FileSystem.AppDataDirectory, "PelleLorRecordings");
                // CreateDirectory does nothing if the folder exists, so on a first launch the scan
                // finds an empty folder instead of throwing.
                Directory.CreateDirectory(folderPath);
                foreach (string jsonFile in FilterFiles(folderPath, ".json"))
                {
                    // Unreadable metadata is skipped like empty metadata, so the scan goes on.
                    Item? item = ReadItem(jsonFile);
                    if (item == null)
                        continue;

                    item.ParseIDList();
                    // The recording path comes from the metadata file's name, not its contents:
                    // A1.json gives A1.s18 in the same folder.
                    string s18name = Path.GetFileNameWithoutExtension(jsonFile) + ".s18";
                    item.FullPath = Path.Combine(Path.GetDirectoryName(jsonFile), s18name);
                    // A sibling stamp named after the full recording path, such as
                    // A1.s18.stamp_upload_completed, marks a finished upload; only its existence
                    // is checked.
                    if (File.Exists(item.FullPath + ".stamp_upload_completed"))
                    {
                        //We know it uploaded - delete local copy if it's still around
                        if (File.Exists(item.FullPath))
                        {
                            // A failed delete is only logged, and the item is still marked
                            // complete.
                            try
                            {
                                File.Delete(item.FullPath);
                                Log.Information("Uploaded " + s18name + " deleting local copy.");
                            }
                            catch (Exception e)
                            {
                                Log.Warning(e, "Failed to delete " + s18name);
                            }
                        }

                        //Mark it as complete
                        item.UploadPending = false;
                        // IsFileLenValid here is whatever the stored JSON held; the second pass
                        // computes it from the file's length.
                        item.UploadStatus = (item.IsFileLenValid ? AppResources.UploadStatusCompleted : AppResources.UploadStatusCompletedTooShort);
                    }
                    else
                    {
                        //Attempt to queue upload for S18 file
                        item.UploadPending = true;
                        item.UploadStatus = AppResources.UploadStatusPending;
                        _allUploadsCompleted = false;

                        try
                        {
                            // First throws when no transfer has this StudyID as identifier, and
                            // the catch treats any exception as "not queued".
                            HttpTransfer foundTransfer = transfers.First(x => x.Identifier == item.StudyID);
                            //So we have a transfer for this item
                        }
                        catch
                        {
                            {
                                //The transfer wasn't found, let's add it to the queue
                                var request = new HttpTransferRequest(
                                    item.StudyID,
                                    item.FullPath,
                                    true
                                )
                                { HttpMethod = System.Net.Http.HttpMethod.Put, UseMeteredConnection = true };
                                // The enqueue is started and not awaited, so its failure is not
                                // seen here; the StudyID identifier lets the check above find this
                                // transfer on a later scan.
                                _ = Task.Run(async () => await httpTransfers.Enqueue(request));
                            }
                        }
                    }

                    // Items are listed whether they are complete or pending.
                    items.Add(item);
                }

                //Find all S18 files without a JSON
                foreach (string s18file in FilterFiles(folderPath, ".s18"))
                {
                    // The enumeration starts after the first pass, so recordings that pass deleted
                    // are not seen; a recording that fails to open gets no item.
                    S18RecordingFile s18 = new();
                    if (s18.Open(s18file, FileAccess.Read))
                    {
                        s18.Close();

                        //Make sure we don't re-add
                        bool exists = false;
                        // Matching is on the StudyID inside the recording, not on its file name,
                        // so a recording already described by metadata from the first pass is
                        // skipped.
                        for (int i = 0; i < items.Count; i++)
                        {
                            if (items[i].StudyID == s18.StudyID)
                            {
                                exists = true;
                                break;
                            }
                        }
                        if (exists)
                            continue;

                        //Map properties to Item object
                        Item item = Jitbit.Utils.PropMapper<S18RecordingFile, Item>.From(s18);

                        item.ParseIDList();
                        // Used only in the log messages below.
                        string s18name = Path.GetFileNameWithoutExtension(s18file) + ".s18";
                        item.FullPath = s18file;

                        FileInfo fileInfo = new(item.FullPath);
                        // A recording shorter than the minimum for its sleep data type is flagged,
                        // which later selects the "too short" completed status.
                        item.IsFileLenValid = fileInfo.Length >= DaltaRixDataType.GetFileLenMinGood(item.daltaRixSleepDataType);

                        //Create JSON file
                        string jsonFile = Path.Combine(Path.GetDirectoryName(item.FullPath), Path.GetFileNameWithoutExtension(item.FullPath) + ".json");
                        string idToRemove = string.Empty;
                        // A .json is found here only if the first pass could not read it, or read
                        // a different StudyID from it; that StudyID is kept so its transfer can be
                        // cancelled.
                        if (File.Exists(jsonFile)) //Will happen if for some reason the S18 file didn't get deleted but got uploaded
                        {
                            //Store this in case we need to remove it from uploads
                            idToRemove = ReadItem(jsonFile)?.StudyID ?? string.Empty;
                        }
                        // Overwrites any existing metadata, so the next construction handles this
                        // recording in the first pass.
                        File.WriteAllText(jsonFile, Newtonsoft.Json.JsonConvert.SerializeObject(item));

                        // From here on, the handling is the same as in the first pass.
                        if (File.Exists(item.FullPath + ".stamp_upload_completed"))
                        {
                            //We know it uploaded - delete local copy if it's still around
                            if (File.Exists(item.FullPath))
                            {
                                try
                                {
                                    File.Delete(item.FullPath);
                                    Log.Information("Uploaded " + s18name + " deleting local copy.");
                                }
                                catch (Exception e)
                                {
                                    Log.Warning(e, "Failed to delete " + s18name);
                                }
                            }

                            //Mark it as complete
                            item.UploadPending = false;
                            item.UploadStatus = (item.IsFileLenValid ? AppResources.UploadStatusCompleted : AppResources.UploadStatusCompletedTooShort);
                        }
                        else
                        {
                            //Attempt to queue upload for S18 file
                            item.UploadPending = true;
                            item.UploadStatus = AppResources.UploadStatusPending;
                            _allUploadsCompleted = false;

                            try
                            {
                                HttpTransfer foundTransfer = transfers.First(x => x.Identifier == item.StudyID);
                                //So we have a transfer for this item
                            }
                            catch
                            {
                                {
                                    //The transfer wasn't found, let's add it to the queue
                                    if (!string.IsNullOrEmpty(idToRemove))
                                    {
                                        //The JSON file confirmed we had another mid-upload, so make sure that's kicked
                                        httpTransfers.Cancel(idToRemove);
                                        // Drops the item built from the old metadata, so only the
                                        // recording's own StudyID stays listed and queued.
                                        items.RemoveAll(x => x.StudyID == idToRemove);
                                    }
                                    var request = new HttpTransferRequest(
                                        item.StudyID,
                                        item.FullPath,
                                        true
                                    )
                                    { HttpMethod = System.Net.Http.HttpMethod.Put, UseMeteredConnection = true };
                                    _ = Task.Run(async () => await httpTransfers.Enqueue(request));
                                }
                            }
                        }

                        items.Add(item);
                    }
                }
            }
            catch (Exception e)
            {
                // A failure ends the scan early, keeps the items collected so far, and leaves the
                // store usable.
                Log.Warning(e, "Data store constructor raised exception");
            }
        }

        /// <summary>
        /// The metadata beside a recording, or null (logged) when it is empty or unreadable.
        /// </summary>
        static Item? ReadItem(string jsonFile)
        {
            Item? item = null;
            try
            {
                // Only JSON errors are caught here, and empty text gives null; a read error
                // propagates, and in the constructor it ends the whole scan.
                item = Newtonsoft.Json.JsonConvert.DeserializeObject<Item>(File.ReadAllText(jsonFile));
            }
            catch (Newtonsoft.Json.JsonException)
            {
            }
            if (item == null)
                Log.Warning("Failed to parse " + Path.GetFileName(jsonFile));
            return item;
        }

        /// <summary>
        /// No duplicate StudyID check is made before adding.
        /// </summary>
        public async Task<bool> AddItemAsync(Item item)
        {
            items.Add(item);

            // A pending item settles the flag at once; otherwise the whole list is scanned,
            // because adding a finished item cannot clear other pending ones.
            if (item.UploadPending)
            {
                AllUploadsCompleted = false;
            }
            else
            {
                bool allComplete = true;
                foreach (Item i in items)
                {
                    if (i.UploadPending)
                    {
                        allComplete = false;
                    }
                }
                AllUploadsCompleted = allComplete;
            }

            // Completes synchronously and always reports true.
            return await Task.FromResult(true);
        }

        public async Task<bool> UpdateItemAsync(Item item)
        {
            // If no item has this StudyID, oldItem is null and Remove changes nothing, so the
            // update acts as an add.
            var oldItem = items.Where((Item arg) => arg.StudyID == item.StudyID).FirstOrDefault();
            items.Remove(oldItem);
            // The updated item goes to the end, so list order changes on each update.
            items.Add(item);

            if (item.UploadPending)
            {
                AllUploadsCompleted = false;
            }
            else
            {
                bool allComplete = true;
                foreach (Item i in items)
                {
                    if (i.UploadPending)
                    {
                        allComplete = false;
                    }
                }
                AllUploadsCompleted = allComplete;
            }

            return await Task.FromResult(true);
        }

        public async Task<bool> DeleteItemAsync(string id)
        {
            var oldItem = items.Where((Item arg) => arg.StudyID == id).FirstOrDefault();
            items.Remove(oldItem);
            // An empty list gives true, as does deleting the last pending item; an unknown id
            // changes nothing but the flag is still recomputed.
            AllUploadsCompleted = !items.Any(i => i.UploadPending);

            return await Task.FromResult(true);
        }

        public async Task<Item> GetItemAsync(string id)
        {
            // Null when no item has this StudyID.
            return await Task.FromResult(items.FirstOrDefault(s => s.StudyID == id));
        }

        public async Task<IEnumerable<Item>> GetItemsAsync(bool forceRefresh = false)
        {
            // Returns the live list, not a copy, so later adds and deletes show through it;
            // forceRefresh is ignored.
            return await Task.FromResult(items);
        }

        public IEnumerable<string> FilterFiles(string path, params string[] exts)
        {
            // Only the top folder is searched; matching is by suffix ignoring case, so A1.S18
            // counts, and the search runs lazily when the caller iterates.
            return Directory.EnumerateFiles(path, "*.*").Where(file =>
               exts.Any(x => file.EndsWith(x, StringComparison.OrdinalIgnoreCase)));
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // Copying the handler first keeps an unsubscribe between the check and the call from
            // causing a null call.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
