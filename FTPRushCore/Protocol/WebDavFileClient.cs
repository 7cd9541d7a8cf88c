using System.Net;
using System.Net.Http.Headers;
using System.Xml.Linq;
using FTPRushCore.Models;

namespace FTPRushCore.Protocol
{
    /// <summary>HTTP or HTTPS (UseHTTPS) as WebDAV on HttpClient, basic authentication; any certificate is accepted.</summary>
    internal class WebDavFileClient : IFileClient
    {
        private static readonly XNamespace Dav = "DAV:";
        private const string PropBody = "<?xml version=\"1.0\"?><propfind xmlns=\"DAV:\"><prop><resourcetype/><getcontentlength/><getlastmodified/></prop></propfind>";
        private readonly HttpClient _http;
        private readonly Uri _base;

        public WebDavFileClient(Server server)
        {
            Server = server;
            var handler = new SocketsHttpHandler { ConnectTimeout = FileClient.ConnectTimeout };
            handler.SslOptions.RemoteCertificateValidationCallback = (_, _, _, _) => true;
            _http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
            if (server.LoginType != LoginType.Anonymous)
            {
                string auth = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(FileClient.User(server) + ":" + FileClient.Pass(server)));
                _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", auth);
            }
            string scheme = server.UseHTTPS ? "https" : "http";
            _base = new UriBuilder(scheme, server.Host, server.Port > 0 ? server.Port : server.UseHTTPS ? 443 : 80).Uri;
        }

        public Server Server { get; }
        public bool IsConnected { get; private set; }
        public string HomeDir => "/";

        public async Task Connect(CancellationToken ct = default)
        {
            await Propfind("/", 0, ct);
            IsConnected = true;
        }

        public Task Disconnect()
        {
            IsConnected = false;
            return Task.CompletedTask;
        }

        public async Task<List<RushFileInfo>> ListDir(string dir, CancellationToken ct = default)
        {
            string self = Rush.FormatDir(dir);
            return (await Propfind(self, 1, ct)).Where(e => e.Path != self).Select(e => e.Info).ToList();
        }

        public async Task<RushFileInfo> GetFileInfo(string path, CancellationToken ct = default)
        {
            try
            {
                return (await Propfind(path, 0, ct)).FirstOrDefault().Info;
            }
            catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
        }

        public async Task CreateDirectory(string dir)
        {
            using var r = await Send(new HttpMethod("MKCOL"), Rush.FormatDir(dir), default);
            if (r.StatusCode != HttpStatusCode.MethodNotAllowed) Check(r); // 405: it exists
        }

        public Task DeleteFile(string path) => Do(HttpMethod.Delete, path);

        public Task DeleteDir(string dir) => Do(HttpMethod.Delete, Rush.FormatDir(dir));

        public async Task Rename(string from, string to)
        {
            var req = new HttpRequestMessage(new HttpMethod("MOVE"), Url(from));
            req.Headers.Add("Destination", Url(to).AbsoluteUri);
            using var r = await Send(req, default);
            Check(r);
        }

        public async Task<Stream> OpenRead(string path, long offset, CancellationToken ct)
        {
            var req = new HttpRequestMessage(HttpMethod.Get, Url(path));
            if (offset > 0) req.Headers.Range = new RangeHeaderValue(offset, null);
            var r = await Send(req, ct);
            try
            {
                Check(r);
                if (offset > 0 && r.StatusCode != HttpStatusCode.PartialContent)
                    throw new NotSupportedException("The server does not resume downloads");
                var s = await r.Content.ReadAsStreamAsync(ct);
                return new ClosingStream(s, () => { r.Dispose(); return Task.CompletedTask; });
            }
            catch (Exception)
            {
                r.Dispose(); // an unread answer holds its connection
                throw;
            }
        }

        /// <summary>The PUT body is what the caller writes; disposing ends it and checks the answer.</summary>
        public async Task<Stream> OpenWrite(string path, bool append, CancellationToken ct)
        {
            if (append) throw new NotSupportedException("WebDAV cannot append to a file");
            var content = new PushContent();
            var send = _http.SendAsync(new HttpRequestMessage(HttpMethod.Put, Url(path)) { Content = content }, ct);
            if (await Task.WhenAny(content.Target.Task, send) == send)
            {
                using var r = await send;
                Check(r);
            }
            return new ClosingStream(await content.Target.Task, async () =>
            {
                content.Done.TrySetResult();
                using var r = await send;
                Check(r);
            });
        }

        public void Dispose() => _http.Dispose();

        private Uri Url(string path)
        {
            return new Uri(_base, string.Join("/", path.Split('/').Select(Uri.EscapeDataString)));
        }

        private async Task<HttpResponseMessage> Send(HttpRequestMessage req, CancellationToken ct)
        {
            // The data time-out covers waiting for the answer's headers.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(FileClient.DataTimeout);
            try
            {
                return await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new TimeoutException("No answer from " + _base.Host);
            }
        }

        private Task<HttpResponseMessage> Send(HttpMethod method, string path, CancellationToken ct) => Send(new HttpRequestMessage(method, Url(path)), ct);

        private async Task Do(HttpMethod method, string path)
        {
            using var r = await Send(method, path, default);
            Check(r);
        }

        private static void Check(HttpResponseMessage r)
        {
            if (!r.IsSuccessStatusCode)
                throw new HttpRequestException($"{(int)r.StatusCode} {r.ReasonPhrase}", null, r.StatusCode);
        }

        private async Task<List<(string Path, RushFileInfo Info)>> Propfind(string path, int depth, CancellationToken ct)
        {
            var req = new HttpRequestMessage(new HttpMethod("PROPFIND"), Url(path))
            {
                Content = new StringContent(PropBody, System.Text.Encoding.UTF8, "application/xml"),
            };
            req.Headers.Add("Depth", depth.ToString());
            using var r = await Send(req, ct);
            Check(r);
            var xml = XDocument.Parse(await r.Content.ReadAsStringAsync(ct));
            return xml.Descendants(Dav + "response").Select(e =>
            {
                string p = Uri.UnescapeDataString(new Uri(_base, e.Element(Dav + "href").Value).AbsolutePath);
                var prop = e.Descendants(Dav + "prop").First();
                bool dir = prop.Element(Dav + "resourcetype")?.Element(Dav + "collection") != null;
                long.TryParse(prop.Element(Dav + "getcontentlength")?.Value, out long size);
                DateTimeOffset.TryParse(prop.Element(Dav + "getlastmodified")?.Value, out var date);
                if (dir) p = Rush.FormatDir(p);
                return (p, new RushFileInfo { Name = Rush.GetPathLastPart(p), Dir = dir, Size = size, Date = date.LocalDateTime });
            }).ToList();
        }

        /// <summary>Request content whose stream is handed to the caller until Done is set.</summary>
        private sealed class PushContent : HttpContent
        {
            public readonly TaskCompletionSource<Stream> Target = new(TaskCreationOptions.RunContinuationsAsynchronously);
            public readonly TaskCompletionSource Done = new(TaskCreationOptions.RunContinuationsAsynchronously);

            protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
            {
                Target.TrySetResult(stream);
                await Done.Task;
            }

            protected override bool TryComputeLength(out long length)
            {
                length = -1;
                return false;
            }
        }
    }
}
