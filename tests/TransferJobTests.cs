/*
 * Drives the whole app through its pages, as a user would, to test transfers: uploads, downloads,
 * server-to-server relays, existing-target prompts, the queue page and the done, failed and
 * skipped pages, and files shared into the app. Start boots the app with no retries and empty
 * transfer lists. Open, Select, Menu, Tap, Pick and Ask then act on views and popups: some click
 * controls, others use reflection to call a page's private handlers or read its private fields.
 * Each test waits on the counts of the transfer manager's lists with Device.Until before checking
 * the files on disk.
 */
using System.Reflection;
using Android;
using Android.Content;
using Microsoft.Maui.Controls;
using FTPRushCore;
using FTPRushCore.Models;
using FTPRushCore.Settings;
using FTPRushCore.Transfer;
using FTPRushMaui.Views;
using RGPopup.Maui.Services;
using CheckBox = FTPRushMaui.Controls.CheckBox;

namespace FTPRushMaui.Tests;

/// <summary>
/// xUnit runs the classes in one collection one after another, so tests that share Options.Setting
/// and the transfer manager's lists never overlap.
/// </summary>
[Collection("core-static")]
public class TransferJobTests
{
    /// <summary>
    /// Every call returns TransferManager.Instance(), so all tests count the same lists that the
    /// pages show.
    /// </summary>
    private static TransferManager M => TransferManager.Instance();

    // The app started with small retries and empty transfer lists; returns its two panes.
    private static (FileView First, FileView Second) Start(Action<string> prepare = null, Func<Intent> intent = null)
    {
        // The prepare callback and the intent are passed on to Device.Start unchanged; the share
        // test uses them to seed storage and to launch the app with files.
        Device.Start(prepare, intent: intent);
        Phone.Run(() =>
        {
            // With no retries and no delay, a failing item goes straight to the failed list, so
            // the failure checks do not have to wait for retries.
            Options.Setting.ConnectionRetryNum = 0;
            Options.Setting.ConnectionDelay = 0;
            // Removes what an earlier test left queued and clears the done lists, so every count
            // the tests wait for starts at zero.
            M.StopAndRemoveAll();
            M.SuccessItems.Clear();
            M.FailedItems.Clear();
            M.SkippedItems.Clear();
        });
        return (Device.Page<FileView>(PageType.First), Device.Page<FileView>(PageType.Second));
    }

    /// <summary>
    /// Waits for the login to end before the test goes on to open folders in that pane.
    /// </summary>
    private static void Login(Server server) => Phone.RunAsync(() => App.LoginServer(server)).Wait();

    // A new folder in the folder the pane shows, on disk at shown; the pane opens it.
    private static string Open(FileView page, string shown)
    {
        // "t" plus the first 8 of the Guid's 32 hex digits gives a name such as "t3f9a0c1b", new
        // for each run, so runs never see each other's files.
        string name = "t" + Guid.NewGuid().ToString("N")[..8], dir = Path.Combine(shown, name);
        Directory.CreateDirectory(dir);
        // The folder is made on disk under the path the pane shows, so a relative ChangeDir(name)
        // finds it.
        Phone.RunAsync(() => page.GetViewModel().ChangeDir(name)).Wait();
        return dir;
    }

    // Refreshes the pane, selects the named items as their check boxes would, then clicks a toolbar button.
    private static void Select(FileView page, string button, params string[] names)
    {
        // The refresh loads files the test has just written on disk; without it Items would lack
        // them and nothing would be selected.
        Phone.RunAsync(() => page.GetViewModel().Refresh()).Wait();
        Phone.Run(() =>
        {
            // Every item is set, so anything not named is unselected rather than left over from a
            // previous Select.
            foreach (var f in page.GetViewModel().Items) f.IsSelected = names.Contains(f.Name);
            // Updates the toolbar as a check-box tap would; the assert shows that the click below
            // will act rather than hit a disabled button.
            page.SetButtonState(true);
            Assert.True(Device.Find<Button>(page, button).IsEnabled);
        });
        Device.Click(page, button);
    }

    /// <summary>
    /// The local pane's folder under the device storage; files a download brings to the local pane
    /// land here.
    /// </summary>
    private static string Home => Device.Storage + "/FTPRush/Downloads";

    private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;

