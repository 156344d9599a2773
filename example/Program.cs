// Uses both storages as a caller would, against the stand-in in stubs/ rather than the real
// Graph and SharePoint.
using System;
using System.IO;
using System.Linq;
using Talneren.CloudFilePublisher;
using Talneren.CloudFilePublisher.Stubs;

// Needs the file path, the entity and the parent; otherwise it prints the usage and exits with 1.
if (args.Length < 3)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <file> <entity> <parent>");
    return 1;
}
var bytes = File.ReadAllBytes(args[0]);
var name = Path.GetFileName(args[0]);
var standIn = CloudStandIn.Start();

var oneDrive = new OneDriveFileStorage("example-user");
var uploaded = oneDrive.UploadFile(name, bytes);
Console.WriteLine($"OneDrive upload: id {uploaded.Id}, drive {uploaded.DriveId}");
Console.WriteLine($"OneDrive link: {oneDrive.PublishFile(uploaded.DriveId, uploaded.Id)}");
var readBack = oneDrive.DownloadFileFromPersonalStorage(uploaded.Id);
Console.WriteLine($"OneDrive download: {readBack.Length} bytes, equal to the file: {readBack.SequenceEqual(bytes)}");

var site = standIn.BaseUrl + "sites/example";
var sharePoint = new SharePointFileStorage("example-user", site, new Uri(site));
// Uploads the same bytes as versions 1 and 2 of one file and prints the link for each.
for (var version = 1; version <= 2; version++)
    Console.WriteLine($"SharePoint version {version}: {sharePoint.UploadExternalFile(name, bytes, bytes.Length, args[1], args[2], version)}");
// Reads version 1 back by the path /entity/parent/name.
readBack = sharePoint.GetExternalFileBytes(name, $"/{args[1]}/{args[2]}/{name}", 1);
Console.WriteLine($"SharePoint version 1 read back: {readBack.Length} bytes, equal to the file: {readBack.SequenceEqual(bytes)}");
return 0;
