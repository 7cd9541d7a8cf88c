using FTPRushCore.Models;
using FTPRushCore.Protocol;

namespace FTPRushCore.Cache
{
    /// <summary>Folder listings per server and folder; file views read through it.</summary>
    public class DirectoryCache
    {
        private static readonly DirectoryCache _instance = new();
        private readonly Dictionary<string, List<RushFileInfo>> _lists = new();

        public static DirectoryCache Instance() => _instance;

        private static string Key(Server server, string dir)
        {
            return $"{server.Protocol}|{server.Host?.ToLowerInvariant()}|{server.Port}|{server.Username}|{Rush.FormatDir(dir)}";
        }

        /// <summary>The listing of dir: the cached one, or read from the server when missing or reload.</summary>
        internal async Task<List<RushFileInfo>> ListDir(IFileClient client, string dir, bool reload, CancellationToken ct)
        {
            string key = Key(client.Server, dir);
            lock (_lists)
            {
                if (!reload && _lists.TryGetValue(key, out var cached)) return Copy(cached);
            }
            var list = await client.ListDir(dir, ct);
            lock (_lists) _lists[key] = list;
            return Copy(list);
        }

        // Each view gets its own entries, so selecting in one pane leaves the other alone.
        private static List<RushFileInfo> Copy(List<RushFileInfo> list)
        {
            return list.Select(f => new RushFileInfo { Name = f.Name, Dir = f.Dir, Size = f.Size, Date = f.Date }).ToList();
        }

        /// <summary>Adds (or replaces) a file in its folder's cached listing, if that folder is cached.</summary>
        public void AddFile(string path, long size, DateTime date, Server server)
        {
            Add(path, new RushFileInfo { Name = Rush.GetPathLastPart(path), Size = size, Date = date }, server);
        }

        public void AddDir(string path, DateTime date, Server server)
        {
            Add(path, new RushFileInfo { Name = Rush.GetPathLastPart(path), Dir = true, Date = date }, server);
        }

        /// <summary>Forgets dir and every folder below it.</summary>
        public void Remove(Server server, string dir)
        {
            string key = Key(server, dir);
            lock (_lists)
            {
                foreach (var k in _lists.Keys.Where(k => k.StartsWith(key)).ToList()) _lists.Remove(k);
            }
        }

        private void Add(string path, RushFileInfo info, Server server)
        {
            lock (_lists)
            {
                if (!_lists.TryGetValue(Key(server, FileClient.Parent(path)), out var list)) return;
                list.RemoveAll(f => f.Name == info.Name);
                list.Add(info);
            }
        }
    }
}