    /// <summary>
    /// Reads a private instance field by its name; a misspelt name makes GetField return null, and
    /// the call then throws.
    /// </summary>
    private static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, Hidden).GetValue(o);

    // Runs a menu item of a page as the action sheet would.
    private static void Menu(Page page, string item) => Phone.Run(() => Field<MenuItem>(page, item).Command.Execute(null));

    // A tap on item's row: a Grid bound to item, or (cell) the layout of a ViewCell bound to it.
    private static void Tap(Page page, object item, bool cell = false) => Phone.Run(() => page.GetType().GetMethod("OnItemClicked", Hidden)
        .Invoke(page, [cell ? new ViewCell { View = new StackLayout(), BindingContext = item }.View : new Grid { BindingContext = item }, EventArgs.Empty]));

    // Ticks the items' check boxes on a transfer list page, then clicks a toolbar button.
    private static void Pick(Page page, string button, params TransferItem[] items)
    {
        // The items are ticked and the page's private CheckBoxTapped is called with true, the same
        // path a real tick takes, so the page enables its buttons.
        Phone.Run(() =>
        {
            foreach (var i in items) i.IsSelected = true;
            page.GetType().GetMethod("CheckBoxTapped", Hidden).Invoke(page, [null, true]);
        });
        Device.Click(page, button);
    }

    // Answers the next AskActionPage: checks the radio (none: the default, overwrite) and "always", clicks button.
    private static AskActionPage Ask(string radio, string button = "ButtonOK", bool always = false)
    {
        // Fetches the prompt for the next item; with one transfer at a time, prompts come in the
        // order the items were queued.
        var page = Device.Popup<AskActionPage>();
        Phone.Run(() =>
        {
            // With radio null nothing is checked and the page's default answer, overwrite, is
            // used.
            if (radio != null) Device.Find<RadioBehavior>(page, radio).IsChecked = true;
            if (always) Device.Find<CheckBox>(page, "CheckBoxAlways").Tap();
        });
        Device.Click(page, button);
        // Waits until this page has left the popup stack, so the next Ask cannot get the same page
        // again.
        Device.Until(() => !PopupNavigation.Instance.PopupStack.Contains(page));
        return page;
    }

    [Fact]
    public void TransferUploadsDownloadsAndRelaysFoldersRecursively()
    {
        var (first, second) = Start();
        var (ftp, ftpRoot) = Servers.Ftp();
        var (sftp, sftpRoot) = Servers.Sftp();
        // The first pane shows the FTP server and the second shows this device, so a Transfer
        // click on either pane sends its selection to the other.
        Login(ftp);
        string remote = Open(first, ftpRoot), local = Open(second, Home);
        File.WriteAllBytes(local + "/a.bin", new byte[300000]);
        Directory.CreateDirectory(local + "/d/e");
        File.WriteAllText(local + "/d/e/f.txt", "f");
        File.WriteAllText(remote + "/down.txt", "down");
        Select(second, "Button_Transfer", "a.bin", "d");
        // a.bin and d/e/f.txt make two items: each file is one item and a folder adds none, so
        // this waits for 2.
        Device.Until(() => M.SuccessItems.Count == 2);
        Select(first, "Button_Transfer", "down.txt");
        Device.Until(() => M.SuccessItems.Count == 3);
        Assert.Equal(300000, new FileInfo(remote + "/a.bin").Length);
        Assert.Equal("f", File.ReadAllText(remote + "/d/e/f.txt"));
        Assert.Equal("down", File.ReadAllText(local + "/down.txt"));
        var item = Phone.Run(() => M.SuccessItems.First(i => i.Name == "a.bin"));
        // Percent 1 means the whole file went; the item is an upload because it went from the
        // device to the server.
        Assert.True(item.Percent == 1 && item.Speed > 0 && item.TransferType == TransferType.Upload);
        Assert.Contains(300000L.FormatBytes(), item.DisplaySpeedSizePercent);

        Login(sftp);
        string relay = Open(second, sftpRoot);
        // The FTP pane's a.bin and d now go straight to the SFTP pane, adding two more items for a
        // total of 5.
        Select(first, "Button_Transfer", "a.bin", "d");
        Device.Until(() => M.SuccessItems.Count == 5);
        Assert.Equal(300000, new FileInfo(relay + "/a.bin").Length);
        Assert.Equal("f", File.ReadAllText(relay + "/d/e/f.txt"));
        Assert.Empty(Phone.Errors);
    }

    [Fact]
    public void ExistingTargetAsks_OverwriteResumeRenameSkip_AlwaysHoldsForTheRun()
    {
        var (first, second) = Start();
        // One transfer at a time makes the items reach their prompts in order a1 to a8, which the
        // answers below follow.
        Options.Setting.TransferMaxNum = 1;
        var (ftp, ftpRoot) = Servers.Ftp();
        Login(ftp);
        string remote = Open(first, ftpRoot), local = Open(second, Home);
        for (int i = 1; i <= 8; i++)
        {
            File.WriteAllText($"{local}/a{i}", "new content " + i);
            // a2's target "new con" begins its source "new content 2", so a resume only has to add
            // the rest; a5's target is longer than its source.
            File.WriteAllText($"{remote}/a{i}", i == 2 ? "new con" : i == 5 ? "old, longer than the source" : "old");
        }
        void Rename(string name, string button)
        {
            var page = Device.Popup<RenamePage>();
            Device.Type(page, "NewNameEntry", name);
            Device.Click(page, button);
        }
        Select(second, "Button_Transfer", Enumerable.Range(1, 8).Select(i => "a" + i).ToArray());
        // a1 takes the default overwrite; the page names the existing target that it asks about.
        Assert.Equal(remote + "/a1", Device.Find<Label>(Ask(null), "LabelTargetName").Text);
        Ask("Resume");
        // a3 gets the new name a3-new, so the old a3 stays "old" and its content arrives under the
        // new name.
        Ask("Rename");
        Rename("a3-new", "ButtonOK");
        // a4 renamed onto a5, which exists too, then the second rename cancelled: skipped under its own name.
        Ask("Rename");
        Rename("a5", "ButtonOK");
        Ask("Rename");
        Rename("x", "ButtonCancel");
        // a5: a target not smaller than the source is written whole.
        Ask("Resume");
        // a6 is cancelled and skipped; then a7 is skipped with "always" checked, so a8 is skipped
        // without a prompt.
        Ask(null, "ButtonCancel");
        Ask("Skip", always: true);
        // Successes are a1, a2, a3 (as a3-new) and a5; skips are a4, a6, a7 and a8, four of each.
        Device.Until(() => M.SuccessItems.Count == 4 && M.SkippedItems.Count == 4);
        // No prompt is left open, which shows that "always" was not asked again for a8.
        Assert.Equal(0, Device.PopupCount);
        Assert.Equal(["new content 1", "new content 2", "old", "new content 3", "old", "new content 5", "old", "old", "old"],
            new[] { "a1", "a2", "a3", "a3-new", "a4", "a5", "a6", "a7", "a8" }.Select(f => File.ReadAllText($"{remote}/{f}")));
        // The skipped a4 keeps its own target name and not a5, the name it was renamed to.
        Assert.Equal(remote + "/a4", Phone.Run(() => M.SkippedItems.First(i => i.Name == "a4").TargetName));

        // A new run asks again; resume onto a WebDAV target (no append) writes the whole file.
        var (webDav, davRoot) = Servers.WebDav();
        Login(webDav);
        string dav = Open(second, davRoot);
        File.WriteAllText(dav + "/a1", "new");
        Select(first, "Button_Transfer", "a1");
        // The earlier "always" skip does not hold here; the new run asks again, and Resume is
        // answered.
        Ask("Resume");
        Device.Until(() => M.SuccessItems.Count == 5);
        // The whole source is written, not "new" with the rest added after it.
        Assert.Equal("new content 1", File.ReadAllText(dav + "/a1"));
    }

    [Fact]
    public void QueuedPageDeletesStopsShowsDetailsStartsAndClears()
    {
        var (first, second) = Start();
        var (ftp, ftpRoot) = Servers.Ftp();
        Login(ftp);
        string remote = Open(first, ftpRoot), local = Open(second, Home);
        foreach (var f in new[] { "q1", "q2", "q3", "q4" }) File.WriteAllBytes($"{local}/{f}", new byte[200000]);
        // A low speed limit keeps the uploads slow enough to be stopped, inspected and deleted
        // while they run.
        Options.Setting.LocalToServerSpeedLimit = 20;
        Select(second, "Button_Transfer", "q1", "q2", "q3");
        var queue = Device.Page<QueuedFilePage>(PageType.Transfer);
        var (q1, q2) = Phone.Run(() => (M.QueueItems[0], M.QueueItems[1]));
        // Waits until q1 and q2 both show progress, and q1's text shows its size, so both are
        // part-way when the queue is stopped.
        Device.Until(() => q1.Percent > 0 && q2.Percent > 0 && q1.Speed > 0 && q1.DisplaySpeedSizePercent.Contains(200000L.FormatBytes()));
        Menu(queue, "_stopProcess");
        // After the stop the manager is idle and every item is back in the queue as Queued, ready
        // to be started again.
        Device.Until(() => !M.IsActive && M.QueueItems.All(i => i.TransferState == TransferState.Queued));
        Tap(queue, q1);
        var detail = Device.Popup<TaskDetailPage>();
        Assert.Same(q1, detail.BindingContext);
        Device.Click(detail, "ButtonClose");
        Menu(queue, "_startProcess");
        // The stopped uploads left partial targets, so starting asks; Resume with "always" covers
        // the rest of the run.
        Ask("Resume", always: true);
        Device.Until(() => q2.TransferState == TransferState.Transfering);
        // q2 is deleted while it runs; its partial file stays on the server and it never reaches
        // the success list.
        Pick(queue, "Button_Delete", q2);
        // The speed limit is set back to 0 so that q1 and q3 finish within the wait.
        Options.Setting.LocalToServerSpeedLimit = 0;
        Device.Until(() => M.SuccessItems.Count == 2 && M.QueueItems.Count == 0);
        Assert.Equal([200000, 200000], new[] { "q1", "q3" }.Select(f => new FileInfo($"{remote}/{f}").Length));
        Assert.True(new FileInfo(remote + "/q2").Length < 200000);

        Options.Setting.LocalToServerSpeedLimit = 20;
        Select(second, "Button_Transfer", "q4");
        // Clearing the queue while q4 is still uploading empties it and stops the work.
        Menu(queue, "_clear");
        Device.Until(() => M.QueueItems.Count == 0 && !M.IsActive);
        // The pause gives a stray write time to show, so the checks below prove that q4 never
        // completed.
        Thread.Sleep(1000);
        Assert.NotEqual(200000, File.Exists(remote + "/q4") ? new FileInfo(remote + "/q4").Length : 0);
        Assert.Equal(2, M.SuccessItems.Count);
    }

    [Fact]
    public void DonePagesRetryResetDeleteAndShowDetails()
    {
        var (first, second) = Start();
        var (ftp, ftpRoot) = Servers.Ftp();
        Login(ftp);
        string remote = Open(first, ftpRoot), local = Open(second, Home);
        File.WriteAllText(local + "/f", "f");
        File.WriteAllText(local + "/s", "s");
        // Removing the remote folder makes the upload of f fail and land in the failed list.
        Directory.Delete(remote);
        Select(second, "Button_Transfer", "f");
        Device.Until(() => M.FailedItems.Count == 1);
        Directory.CreateDirectory(remote);
        Select(second, "Button_Transfer", "s");
        Device.Until(() => M.SuccessItems.Count == 1);
        // The done pages are private fields of the shell in the first window, read through
        // reflection.
        var app = Phone.Run(() => (AppShell)Application.Current.Windows[0].Page);
        var (done, failed, skipped) = (Field<SuccessfulTransferPage>(app, "_successfulTransferPage"),
            Field<FailedTransferPage>(app, "_failedTransferPage"), Field<SkippedTransferPage>(app, "_skippedTransferPage"));
        var (f, s) = Phone.Run(() => (M.FailedItems[0], M.SuccessItems[0]));
        Tap(failed, f);
        Assert.Same(f, Device.Popup<TaskDetailPage>().BindingContext);
        // A failed item carries its error text, which the detail popup shows.
        Assert.NotEmpty(f.Error);
        Device.Click(Device.Popup<TaskDetailPage>(), "ButtonClose");
        // With s gone from the server, its re-upload after reset meets no existing target and so
        // raises no prompt.
        File.Delete(remote + "/s");
        Pick(failed, "Button_Reset", f);
        Pick(done, "Button_Reset", s);
        // Both reset items leave their lists, upload again and end as successes: 2 in all, nothing
        // failed or queued.
        Device.Until(() => M.SuccessItems.Count == 2 && M.FailedItems.Count == 0 && M.QueueItems.Count == 0);
        Assert.Equal("fs", File.ReadAllText(remote + "/f") + File.ReadAllText(remote + "/s"));

        Select(second, "Button_Transfer", "s");
        // s now exists on the server, so the upload asks, and Skip moves it to the skipped list.
        Ask("Skip");
        Device.Until(() => M.SkippedItems.Count == 1);
        Pick(skipped, "Button_Reset", Phone.Run(() => M.SkippedItems[0]));
        // Resetting a skipped item runs it again, so the existing-target prompt comes back; the
        // default overwrite lets it succeed.
        Ask(null);
        Device.Until(() => M.SuccessItems.Count == 3 && M.SkippedItems.Count == 0);
        Pick(done, "Button_Delete", s);
        Assert.Equal(2, M.SuccessItems.Count);
        // Deleting from the done page removes that very item object from the success list.
        Assert.DoesNotContain(s, M.SuccessItems);
    }

    [Fact]
    public void SharedFilesAreCopiedIntoTheChosenLocalFolderOrUploaded_BackAndCancel()
    {
        var (ftp, ftpRoot) = Servers.Ftp();
        string sent = null, dir = "in" + Guid.NewGuid().ToString("N")[..8];
        Start(s =>
        {
            // Before the app starts, the FTP site is written to the config folder's site list, and
            // three files are placed outside the app's folders.
            File.WriteAllText(Directory.CreateDirectory(s + "/FTPRush/Config").FullName + "/site.json", Newtonsoft.Json.JsonConvert.SerializeObject(new[] { ftp }));
            sent = Directory.CreateDirectory(s + "/other").FullName;
            foreach (var f in new[] { "x", "y", "z" }) File.WriteAllText($"{sent}/{f}.txt", f);
        }, () => Phone.SendIntent(sent + "/x.txt"));
        string share = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + "/Share/";
        // Shared files are copied first into a Share folder inside the app's own data folder on
        // device storage.
        Assert.StartsWith(Device.Storage + "/Android/data/FTPRushMaui/", share);
        var targets = Device.Popup<SelectShareTargetView>();
        var servers = Phone.Run(() => ((ViewModels.ServersViewModel)targets.BindingContext).Items.ToList());
        // The target list shows this device first and then the configured FTP site.
        Assert.Equal([Server.Local.Name, ftp.Name], servers.Select(s => s.Name));
        Tap(targets, servers[0], true);
        var folder = Device.Popup<SelectShareTargetFileView>();
        Device.Until(() => folder.GetViewModel().IsConnected);
        Device.Click(folder, "ButtonCreate");
        var create = Device.Popup<CreateDirecotryPage>();
        Device.Type(create, "DirNameEntry", "in");
        Device.Click(create, "ButtonOK");
        Device.Until(() => folder.GetViewModel().Items.Any(f => f.Name == "in"));
        Tap(folder, Phone.Run(() => folder.GetViewModel().Items.First(f => f.Name == "in")), true);
        Device.Click(folder, "ButtonSelect");
        // Choosing a local folder copies the file without a transfer item; the popups close when
        // it is done.
        Device.Until(() => Device.PopupCount == 0);
        // x.txt, whose content is "x", is found both in the Share copy and in the new local folder
        // "in".
        Assert.Equal("xx", File.ReadAllText(share + "x.txt") + File.ReadAllText(Home + "/in/x.txt"));

        Directory.CreateDirectory($"{ftpRoot}/{dir}");
        Phone.Launch(Phone.SendIntent(sent + "/x.txt", sent + "/y.txt"));
        Tap(Device.Popup<SelectShareTargetView>(), servers[1], true);
        // Back from the folder picker returns to the target list, which the next tap uses again.
        Device.Click(Device.Popup<SelectShareTargetFileView>(), "ButtonBack");
        Tap(Device.Popup<SelectShareTargetView>(), servers[1], true);
        folder = Device.Popup<SelectShareTargetFileView>();
        // Waits until the picker is connected and is the only popup, so the tap below reaches this
        // picker.
        Device.Until(() => folder.GetViewModel().IsConnected && Device.PopupCount == 1);
        Tap(folder, Phone.Run(() => folder.GetViewModel().Items.First(f => f.Name == dir)), true);
        Device.Until(() => folder.GetViewModel().CurrentDir.EndsWith(dir + "/") && Device.PopupCount == 1);
        Device.Click(folder, "ButtonSelect");
        // A server target uploads both shared files as transfer items.
        Device.Until(() => M.SuccessItems.Count == 2);
        Assert.Equal("xy", File.ReadAllText($"{ftpRoot}/{dir}/x.txt") + File.ReadAllText($"{ftpRoot}/{dir}/y.txt"));

        // An open request for z.txt, with the URI from Phone.Serve, is handled like a share.
        Phone.Launch(new Intent(Intent.ActionView, Phone.Serve(sent + "/z.txt")));
        Device.Click(Device.Popup<SelectShareTargetView>(), "ButtonCancel");
        Device.Until(() => Device.PopupCount == 0);
        // Cancel keeps the copy in Share but puts nothing into the local folder.
        Assert.True(File.Exists(share + "z.txt") && !File.Exists(Home + "/z.txt"));
        Assert.Empty(Phone.Errors);
    }
}
