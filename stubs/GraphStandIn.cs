// Stand-in for Microsoft Graph: not the real service. Answers, in memory, the drive calls that
// OneDriveFileStorage and SharePointFileStorage make; any non-empty bearer token is one user.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Talneren.CloudFilePublisher.Stubs
{
    public partial class CloudStandIn
    {
        private class DriveItem
        {
            public string Id, DriveId, Name, ShareId;
            public byte[] Content;
        }

        private readonly Dictionary<string, string> _drives = new Dictionary<string, string>();
        private readonly Dictionary<string, DriveItem> _items = new Dictionary<string, DriveItem>();

        private Reply AnswerGraph(string method, string path, string user, byte[] body)
        {
            if (!_drives.TryGetValue(user, out var myDrive))
                _drives[user] = myDrive = NewId();
            Match m;

            if (method == "PUT" && (m = Regex.Match(path, "^me/drive/root:/(.+):/content$")).Success)
            {
                var name = m.Groups[1].Value;
                var item = _items.Values.FirstOrDefault(i => i.DriveId == myDrive && i.Name == name);
                if (item == null)
                    _items.Add((item = new DriveItem { Id = NewId(), DriveId = myDrive, Name = name }).Id, item);
                item.Content = body;
                return Json(ItemJson(item));
            }
            if (method == "GET" && path == "me/drive/sharedWithMe")
                return Json(new
                {
                    value = _items.Values.Where(i => i.ShareId != null && i.DriveId != myDrive)
                        .Select(i => new { id = i.ShareId, name = i.Name, remoteItem = ItemJson(i) })
                });
            if (method == "GET" && (m = Regex.Match(path, "^me/drive/items/([^/]+)/content$")).Success)
                return _items.TryGetValue(m.Groups[1].Value, out var own) && own.DriveId == myDrive
                    ? Bytes(own.Content) : Status(HttpStatusCode.NotFound);

            m = Regex.Match(path, "^drives/([^/]+)/items/([^/]+)(/content|/createLink)?$");
            if (!m.Success || !_items.TryGetValue(m.Groups[2].Value, out var found) || found.DriveId != m.Groups[1].Value)
                return Status(HttpStatusCode.NotFound);
            if (found.DriveId != myDrive && found.ShareId == null)
                return Status(HttpStatusCode.Forbidden);
            switch (method + m.Groups[3].Value)
            {
                case "GET/content":
                    return Bytes(found.Content);
                case "POST/createLink":
                    found.ShareId ??= NewId();
                    return Json(new { link = new { webUrl = $"{BaseUrl}links/{found.Id}" } });
                case "PATCH":
                    // Only the name is applied here, and the body must contain it. Real Graph
                    // updates whichever writable properties the PATCH body gives.
                    found.Name = JsonDocument.Parse(body).RootElement.GetProperty("name").GetString();
                    return Json(ItemJson(found));
                default:
                    return Status(HttpStatusCode.MethodNotAllowed);
            }
        }

        private static object ItemJson(DriveItem item) => new
        {
            id = item.Id,
            name = item.Name,
            size = item.Content.Length,
            parentReference = new { driveId = item.DriveId, driveType = "personal" }
        };
    }
}
