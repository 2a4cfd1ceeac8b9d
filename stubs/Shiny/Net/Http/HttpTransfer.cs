// Stand-in for Shiny's HTTP transfer types (Shiny.Net.Http): HttpTransfer, its state, the
// request and the stored form of a request.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;

namespace Shiny.Net.Http
{
    public enum HttpTransferState
    {
        Unknown,
        Pending,
        Paused,
        PausedByNoNetwork,
        PausedByCostedNetwork,
        InProgress,
        Error,
        Canceled,
        Completed
    }


    /// <summary>
    /// A transfer's state, kept exactly as given (a Canceled transfer may carry an exception).
    /// </summary>
    public struct HttpTransfer
    {
        public HttpTransfer(string identifier,
                            string uri,
                            string localFilePath,
                            bool isUpload,
                            bool useMeteredConnection,
                            Exception exception,
                            long fileSize,
                            long bytesTransferred,
                            HttpTransferState status)
        {
            this.Identifier = identifier;
            this.Uri = uri;
            this.LocalFilePath = localFilePath;
            this.IsUpload = isUpload;
            this.UseMeteredConnection = useMeteredConnection;
            this.Exception = exception;
            this.FileSize = fileSize;
            this.BytesTransferred = bytesTransferred;
            this.Status = status;
        }

        public string Identifier { get; }
        public string Uri { get; }
        public string LocalFilePath { get; }
        public bool IsUpload { get; }
        public bool UseMeteredConnection { get; }
        public Exception Exception { get; }
        public long FileSize { get; }
        public long BytesTransferred { get; }
        public HttpTransferState Status { get; }
    }


    public class HttpTransferRequest
    {
        public HttpTransferRequest(string uri, string localFilePath, bool isUpload)
        {
            this.Uri = uri;
            this.LocalFile = new FileInfo(localFilePath);
            this.IsUpload = isUpload;
        }

        public string Uri { get; }
        public FileInfo LocalFile { get; }
        public bool IsUpload { get; }
        public HttpMethod HttpMethod { get; set; } = HttpMethod.Post;
        public bool UseMeteredConnection { get; set; } = true;
        public string PostData { get; set; }
        public IDictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();
    }


    /// <summary>
    /// A request as kept in the repository until its job ends.
    /// </summary>
    public class HttpTransferStore
    {
        public string Id { get; set; }
        public string Uri { get; set; }
        public bool IsUpload { get; set; }
        public string PostData { get; set; }
        public string LocalFile { get; set; }
        public bool UseMeteredConnection { get; set; }
        public string HttpMethod { get; set; }
        public IDictionary<string, string> Headers { get; set; }
    }


    /// <summary>
    /// Narrows GetTransfers; no caller sets one, so it has no criteria.
    /// </summary>
    public class QueryFilter
    {
    }
}
