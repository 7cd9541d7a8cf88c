using FTPRushCore.Models;

namespace FTPRushCore.Protocol
{
    /// <summary>This device's files; paths are absolute device paths.</summary>
    internal class LocalFileClient : IFileClient
    {
        public LocalFileClient(Server server)
        {
            Server = server;
        }

        public Server Server { get; }
        public bool IsConnected { get; private set; }
        public string HomeDir => Rush.FormatDir(Rush.FileHelper.GetRootFolder() + Rush.FileHelper.GetDefaultStartFolder());

        public Task Connect(CancellationToken ct = default)
        {
            IsConnected = true;
            return Task.CompletedTask;
        }

        public Task Disconnect()
        {
            IsConnected = false;
            return Task.CompletedTask;
        }

        public Task<List<RushFileInfo>> ListDir(string dir, CancellationToken ct = default)
        {
            return Task.FromResult(new DirectoryInfo(dir).EnumerateFileSystemInfos().Select(Info).ToList());
        }

        public Task<RushFileInfo> GetFileInfo(string path, CancellationToken ct = default) => Task.FromResult(Rush.FileInfo(path));

        public Task CreateDirectory(string dir) => Run(() => Directory.CreateDirectory(dir));

        public Task DeleteFile(string path) => Run(() => File.Delete(path));

        public Task DeleteDir(string dir) => Run(() => Directory.Delete(dir, true));

        public Task Rename(string from, string to)
        {
            from = from.TrimEnd('/');
            to = to.TrimEnd('/');
            return Run(() =>
            {
                if (Directory.Exists(from)) Directory.Move(from, to);
                else File.Move(from, to);
            });
        }

        public Task<Stream> OpenRead(string path, long offset, CancellationToken ct)
        {
            var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 81920, true);
            fs.Seek(offset, SeekOrigin.Begin);
            return Task.FromResult<Stream>(fs);
        }

        public Task<Stream> OpenWrite(string path, bool append, CancellationToken ct)
        {
            return Task.FromResult<Stream>(new FileStream(path, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read, 81920, true));
        }

        public void Dispose()
        {
        }

        private static RushFileInfo Info(FileSystemInfo fi)
        {
            return new RushFileInfo { Name = fi.Name, Dir = fi is DirectoryInfo, Size = (fi as FileInfo)?.Length ?? 0, Date = fi.LastWriteTime };
        }

        private static Task Run(Action action)
        {
            action();
            return Task.CompletedTask;
        }
    }
}
