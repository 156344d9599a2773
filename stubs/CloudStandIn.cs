// Stand-in for Microsoft Graph and SharePoint REST: not the real services. An in-memory server on
// HttpListener at 127.0.0.1 that answers only the calls the library makes; sign-in is not rebuilt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace Talneren.CloudFilePublisher.Stubs
{
    public partial class CloudStandIn : IWebRequestCreate
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly object _lock = new object();

        /// <summary>http://127.0.0.1:port/, with the trailing slash.</summary>
        public string BaseUrl { get; }

        private CloudStandIn(int port)
        {
            BaseUrl = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(BaseUrl);
        }

        /// <summary>
        /// Listens on a free port and routes every https://graph.microsoft.com/ request of this
        /// process to itself; a prefix registers once per process, so start one per run.
        /// </summary>
        public static CloudStandIn Start()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var standIn = new CloudStandIn(port);
            standIn._listener.Start();
            if (!WebRequest.RegisterPrefix("https://graph.microsoft.com/", standIn))
                throw new InvalidOperationException("Graph is already routed to another stand-in.");
            new Thread(standIn.Listen) { IsBackground = true }.Start();
            return standIn;
        }

        WebRequest IWebRequestCreate.Create(Uri uri) => WebRequest.Create(new Uri(new Uri(BaseUrl), uri.PathAndQuery));

        private void Listen()
        {
            while (_listener.IsListening)
            {
                var context = _listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var path = Uri.UnescapeDataString(request.RawUrl.Split('?')[0]);
            var authorization = (request.Headers["Authorization"] ?? "").Split(' ', 2);
            var user = authorization.Length == 2 && authorization[0].Equals("bearer", StringComparison.OrdinalIgnoreCase)
                ? authorization[1].Trim() : "";
            byte[] body;
            using (var ms = new MemoryStream())
            {
                request.InputStream.CopyTo(ms);
                body = ms.ToArray();
            }

            Reply reply;
            if (user == "")
                reply = Status(HttpStatusCode.Unauthorized);
            else
                lock (_lock)
                {
                    try
                    {
                        if (path.StartsWith("/v1.0/"))
                            reply = AnswerGraph(request.HttpMethod, path.Substring("/v1.0/".Length), user, body);
                        else if (path.Contains("/_api/web/"))
                            reply = AnswerSharePoint(request.HttpMethod, path, body);
                        else
                            reply = Status(HttpStatusCode.NotFound);
                    }
                    catch (Exception e) when (e is JsonException || e is KeyNotFoundException || e is InvalidOperationException)
                    {
                        // A body that is not the JSON the call takes.
                        reply = Status(HttpStatusCode.BadRequest);
                    }
                }

            // One request a connection, so that a connection the client keeps open is one whose
            // response it has not disposed.
            context.Response.KeepAlive = false;
            context.Response.StatusCode = (int)reply.Code;
            context.Response.ContentType = reply.ContentType;
            context.Response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
            context.Response.Close();
        }

        private record Reply(HttpStatusCode Code, byte[] Body, string ContentType);

        private static Reply Status(HttpStatusCode code) =>
            Json(new { error = new { code = code.ToString(), message = code.ToString() } }, code);

        private static Reply Json(object value, HttpStatusCode code = HttpStatusCode.OK) =>
            new Reply(code, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value)), "application/json");

        private static Reply Bytes(byte[] content) => new Reply(HttpStatusCode.OK, content, "application/octet-stream");

        private static string NewId() => Guid.NewGuid().ToString("N");
    }
}
