using FTPRushCore.Models;

namespace FTPRushCore
{
    public enum DeviceOS { Android, iOS, Windows }

    public enum ProgramType { Maui }

    /// <summary>Device services the app hands in (folders, opening and sharing files, pickers).</summary>
    public interface IFileHelper
    {
        string GetSettingFolder();
        string GetDefaultStartFolder();
        string GetRootFolder();
        void OpenFile(string filename);
        void ShareFile(string filename);
        void OpenUrl(string url);
        string GetBaseUrl();
        Task<List<string>> PickImageAsync();
        Task<List<string>> PickFileAsync();
    }

    /// <summary>Screen services the app hands in (messages, prompts, list refreshes).</summary>
    public interface IGuiHelper
    {
        void ShowMessage(string title, string msg);
        void Quit();
        void ResetFileList(string dir, Server server);
        void RefreshFileList(Server server);
        Task<string> GetNewFileName(string oldname);
        /// <summary>Item1 user, Item2 password; null (or nulls) when cancelled.</summary>
        Task<Tuple<string, string>> AskPassWord(Server server);
        Task<AskRet> AskFileExistAction(TransferFileInfo source, TransferFileInfo target);
    }

    public static class FormatHelper
    {
        static readonly string[] Units = { "B", "KB", "MB", "GB", "TB" };

        public static string FormatBytes(this long bytes)
        {
            double size = bytes;
            int unit = 0;
            while (Math.Abs(size) >= 1024 && unit < Units.Length - 1)
            {
                size /= 1024;
                unit++;
            }
            return unit == 0 ? bytes + " B" : size.ToString("0.##") + " " + Units[unit];
        }
    }

    /// <summary>No protocol of the app signs in through a browser, so no redirect is ever awaited.</summary>
    public static class AuthRedirectManager
    {
        public static void OnRedirect(string uri)
        {
            throw new InvalidOperationException("No sign-in is waiting for the redirect " + uri);
        }
    }
}
