/*
 * Tests the file pane view model against the local disk and the test servers. It covers login over
 * explicit TLS, creating, renaming and deleting folders and files for each kind of site,
 * re-sorting, and cached versus reloaded listings. Tests set up files straight on disk, call the
 * view model, then compare the whole list of names, with ".." first.
 */
using FTPRushCore;
using FTPRushCore.Cache;
using FTPRushCore.Models;
using FTPRushCore.Settings;
using FTPRushCore.ViewModels;
using Xunit;

namespace FTPRushMaui.Tests;

/// <summary>File panes (FileViewModel) on this device and on real servers (see Servers).</summary>
[Collection("core-static")]
public class ProtocolTests : CoreTests
{
    /// <summary>
    /// Names in display order, so assertions compare whole sequences including "..".
    /// </summary>
    private static string[] Names(FileViewModel vm) => vm.Items.Select(f => f.Name).ToArray();

    private static string Mark(string dir)
    {
        // Eight hex characters of a fresh GUID keep the marker apart from other files in the
        // shared root, and the one-byte content is what the Size == 1 check expects.
        string name = "mark-" + Guid.NewGuid().ToString("N")[..8] + ".txt";
        File.WriteAllText(Path.Combine(dir, name), "x");
        return name;
    }

    [Fact]
    public async Task ExplicitTls_ClearDataChannel_Lists()
    {
        Options.Setting.SSLOnData = false;
        var (server, root) = Site("ftpes");
        string mark = Mark(root);
        var vm = new FileViewModel(false);

        Assert.True(await vm.Login(server), string.Join("; ", _gui.Messages));
        Assert.Contains(vm.Items, f => f.Name == mark && f.Size == 1 && !f.Dir);
    }

    [Theory]
    [InlineData("local")]
    [InlineData("ftp")]
    [InlineData("sftp")]
    [InlineData("https")]
    public async Task CreateRenameDelete_FolderWithContents(string kind)
    {
        var (vm, home) = await Open(kind);
        // w is the folder name relative to the pane, and dir is its path on disk, used to write
        // and check files without the view model.
        string w = "w" + Guid.NewGuid().ToString("N")[..8], dir = home + w + "/";

        Assert.True(await vm.CreateDirectory(w));
        Assert.True(await vm.ChangeDir(w));
        Assert.True(await vm.CreateDirectory("a"));
        // Written on disk behind the view model, so these files appear only after the Refresh
        // below.
        File.WriteAllText(dir + "a/f.txt", "abc");
        File.WriteAllText(dir + "g.txt", "x");
        Assert.True(await vm.Refresh());
        Assert.True(await vm.RenameDir("a", "b"));
        Assert.True(await vm.RenameFile("g.txt", "h.txt"));
        // Folders come before files.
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
        // The folder zdir comes first despite its name, then the files by name.
        Assert.Equal(new[] { "..", "zdir", "a.txt", "b.log", "c.dat" }, Names(vm));

        await vm.ReSortFileList(new SortType(SortOrder.Desc, SortBy.Size));
        // Sizes 5, 3 and 1 descending give a, c, b, and the folder stays ahead whatever the key.
        Assert.Equal(new[] { "..", "zdir", "a.txt", "c.dat", "b.log" }, Names(vm));
        Assert.Equal((SortOrder.Desc, SortBy.Size), (Options.Setting.SortOrder, Options.Setting.SortBy));
        await vm.ReSortFileList(new SortType(SortOrder.Asc, SortBy.Date));
        Assert.Equal(new[] { "..", "zdir", "a.txt", "c.dat", "b.log" }, Names(vm));
        await vm.ReSortFileList(new SortType(SortOrder.Asc, SortBy.Type));
        // Extensions .dat, .log and .txt ascending.
        Assert.Equal(new[] { "..", "zdir", "c.dat", "b.log", "a.txt" }, Names(vm));
        // A new pane starts from the sort stored in the settings, the last one chosen.
        Assert.Equal(vm.SortType, new FileViewModel(true).SortType);
    }

    [Fact]
    public async Task ListDir_ReadsThroughCache_RefreshReloads()
    {
        var vm = new FileViewModel(true);
        File.WriteAllText(vm.CurrentDir + "new.txt", "x");
        DirectoryCache.Instance().AddFile(vm.CurrentDir + "added.txt", 3, DateTime.Now, Server.Local);

        await vm.ListDir();
        // The cached entry shows and new.txt on disk does not, so ListDir reads this folder from
        // the cache.
        Assert.Equal(new[] { "..", "added.txt" }, Names(vm));
        await vm.Refresh();
        // Refresh rereads the disk, which drops the cache-only entry.
        Assert.Equal(new[] { "..", "new.txt" }, Names(vm));
    }
}
