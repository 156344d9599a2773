// Stand-in for SharePoint REST: not the real service. Keeps, in memory, the folders and files of
// each site's "Shared Documents" by their decoded server-relative paths, and answers only the
// calls that SharePointFileStorage makes.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;

namespace Talneren.CloudFilePublisher.Stubs
{
    public partial class CloudStandIn
    {
        private readonly HashSet<string> _folders = new HashSet<string>();
        private readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();
        private readonly HashSet<string> _checkedOut = new HashSet<string>();

        private Reply AnswerSharePoint(string method, string path, byte[] body)
        {
            var at = path.IndexOf("/_api/web/");
            _folders.Add(path.Substring(0, at) + "/Shared Documents");
            var call = method + " " + path.Substring(at + "/_api/web/".Length);
            Match m;

            if ((m = Regex.Match(call, @"^POST GetFolderByServerRelativeUrl\('(.*)'\)$")).Success)
                return _folders.Contains(m.Groups[1].Value) ? Json(new { ServerRelativeUrl = m.Groups[1].Value }) : Status(HttpStatusCode.NotFound);
            if ((m = Regex.Match(call, @"^POST folders/AddUsingPath\(DecodedUrl='(.*)'\)$")).Success)
            {
                var folder = m.Groups[1].Value;
                if (!_folders.Contains(folder.Substring(0, Math.Max(0, folder.LastIndexOf('/')))))
                    return Status(HttpStatusCode.NotFound);
                _folders.Add(folder);
                return Json(new { ServerRelativeUrl = folder });
            }
            if ((m = Regex.Match(call, @"^POST GetFolderByServerRelativeUrl\('(.*)'\)/Files/add\(url='(.*)',overwrite=(true|false)\)$")).Success)
            {
                var file = m.Groups[1].Value + "/" + m.Groups[2].Value;
                if (!_folders.Contains(m.Groups[1].Value))
                    return Status(HttpStatusCode.NotFound);
                if (_files.ContainsKey(file) && m.Groups[3].Value == "false")
                    return Status(HttpStatusCode.Conflict);
                _files[file] = body;
                return Json(new { Name = m.Groups[2].Value, ServerRelativeUrl = file, LinkingUrl = new Uri(new Uri(BaseUrl), file).AbsoluteUri });
            }
            if ((m = Regex.Match(call, @"^GET GetFolderByServerRelativeUrl\('(.*)'\)/Files\('(.*)'\)/\$value$")).Success)
                return _files.TryGetValue(m.Groups[1].Value + "/" + m.Groups[2].Value, out var content) ? Bytes(content) : Status(HttpStatusCode.NotFound);

            m = Regex.Match(call, @"^(\w+) GetFileByServerRelativeUrl\('(.*)'\)(/\w+\(\))?$");
            if (!m.Success || !_files.ContainsKey(m.Groups[2].Value))
                return Status(HttpStatusCode.NotFound);
            var target = m.Groups[2].Value;
            switch (m.Groups[1].Value + m.Groups[3].Value)
            {
                case "DELETE":
                    _files.Remove(target);
                    _checkedOut.Remove(target);
                    return Json(new { });
                case "POST/CheckOut()":
                    return _checkedOut.Add(target) ? Json(new { }) : Status(HttpStatusCode.Conflict);
                case "POST/UndoCheckOut()":
                    return _checkedOut.Remove(target) ? Json(new { }) : Status(HttpStatusCode.BadRequest);
                default:
                    return Status(HttpStatusCode.MethodNotAllowed);
            }
        }
    }
}
