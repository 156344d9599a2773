using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Talneren.CloudFilePublisher.Tests
{
    public class SharePointFileStorageTests
    {
        /// <summary>
        /// The two contents differ in length as well, so a mixed-up version shows up as a length
        /// mismatch too.
        /// </summary>
        private static readonly byte[] Version1 = Encoding.UTF8.GetBytes("first draft");
        private static readonly byte[] Version2 = Encoding.UTF8.GetBytes("second draft, longer");

        /// <summary>Each test gets a site of its own on the stand-in.</summary>
        private readonly string _site = OneDriveFileStorageTests.StandIn.BaseUrl + "sites/" + Guid.NewGuid().ToString("N");

        private SharePointFileStorage NewStorage() => new SharePointFileStorage("user", _site, new Uri(_site));

        /// <summary>
        /// Leaves versions 1 and 2 of report.docx under Account/Acme in this test's site.
        /// </summary>
        private SharePointFileStorage WithTwoVersions()
        {
            var storage = NewStorage();
            storage.UploadExternalFile("report.docx", Version1, Version1.Length, "Account", "Acme", 1);
            storage.UploadExternalFile("report.docx", Version2, Version2.Length, "Account", "Acme", 2);
            return storage;
        }

        [Fact]
        public void UploadsVersionsIntoEntityFoldersAndReadsEachBack()
        {
            var storage = NewStorage();
            // The two uploads create folders and files, and they must still end with no connection
            // left held.
            var open = OneDriveFileStorageTests.OpenConnections();
            var link1 = storage.UploadExternalFile("report.docx", Version1, Version1.Length, "Account", "Acme", 1);
            var link2 = storage.UploadExternalFile("report.docx", Version2, Version2.Length, "Account", "Acme", 2);

            Assert.StartsWith("http", link1);
            Assert.StartsWith("http", link2);
            Assert.NotEqual(link1, link2);
            Assert.True(OneDriveFileStorageTests.OpenConnections() <= open);
            Assert.Equal(Version1, storage.GetExternalFileBytes("report.docx", "/Account/Acme/report.docx", 1));
            Assert.Equal(Version2, storage.GetExternalFileBytes("report.docx", "/Account/Acme/report.docx", 2));
        }

        [Fact]
        public void ANameWithAnApostropheWorksInEachJob()
        {
            var storage = NewStorage();
            var stream = new MemoryStream();

            storage.UploadExternalFile("owner's report.docx", Version1, Version1.Length, "Account", "Acme", 1);
            // A large upload takes a name that already carries _v1. It is read back under the
            // plain name with version 1 and an empty path.
            storage.UploadLargeExternalFile("owner's archive_v1.zip", Version2, Version2.Length);
            storage.GetExternalFile("owner's report.docx", 1, "Account/Acme/owner's report.docx", new BinaryWriter(stream));
            // Only completing without an exception is checked here. Note that the path keeps both
            // its leading and its trailing slash.
            storage.IsFileLockedInStorage("owner's report.docx", 1, "/Account/Acme/owner's report.docx/");

            Assert.Equal(Version1, stream.ToArray());
            Assert.Equal(Version1, storage.GetExternalFileBytes("owner's report.docx", "/Account/Acme/owner's report.docx", 1));
            Assert.Equal(Version2, storage.GetExternalFileBytes("owner's archive.zip", "", 1));
            // Delete takes the versioned file name and a folder path with no leading slash but
            // with a trailing one.
            storage.DeleteExternalFile("owner's report_v1.docx", "Account/Acme/owner's report.docx/");
            Assert.Throws<WebException>(() => storage.GetExternalFileBytes("owner's report.docx", "/Account/Acme/owner's report.docx", 1));
        }

        [Fact]
        public void WritesAVersionIntoABinaryWriter()
        {
            var stream = new MemoryStream();

            WithTwoVersions().GetExternalFile("report.docx", 1, "Account/Acme/report.docx", new BinaryWriter(stream));

            Assert.Equal(Version1, stream.ToArray());
        }

        [Fact]
        public void LargeUploadGoesToTheLibraryRoot()
        {
            var storage = NewStorage();

            storage.UploadLargeExternalFile("archive_v1.zip", Version2, Version2.Length);

            // The empty path reads from the library root, where archive_v1.zip was placed.
            Assert.Equal(Version2, storage.GetExternalFileBytes("archive.zip", "", 1));
        }

        [Fact]
        public void DeleteRemovesOneVersionAndFailsOnAMissingFile()
        {
            var storage = WithTwoVersions();

            // Deletes only report_v1.docx. report_v2.docx in the same folder has to survive.
            storage.DeleteExternalFile("report_v1.docx", "Account/Acme/report.docx/");

            Assert.Throws<WebException>(() => storage.GetExternalFileBytes("report.docx", "/Account/Acme/report.docx", 1));
            Assert.Equal(Version2, storage.GetExternalFileBytes("report.docx", "/Account/Acme/report.docx", 2));
            var error = Assert.Throws<Exception>(() => storage.DeleteExternalFile("report_v1.docx", "Account/Acme/report.docx/"));
            Assert.Contains("404", error.Message);
        }

        [Fact]
        public async Task LockCheckLeavesAFreeFileFreeAndThrowsWhenItIsCheckedOut()
        {
            var storage = WithTwoVersions();
            var open = OneDriveFileStorageTests.OpenConnections();

            storage.IsFileLockedInStorage("report.docx", 2, "/Account/Acme/report.docx/");
            storage.IsFileLockedInStorage("report.docx", 2, "/Account/Acme/report.docx/");
            Assert.True(OneDriveFileStorageTests.OpenConnections() <= open);

            using (var otherUser = new HttpClient())
            {
                otherUser.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "other user");
                // For a site at /sites/<id>, this gives /sites/<id>/Shared
                // Documents/Account/Acme/report.docx/report_v2.docx, the file of version 2.
                var file = new Uri(_site).AbsolutePath + "/Shared Documents/Account/Acme/report.docx/report_v2.docx";
                var checkOut = await otherUser.PostAsync(_site + "/_api/web/GetFileByServerRelativeUrl('" + file + "')/CheckOut()", null);
                Assert.True(checkOut.IsSuccessStatusCode);
            }
            // With the file checked out by someone else, the lock check throws a WebException
            // instead of returning.
            Assert.Throws<WebException>(() => storage.IsFileLockedInStorage("report.docx", 2, "/Account/Acme/report.docx/"));
        }
    }
}
