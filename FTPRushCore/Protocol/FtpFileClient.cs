using FluentFTP;
using FTPRushCore.Models;
using FTPRushCore.Settings;

namespace FTPRushCore.Protocol
{
    /// <summary>FTP and FTPS (implicit or explicit TLS) on FluentFTP; any certificate is accepted.</summary>
    internal class FtpFileClient : IFileClient
    {
        /// <summary>The FluentFTP connection (server-to-server transfers use it directly).</summary>
        internal AsyncFtpClient Client { get; }

        public FtpFileClient(Server server)
        {
            Server = server;
            var mode = server.FTPEnryptMode switch
            {
                FTPEnryptMode.OnlyData => FtpEncryptionMode.Implicit,
                FTPEnryptMode.All => FtpEncryptionMode.Explicit,
                _ => FtpEncryptionMode.None,
            };
            int connect = (int)FileClient.ConnectTimeout.TotalMilliseconds, data = (int)FileClient.DataTimeout.TotalMilliseconds;
            var config = new FtpConfig
            {
                EncryptionMode = mode,
                DataConnectionEncryption = Options.Setting.SSLOnData,
                ValidateAnyCertificate = true,
                ConnectTimeout = connect,
                ReadTimeout = data,
                DataConnectionConnectTimeout = connect,
                DataConnectionReadTimeout = data,
            };
            int port = server.Port > 0 ? server.Port : mode == FtpEncryptionMode.Implicit ? 990 : 21;
            Client = new AsyncFtpClient(server.Host, FileClient.User(server), FileClient.Pass(server), port, config);
        }

        public Server Server { get; }
        public bool IsConnected => Client.IsConnected;
        public string HomeDir { get; private set; } = "/";

        public async Task Connect(CancellationToken ct = default)
        {
            await Client.Connect(ct);
            HomeDir = Rush.FormatDir(await Client.GetWorkingDirectory(ct));
        }

        public Task Disconnect() => Client.Disconnect();

        public async Task<List<RushFileInfo>> ListDir(string dir, CancellationToken ct = default)
        {
            var list = await Client.GetListing(dir, FtpListOption.AllFiles, ct);
            // Some servers (vsftpd) list a missing folder as empty.
            if (list.Length == 0 && !await Client.DirectoryExists(dir, ct)) throw new DirectoryNotFoundException("Folder not found: " + dir);
            return list.Where(f => f.Name is not ("." or "..")).Select(f => new RushFileInfo
            {
                Name = f.Name,
                Dir = f.Type == FtpObjectType.Directory,
                Size = Math.Max(0, f.Size),
                Date = f.Modified,
            }).ToList();
        }

        public Task<RushFileInfo> GetFileInfo(string path, CancellationToken ct = default) => FileClient.FindInParent(this, path, ct);

        public Task CreateDirectory(string dir) => Client.CreateDirectory(dir, true);

        public Task DeleteFile(string path) => Client.DeleteFile(path);

        public Task DeleteDir(string dir) => Client.DeleteDirectory(dir.TrimEnd('/'));

        public Task Rename(string from, string to) => Client.Rename(from.TrimEnd('/'), to.TrimEnd('/'));

        // A read stopped early gets a failure reply, so only a write checks it.
        public async Task<Stream> OpenRead(string path, long offset, CancellationToken ct) =>
            Closing(await Client.OpenRead(path, FtpDataType.Binary, offset, true, ct), false);

        public async Task<Stream> OpenWrite(string path, bool append, CancellationToken ct) =>
            Closing(append ? await Client.OpenAppend(path, FtpDataType.Binary, true, ct) : await Client.OpenWrite(path, FtpDataType.Binary, false, ct), true);

        // Closing the data stream reads the server's reply.
        static Stream Closing(Stream s, bool check) => new ClosingStream(s, async () =>
        {
            try { await ((FtpDataStream)s).CloseAsync(); }
            catch (Exception) when (!check) { }
            finally { await s.DisposeAsync(); }
        });

        public void Dispose() => Client.Dispose();
    }
}
