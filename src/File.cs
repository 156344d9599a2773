/*
 * Json.NET mapping classes for Microsoft Graph drive item responses: an uploaded file with its
 * parent drive, and the sharedWithMe list, whose entries wrap the real file in remoteItem. Each
 * JsonProperty string names the JSON key a property is read from. That lets the C# names differ
 * from the keys, as Drive does for parentReference.
 */
using Newtonsoft.Json;

namespace Talneren.CloudFilePublisher
{
    class FileDto
    {
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "size")]
        public long Size { get; set; }

        [JsonProperty(PropertyName = "parentReference")]
        public DriveReferenceDto Drive { get; set; }
    }

    class DriveReferenceDto
    {
        [JsonProperty(PropertyName = "driveId")]
        public string Id { get; set; }

        [JsonProperty(PropertyName = "driveType")]
        public string Type { get; set; }
    }

    class GetSharedFilesResultDto
    {
        [JsonProperty(PropertyName = "value")]
        public SharedFileDto[] Items { get; set; }
    }

    class SharedFileDto
    {
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        /// <summary>
        /// For a shared entry this holds the file in its owner's drive, and its Id and Drive.Id are
        /// what downloads need.
        /// </summary>
        [JsonProperty(PropertyName = "remoteItem")]
        public FileDto RemoteFile { get; set; }
    }
}
