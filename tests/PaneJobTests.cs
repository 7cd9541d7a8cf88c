using System.Reflection;
using Android;
using Microsoft.Maui.Controls;
using FTPRushCore.Models;
using FTPRushCore.Settings;
using FTPRushCore.Transfer;
using FTPRushMaui.Views;
using RGPopup.Maui.Services;
using CheckBox = FTPRushMaui.Controls.CheckBox;

namespace FTPRushMaui.Tests;

/// <summary>What a user does on a file pane: browse and sort, create, delete, rename, switch and disconnect, manual transfer, upload or import, open.</summary>
[Collection("core-static")]
public class PaneJobTests
{
    const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;

    static FileView Local => Device.Page<FileView>(PageType.Second);

    static string Dir(FileView v) => Phone.Run(() => v.GetViewModel().CurrentDir);

    static List<string> Names(FileView v) => Phone.Run(() => v.GetViewModel().Items.Select(i => i.Name).ToList());

    // A pane menu item, as the action sheet runs it.
    static void Menu(FileView v, string item) => Phone.Run(() => ((MenuItem)typeof(FileView).GetField(item, Hidden).GetValue(v)).Command.Execute(null));

    static void Tap(FileView v, string name) => Phone.Run(() => typeof(FileView).GetMethod("OnItemClicked", Hidden)
        .Invoke(v, [new Grid { BindingContext = v.GetViewModel().Items.First(i => i.Name == name) }, EventArgs.Empty]));

    // Ticks the items' check boxes.
    static void Select(FileView v, params string[] names) => Phone.Run(() =>
    {
        foreach (var n in names) v.GetViewModel().Items.First(i => i.Name == n).IsSelected = true;
        typeof(FileView).GetMethod("CheckBoxTapped", Hidden).Invoke(v, [null, true]);
    });

    static void Reload(FileView v) => Phone.RunAsync(() => v.GetViewModel().Refresh()).Wait();

    // Connects through the app and returns the pane that shows the server.
    static FileView Connect(Server s)
    {
        Phone.RunAsync(() => App.LoginServer(s)).Wait();
        Device.Until(() => Device.PopupCount == 0);
        return Phone.Run(() => new[] { PageType.First, PageType.Second }.Select(p => (FileView)App.GetPage(p))
            .First(v => !v.IsLocalMode() && v.GetViewModel().IsConnected && v.GetViewModel().Server.Port == s.Port));
    }

    static string Id() => Guid.NewGuid().ToString("N")[..8];

    // A quick second tap opens a second dialog over the first: the second is cancelled, the first returned.
    static T OpenTwice<T>(FileView v, string item) where T : RGPopup.Maui.Pages.PopupPage
    {
        Menu(v, item);
        Menu(v, item);
        Device.Until(() => Device.PopupCount == 2);
        var first = Phone.Run(() => (T)PopupNavigation.Instance.PopupStack[0]);
        Device.Click(Device.Popup<T>(), "ButtonCancel");
        return first;
    }

    [Fact]
    public void BrowseFollowsTapsHomeRefreshAndSort()
    {
        Device.Start(s =>
        {
            string h = s + "/FTPRush/Downloads/";
            Directory.CreateDirectory(h + "sub");
            File.WriteAllText(h + "sub/in.txt", "x");
            File.WriteAllText(h + "a.txt", "aaa");
            File.WriteAllText(h + "b.txt", "bbbbb");
        });
        var v = Local;
        Device.Until(() => Names(v).Contains("sub"));
        string home = Dir(v);
        var label = Device.Find<Label>(v, "label");
        Tap(v, "sub");
        Device.Until(() => label.Text == home + "sub/");
        Assert.Equal(["..", "in.txt"], Names(v));
        Tap(v, "..");
        Device.Until(() => label.Text == home);
        Tap(v, "sub");
        Device.Until(() => Dir(v) == home + "sub/");
        Menu(v, "_returnHome");
        Device.Until(() => label.Text == home);
        File.WriteAllText(home + "d.txt", "dd");
        Phone.Run(() => v.RefreshCommand.Execute(null));
        Device.Until(() => Names(v).Contains("d.txt"));

        // Each of two dialogs answers its own caller.
        var sort = OpenTwice<SortPage>(v, "_sort");
        Phone.Run(() => ((RadioBehavior)sort.FindByName("Descending")).IsChecked = ((RadioBehavior)sort.FindByName("BySize")).IsChecked = true);
        Device.ClickThenBack(sort, "ButtonOK");
        Device.Until(() => Names(v).SequenceEqual(["..", "sub", "b.txt", "a.txt", "d.txt"]));
        Device.Start(storage: Device.Storage);
        v = Local;
        Device.Until(() => Names(v).SequenceEqual(["..", "sub", "b.txt", "a.txt", "d.txt"]));

        // A folder removed on the server after the listing: the reason is shown and the pane stays (vsftpd lists it as empty).
        var (ftp, root) = Servers.Ftp();
        var remote = Connect(ftp);
        string gone = "gone" + Id();
        Directory.CreateDirectory(root + "/" + gone);
        Reload(remote);
        Directory.Delete(root + "/" + gone);
        Tap(remote, gone);
        Assert.Contains(gone, Device.Find<Label>(Device.Popup<MessagePage>(), "text").Text);
        Assert.Equal(root + "/", Dir(remote));
    }

