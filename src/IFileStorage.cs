/*
 * Contract implemented by the OneDrive and SharePoint storage classes, and each of them throws
 * NotSupportedException for the members its backend does not handle. The path-and-version members
 * address a file by folder path and version number, which the SharePoint class turns into a _vN
 * file name. The id-based members address items through a drive id and an item id.
 */
using System.IO;

namespace Talneren.CloudFilePublisher
{
    public interface IFileStorage
    {
        UploadResult UploadFile(string fileName, byte[] byteArray);  
        void GetExternalFile(string fileName, int fileNumber, string filePath, BinaryWriter binaryWriter);
        void DeleteExternalFile(string fileName, string filePath, bool isVersion, int number);
        void IsFileLockedInStorage(string fileName, int version, string path);
        byte[] GetExternalFileBytes(string fileName, string path, int version);
        string UploadExternalFile(string fileName, byte[] byteArray, int size, string entitySchemaName, string parentEntityName, int versionNumber);
        string PublishFile(string storageId, string fileId);
        void RenameFile(string storageId, string fileId, string fileName);
        byte[] DownloadFileFromPersonalStorage(string fileId);
        byte[] DownloadFileFromSharedStorage(string fileId);
        byte[] DownloadFileFromStorage(string storageId, string fileId);
    }
}
