using FTPRushCore;
using FTPRushCore.Models;
using FTPRushCore.Settings;
using FTPRushCore.ViewModels;
using Xunit;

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

/// <summary>Core tests without the app: the doubles handed to Rush, default settings, the storage removed after.</summary>
public abstract class CoreTests : IDisposable
{
    private protected readonly TestFiles _files = new();
    private protected readonly TestGui _gui = new();

    protected CoreTests()
    {
        Rush.FileHelper = _files;
        Rush.GuiHelper = _gui;
        Options.Setting = new Setting();
    }

    public virtual void Dispose()
    {
        Rush.FileHelper = null;
        Rush.GuiHelper = null;
        Options.Setting = new Setting();
        if (Directory.Exists(_files.Root)) Directory.Delete(_files.Root, true);
    }

    private protected static (Server Server, string Root) Site(string kind) => kind switch
    {
        "ftp" => Servers.Ftp(),
        "ftpes" => Servers.Ftp(FTPEnryptMode.All),
        "sftp" => Servers.Sftp(),
        _ => Servers.WebDav(kind == "https"),
    };

    /// <summary>A pane on this device ("local") or signed in to a server, and its folder's path on this machine.</summary>
    private protected async Task<(FileViewModel Vm, string Home)> Open(string kind)
    {
        if (kind == "local")
        {
            var local = new FileViewModel(true);
            return (local, local.CurrentDir);
        }
        var (server, root) = Site(kind);
        var vm = new FileViewModel(false);
        Assert.True(await vm.Login(server), string.Join("; ", _gui.Messages));
        return (vm, root + "/");
    }
}