    [Fact]
    public void CreateFolderLocallyAndOnEachProtocol_CancelMakesNothing()
    {
        Device.Start();
        void Create(FileView v, string dir)
        {
            string name = "new" + Id();
            Menu(v, "_createDir");
            var page = Device.Popup<CreateDirecotryPage>();
            Device.Type(page, "DirNameEntry", name);
            Device.ClickThenBack(page, "ButtonOK");
            Device.Until(() => Names(v).Contains(name));
            Assert.True(Directory.Exists(dir + name));
        }
        Create(Local, Dir(Local));
        foreach (var (server, root) in new[] { Servers.Ftp(), Servers.Sftp(), Servers.WebDav() })
            Create(Connect(server), root + "/");

        // A second dialog over the first, cancelled: the first still makes its folder.
        var local = Local;
        var first = OpenTwice<CreateDirecotryPage>(local, "_createDir");
        string made = "new" + Id();
        Device.Type(first, "DirNameEntry", made);
        Device.Click(first, "ButtonOK");
        Device.Until(() => Names(local).Contains(made));

        var before = Directory.GetDirectories(Dir(local));
        Menu(local, "_createDir");
        Device.ClickThenBack(Device.Popup<CreateDirecotryPage>(), "ButtonCancel");
        Phone.WaitIdle();
        Assert.Equal(before, Directory.GetDirectories(Dir(local)));
        Assert.Equal(0, Device.PopupCount);
    }

    [Fact]
    public void DeleteRemovesFilesAndFoldersWithContents()
    {
        Device.Start();
        var (ftp, root) = Servers.Ftp();
        foreach (var (v, dir) in new[] { (Connect(ftp), root + "/"), (Local, Dir(Local)) })
        {
            string d = "del" + Id(), f = d + ".txt";
            Directory.CreateDirectory(dir + d + "/in");
            File.WriteAllText(dir + d + "/in/x.txt", "x");
            File.WriteAllText(dir + f, "f");
            Reload(v);
            Select(v, d, f);
            Device.Click(v, "Button_Delete");
            Device.Until(() => !Names(v).Contains(d) && !Names(v).Contains(f));
            Assert.False(Directory.Exists(dir + d) || File.Exists(dir + f));
        }
        Assert.Empty(Phone.Errors);
    }

