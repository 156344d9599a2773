/*
 * Stores files in a SharePoint site's Shared Documents library through the SharePoint REST API. It
 * builds endpoints from the site URL and uses the path of the given Uri as the server-relative
 * library prefix. A versioned upload builds a three-level folder chain, creating each level when a
 * probe fails, and saves the file as name_vN inside the deepest folder. Reads, lock checks and
 * deletes rebuild that _vN name from a version number. Renames, link creation and downloads by id
 * go to Microsoft Graph instead, with the same token. Several REST methods rethrow any failure as
 * a plain Exception carrying only the message.
 */
using System;
using System.IO;
using System.Net;
using Newtonsoft.Json;
using System.Linq;
using System.Collections.Generic;

namespace Talneren.CloudFilePublisher
{
    public class SharePointFileStorage : IFileStorage
    { 
        private readonly string _accessToken;
        /// <summary>
        /// Site root from which every /_api URL is built.
        /// </summary>
        private readonly string _siteUrl;
        /// <summary>
        /// Only AbsolutePath is used, as the server-relative prefix placed before /Shared Documents
        /// in each REST path.
        /// </summary>
        private readonly Uri _uri;
        private readonly JsonSerializer _serializer;

        public SharePointFileStorage(string accessToken, string siteUrl, Uri uri)
        {
            _accessToken = accessToken;
            _siteUrl = siteUrl;
            _uri = uri;
            _serializer = new JsonSerializer();
        }

        public void DeleteExternalFile(string fileName, string filePath, bool isVersion = false, int number = 0)
        {
            // The server-relative URL joins the library, filePath and fileName directly, so
            // filePath must end with a slash when it names a folder. Single quotes are doubled so
            // the name stays inside the quoted OData string.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_siteUrl +
                "/_api/web/GetFileByServerRelativeUrl('" + _uri.AbsolutePath + "/Shared Documents/" +
                (filePath + fileName).Replace("'", "''") + "')");
            request.Method = "DELETE";
            request.Accept = "application/json";
            request.Headers.Add("Authorization", "Bearer " + this._accessToken);

            try
            {
                using (WebResponse response = request.GetResponse())
                {
                    Stream stream = response.GetResponseStream();
                    StreamReader sr = new StreamReader(stream);
                    // The body is read to the end before disposal, and nothing in it is used.
                    sr.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                // Rethrows as a plain Exception with only the message, so callers cannot catch
                // WebException or read the status code.
                throw new Exception(e.Message);
            }
        }
        public byte[] GetExternalFileBytes(string fileName, string path, int version)
        {
            // Unlike GetExternalFile, no slash is added after Shared Documents, so path must start
            // with one.
            fileName = PrepareFileName(fileName, version);
            string url = _siteUrl +
                "/_api/web/GetFolderByServerRelativeUrl('" + _uri.AbsolutePath + "/Shared Documents" +
                path.Replace("'", "''") + "')/Files('" +
                fileName.Replace("'", "''") + "')/$value";

            var webClient = new WebClient();
            webClient.Headers["Authorization"] = "bearer " + _accessToken;
            return webClient.DownloadData(url);
        }

        /// <summary>
        /// Inserts _v{version} before the last dot: "report.pdf" with 3 gives "report_v3.pdf", and
        /// "a.b.c" with 1 gives "a.b_v1.c".
        /// </summary>
        private string PrepareFileName(string fileName, int versionNumber)
        {
            var index = fileName.LastIndexOf('.');
            // With no dot the suffix goes at the end, so "README" with 2 gives "README_v2".
            if (index < 0)
                index = fileName.Length;
            return fileName.Substring(0, index) + string.Format("_v{0}",versionNumber) + fileName.Substring(index, fileName.Length - index);
        }

