using FTPRushCore;
using FTPRushCore.Cache;
using FTPRushCore.Models;
using FTPRushCore.Settings;
using FTPRushCore.ViewModels;
using Xunit;

namespace FTPRushMaui.Tests;

/// <summary>File panes (FileViewModel) on this device and on real servers (see Servers).</summary>
[Collection("core-static")]
public class ProtocolTests : IDisposable
{
    private readonly TestFiles _files = new();
    private readonly TestGui _gui = new();

    public ProtocolTests()
    {
        Rush.FileHelper = _files;
        Rush.GuiHelper = _gui;
        Options.Setting = new Setting();
    }

    public void Dispose()
    {
        Rush.FileHelper = null;
        Rush.GuiHelper = null;
        Options.Setting = new Setting();
        if (Directory.Exists(_files.Root)) Directory.Delete(_files.Root, true);
    }

    private static (Server Server, string Root) Site(string kind) => kind switch
    {
        "ftp" => Servers.Ftp(),
        "ftps" => Servers.Ftp(FTPEnryptMode.OnlyData),
        "ftpes" => Servers.Ftp(FTPEnryptMode.All),
        "sftp" => Servers.Sftp(),
        "http" => Servers.WebDav(),
        "https" => Servers.WebDav(true),
        _ => (new Server { Host = "127.0.0.1", Port = 1, Username = "u" }, null),
    };

    private static string[] Names(FileViewModel vm) => vm.Items.Select(f => f.Name).ToArray();

    private static string Mark(string dir)
    {
        string name = "mark-" + Guid.NewGuid().ToString("N")[..8] + ".txt";
        File.WriteAllText(Path.Combine(dir, name), "x");
        return name;
    }

    [Theory]
    [InlineData("ftp", true)]
    [InlineData("ftps", true)]
    [InlineData("ftpes", true)]
    [InlineData("ftpes", false)]
    [InlineData("sftp", true)]
    [InlineData("http", true)]
    [InlineData("https", true)]
    public async Task Login_ListsHome_CloseEmpties(string kind, bool sslOnData)
    {
        Options.Setting.SSLOnData = sslOnData;
        var (server, root) = Site(kind);
        string mark = Mark(root);
        var vm = new FileViewModel(false);
        var events = new List<bool>();
        vm.ConnectEvent += (_, e) => events.Add(e);
        vm.ActionEvent += (_, e) => { events.Add(e); return Task.CompletedTask; };

        Assert.True(await vm.Login(server), string.Join("; ", _gui.Messages));
        Assert.Equal(new[] { true, false, true }, events);
        Assert.Equal(server.Name, vm.Title);
        Assert.Contains(vm.Items, f => f.Name == mark && f.Size == 1 && !f.Dir);
        Assert.Equal(vm.CurrentDir != "/", vm.Items[0].Name == "..");

        await vm.Close();
        Assert.False(vm.IsConnected);
        Assert.Empty(vm.Items);
        Assert.Equal(Options.Lang[L.RemoteFiles], vm.Title);
    }

    [Theory]
    [InlineData("local")]
    [InlineData("ftp")]
    [InlineData("sftp")]
    [InlineData("https")]
    public async Task CreateRenameDelete_FolderWithContents(string kind)
    {
        FileViewModel vm;
        string home;
        if (kind == "local")
        {
            vm = new FileViewModel(true);
            home = vm.CurrentDir;
        }
        else
        {
            var (server, root) = Site(kind);
            vm = new FileViewModel(false);
            Assert.True(await vm.Login(server), string.Join("; ", _gui.Messages));
            home = root + "/";
        }
        string w = "w" + Guid.NewGuid().ToString("N")[..8], dir = home + w + "/";

        Assert.True(await vm.CreateDirectory(w));
        Assert.True(await vm.ChangeDir(w));
        Assert.True(await vm.CreateDirectory("a"));
        File.WriteAllText(dir + "a/f.txt", "abc");
        File.WriteAllText(dir + "g.txt", "x");
        Assert.True(await vm.Refresh());
        Assert.True(await vm.RenameDir("a", "b"));
        Assert.True(await vm.RenameFile("g.txt", "h.txt"));
        Assert.Equal(new[] { "..", "b", "h.txt" }, Names(vm));
        Assert.True(File.Exists(dir + "b/f.txt") && File.Exists(dir + "h.txt"));

        Assert.True(await vm.DeleteDir("b"));
        Assert.True(await vm.DeleteFile("h.txt"));
        Assert.Equal(new[] { ".." }, Names(vm));
        Assert.True(await vm.ChangeDir(".."));
        Assert.True(await vm.DeleteDir(w));
        Assert.False(Directory.Exists(dir));
        Assert.Empty(_gui.Messages);
    }

