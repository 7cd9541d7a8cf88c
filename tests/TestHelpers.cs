using FTPRushCore;
using FTPRushCore.Models;

namespace FTPRushMaui.Tests;

/// <summary>A device whose storage root is a new temporary folder (as on a phone: no trailing '/').</summary>
internal class TestFiles : IFileHelper
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "rush-dev-" + Guid.NewGuid().ToString("N"));
    public string GetSettingFolder() => Root + "/FTPRush/Config/";
    public string GetDefaultStartFolder() => "/FTPRush/Downloads/";
    public string GetRootFolder() => Root;
    public void OpenFile(string filename) { }
    public void ShareFile(string filename) { }
    public void OpenUrl(string url) { }
    public string GetBaseUrl() => null;
    public Task<List<string>> PickImageAsync() => Task.FromResult<List<string>>(null);
    public Task<List<string>> PickFileAsync() => Task.FromResult<List<string>>(null);
}

/// <summary>Screen double: records messages and list resets; prompts answer nothing (cancel), an existing target is overwritten.</summary>
internal class TestGui : IGuiHelper
{
    public readonly List<string> Messages = new();
    public readonly List<string> Resets = new();

    public void ShowMessage(string title, string msg) { lock (Messages) Messages.Add(msg); }
    public void Quit() { }
    public void ResetFileList(string dir, Server server) { lock (Resets) Resets.Add(dir); }
    public void RefreshFileList(Server server) { }
    public Task<string> GetNewFileName(string oldname) => Task.FromResult<string>(null);
    public Task<Tuple<string, string>> AskPassWord(Server server) => Task.FromResult<Tuple<string, string>>(null);
    public Task<AskRet> AskFileExistAction(TransferFileInfo source, TransferFileInfo target) => Task.FromResult(new AskRet { TaskExist = TargetExist.覆盖 });
}
