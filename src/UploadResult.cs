/*
 * Holds the new item's id and its drive id after UploadFile.
 */
namespace Talneren.CloudFilePublisher
{
    public class UploadResult
    {
        public string Id { get; set; }
        public string DriveId { get; set; }
    }
}
