/*
 * Runs queued file transfers as background jobs, each keyed by the job identifier, which names a
 * stored HttpTransferStore record. Run loads that record, checks the connection, calls Upload or
 * Download, and on a Completed or Canceled result removes the record and reports to the transfer
 * delegate. Upload reads the recording file into an Item, gets an upload key from the server
 * unless the file's study ID already contains the stored patient ID, sends the file to an S3
 * bucket using Cognito credentials, marks and deletes the local copy, and posts each status change
 * through MessagingCenter. Every path through Upload and Download publishes its result on the
 * message bus before returning.
 */
using System;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Reactive.Linq;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shiny.Infrastructure;
using Shiny.Jobs;
using Shiny.Net;
using Xamarin.Forms;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Amazon;
using Amazon.CognitoIdentity;
using ixlaZo;
using System.Reactive.Subjects;
using ixlaZo.Models;
using ixlaZo.Services;
using System.Resources;
using ixlaZo.Resources;
using Serilog;
using Jitbit.Utils;
using Shiny;

using ixlaZo.Views;
using Shiny.Notifications;

namespace Shiny.Net.Http.Infrastructure
{
    /// <summary>
    /// Shiny job whose identifier must equal the repository key of the transfer it handles.
    /// </summary>
    public class SITransferJob : IJob
    {
        readonly IHttpTransferDelegate tdelegate;
        readonly IConnectivity connectivity;
        readonly IMessageBus messageBus;
        readonly IRepository repository;
        readonly INotificationManager notificationManager;
        readonly HttpClient httpClient;
        /// <summary>
        /// Resolved from the Shiny host when the job is built and passed to the pending-upload
        /// notification handler on failures.
        /// </summary>
        readonly INotificationManager _notifications = ShinyHost.Resolve<INotificationManager>();
        SecureAppSettings secureAppSettings = new SecureAppSettings();
        /// <summary>
        /// Built lazily on the first authorized upload and reused by later uploads on this
        /// instance; the region is fixed when it is built.
        /// </summary>
        IAmazonS3? s3Client = null;
        RegionEndpoint bucketRegion = RegionEndpoint.USEast1;

        public SITransferJob(IHttpTransferDelegate tdelegate,
                             IConnectivity connectivity,
                             IMessageBus messageBus,
                             IRepository repository,
                             INotificationManager notificationManager)
        {
            this.tdelegate = tdelegate;
            this.connectivity = connectivity;
            this.messageBus = messageBus;
            this.repository = repository;
            this.notificationManager = notificationManager;
            // One HttpClient per job instance; Upload adds its request headers to this client's
            // default headers.
            this.httpClient = new HttpClient();
        }


        /// <summary>
        /// A missing record ends the job at once. The transfer only runs on a direct connection
        /// unless the record allows metered use; otherwise Run returns with the record and job left
        /// in place for a later run. Only Canceled and Completed results call StopJob, so an Error
        /// result leaves the record and the repeating job as they were and a later run tries again.
        /// </summary>
        public async Task Run(JobInfo jobInfo, CancellationToken cancelToken)
        {
            var transfer = await repository.Get<HttpTransferStore>(jobInfo.Identifier);
            if (transfer == null)
            {
                await StopJob(jobInfo);
                return;
            }

            if (transfer.UseMeteredConnection || connectivity.IsDirectConnect())
            {
                var result = transfer.IsUpload
                    ? await this.Upload(transfer, cancelToken)
                    : await this.Download(transfer, cancelToken);
                
                switch (result.Status)
                {
                    // A canceled result without an exception still reaches OnError, with a
                    // NotImplementedException as the error.
                    case HttpTransferState.Canceled:
                        await this.StopJob(jobInfo);
                        if (result.Exception != null)
                            await this.tdelegate.OnError(result, result.Exception);
                        else
                            await this.tdelegate.OnError(result, new NotImplementedException());
                        break;

                    case HttpTransferState.Completed:
                        await this.StopJob(jobInfo);
                        await this.tdelegate.OnCompleted(result);
                        break;
                }
            }
        }


        /// <summary>
        /// Clearing Repeat on the passed JobInfo marks the job as not to repeat, and removing the
        /// record makes any run that still fires find nothing and stop.
        /// </summary>
        async Task StopJob(JobInfo jobInfo)
        {
            jobInfo.Repeat = false;
            await this.repository.Remove<HttpTransferStore>(jobInfo.Identifier);
        }


