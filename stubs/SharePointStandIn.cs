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

        /// <summary>A quoted OData string literal, in which '' stands for one apostrophe.</summary>
        private const string Literal = "'((?:[^']|'')*)'";

        private Reply AnswerSharePoint(string method, string path, byte[] body)
        {
            var at = path.IndexOf("/_api/web/");
            // Any site path gets a "Shared Documents" folder on its first call. Real SharePoint
            // answers only for sites and libraries that exist.
            _folders.Add(path.Substring(0, at) + "/Shared Documents");
            var call = method + " " + path.Substring(at + "/_api/web/".Length);
            Match m = null;
            string Arg(int group) => m.Groups[group].Value.Replace("''", "'");

            if ((m = Regex.Match(call, @"^POST GetFolderByServerRelativeUrl\(" + Literal + @"\)$")).Success)
                return _folders.Contains(Arg(1)) ? Json(new { ServerRelativeUrl = Arg(1) }) : Status(HttpStatusCode.NotFound);
            if ((m = Regex.Match(call, @"^POST folders/AddUsingPath\(DecodedUrl=" + Literal + @"\)$")).Success)
            {
                var folder = Arg(1);
                if (!_folders.Contains(folder.Substring(0, Math.Max(0, folder.LastIndexOf('/')))))
                    return Status(HttpStatusCode.NotFound);
                _folders.Add(folder);
                return Json(new { ServerRelativeUrl = folder });
            }
            if ((m = Regex.Match(call, @"^POST GetFolderByServerRelativeUrl\(" + Literal + @"\)/Files/add\(url=" + Literal + @",overwrite=(true|false)\)$")).Success)
            {
                var file = Arg(1) + "/" + Arg(2);
                if (!_folders.Contains(Arg(1)))
                    return Status(HttpStatusCode.NotFound);
                if (_files.ContainsKey(file) && m.Groups[3].Value == "false")
                    return Status(HttpStatusCode.Conflict);
                _files[file] = body;
                // Returns only three properties. Real SharePoint returns the file's full set of
                // metadata properties.
                return Json(new { Name = Arg(2), ServerRelativeUrl = file, LinkingUrl = new Uri(new Uri(BaseUrl), file).AbsoluteUri });
            }
            if ((m = Regex.Match(call, @"^GET GetFolderByServerRelativeUrl\(" + Literal + @"\)/Files\(" + Literal + @"\)/\$value$")).Success)
                return _files.TryGetValue(Arg(1) + "/" + Arg(2), out var content) ? Bytes(content) : Status(HttpStatusCode.NotFound);

            m = Regex.Match(call, @"^(\w+) GetFileByServerRelativeUrl\(" + Literal + @"\)(/\w+\(\))?$");
            if (!m.Success || !_files.ContainsKey(Arg(2)))
                return Status(HttpStatusCode.NotFound);
            var target = Arg(2);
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
