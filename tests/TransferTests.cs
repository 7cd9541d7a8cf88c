using System.Diagnostics;
using FTPRushCore;
using FTPRushCore.Models;
using FTPRushCore.Settings;
using FTPRushCore.Transfer;
using FTPRushCore.ViewModels;
using Xunit;

namespace FTPRushMaui.Tests;

/// <summary>TransferManager and the FileViewModel transfer calls, on this device and real servers.</summary>
[Collection("core-static")]
public class TransferTests : IDisposable
{
    private readonly TestFiles _files = new();
    private readonly TestGui _gui = new();
    // Made off any context when first: the lists then change inline (tests have no main thread).
    private readonly TransferManager M = Task.Run(TransferManager.Instance).Result;

    public TransferTests()
    {
        Rush.FileHelper = _files;
        Rush.GuiHelper = _gui;
        Options.Setting = new Setting { ConnectionRetryNum = 0, ConnectionDelay = 0 };
        M.StopAndRemoveAll();
        Until(() => M.QueueItems.Count == 0 && !M.IsActive).Wait();
        M.SuccessItems.Clear();
        M.FailedItems.Clear();
        M.SkippedItems.Clear();
    }

    public void Dispose()
    {
        M.StopAndRemoveAll();
        Rush.FileHelper = null;
        Rush.GuiHelper = null;
        Options.Setting = new Setting();
        if (Directory.Exists(_files.Root)) Directory.Delete(_files.Root, true);
    }

    private static async Task Until(Func<bool> done, int seconds = 60)
    {
        for (var sw = Stopwatch.StartNew(); !done(); await Task.Delay(50))
            Assert.True(sw.Elapsed.TotalSeconds < seconds, "timed out");
    }

    private Task Ended(int n) => Until(() => M.SuccessItems.Count + M.FailedItems.Count + M.SkippedItems.Count >= n && !M.IsActive);

    private static byte[] Data(int n)
    {
        var b = new byte[n];
        Random.Shared.NextBytes(b);
        return b;
    }

