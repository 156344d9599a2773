/*
 * Works against Microsoft Graph for the signed-in user's OneDrive: it uploads to the drive root,
 * renames items, creates anonymous edit links and downloads items by id. Every request carries the
 * constructor's access token as a bearer header, added by CreateRequest or set directly on a
 * WebClient. Responses are read as JSON through one shared JsonSerializer into the DTO classes. A
 * shared file takes two calls: sharedWithMe is queried to find its owning drive, then the content
 * is fetched from that drive. Folder, version and lock members throw NotSupportedException.
 */
using System;
using System.IO;
using System.Net;
using Newtonsoft.Json;
using System.Linq;

namespace Talneren.CloudFilePublisher
{
    public class OneDriveFileStorage : IFileStorage
    {
        /// <summary>
        /// Bearer token sent on every call; it is readonly, so a new token needs a new instance.
        /// </summary>
        private readonly string _accessToken;
        private readonly JsonSerializer _serializer;

        public OneDriveFileStorage(string accessToken)
        {
            _accessToken = accessToken;
            _serializer = new JsonSerializer();
        }

        public UploadResult UploadFile(string fileName, byte[] byteArray)
        {
            // The path form root:/name:/content creates or replaces a file at the drive root;
            // fileName is URL-encoded, so reserved characters stay part of the name.
            var request = CreateRequest($"https://graph.microsoft.com/v1.0/me/drive/root:/{Uri.EscapeDataString(fileName)}:/content", "PUT");
            WriteToRequest(byteArray, request);

            using (var stream = request.GetResponse().GetResponseStream())
            using (StreamReader sr = new StreamReader(stream))
            using (var reader = new JsonTextReader(sr))
            {
                // Drive comes from parentReference, and its driveId is the storageId that
                // PublishFile and RenameFile take.
                var response = _serializer.Deserialize<FileDto>(reader);
                return new UploadResult
                {
                    Id = response.Id,
                    DriveId = response.Drive.Id
                };
            }
        }

        public string PublishFile(string storageId, string fileId)
        {
            var request = CreateRequest($"https://graph.microsoft.com/v1.0/drives/{storageId}/items/{fileId}/createLink", "POST");
            request.ContentType = "application/json";
            // Requests an anonymous edit link, so anyone holding the returned URL can open and
            // change the file. ContentType is set first because headers cannot change once
            // WriteToRequest opens the request stream.
            WriteToRequest(System.Text.Encoding.ASCII.GetBytes("{\"type\": \"edit\",\"scope\": \"anonymous\"}"), request);

            using (var stream = request.GetResponse().GetResponseStream())
            using (StreamReader sr = new StreamReader(stream))
            using (var reader = new JsonTextReader(sr))
            {
                return _serializer.Deserialize<LinkResponseDto>(reader).Link.WebUrl;
            }
        }

        public void RenameFile(string storageId, string fileId, string fileName)
        {
            var request = CreateRequest($"https://graph.microsoft.com/v1.0/drives/{storageId}/items/{fileId}", "PATCH");
            request.ContentType = "application/json; charset=UTF-8";
            // Json.NET escapes the name inside {"name":...}, and UTF-8 encoding keeps non-ASCII
            // names intact.
            WriteToRequest(System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { name = fileName })), request);

            // Only success matters: GetResponse throws WebException on an error status, and
            // disposing releases the connection.
            request.GetResponse().Dispose();
        }

        public byte[] DownloadFileFromPersonalStorage(string fileId)
        {
            var webClient = new WebClient();
            webClient.Headers["Authorization"] = "bearer " + this._accessToken;
            // The whole content is returned as one byte array held in memory.
            return webClient.DownloadData($"https://graph.microsoft.com/v1.0/me/drive/items/{fileId}/content");
        }

        public byte[] DownloadFileFromSharedStorage(string fileId)
        {
            // An item shared with the user sits in another drive, so that drive's id is looked up
            // before the download through drives/{id}.
            var storageId = GetSharedFileDriveId(fileId);
            return DownloadFileFromStorage(storageId, fileId);
        }

        public byte[] DownloadFileFromStorage(string storageId, string fileId)
        {
            var webClient = new WebClient();
            webClient.Headers["Authorization"] = "bearer " + this._accessToken;
            return webClient.DownloadData($"https://graph.microsoft.com/v1.0/drives/{storageId}/items/{fileId}/content");
        }

        public string GetSharedFileDriveId(string fileId)
        {
            var request = CreateRequest("https://graph.microsoft.com/v1.0/me/drive/sharedWithMe", "GET");
            request.ContentType = "application/json";

            using (var stream = request.GetResponse().GetResponseStream())
            using (StreamReader sr = new StreamReader(stream))
            using (var reader = new JsonTextReader(sr))
            {
                var response = _serializer.Deserialize<GetSharedFilesResultDto>(reader);
                // Matches on the remote item's id, not the sharedWithMe entry's own Id; First
                // throws InvalidOperationException when no entry matches.
                var file = response.Items.First(f => f.RemoteFile.Id == fileId);
                return file.RemoteFile.Drive.Id;
            }
        }

        /// <summary>
        /// Every Graph request goes through here so each one carries the token; the caller sets the
        /// body and ContentType.
        /// </summary>
        private HttpWebRequest CreateRequest(string url, string method)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Headers["Authorization"] = "bearer " + this._accessToken;

            return request;
        }

        private static void WriteToRequest(byte[] byteArray, HttpWebRequest request)
        {
            // ContentLength must be set before GetRequestStream, and closing the stream completes
            // the body before GetResponse is called.
            request.ContentLength = byteArray.Length;
            Stream dataStream = request.GetRequestStream();
            dataStream.Write(byteArray, 0, byteArray.Length);
            dataStream.Close();
        }

        /// <summary>
        /// Folder, version and lock operations are not handled by this class and throw
        /// NotSupportedException.
        /// </summary>
        public string UploadExternalFile(string fileName, byte[] byteArray, int size, string entitySchemaName, string parentEntityName, int versionNumber)
        {
            throw new NotSupportedException();
        }
        public void DeleteExternalFile(string fileName, string filePath, bool isVersion = false, int number = 0)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Explicit implementation, so it can be called only through an IFileStorage reference.
        /// </summary>
        void IFileStorage.GetExternalFile(string fileName, int fileNumber, string filePath, BinaryWriter binaryWriter)
        {
            throw new NotSupportedException();
        }

        public void IsFileLockedInStorage(string fileName, int version, string path)
        {
            throw new NotSupportedException();
        }

        public byte[] GetExternalFileBytes(string fileName, string path, int version)
        {
            throw new NotSupportedException();
        }
    }
}
