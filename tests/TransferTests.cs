/*
 * Tests the transfer manager and the pane view model's transfer calls without the app, on this
 * device and on real servers. The constructor sets no retries, waits until the manager is idle and
 * empties its lists. Pane opens each side in a new folder. Tests queue items through the view
 * model or the manager and poll with Until or Ended before comparing the bytes on disk.
 */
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
public class TransferTests : CoreTests
{
    // Made off any context when first: the lists then change inline (tests have no main thread).
    private readonly TransferManager M = Task.Run(TransferManager.Instance).Result;

    public TransferTests()
    {
        Options.Setting.ConnectionRetryNum = 0;
        Options.Setting.ConnectionDelay = 0;
        M.StopAndRemoveAll();
        // Stopping can finish after the call returns, so this waits until a run left by an earlier
        // test has ended before the lists are cleared.
        Until(() => M.QueueItems.Count == 0 && !M.IsActive).Wait();
        M.SuccessItems.Clear();
        M.FailedItems.Clear();
        M.SkippedItems.Clear();
    }

    public override void Dispose()
    {
        M.StopAndRemoveAll();
        base.Dispose();
    }

    private static async Task Until(Func<bool> done, int seconds = 60)
    {
        // Polls every 50 ms; the assert fails the test once the limit passes without done becoming
        // true.
        for (var sw = Stopwatch.StartNew(); !done(); await Task.Delay(50))
            Assert.True(sw.Elapsed.TotalSeconds < seconds, "timed out");
    }

    /// <summary>
    /// Counts items in any of the three end lists, and also needs the manager to be idle.
    /// </summary>
    private Task Ended(int n) => Until(() => M.SuccessItems.Count + M.FailedItems.Count + M.SkippedItems.Count >= n && !M.IsActive);

    private static byte[] Data(int n)
    {
        var b = new byte[n];
        // Random bytes make a misplaced or missing block show up in the byte comparison, which
        // zeros would not.
        Random.Shared.NextBytes(b);
        return b;
    }

    // A pane opened in a new empty folder, and that folder's path on this machine.
    private async Task<(FileViewModel Vm, string Disk)> Pane(string kind)
    {
        var (vm, home) = await Open(kind);
        string w = "t" + Guid.NewGuid().ToString("N")[..8];
        // home ends in "/", so home + w is the new folder; the returned path also ends in "/", so
        // callers just add relative names.
        Directory.CreateDirectory(home + w);
        Assert.True(await vm.ChangeDir(w));
        return (vm, home + w + "/");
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
    public async Task FileAndFolderTree_ArriveByteEqual(string from, string to, bool fxp)
    {
        // DirectFXP is set only for the FTP to FTPES case; every other pair runs with it off.
        Options.Setting.DirectFXP = fxp;
        var (src, s) = await Pane(from);
        var (dst, d) = await Pane(to);
        string[] files = ["a.bin", "tree/x.bin", "tree/sub/y.bin"];
        Directory.CreateDirectory(s + "tree/sub");
        Directory.CreateDirectory(s + "tree/empty");
        // File i gets 300,000 − i × 100,000 random bytes: 300,000, 200,000 and 100,000.
        foreach (var (f, i) in files.Select((f, i) => (f, i))) File.WriteAllBytes(s + f, Data(300_000 - i * 100_000));

        src.TransferFile("a.bin", dst, null, false);
        await src.TraverseDir(["tree/"], dst, null, false);
        await Ended(3);

        Assert.True(M.SuccessItems.Count == 3, string.Join("; ", M.FailedItems.Select(i => i.Error).Concat(_gui.Messages)));
        Assert.True(M.SuccessItems.All(i => i.Percent == 1 && i.Transferred == i.Size && i.Size > 0 && i.Speed > 0));
        foreach (var f in files) Assert.Equal(File.ReadAllBytes(s + f), File.ReadAllBytes(d + f));
        // The empty folder has no item of its own but is still made on the target.
        Assert.True(Directory.Exists(d + "tree/empty"));
        Assert.Contains(dst.CurrentDir, _gui.Resets);
        Assert.Contains(dst.CurrentDir + "tree/sub/", _gui.Resets);
    }

    [Fact]
    public async Task FailingItem_RetriedThenFailed_ResetFinishes()
    {
        // Two retries with a delay of 1 make three tries; the run must take 2 to 10 seconds.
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
        // The new 2,000-byte source goes over the earlier copy, since TestGui answers an
        // existing-target prompt with overwrite.
        M.ResetSuccessfulItemRange([item]);
        await Until(() => M.SuccessItems.Count == 1 && !M.IsActive && item.TransferState == TransferState.Finished);
        Assert.Equal(File.ReadAllBytes(src), File.ReadAllBytes(dst));
    }
}
