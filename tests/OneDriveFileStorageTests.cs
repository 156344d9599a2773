using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using Talneren.CloudFilePublisher.Stubs;
using Xunit;

// One test at a time, so that each counts only its own connections to the stand-in.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Talneren.CloudFilePublisher.Tests
{
    /// <summary>
    /// The Graph jobs, run through either storage: SharePointFileStorage holds its own copy of them.
    /// Files are put in place with OneDriveFileStorage.UploadFile, the only upload to a drive.
    /// </summary>
    public class OneDriveFileStorageTests
    {
        /// <summary>The one stand-in of this test run: Graph's address routes to a single one.</summary>
        internal static readonly CloudStandIn StandIn = CloudStandIn.Start();

        private static readonly byte[] Content = Encoding.UTF8.GetBytes("quarterly figures");

        /// <summary>
        /// Two kinds, so each theory runs once for OneDrive and once for SharePoint.
        /// </summary>
        public static TheoryData<string> Storages => new TheoryData<string> { "OneDrive", "SharePoint" };

        private static IFileStorage Storage(string kind, string token) => kind == "OneDrive"
            ? new OneDriveFileStorage(token)
            : new SharePointFileStorage(token, StandIn.BaseUrl + "sites/team", new Uri(StandIn.BaseUrl + "sites/team"));

        private static string NewUser() => Guid.NewGuid().ToString("N");

        /// <summary>
        /// This process's connections to the stand-in that it has not closed a moment after the
        /// last call: the stand-in closes each after one reply, and a response that is not
        /// disposed keeps its connection.
        /// </summary>
        internal static int OpenConnections()
        {
            // Gives both sides time to close a connection whose response was disposed, so that
            // only connections still held are counted.
            Thread.Sleep(200);
            var port = new Uri(StandIn.BaseUrl).Port;
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
                .Count(c => c.RemoteEndPoint.Port == port && (c.State == TcpState.Established || c.State == TcpState.CloseWait));
        }

        [Theory, MemberData(nameof(Storages))]
        public void UploadedFileComesBackFromPersonalStorage(string kind)
        {
            var user = NewUser();
            var uploaded = new OneDriveFileStorage(user).UploadFile("figures.txt", Content);

            Assert.False(string.IsNullOrEmpty(uploaded.Id));
            Assert.False(string.IsNullOrEmpty(uploaded.DriveId));
            Assert.Equal(Content, Storage(kind, user).DownloadFileFromPersonalStorage(uploaded.Id));
        }

        [Theory, MemberData(nameof(Storages))]
        public void PublishGivesALink(string kind)
        {
            var user = NewUser();
            var uploaded = new OneDriveFileStorage(user).UploadFile("figures.txt", Content);

            Assert.StartsWith("http", Storage(kind, user).PublishFile(uploaded.DriveId, uploaded.Id));
        }

        [Theory, MemberData(nameof(Storages))]
        public void RenamedFileIsTheOneUnderTheNewName(string kind)
        {
            var user = NewUser();
            var uploaded = new OneDriveFileStorage(user).UploadFile("figures.txt", Content);
            // Counted before the rename, so the rename must end with no more connections open than
            // before. The check uses <= because other connections may close in the meantime.
            var open = OpenConnections();

            Storage(kind, user).RenameFile(uploaded.DriveId, uploaded.Id, "renamed.txt");

            Assert.True(OpenConnections() <= open);
            Assert.Equal(uploaded.Id, new OneDriveFileStorage(user).UploadFile("renamed.txt", Content).Id);
        }

        [Theory, MemberData(nameof(Storages))]
        public void DownloadsFromANamedDrive(string kind)
        {
            var user = NewUser();
            var uploaded = new OneDriveFileStorage(user).UploadFile("figures.txt", Content);

            Assert.Equal(Content, Storage(kind, user).DownloadFileFromStorage(uploaded.DriveId, uploaded.Id));
        }

        [Theory, MemberData(nameof(Storages))]
        public void AnotherUserDownloadsAPublishedFile(string kind)
        {
            var owner = NewUser();
            var uploaded = new OneDriveFileStorage(owner).UploadFile("figures.txt", Content);
            Storage(kind, owner).PublishFile(uploaded.DriveId, uploaded.Id);
            // dynamic binds GetSharedFileDriveId and DownloadFileFromSharedStorage at run time to
            // the concrete storage. The casts then pick the typed Assert.Equal overloads.
            dynamic reader = Storage(kind, NewUser());

            Assert.Equal(uploaded.DriveId, (string)reader.GetSharedFileDriveId(uploaded.Id));
            Assert.Equal(Content, (byte[])reader.DownloadFileFromSharedStorage(uploaded.Id));
        }

        [Theory, MemberData(nameof(Storages))]
        public void DownloadsFailForItemsNotSharedOrMissing(string kind)
        {
            var owner = NewUser();
            var uploaded = new OneDriveFileStorage(owner).UploadFile("figures.txt", Content);

            // An item that was never published fails for another user with
            // InvalidOperationException, not with a web error.
            Assert.Throws<InvalidOperationException>(() => Storage(kind, NewUser()).DownloadFileFromSharedStorage(uploaded.Id));
            Assert.Throws<WebException>(() => Storage(kind, owner).DownloadFileFromStorage(uploaded.DriveId, "missing"));
        }

        [Fact]
        public void MembersOutsideEachStorageThrowNotSupported()
        {
            // Each storage throws NotSupportedException for the jobs of the other: OneDrive for
            // the external-file jobs, SharePoint for UploadFile.
            IFileStorage oneDrive = new OneDriveFileStorage(NewUser());
            Assert.Throws<NotSupportedException>(() => oneDrive.UploadExternalFile("a.txt", Content, Content.Length, "Account", "Acme", 1));
            Assert.Throws<NotSupportedException>(() => oneDrive.DeleteExternalFile("a_v1.txt", "", false, 0));
            Assert.Throws<NotSupportedException>(() => oneDrive.GetExternalFile("a.txt", 1, "", new BinaryWriter(new MemoryStream())));
            Assert.Throws<NotSupportedException>(() => oneDrive.IsFileLockedInStorage("a.txt", 1, ""));
            Assert.Throws<NotSupportedException>(() => oneDrive.GetExternalFileBytes("a.txt", "", 1));
            Assert.Throws<NotSupportedException>(() => Storage("SharePoint", NewUser()).UploadFile("a.txt", Content));
        }
    }
}