    // A pane opened in a new empty folder, and that folder's path on this machine.
    private async Task<(FileViewModel Vm, string Disk)> Pane(string kind)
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
            var (server, root) = kind switch
            {
                "ftp" => Servers.Ftp(),
                "ftpes" => Servers.Ftp(FTPEnryptMode.All),
                "sftp" => Servers.Sftp(),
                _ => Servers.WebDav(kind == "https"),
            };
            vm = new FileViewModel(false);
            Assert.True(await vm.Login(server), string.Join("; ", _gui.Messages));
            home = root + "/";
        }
        string w = "t" + Guid.NewGuid().ToString("N")[..8];
        Directory.CreateDirectory(home + w);
        Assert.True(await vm.ChangeDir(w));
        return (vm, home + w + "/");
    }

    // An FTP folder for manager-level items: (server, folder path, which is also its path on disk).
    private static (Server Server, string Dir) FtpDir()
    {
        var (server, root) = Servers.Ftp();
        string dir = root + "/t" + Guid.NewGuid().ToString("N")[..8] + "/";
        Directory.CreateDirectory(dir);
        return (server, dir);
    }

    private string LocalFile(string name, byte[] data)
    {
        string dir = _files.Root + "/src/";
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(dir + name, data);
        return dir + name;
    }

    [Theory]
    [InlineData("local", "ftp", false)]
    [InlineData("sftp", "local", false)]
    [InlineData("https", "local", false)]
    [InlineData("ftp", "sftp", false)]
    [InlineData("sftp", "http", false)]
    [InlineData("ftp", "ftpes", true)]
    [InlineData("ftpes", "ftp", true)]
    public async Task FileAndFolderTree_ArriveByteEqual(string from, string to, bool fxp)
    {
        Options.Setting.DirectFXP = fxp;
        var (src, s) = await Pane(from);
        var (dst, d) = await Pane(to);
        string[] files = ["a.bin", "tree/x.bin", "tree/sub/y.bin"];
        Directory.CreateDirectory(s + "tree/sub");
        Directory.CreateDirectory(s + "tree/empty");
        foreach (var (f, i) in files.Select((f, i) => (f, i))) File.WriteAllBytes(s + f, Data(300_000 - i * 100_000));

        src.TransferFile("a.bin", dst, null, false);
        await src.TraverseDir(["tree/"], dst, null, false);
        await Ended(3);

        Assert.True(M.SuccessItems.Count == 3, string.Join("; ", M.FailedItems.Select(i => i.Error).Concat(_gui.Messages)));
        Assert.True(M.SuccessItems.All(i => i.Percent == 1 && i.Transferred == i.Size && i.Size > 0 && i.Speed > 0));
        foreach (var f in files) Assert.Equal(File.ReadAllBytes(s + f), File.ReadAllBytes(d + f));
        Assert.True(Directory.Exists(d + "tree/empty"));
        Assert.Contains(dst.CurrentDir, _gui.Resets);
        Assert.Contains(dst.CurrentDir + "tree/sub/", _gui.Resets);
    }

    [Theory]
    [InlineData(TargetExist.覆盖)]
    [InlineData(TargetExist.续传)]
    [InlineData(TargetExist.重命名)]
    [InlineData(TargetExist.跳过)]
    public async Task TargetExists_ChoiceActs(TargetExist choice)
    {
        var data = Data(200_000);
        var (server, dir) = FtpDir();
        File.WriteAllBytes(dir + "f.bin", choice == TargetExist.续传 ? data[..80_000] : "old content"u8.ToArray());
        TransferFileInfo asked = null;
        _gui.Exist = (source, target) => { asked = target; return new AskRet { TaskExist = choice }; };
        _gui.NewName = _ => "g.bin";

        M.Add([TransferManager.NewItem(Server.Local, LocalFile("f.bin", data), server, dir + "f.bin")], false);
        await Ended(1);

        Assert.Equal(dir + "f.bin", asked.Name);
        Assert.Equal(choice == TargetExist.续传 ? 80_000 : 11, asked.Size);
        if (choice == TargetExist.跳过) Assert.Single(M.SkippedItems);
        else Assert.Single(M.SuccessItems);
        bool renamed = choice == TargetExist.重命名;
        Assert.Equal(choice == TargetExist.跳过 || renamed ? "old content"u8.ToArray() : data, File.ReadAllBytes(dir + "f.bin"));
        Assert.Equal(renamed, File.Exists(dir + "g.bin") && File.ReadAllBytes(dir + "g.bin").SequenceEqual(data));
    }

    [Fact]
    public async Task TargetExists_AlwaysHoldsForTheRun()
    {
        string dir = _files.Root + "/dst/";
        Directory.CreateDirectory(dir);
        var items = Enumerable.Range(0, 3).Select(i =>
        {
            File.WriteAllText(dir + i, "old");
            return TransferManager.NewItem(Server.Local, LocalFile(i.ToString(), Data(10)), Server.Local, dir + i);
        }).ToList();
        int asks = 0;
        _gui.Exist = (_, _) => { Interlocked.Increment(ref asks); return new AskRet { TaskExist = TargetExist.跳过, Always = true }; };

        M.Add(items, false);
        await Ended(3);
        Assert.Equal(1, asks);
        Assert.Equal(3, M.SkippedItems.Count);

        // A new run asks again.
        M.Add([TransferManager.NewItem(Server.Local, LocalFile("n", Data(10)), Server.Local, dir + "0")], false);
        await Ended(4);
        Assert.Equal(2, asks);
    }

    [Fact]
    public async Task FailingItem_RetriedThenFailed_ResetFinishes()
    {
        Options.Setting.ConnectionRetryNum = 2;
        Options.Setting.ConnectionDelay = 1;
        string src = _files.Root + "/src/missing.bin", dst = _files.Root + "/dst.bin";
        var item = TransferManager.NewItem(Server.Local, src, Server.Local, dst);
        var sw = Stopwatch.StartNew();

        M.Add([item], false);
        await Ended(1);
        Assert.Equal(item, Assert.Single(M.FailedItems));
        Assert.Equal(TransferState.Failed, item.TransferState);
        Assert.Equal(2, item.RetryCount);
        Assert.Contains("missing.bin", item.Error);
        Assert.InRange(sw.Elapsed.TotalSeconds, 2, 10);

        LocalFile("missing.bin", Data(1000));
        M.ResetFailedItemRange([item]);
        await Until(() => M.SuccessItems.Count == 1 && !M.IsActive);
        Assert.Empty(M.FailedItems);
        Assert.Null(item.Error);
        Assert.Equal(File.ReadAllBytes(src), File.ReadAllBytes(dst));

        File.WriteAllBytes(src, Data(2000));
        M.ResetSuccessfulItemRange([item]);
        await Until(() => M.SuccessItems.Count == 1 && !M.IsActive && item.TransferState == TransferState.Finished);
        Assert.Equal(File.ReadAllBytes(src), File.ReadAllBytes(dst));
    }

    [Fact]
    public async Task SpeedLimit_SlowsUploads_AndParallelIsCapped()
    {
        var (server, dir) = FtpDir();
        var data = Data(512 * 1024);
        string local = LocalFile("big.bin", data);
        var sw = Stopwatch.StartNew();
        M.Add([TransferManager.NewItem(Server.Local, local, server, dir + "free.bin")], false);
        await Ended(1);
        double free = sw.Elapsed.TotalSeconds;

        Options.Setting.LocalToServerSpeedLimit = 512; // KB/s, shared by the running uploads
        Options.Setting.TransferMaxNum = 2;
        int most = 0;
        sw.Restart();
        var items = Enumerable.Range(0, 3).Select(i => TransferManager.NewItem(Server.Local, local, server, dir + i)).ToList();
        M.Add(items, false);
        while (M.SuccessItems.Count + M.FailedItems.Count < 4 || M.IsActive)
        {
            Assert.True(sw.Elapsed.TotalSeconds < 60, "timed out");
            most = Math.Max(most, items.Count(i => i.TransferState == TransferState.Transfering));
            M.RefreshSpeed();
            await Task.Delay(20);
        }
        double limited = sw.Elapsed.TotalSeconds;

        Assert.Equal(2, most);
        Assert.InRange(limited, 2.5, 6); // 1.5 MB at 0.5 MB/s
        Assert.True(limited > free * 5, $"free {free}s, limited {limited}s");
        Assert.Equal(data, File.ReadAllBytes(dir + "2"));
    }

    [Fact]
    public async Task ManualTransfer_QueuesOnlyWhenTicked_UnderSaveAsName()
    {
        var (src, s) = await Pane("local");
        var (dst, d) = await Pane("ftp");
        File.WriteAllBytes(s + "m.bin", Data(5000));

        src.ManualTransferFile("", dst, "x", false);
        src.ManualTransferFile("m.bin", dst, "saved.bin", true);
        await Until(() => M.QueueItems.Count == 1);
        await Task.Delay(300);
        Assert.False(M.IsActive);
        Assert.Equal(TransferState.Queued, M.QueueItems[0].TransferState);

        M.StartProcess();
        await Ended(1);
        Assert.Equal(File.ReadAllBytes(s + "m.bin"), File.ReadAllBytes(d + "saved.bin"));
    }

    [Fact]
    public async Task LoadFile_FinishesOrIsCancelled()
    {
        var (server, dir) = FtpDir();
        File.WriteAllBytes(dir + "p.bin", Data(256 * 1024));
        TransferItem Item() => new()
        {
            SourceServer = server, TargetServer = Server.Local, SourceName = dir + "p.bin",
            TargetName = _files.Root + "/p.bin", TransferType = TransferType.Download, TransferState = TransferState.Transfering
        };

        Directory.CreateDirectory(_files.Root);
        var first = Item();
        Assert.True(await M.LoadFile(first) == TransferState.Finished, first.Error);
        Assert.Equal(File.ReadAllBytes(dir + "p.bin"), File.ReadAllBytes(_files.Root + "/p.bin"));

        Options.Setting.ServerToLocalSpeedLimit = 32;
        var item = Item();
        var load = M.LoadFile(item);
        await Until(() => item.Transferred > 0);
        item.Cancel();
        Assert.Equal(TransferState.Stopped, await load);
        Assert.Empty(M.SuccessItems);
    }
}
