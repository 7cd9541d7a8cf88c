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

/// <summary>Screen double: records messages and list resets; prompts answer through the settable functions.</summary>
internal class TestGui : IGuiHelper
{
    public readonly List<string> Messages = new();
    public readonly List<string> Resets = new();
    public Func<Server, Tuple<string, string>> Ask = _ => null;
    public Func<TransferFileInfo, TransferFileInfo, AskRet> Exist = (_, _) => new AskRet { TaskExist = TargetExist.覆盖 };
    public Func<string, string> NewName = _ => null;

    public void ShowMessage(string title, string msg) { lock (Messages) Messages.Add(msg); }
    public void Quit() { }
    public void ResetFileList(string dir, Server server) { lock (Resets) Resets.Add(dir); }
    public void RefreshFileList(Server server) { }
    public Task<string> GetNewFileName(string oldname) => Task.FromResult(NewName(oldname));
    public Task<Tuple<string, string>> AskPassWord(Server server) => Task.FromResult(Ask(server));
    public Task<AskRet> AskFileExistAction(TransferFileInfo source, TransferFileInfo target) => Task.FromResult(Exist(source, target));
}
