using FTPRushCore.Models;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;

namespace FTPRushCore.Protocol
{
    /// <summary>SFTP on SSH.NET with password authentication.</summary>
    internal class SftpFileClient : IFileClient
    {
        private readonly SftpClient _client;

        public SftpFileClient(Server server)
        {
            Server = server;
            var info = new PasswordConnectionInfo(server.Host, server.Port > 0 ? server.Port : 22, FileClient.User(server), FileClient.Pass(server))
            {
                Timeout = FileClient.ConnectTimeout,
            };
            _client = new SftpClient(info) { OperationTimeout = FileClient.DataTimeout };
        }

        public Server Server { get; }
        public bool IsConnected => _client.IsConnected;
        public string HomeDir { get; private set; } = "/";

        public async Task Connect(CancellationToken ct = default)
        {
            await _client.ConnectAsync(ct);
            HomeDir = Rush.FormatDir(_client.WorkingDirectory);
        }

        public Task Disconnect()
        {
            _client.Disconnect();
            return Task.CompletedTask;
        }

        public async Task<List<RushFileInfo>> ListDir(string dir, CancellationToken ct = default)
        {
            var list = new List<RushFileInfo>();
            await foreach (var f in _client.ListDirectoryAsync(dir, ct))
            {
                if (f.Name is not ("." or "..")) list.Add(Info(f));
            }
            return list;
        }

        public async Task<RushFileInfo> GetFileInfo(string path, CancellationToken ct = default)
        {
            try
            {
                return Info(await _client.GetAsync(path.Length > 1 ? path.TrimEnd('/') : path, ct));
            }
            catch (SftpPathNotFoundException)
            {
                return null;
            }
        }

        public async Task CreateDirectory(string dir)
        {
            if (!await _client.ExistsAsync(dir)) await _client.CreateDirectoryAsync(dir);
        }

        public Task DeleteFile(string path) => _client.DeleteFileAsync(path, default);

        public async Task DeleteDir(string dir)
        {
            dir = Rush.FormatDir(dir);
            foreach (var f in await ListDir(dir))
            {
                if (f.Dir) await DeleteDir(dir + f.Name);
                else await _client.DeleteFileAsync(dir + f.Name, default);
            }
            await _client.DeleteDirectoryAsync(dir.TrimEnd('/'));
        }

        public Task Rename(string from, string to) => _client.RenameFileAsync(from.TrimEnd('/'), to.TrimEnd('/'), default);

        public async Task<Stream> OpenRead(string path, long offset, CancellationToken ct)
        {
            var s = await _client.OpenAsync(path, FileMode.Open, FileAccess.Read, ct);
            s.Seek(offset, SeekOrigin.Begin);
            return s;
        }

        public async Task<Stream> OpenWrite(string path, bool append, CancellationToken ct)
        {
            return await _client.OpenAsync(path, append ? FileMode.Append : FileMode.Create, FileAccess.Write, ct);
        }

        public void Dispose() => _client.Dispose();

        private static RushFileInfo Info(ISftpFile f)
        {
            return new RushFileInfo { Name = f.Name, Dir = f.IsDirectory, Size = f.IsDirectory ? 0 : f.Length, Date = f.LastWriteTime };
        }
    }
}