        /// <summary>
        /// Returns Canceled when the recording file is missing or fails before the Item exists,
        /// Error for server refusals and later failures, and Completed after a successful S3
        /// upload.
        /// </summary>
        async Task<HttpTransfer> Upload(HttpTransferStore request, CancellationToken ct)
        {
            // Stays zero unless the recording file opens; it becomes the file size in the
            // Completed result.
            Int64 fileLength = 0;
            HttpTransfer taskResult = new HttpTransfer();
            // Stays null until the recording opens; the catch block uses that to choose between
            // Error and Canceled.
            ixlaZo.Models.Item item = null;
            
            try
            {
                // parse header data out of file name and/or from inside the file.
                // create instance of S18RecordingFile
                S18RecordingFile recordingFile = new S18RecordingFile();
                // The file is opened only to read its header and is closed before the Item is
                // built from it; a null path or a failed open goes to the Canceled branch.
                if (request.LocalFile != null && recordingFile.Open(request.LocalFile, FileAccess.Read))
                {
                    recordingFile.Close();
                    // create a item record for this recording.  This item record will be saved into the local database later.
                    item = PropMapper<S18RecordingFile, ixlaZo.Models.Item>.From(recordingFile);
                    item.ParseIDList();
                    item.FullPath = request.LocalFile;
                    item.UploadPending = true;
                    item.StudyID = request.Id;
                    FileInfo fileInfo = new FileInfo(request.LocalFile);
                    fileLength = fileInfo.Length;
                    // The minimum length depends on the sleep data type; this flag later picks the
                    // S3 folder, the object extension and the final status text.
                    item.IsFileLenValid = (fileLength >= DaltaRixDataType.GetFileLenMinGood(item.daltaRixSleepDataType));
                }
                else
                {
                    // Canceled makes Run remove the record and stop the job, so a missing file is
                    // not retried.
                    taskResult = new HttpTransfer(request.Id ?? "", "", request.LocalFile ?? "", true, request.UseMeteredConnection,
                        new FileNotFoundException("Recording file not found.", request.LocalFile),
                        0,
                        0,
                        HttpTransferState.Canceled
                    );
                    this.messageBus.Publish(taskResult);
                    return taskResult;
                }

                String studyID = null;
                // When this holds, the file's own study ID is the upload key and the server
                // request below is skipped.
                if (recordingFile.StudyID.Contains(secureAppSettings.patientID))
                {
                    // if the recording file was created from AMPS, then we are already setup for up the upload by the server, so no need to call server.
                    studyID = recordingFile.StudyID;
                }
                else
                {
                    // request file upload authorization from server
                    item.UploadStatus = AppResources.UploadStatusRequestingAuthorization;
                    // Each UpdateItem message carries this job as sender and the Item, so
                    // subscribers can show the current upload status at every step.
                    MessagingCenter.Send<SITransferJob, Item>(this, "UpdateItem", item);
                    // These are added to the shared client's default headers, so every later
                    // request from this client sends them too.
                    httpClient.DefaultRequestHeaders.Add("X-api-version", "1.0.0");
                    httpClient.DefaultRequestHeaders.Add("accessToken", secureAppSettings.accessToken);
                    httpClient.DefaultRequestHeaders.Add("authId", secureAppSettings.authID);
                    // The body carries the patient ID, device ID, sleep data type and the time
                    // zone display name of the recording, with sleepDataFormat fixed at 4.
                    HttpResponseMessage response = await httpClient.PostAsync(ServerSettings.GetCredentials().serverURL + "/device/setupUpload",
                        new StringContent("{\"patientUId\":\"" + item.PatientID + "\"," +
                        "\"sleepDataFormat\":4," +
                        "\"sleepDataType\":" + item.daltaRixSleepDataType.ToString() + "," +
                        "\"serialNumber\":\"" + item.DeviceID + "\"," +
                        "\"timezone\":\"" + item.tzInfo.DisplayName + "\"}",
                        Encoding.UTF8,
                        "application/json"));

                    // Any status other than 200 gives an Error result, which Run leaves scheduled
                    // for a retry.
                    if(response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        item.UploadStatus = AppResources.UploadStatusServerStatusError + response.StatusCode.ToString();
                        MessagingCenter.Send<SITransferJob, Item>(this, "UpdateItem", item);
                        taskResult = new HttpTransfer(request.Id ?? "", "", request.LocalFile ?? "", true, request.UseMeteredConnection,
                            null,
                            0,
                            0,
                            HttpTransferState.Error
                        );
                        this.messageBus.Publish(taskResult);
                        return taskResult;
                    }
                    
                    // response returned from the server
                    JObject data = JObject.Parse(await response.Content.ReadAsStringAsync());
                    // Code 0 grants an upload key; 208, 209 and 210 each set their own status
                    // text, and any other code is shown after a generic prefix; every code but 0
                    // returns Error. A reply without an error field throws and ends in the catch
                    // block.
                    switch(data["error"].ToString())
                    {
                        case "0":
                            // The key becomes the study ID and also the S3 object name below.
                            studyID = data["siData"]["uploadKey"].ToString();
                            // set studyID in the recording file.  Do not change current file revision field.
                            recordingFile.StudyID = studyID;
                            recordingFile.UpdateHeader(request.LocalFile);
                            break;

                        case "208":
                            item.UploadStatus = AppResources.UploadStatusRecorderNotRegistered;
                            MessagingCenter.Send<SITransferJob, Item>(this, "UpdateItem", item);
                            taskResult = new HttpTransfer(request.Id ?? "", "", request.LocalFile ?? "", true, request.UseMeteredConnection,
                                null,
                                0,
                                0,
                                HttpTransferState.Error
                            );
                            this.messageBus.Publish(taskResult);
                            return taskResult;
                            
                        case "209":
                            item.UploadStatus = AppResources.UploadStatusRecorderAlreadyAssignedToDifferentPatient;
                            MessagingCenter.Send<SITransferJob, Item>(this, "UpdateItem", item);
                            taskResult = new HttpTransfer(request.Id ?? "", "", request.LocalFile ?? "", true, request.UseMeteredConnection,
                                null,
                                0,
                                0,
                                HttpTransferState.Error
                            );
                            this.messageBus.Publish(taskResult);
                            return taskResult;

                        case "210":
                            item.UploadStatus = AppResources.UploadStatusRecorderAssignmentInactive;
                            MessagingCenter.Send<SITransferJob, Item>(this, "UpdateItem", item);
                            taskResult = new HttpTransfer(request.Id ?? "", "", request.LocalFile ?? "", true, request.UseMeteredConnection,
                                null,
                                0,
                                0,
                                HttpTransferState.Error
                            );
                            this.messageBus.Publish(taskResult);
                            return taskResult;

                        default:
                            item.UploadStatus = AppResources.UploadStatusServerErrorError + data["error"].ToString();
                            MessagingCenter.Send<SITransferJob, Item>(this, "UpdateItem", item);
                            taskResult = new HttpTransfer(request.Id ?? "", "", request.LocalFile ?? "", true, request.UseMeteredConnection,
                                null,
                                0,
                                0,
                                HttpTransferState.Error
                            );
                            this.messageBus.Publish(taskResult);
                            return taskResult;
                    }
                }

                // if server authorized upload, perform the file upload
                if (!String.IsNullOrEmpty(studyID))
                {
                    item.UploadStatus = AppResources.UploadStatusInProgress;
                    // The region follows regionCode: CN selects CNNorth1, AE selects MESouth1, and
                    // any other value keeps USEast1.
                    if (s3Client == null)
                    {
                        // create S3 client connect objects
                        if (secureAppSettings.regionCode == "CN")
                        {
                            bucketRegion = RegionEndpoint.CNNorth1;
                        }
                        else if (secureAppSettings.regionCode == "AE")
                        {
                            bucketRegion = RegionEndpoint.MESouth1;
                        }
                        else
                        {
                            bucketRegion = RegionEndpoint.USEast1;
                        }

                        CognitoAWSCredentials credentials = new CognitoAWSCredentials(
                            ServerSettings.GetCredentials().identityPoolId, // Identity pool ID
                            bucketRegion // Region
                        );
                        s3Client = new AmazonS3Client(credentials, bucketRegion);

                    }
                    if (s3Client == null)
                    {
                        item.UploadStatus = AppResources.UploadStatusTimedOut;
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            _ = App.HandlePendingUploadNotification(_notifications);
                        });
                        MessagingCenter.Send<SITransferJob, Item>(this, "UpdateItem", item);
                        taskResult = new HttpTransfer(request.Id ?? "", "", request.LocalFile ?? "", true, request.UseMeteredConnection,
                            null,
                            0,
                            0,
                            HttpTransferState.Error
                        );
                        this.messageBus.Publish(taskResult);
                        return taskResult;
                    }


                    TransferUtility transferUtility = new TransferUtility(s3Client);

                    // Recordings under the minimum length go to a separate folder and extension,
                    // e.g. key K1 gives upload/K1.s18 for a valid file and
                    // shortRecordings/K1.s18short for a short one.
                    string objectDirectory = item.IsFileLenValid ? "upload" : "shortRecordings";
                    string objectExtension = item.IsFileLenValid ? "s18" : "s18short";

                    // The upload is bounded by a new 300 000 ms token rather than the job's token;
                    // when that token cancels, the exception reaches the catch block, which
                    // reports the upload as timed out with an Error result.
                    await transferUtility.UploadAsync(item.FullPath,
                        ServerSettings.GetCredentials().bucketName,
                        objectDirectory + "/" + studyID + "." + objectExtension,
                        new CancellationTokenSource(300 * 1000).Token);

                    // Written after the upload succeeds and before the recording is deleted, so
                    // its presence shows the upload finished.
                    Touch(item.FullPath + ".stamp_upload_completed");

                    // Used only in the log lines; it carries the .s18 extension even for short
                    // recordings.
                    String filename = Path.GetFileNameWithoutExtension(item.FullPath) + ".s18";

                    try
                    {
                        // A failed delete is only logged, so the upload still counts as completed.
                        File.Delete(item.FullPath);
                        Log.Information("Uploaded " + filename + " deleting local copy.");
                    }
                    catch (Exception deleteException)
                    {
                        Log.Warning("Failed to delete " + filename, deleteException);
                    }

                    item.UploadPending = false;
                    item.UploadStatus = item.IsFileLenValid ? AppResources.UploadStatusCompleted : AppResources.UploadStatusCompletedTooShort;
                    MessagingCenter.Send<SITransferJob, Item>(this, "UpdateItem", item);
                }
            }
            catch (Exception ex)
            {
                // Once the Item exists, a failure is shown as timed out and returns Error, keeping
                // the job for a retry; a failure before that returns Canceled with the exception,
                // which ends the job.
                if (item != null)
                {
                    item.UploadStatus = AppResources.UploadStatusTimedOut;
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        _ = App.HandlePendingUploadNotification(_notifications);
                    });
                    MessagingCenter.Send<SITransferJob, Item>(this, "UpdateItem", item);
                    taskResult = new HttpTransfer(request.Id ?? "", "", request.LocalFile ?? "", true, request.UseMeteredConnection,
                        null,
                        0,
                        0,
                        HttpTransferState.Error
                    );
                }
                else
                {
                    taskResult = new HttpTransfer(request.Id ?? "", "", request.LocalFile ?? "", true, request.UseMeteredConnection,
                        ex,
                        0,
                        0,
                        HttpTransferState.Canceled
                    );
                }

                messageBus.Publish(taskResult);
                return taskResult;
            }

            // notify all completed
            taskResult = new HttpTransfer(request.Id, "", request.LocalFile, true, request.UseMeteredConnection, null, fileLength,
                                (Int64)(item.PhysicalStartDateEncoded + 0.5),
                                HttpTransferState.Completed);
            this.messageBus.Publish(taskResult);
            return taskResult;
        }

        /// <summary>
        /// Makes no network call: it publishes and returns a Canceled result carrying a
        /// NotImplementedException, so Run stops the job and passes that exception to OnError.
        /// </summary>
        async Task<HttpTransfer> Download(HttpTransferStore request, CancellationToken ct)
        {
            var taskResult = new HttpTransfer(
                request.Id ?? "",
                request.Uri ?? "",
                request.LocalFile ?? "",
                true,
                request.UseMeteredConnection,
                new NotImplementedException(),
                0,
                0,
                HttpTransferState.Canceled
            );
            this.messageBus.Publish(taskResult);
            return await Task.FromResult(taskResult);
        }

        /// <summary>
        /// OpenOrCreate creates the file when missing without truncating an existing one; the write
        /// time is then set to the current UTC time.
        /// </summary>
        void Touch(string fileName)
        {
            FileStream fs = File.Open(fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            fs.Close();
            fs.Dispose();

            File.SetLastWriteTimeUtc(fileName, DateTime.UtcNow);
        }
    }
}