    [Fact]
    public void RenameRenames_UnchangedOrCancelDoesNothing()
    {
        Device.Start();
        var (ftp, root) = Servers.Ftp();
        void RenameTo(FileView v, string name, string text, string button = "ButtonOK")
        {
            Select(v, name);
            Device.Click(v, "Button_Rename");
            var page = Device.Popup<RenamePage>();
            if (text != null) Device.Type(page, "NewNameEntry", text);
            Device.ClickThenBack(page, button);
            Device.Until(() => Device.PopupCount == 0 && !v.GetViewModel().IsActioning);
        }
        foreach (var (v, dir) in new[] { (Connect(ftp), root + "/"), (Local, Dir(Local)) })
        {
            string old = "ren" + Id() + ".txt", name = "renamed-" + old;
            File.WriteAllText(dir + old, "r");
            Reload(v);
            RenameTo(v, old, name);
            Device.Until(() => Names(v).Contains(name) && !Names(v).Contains(old));
            Assert.True(File.Exists(dir + name) && !File.Exists(dir + old));
        }
        var local = Local;
        var before = Names(local);
        RenameTo(local, before.Last(), null);
        RenameTo(local, before.Last(), "other.txt", "ButtonCancel");
        Phone.WaitIdle();
        Assert.Equal(before, Names(local));
        Assert.Equal(before.Skip(1), Directory.GetFiles(Dir(local)).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void SwitchAndDisconnectFollowInListAndTitle()
    {
        var shell = Device.Start();
        var (ftp, _) = Servers.Ftp();
        var v = Connect(ftp);
        string Tab() => shell.Items[0].Items[1].Title;
        Device.Until(() => Tab() == ftp.Name);
        Menu(v, "_switchToLocal");
        Device.Until(() => v.IsLocalMode() && Tab() == Options.Lang[L.LocalFile]);
        Assert.Equal(Phone.Run(() => v.GetLocalViewModel().CurrentDir), Device.Find<Label>(v, "label").Text);
        Menu(v, "_switchToRemote");
        Device.Until(() => !v.IsLocalMode() && Tab() == ftp.Name);
        Menu(v, "_disconnect");
        Device.Until(() => !v.GetViewModel().IsConnected && Tab() == Options.Lang[L.RemoteFiles]);
        Assert.Empty(Names(v));
        Assert.Equal("", Device.Find<Label>(v, "label").Text);
    }

    [Fact]
    public void ManualTransferSendsTheNamedFile_QueueOnlyWhenTicked_EmptyNameDoesNothing()
    {
        Device.Start();
        var tm = TransferManager.Instance();
        Phone.Run(() => { tm.StopAndRemoveAll(); tm.SuccessItems.Clear(); });
        var (ftp, root) = Servers.Ftp();
        Connect(ftp);
        var local = Local;
        string name = "man" + Id() + ".txt";
        File.WriteAllText(Dir(local) + name, "manual");
        void Send(string file, string saveAs, bool queue)
        {
            Menu(local, "_manualTransfer");
            var page = Device.Popup<ManualTransferPage>();
            Device.Type(page, "entryFileName", file);
            if (queue) Phone.Run(() => ((CheckBox)page.FindByName("checkBoxQueue")).Tap());
            if (saveAs != null)
            {
                Phone.Run(() => ((CheckBox)page.FindByName("checkBoxRename")).Tap());
                Device.Type(page, "entryNewName", saveAs);
            }
            Device.ClickThenBack(page, "ButtonOK");
            Device.Until(() => Device.PopupCount == 0);
        }
        Send(name, "saved-" + name, false);
        Device.Until(() => tm.SuccessItems.Count == 1);
        Assert.Equal("manual", File.ReadAllText(root + "/saved-" + name));
        Send(name, null, true);
        Send("", null, false);
        Phone.WaitIdle();
        var queued = Phone.Run(() => tm.QueueItems.Single());
        Assert.Equal((TransferState.Queued, root + "/" + name), (queued.TransferState, queued.TargetName));
        Assert.False(File.Exists(root + "/" + name));
        Phone.Run(() => tm.StopAndRemoveAll());
    }

    [Fact]
    public void PickedFilesAreUploadedOrImported()
    {
        Device.Start();
        var (ftp, root) = Servers.Ftp();
        var remote = Connect(ftp);
        var local = Local;
        foreach (var (v, item, dir) in new[] { (remote, "_uploadPhoto", root + "/"), (remote, "_uploadFile", root + "/"), (local, "_importPhoto", Dir(local)), (local, "_importFile", Dir(local)) })
        {
            string file = Path.Combine(Device.Storage, item + Id() + ".jpg");
            File.WriteAllText(file, item);
            Phone.QueuePickedFiles(file);
            Menu(v, item);
            Device.Until(() => File.Exists(dir + Path.GetFileName(file)));
            Assert.Equal(item, File.ReadAllText(dir + Path.GetFileName(file)));
        }
        Device.Until(() => Names(local).Count(n => n.StartsWith("_import")) == 2);
        var before = Names(local);
        Menu(local, "_importFile");
        Phone.WaitIdle();
        Assert.Equal(before, Names(local));
    }

    [Fact]
    public void TappedFilesOpenOrShare_RemoteFilesAreDownloadedFirst_CancelStops()
    {
        Device.Start();
        var (ftp, root) = Servers.Ftp();
        var remote = Connect(ftp);
        var local = Local;
        string name = "open" + Id() + ".txt", big = "big" + name;
        File.WriteAllText(Dir(local) + name, "local");
        File.WriteAllText(root + "/" + name, "remote");
        File.WriteAllBytes(root + "/" + big, new byte[1 << 20]);
        Reload(local);
        Reload(remote);
        int Sent(string action) => Phone.StartedIntents.Count(i => i.Action == action);

        Options.Setting.DefaultActionType = ActionType.Transfer;
        Tap(local, name);
        Device.Until(() => Sent(Android.Content.Intent.ActionSend) == 1);
        Options.Setting.DefaultActionType = ActionType.InAppLocalPreview;
        Tap(local, name);
        Device.Until(() => Sent(Android.Content.Intent.ActionView) == 1);
        Tap(remote, name);
        Device.Until(() => Sent(Android.Content.Intent.ActionView) == 2);
        Assert.Equal("remote", File.ReadAllText(Dir(local) + name));

        Options.Setting.ServerToLocalSpeedLimit = 64;
        Tap(remote, big);
        var loading = Device.Popup<LoadingPage>();
        Device.Click(loading, "CancelButton");
        var item = Phone.Run(() => (TransferItem)loading.BindingContext);
        Device.Until(() => item.TransferState == TransferState.Stopped);
        Phone.WaitIdle();
        Assert.Equal(2, Sent(Android.Content.Intent.ActionView));
        Assert.Equal(0, Device.PopupCount);

        // A file removed on the server after the listing: the reason is shown once the loading popup is gone.
        File.Delete(root + "/" + name);
        Options.Setting.ConnectionRetryNum = 0;
        Tap(remote, name);
        Assert.Contains(name, Device.Find<Label>(Device.Popup<MessagePage>(), "text").Text);
        Assert.Equal(1, Device.PopupCount);
        Assert.Equal(2, Sent(Android.Content.Intent.ActionView));
    }
}