        /// <summary>
        /// Copies the versioned file from filePath under Shared Documents into the writer's
        /// underlying stream, using fileNumber as the version in the _vN name.
        /// </summary>
        public void GetExternalFile(string fileName, int fileNumber, string filePath, BinaryWriter binaryWriter)
        {
            string url = _siteUrl +
                "/_api/web/GetFolderByServerRelativeUrl('" + _uri.AbsolutePath + "/Shared Documents/" + 
                filePath.Replace("'", "''") + "')/Files('" +
                PrepareFileName(fileName, fileNumber).Replace("'", "''") + "')/$value";

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.Accept = "application/json";
            request.Headers.Add("Authorization", "Bearer " + this._accessToken);

            try
            {
                using (WebResponse response = request.GetResponse())
                {
                    // A base stream that reports CanRead gets the response copied straight into
                    // it; otherwise the content is first buffered in a MemoryStream and then
                    // written as one array.
                    if (binaryWriter.BaseStream.CanRead)
                        response.GetResponseStream().CopyTo(binaryWriter.BaseStream);
                    else
                    {
                        MemoryStream ms = new MemoryStream();
                        response.GetResponseStream().CopyTo(ms);
                        binaryWriter.BaseStream.Write(ms.ToArray(), 0, ms.ToArray().Length);
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

        public void UploadLargeExternalFile(string fileName, byte[] byteArray, int size)
        {
            // Uploads to the library root, with no folder chain and no version suffix;
            // overwrite=true replaces a file of the same name instead of failing.
            string url = _siteUrl + 
                "/_api/web/GetFolderByServerRelativeUrl('" + _uri.AbsolutePath + "/Shared Documents')/Files/add(url='" +
                fileName.Replace("'", "''") + "',overwrite=true)";
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentLength = size;
            request.Accept = "application/json";
            request.Headers.Add("Authorization", "Bearer " + this._accessToken);

            WriteToRequest(byteArray, request);
            try
            {
                using (WebResponse response = request.GetResponse())
                {
                    Stream stream = response.GetResponseStream();
                    StreamReader sr = new StreamReader(stream);
                    sr.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

        private void CreateFolder(string requestString)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(requestString);
            request.Method = "POST";
            // The POST carries no body, so ContentLength is set to zero before GetResponse.
            request.ContentLength = 0;
            request.Accept = "application/json;odata=verbose";
            request.Headers.Add("Authorization", "Bearer " + this._accessToken);

            try
            {
                using (WebResponse response = request.GetResponse())
                {
                }
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Probes a folder path below Shared Documents, and a response without error counts as the
        /// folder existing.
        /// </summary>
        private bool GetIsFoldersExist(string path)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_siteUrl + "/_api/web/GetFolderByServerRelativeUrl('" + _uri.AbsolutePath + "/Shared Documents/" + path.Replace("'", "''") + "')");
            request.Method = "POST";
            request.ContentLength = 0;
            request.Accept = "application/json";
            request.Headers.Add("Authorization", "Bearer " + this._accessToken);

            try
            {
                using (request.GetResponse())
                {
                }
            }
            catch (WebException ex)
            {
                // Any WebException gives false, whether the status is 404 or another error, so the
                // caller goes on to create the folder; exceptions of other types propagate.
                using (HttpWebResponse response = ex.Response as HttpWebResponse)
                    if (response != null && response.StatusCode == HttpStatusCode.NotFound)
                    {
                        return false;
                    }
                return false;
            }
            return true;
        }

        /// <summary>
        /// For "Contact", "42" and "doc.pdf" it checks, and creates if needed, "Contact", then
        /// "Contact/42", then "Contact/42/doc.pdf", so each parent exists before its child.
        /// </summary>
        private string CreateFolders(string entitySchemaName, string parentEntityName, string fileName)
        {
            var folderNames = new List<string>() { entitySchemaName, parentEntityName, fileName };
            string joinedFolders = "";
            for (int i = 0; i < folderNames.Count;i++)
            {
                // The path is rebuilt from the list on each pass: index 1 prepends item 0, and
                // index 2 prepends item 1 and then item 0, which covers three levels.
                joinedFolders = folderNames[i];
                if (i > 0)
                {
                    joinedFolders = folderNames[i-1] + "/" + joinedFolders;
                    if (i > 1 )
                        joinedFolders = folderNames[0] + "/" +joinedFolders;
                }
                if (!GetIsFoldersExist(joinedFolders))
                {
                    CreateFolder(_siteUrl + "/_api/web/folders/AddUsingPath(DecodedUrl='" + _uri.AbsolutePath + "/Shared Documents/" + joinedFolders.Replace("'", "''") + "')");
                }
            }
            // Returns the deepest path, which is a folder named after the file itself.
            return joinedFolders;
        }

        public string UploadExternalFile(string fileName, byte[] byteArray, int size, string entitySchemaName, string parentEntityName, int versionNumber)
        {
            // The file goes into its own folder, Shared Documents/entity/parent/fileName, so every
            // version of one file shares that folder.
            var folderPath = CreateFolders(entitySchemaName, parentEntityName, fileName);
            // The version suffix is added after CreateFolders, which uses the plain name for the
            // folder.
            fileName = PrepareFileName(fileName,versionNumber);
            string url = _siteUrl + "/_api/web/GetFolderByServerRelativeUrl('" + _uri.AbsolutePath +
                "/Shared Documents/" + folderPath.Replace("'", "''") + "')/Files/add(url='" +
                fileName.Replace("'", "''") + "',overwrite=true)";
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentLength = size;
            request.Accept = "application/json";
            request.Headers.Add("Authorization", "Bearer " + this._accessToken);

            WriteToRequest(byteArray, request);

            try
            {
                using (WebResponse response = request.GetResponse())
                {
                    Stream stream = response.GetResponseStream();
                    StreamReader sr = new StreamReader(stream);
                    string result = sr.ReadToEnd();
                    // Returns linkingurl from the add response's JSON; it is null when the
                    // response has no such key.
                    return JsonConvert.DeserializeObject<FileUploadResponse>(result).linkingurl;
                }
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Reads only linkingurl from the add response, and any other keys are ignored.
        /// </summary>
        private class FileUploadResponse
        {
            public string linkingurl { get; set; }
        }
        
        /// <summary>
        /// Uses Graph, not the SharePoint REST API, to create an anonymous edit link for a drive
        /// item and return its webUrl.
        /// </summary>
        public string PublishFile(string storageId, string fileId)
        {
            var request = CreateRequest($"https://graph.microsoft.com/v1.0/drives/{storageId}/items/{fileId}/createLink", "POST");
            request.ContentType = "application/json";
            WriteToRequest(System.Text.Encoding.ASCII.GetBytes("{\"type\": \"edit\",\"scope\": \"anonymous\"}"), request);

            using (var stream = request.GetResponse().GetResponseStream())
            using (StreamReader sr = new StreamReader(stream))
            using (var reader = new JsonTextReader(sr))
            {
                return _serializer.Deserialize<LinkResponseDto>(reader).Link.WebUrl;
            }
        }

        /// <summary>
        /// Tests the lock by checking the versioned file out and undoing it at once. If SharePoint
        /// rejects the checkout, GetResponse throws WebException out of this method, and a normal
        /// return means the checkout succeeded.
        /// </summary>
        public void IsFileLockedInStorage(string fileName, int version, string path)
        {
            fileName = PrepareFileName(fileName, version);
            // path follows Shared Documents directly, so it needs a leading slash and a trailing
            // one before the file name.
            var request = (HttpWebRequest)WebRequest.Create(_siteUrl + "/_api/web/GetFileByServerRelativeUrl('" + _uri.AbsolutePath + "/Shared Documents" + (path + fileName).Replace("'", "''") + "')/CheckOut()");
            request.Method = "POST";
            request.ContentLength = 0;
            request.Accept = "application/json;odata=verbose";
            request.Headers.Add("Authorization", "Bearer " + this._accessToken);

            request.GetResponse().Dispose();
            // Passes the already versioned name, because UnlockInStorage adds no suffix.
            UnlockInStorage(fileName, path);
        }

        /// <summary>
        /// fileName must already carry any _vN suffix, and the path is built the same way as for
        /// the checkout.
        /// </summary>
        public void UnlockInStorage(string fileName, string path)
        {
            var request = (HttpWebRequest)WebRequest.Create(_siteUrl + "/_api/web/GetFileByServerRelativeUrl('" + _uri.AbsolutePath + "/Shared Documents" + (path + fileName).Replace("'", "''") + "')/UndoCheckOut()");
            request.Method = "POST";
            request.ContentLength = 0;
            request.Accept = "application/json;odata=verbose";
            request.Headers.Add("Authorization", "Bearer " + this._accessToken);

            request.GetResponse().Dispose();
        }

        /// <summary>
        /// Renames a drive item through Graph with a PATCH of its name, addressed by drive id and
        /// item id.
        /// </summary>
        public void RenameFile(string storageId, string fileId, string fileName)
        {
            var request = CreateRequest($"https://graph.microsoft.com/v1.0/drives/{storageId}/items/{fileId}", "PATCH");
            request.ContentType = "application/json; charset=UTF-8";
            WriteToRequest(System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { name = fileName })), request);

            // GetResponse throws WebException on an error status, and the response is disposed
            // unread.
            request.GetResponse().Dispose();
        }

        public byte[] DownloadFileFromPersonalStorage(string fileId)
        {
            var webClient = new WebClient();
            webClient.Headers["Authorization"] = "bearer " + this._accessToken;
            return webClient.DownloadData($"https://graph.microsoft.com/v1.0/me/drive/items/{fileId}/content");
        }

        public byte[] DownloadFileFromSharedStorage(string fileId)
        {
            // Finds the owning drive through sharedWithMe, then downloads from that drive.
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
                // Matches the remote item's id; First throws InvalidOperationException if no entry
                // matches.
                var file = response.Items.First(f => f.RemoteFile.Id == fileId);
                return file.RemoteFile.Drive.Id;
            }
        }

        /// <summary>
        /// Used only for the Graph calls, while the SharePoint REST methods build their requests
        /// inline with a Bearer header.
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
            // ContentLength is set before the request stream opens, because headers are fixed from
            // that point; closing the stream completes the body.
            request.ContentLength = byteArray.Length;
            Stream dataStream = request.GetRequestStream();
            dataStream.Write(byteArray, 0, byteArray.Length);
            dataStream.Close();
        }

        /// <summary>
        /// Root uploads that return ids are not supported here, and of these classes only the
        /// OneDrive one implements UploadFile.
        /// </summary>
        public UploadResult UploadFile(string fileName, byte[] byteArray)
        {
            throw new NotSupportedException();
        }
    }
}
