using System.Reflection;
using FTPRushCore.Models;
using FTPRushCore.Settings;

namespace FTPRushCore
{
    /// <summary>Start-up, error reporting and local-file helpers shared by the app and the core.</summary>
    public static class Rush
    {
        private static readonly string[] VideoExt = { ".mp4", ".m4v", ".mkv", ".avi", ".mov", ".wmv", ".flv", ".webm", ".3gp", ".mpg", ".mpeg", ".ts" };
        private static readonly string[] AudioExt = { ".mp3", ".wav", ".flac", ".aac", ".ogg", ".m4a", ".wma", ".amr", ".opus" };
        private static readonly string[] DocExt = { ".txt", ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".rtf", ".csv", ".htm", ".html", ".xml", ".json", ".md", ".log" };
        private static readonly string[] ImageExt = { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".heic", ".svg", ".ico", ".tif", ".tiff" };

        public static IFileHelper FileHelper { get; set; }
        public static IGuiHelper GuiHelper { get; set; }
        public static DeviceOS DeviceOS { get; private set; }

        /// <summary>Stores the device and loads the saved settings and language (FileHelper must be set).</summary>
        public static void Initialize(DeviceOS os, ProgramType type)
        {
            DeviceOS = os;
            Options.Load();
            ViewModels.FileViewModel.KeptAnswers.Clear(); // a new run asks again
        }

        public static void ReportError(string msg)
        {
            GuiHelper?.ShowMessage(Options.Lang[L.Error], msg);
        }

        public static string GetFTPRushVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
        }

        /// <summary>Copies a local file, replacing the target; false (reported) on failure.</summary>
        public static bool CopyFile(string src, string dst) => Try(() => File.Copy(src, dst, true));

        public static bool MkDir(string dir) => Try(() => Directory.CreateDirectory(dir));

        public static bool MoveDirectory(string src, string dst) => Try(() => Directory.Move(src.TrimEnd('/'), dst.TrimEnd('/')));

        public static bool FileExist(string path) => File.Exists(path);

        public static bool DirectoryExist(string dir) => Directory.Exists(dir);

        /// <summary>The local file or folder at path, or null when there is none.</summary>
        public static RushFileInfo FileInfo(string path)
        {
            if (File.Exists(path))
            {
                var fi = new FileInfo(path);
                return new RushFileInfo { Name = fi.Name, Size = fi.Length, Date = fi.LastWriteTime };
            }
            if (Directory.Exists(path))
            {
                var di = new DirectoryInfo(path);
                return new RushFileInfo { Name = GetPathLastPart(path), Dir = true, Date = di.LastWriteTime };
            }
            return null;
        }

        public static string FormatDir(string dir)
        {
            return dir.EndsWith('/') ? dir : dir + "/";
        }

        /// <summary>The last name of a path; a trailing '/' is ignored.</summary>
        public static string GetPathLastPart(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;
            string p = path.Length > 1 ? path.TrimEnd('/', '\\') : path;
            return p.Substring(p.LastIndexOfAny(new[] { '/', '\\' }) + 1);
        }

        /// <summary>Turns a file:// URL into a path; false, with a reported error, when the file is gone.</summary>
        public static bool VerifyLocalPath(ref string path)
        {
            if (path != null && path.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                path = new Uri(path).LocalPath;
            if (File.Exists(path)) return true;
            ReportError(Options.Lang[L.FileNotExist] + ": " + path);
            return false;
        }

        public static bool IsVideoFile(string name) => HasExt(name, VideoExt);
        public static bool IsAudioFile(string name) => HasExt(name, AudioExt);
        public static bool IsDocFile(string name) => HasExt(name, DocExt);
        public static bool IsImageFile(string name) => HasExt(name, ImageExt);

        /// <summary>
        /// Parses scheme://user:pass@host:port/ typed as a host. ftp = plain, ftps = implicit TLS (OnlyData, as
        /// the usual URL meaning), ftpes = explicit AUTH TLS (All); sftp; http and https
        /// both give the one WebDAV entry (Protocol HTTPS) with UseHTTPS telling the scheme, since the form
        /// reads UseHTTPS only for HTTPS. Without a known scheme: Protocol NONE; Port -1 when absent.
        /// </summary>
        public static Server ParseServer(string text)
        {
            var server = new Server { Protocol = ServerProtocol.NONE, Port = -1, Host = text?.Trim() };
            int sep = server.Host?.IndexOf("://") ?? -1;
            if (sep < 0) return server;
            switch (server.Host.Substring(0, sep).ToLowerInvariant())
            {
                case "ftp": server.Protocol = ServerProtocol.FTP; break;
                case "ftps": server.Protocol = ServerProtocol.FTP; server.FTPEnryptMode = FTPEnryptMode.OnlyData; break;
                case "ftpes": server.Protocol = ServerProtocol.FTP; server.FTPEnryptMode = FTPEnryptMode.All; break;
                case "sftp": server.Protocol = ServerProtocol.SFTP; break;
                case "http": server.Protocol = ServerProtocol.HTTPS; break;
                case "https": server.Protocol = ServerProtocol.HTTPS; server.UseHTTPS = true; break;
                default: return server;
            }
            string rest = server.Host.Substring(sep + 3);
            int slash = rest.IndexOf('/');
            if (slash >= 0) rest = rest.Substring(0, slash);
            int at = rest.LastIndexOf('@');
            if (at >= 0)
            {
                string user = rest.Substring(0, at);
                int colon = user.IndexOf(':');
                server.Username = Uri.UnescapeDataString(colon >= 0 ? user.Substring(0, colon) : user);
                if (colon >= 0) server.Password = Uri.UnescapeDataString(user.Substring(colon + 1));
                rest = rest.Substring(at + 1);
            }
            int portSep = rest.LastIndexOf(':');
            if (portSep > rest.LastIndexOf(']') && int.TryParse(rest.Substring(portSep + 1), out int port))
            {
                server.Port = port;
                rest = rest.Substring(0, portSep);
            }
            server.Host = rest.Trim('[', ']');
            return server;
        }

        private static bool HasExt(string name, string[] exts)
        {
            return exts.Contains(Path.GetExtension(name ?? "").ToLowerInvariant());
        }

        private static bool Try(Action action)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception e)
            {
                ReportError(e.Message);
                return false;
            }
        }
    }
}