    [Fact]
    public async Task Login_Anonymous()
    {
        var (server, root) = Servers.Ftp();
        server.LoginType = LoginType.Anonymous;
        server.Username = server.Password = null;
        string mark = Mark(root);
        var vm = new FileViewModel(false);

        Assert.True(await vm.Login(server), string.Join("; ", _gui.Messages));
        Assert.Equal("/", vm.CurrentDir);
        Assert.Contains(vm.Items, f => f.Name == mark);
    }

    [Fact]
    public async Task Login_Ask_CancelledConnectsNothing_AnsweredConnects()
    {
        var (server, _) = Servers.Sftp();
        server.LoginType = LoginType.Ask;
        server.Username = server.Password = null;
        var vm = new FileViewModel(false);

        _gui.Ask = _ => Tuple.Create<string, string>(null, null);
        Assert.False(await vm.Login(server));
        Assert.False(vm.IsConnected);
        Assert.Empty(_gui.Messages);

        _gui.Ask = _ => Tuple.Create(Servers.User, Servers.Pass);
        Assert.True(await vm.Login(server), string.Join("; ", _gui.Messages));
        Assert.Equal(Servers.Pass, vm.Server.Password);
        Assert.Equal(Servers.User, server.Username); // RememberAskPass keeps the answer in the entry
    }

    [Theory]
    [InlineData("ftp", "Login incorrect")]
    [InlineData("sftp", "Permission denied")]
    [InlineData("http", "401")]
    [InlineData("dead", "refused")]
    public async Task Login_Refused_ReportsReason(string kind, string reason)
    {
        var (server, _) = Site(kind);
        server.Password = "wrong";
        var vm = new FileViewModel(false);

        Assert.False(await vm.Login(server));
        Assert.False(vm.IsConnected);
        Assert.Contains(_gui.Messages, m => m.Contains(reason));
    }

    [Fact]
    public async Task ReSortFileList_FoldersFirstThenKeyAndOrder()
    {
        var vm = new FileViewModel(true);
        string d = vm.CurrentDir;
        Directory.CreateDirectory(d + "zdir");
        foreach (var (name, size, year) in new[] { ("a.txt", 5, 2020), ("b.log", 1, 2022), ("c.dat", 3, 2021) })
        {
            File.WriteAllText(d + name, new string('x', size));
            File.SetLastWriteTime(d + name, new DateTime(year, 1, 1));
        }
        await vm.Refresh();
        Assert.Equal(new[] { "..", "zdir", "a.txt", "b.log", "c.dat" }, Names(vm));

        await vm.ReSortFileList(new SortType(SortOrder.Desc, SortBy.Size));
        Assert.Equal(new[] { "..", "zdir", "a.txt", "c.dat", "b.log" }, Names(vm));
        Assert.Equal((SortOrder.Desc, SortBy.Size), (Options.Setting.SortOrder, Options.Setting.SortBy));
        await vm.ReSortFileList(new SortType(SortOrder.Asc, SortBy.Date));
        Assert.Equal(new[] { "..", "zdir", "a.txt", "c.dat", "b.log" }, Names(vm));
        await vm.ReSortFileList(new SortType(SortOrder.Asc, SortBy.Type));
        Assert.Equal(new[] { "..", "zdir", "c.dat", "b.log", "a.txt" }, Names(vm));
        Assert.Equal(vm.SortType, new FileViewModel(true).SortType);
    }

    [Fact]
    public async Task LocalPane_HomeNavigation_RememberedFolder()
    {
        var vm = new FileViewModel(true, false);
        string home = _files.Root + "/FTPRush/Downloads/";
        Assert.True(vm.IsConnected);
        Assert.Equal((home, Options.Lang[L.LocalFile]), (vm.CurrentDir, vm.Title));
        Directory.CreateDirectory(home + "sub");
        await vm.Refresh();
        Assert.True(await vm.ChangeDir("sub"));
        Assert.Equal(home + "sub/", Options.Setting.SecondLocalFolder);

        Options.Setting.RememberLocalFolder = true;
        Assert.Equal(home + "sub/", new FileViewModel(true, false).CurrentDir);
        Assert.Equal(home, new FileViewModel(true, true).CurrentDir);

        await vm.ReturnToHomeDir();
        Assert.Equal(home, vm.CurrentDir);
        await vm.ChangeDir("..");
        await vm.ChangeDir("..");
        Assert.Equal(_files.Root + "/", vm.CurrentDir);
        Assert.DoesNotContain("..", Names(vm));
    }

    [Fact]
    public async Task ListDir_ReadsThroughCache_RefreshReloads()
    {
        var vm = new FileViewModel(true);
        File.WriteAllText(vm.CurrentDir + "new.txt", "x");
        DirectoryCache.Instance().AddFile(vm.CurrentDir + "added.txt", 3, DateTime.Now, Server.Local);

        await vm.ListDir();
        Assert.Equal(new[] { "..", "added.txt" }, Names(vm));
        await vm.Refresh();
        Assert.Equal(new[] { "..", "new.txt" }, Names(vm));
    }
}
