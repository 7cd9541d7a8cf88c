using Stopwatch = System.Diagnostics.Stopwatch;
using System.Reflection;
using Android;
using Android.Content;
using Microsoft.Maui.Controls;
using FTPRushCore.Settings;
using FTPRushCore.Transfer;
using FTPRushMaui.Views;
using FTPRushMaui.Views.Settings;

namespace FTPRushMaui.Tests;

/// <summary>The Options tab's jobs (settings, language, default action, about), remembered folder, back key, errors.</summary>
[Collection("core-static")]
public class OptionJobTests
{
    static readonly string[] Numbers = { "TIMEOUT", "DATATIMEOUT", "MAXRETRY", "DELAYTIME", "MAXTRANSFER", "SVR2LOCAL", "LOCAL2SVR", "SVR2SVR" };

    static SettingPage Page() => Device.Page<SettingPage>(PageType.Misc);

    static SettingItem Row(string id) => Phone.Run(() => Groups().SelectMany(g => g).First(i => i.Id == id));

    static IEnumerable<SettingGroup> Groups() => Phone.Run(() => Device.Find<ListView>(Page(), "MainList").ItemsSource.Cast<SettingGroup>());

    static void Tap(string id) => Phone.Run(() => Page().MainList_ItemTapped(null, new ItemTappedEventArgs(null, Row(id), 0)));

    static void Toggle(string id, bool on) => Phone.Run(() => Page().Switch_Toggled(new Switch { BindingContext = Row(id) }, new ToggledEventArgs(on)));

    // Answers the popup the last tap opened, then waits until it is gone and its caller has finished.
    static void Answer(Action<Element> fill)
    {
        var popup = Device.Popup<RGPopup.Maui.Pages.PopupPage>();
        Phone.Run(() => fill(popup));
        Device.ClickThenBack(popup, "ButtonOK");
        Device.Until(() => Device.PopupCount == 0);
        Phone.WaitIdle();
    }

    static void Number(string id, string text)
    {
        Tap(id);
        Answer(p => ((Entry)p.FindByName("entryNumber")).Text = text);
    }

    static void Pick(string id, string picker, int index)
    {
        Tap(id);
        Answer(p => ((Picker)p.FindByName(picker)).SelectedIndex = index);
    }

    // The local pane of the second tab, once it lists its home folder.
    static (FileView Pane, string Dir) Local()
    {
        var pane = Device.Page<FileView>(PageType.Second);
        Device.Until(() => pane.GetViewModel().CurrentDir != "");
        return (pane, Phone.Run(() => pane.GetViewModel().CurrentDir));
    }

    static void Refresh(FileView pane) => Phone.RunAsync(() => pane.GetViewModel().Refresh()).Wait();

    static object Private(object page, string name) => page.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(page);

    // A tap on a row of a file pane.
    static void TapFile(FileView pane, string name) => Phone.Run(() => typeof(FileView).GetMethod("OnItemClicked", BindingFlags.NonPublic | BindingFlags.Instance)
        .Invoke(pane, new object[] { new Grid { BindingContext = pane.GetViewModel().Items.First(f => f.Name == name) }, EventArgs.Empty }));

    [Fact]
    public void Settings_NumbersAndSwitches_SavedAndReadBackAtNextStart()
    {
        Device.Start();
        for (int i = 0; i < Numbers.Length; i++) Number(Numbers[i], (11 + i).ToString());
        Number("TIMEOUT", "12x");
        Tap("SSL_DATA");
        Tap("DIRECT_FXP");
        Toggle("REMEMBER_LOCAL", true);
        Toggle("REMEMBER_LOCAL", false);
        string Shown() => string.Join(",", Numbers.Select(id => Row(id).Detail)) + "|" + string.Join(",", new[] { "SSL_DATA", "DIRECT_FXP", "SSL_FXP", "REMEMBER_LOCAL" }.Select(id => Row(id).IsOn));
        const string expected = "11,12,13,14,15,16,17,18|False,True,False,False";
        Assert.Equal(expected, Shown());

        Device.Start(storage: Device.Storage);
        Assert.Equal(expected, Shown());
        Assert.Equal(17, Options.Setting.LocalToServerSpeedLimit);
    }

    [Fact]
    public void Settings_MaxTransfersSpeedLimitAndRetriesAct()
    {
        Device.Start();
        Number("MAXTRANSFER", "1");
        Number("LOCAL2SVR", "64");
        Number("MAXRETRY", "1");
        Number("DELAYTIME", "-1");
        var (pane, dir) = Local();
        Directory.CreateDirectory(dir + "dst");
        foreach (var n in new[] { "a.bin", "b.bin", "c.bin" }) File.WriteAllBytes(dir + n, new byte[64 * 1024]);
        var first = Device.Page<FileView>(PageType.First);
        Phone.Run(() => App.SetFirstPageMode(true));
        Device.Until(() => first.GetViewModel().CurrentDir == dir);
        Phone.RunAsync(() => first.GetViewModel().ChangeDir("dst")).Wait();
        Refresh(pane);
        var m = TransferManager.Instance();
        Phone.Run(() =>
        {
            m.StopAndRemoveAll();
            foreach (var f in pane.GetViewModel().Items) f.IsSelected = f.Name.EndsWith(".bin");
            pane.SetButtonState(true);
        });
        File.Delete(dir + "c.bin"); // gone after the listing: retried once (a negative delay waits nothing), then failed

        var sw = Stopwatch.StartNew();
        Device.Click(pane, "Button_Transfer");
        var items = Phone.Run(() => m.QueueItems.ToList());
        int most = 0;
        Device.Until(() =>
        {
            most = Math.Max(most, items.Count(i => i.TransferState == TransferState.Transfering));
            return items.All(i => i.TransferState is TransferState.Finished or TransferState.Failed) && !m.IsActive;
        });
        Assert.Equal(3, items.Count);
        Assert.Equal((TransferState.Failed, 1), items.Where(i => i.Name == "c.bin").Select(i => (i.TransferState, i.RetryCount)).Single());
        Assert.Equal(1, most);
        Assert.InRange(sw.Elapsed.TotalSeconds, 1.2, 10); // 128 KB at 64 KB/s, the first chunk at once
        Assert.Equal(64 * 1024, new FileInfo(dir + "dst/b.bin").Length);
    }

    [Fact]
    public void Language_ChangesEveryPage_AndStaysAfterRestart()
    {
        List<string> Texts(AppShell shell)
        {
            Phone.Run(() => MessagePage.ShowMessage("", ""));
            var msg = Device.Popup<MessagePage>();
            var texts = Phone.Run(() => shell.Items[0].Items.SelectMany(t => t.Items.Select(c => c.Title).Prepend(t.Title))
                .Concat(Groups().Where(g => g.Title != "FTP").SelectMany(g => g.Select(i => i.Title).Prepend(g.Title)))
                .Append(((MenuItem)Private(Device.Page<FileView>(PageType.First), "_refresh")).Text)
                .Append(((MenuItem)Private(Device.Page<QueuedFilePage>(PageType.Transfer), "_clear")).Text)
                .Append(((Button)msg.FindByName("CancelButton")).Text).ToList());
            Device.Click(msg, "CancelButton");
            Device.Until(() => Device.PopupCount == 0);
            return texts;
        }
        var shell = Device.Start();
        var english = Texts(shell);

        Pick("LANG", "PickerLanguage", 1);
        var chosen = Texts(shell);
        Assert.All(english.Zip(chosen), p => Assert.NotEqual(p.First, p.Second));
        Assert.Equal("简体中文", Options.Setting.Lang);
        Assert.Equal(Options.Lang[L.Options], Phone.Run(() => Device.Page<SettingPage>(PageType.Misc).Title));

        Assert.Equal(chosen, Texts(Device.Start(storage: Device.Storage)));
    }

    [Fact]
    public void DefaultAction_OpensOrSharesTappedLocalFile()
    {
        Device.Start();
        var (pane, dir) = Local();
        File.WriteAllText(dir + "a.txt", "hi");
        Refresh(pane);
        foreach (var (index, action, shown) in new[] { (1, Intent.ActionView, L.ACTION_ADD), (2, Intent.ActionSend, L.ACTION_TRANSFER) })
        {
            Phone.StartedIntents.Clear();
            Pick("ACTION", "PickerAction", index);
            Assert.Equal(Options.Lang[shown], Row("ACTION").Detail);
            TapFile(pane, "a.txt");
            Device.Until(() => Phone.StartedIntents.Count == 1);
            var intent = Phone.StartedIntents[0];
            Assert.Equal(action, intent.Action);
            var uri = intent.Data ?? (Android.Net.Uri)intent.GetParcelableExtra(Intent.ExtraStream);
            Assert.Equal("hi", new StreamReader(new ContentResolver().OpenInputStream(uri)).ReadToEnd());
        }
    }

    [Fact]
    public void About_WebSiteAndSupportAskTheDeviceToOpenThem()
    {
        Device.Start();
        Tap("WEBSITE");
        Tap("SUPPORT");
        Device.Until(() => Phone.StartedIntents.Count == 2);
        Assert.Equal(new[] { Intent.ActionView + " " + Row("WEBSITE").Detail, Intent.ActionView + " mailto:" + Row("SUPPORT").Detail },
            Phone.StartedIntents.Select(i => i.Action + " " + i.Data));
    }

    [Fact]
    public void RememberLocalFolder_LocalPaneReopensInTheFolderItShowed()
    {
        Device.Start();
        Toggle("REMEMBER_LOCAL", true);
        var (pane, home) = Local();
        Directory.CreateDirectory(home + "keep");
        Refresh(pane);
        TapFile(pane, "keep");
        Device.Until(() => Device.Find<Label>(pane, "label").Text == home + "keep/");
        Phone.Sleep();

        Device.Start(storage: Device.Storage);
        pane = Device.Page<FileView>(PageType.Second);
        Device.Until(() => Device.Find<Label>(pane, "label").Text == home + "keep/");
    }

    [Fact]
    public void BackKey_FilePagesAndOptionsGoToServers_PopupsAsTheirCodeSays()
    {
        var shell = Device.Start();
        foreach (var id in new[] { PageType.First, PageType.Second, PageType.Misc })
        {
            Phone.Run(() => App.SetActivePage(id));
            Phone.Back();
            Assert.Same(Device.Page<ServersPage>(PageType.Server), Phone.Run(() => shell.CurrentPage));
        }

        // The number popup closes and keeps the old value; the language popup stays until OK.
        Tap("TIMEOUT");
        Device.Type(Device.Popup<SettingNumberPage>(), "entryNumber", "99");
        Phone.Back();
        Device.Until(() => Device.PopupCount == 0);
        Phone.WaitIdle();
        Assert.Equal("30", Row("TIMEOUT").Detail);
        Tap("LANG");
        Device.Popup<SettingLanguagePage>();
        Phone.Back();
        Phone.WaitIdle();
        Assert.Equal(1, Device.PopupCount);
        Assert.False(Phone.Run(() => Phone.Activity.IsFinishing));
    }

    [Fact]
    public void Errors_FailureShowsMessagePageWithTheReason()
    {
        Device.Start();
        var (pane, dir) = Local();
        File.WriteAllText(dir + "taken", "");
        Phone.Run(() => ((MenuItem)Private(pane, "_createDir")).Command.Execute(null));
        var ask = Device.Popup<CreateDirecotryPage>();
        Device.Type(ask, "DirNameEntry", "taken");
        Device.Click(ask, "ButtonOK");
        var msg = Device.Popup<MessagePage>();
        Assert.Equal(Options.Lang[L.Error], Device.Find<Label>(msg, "title").Text);
        Assert.Contains("taken", Device.Find<Label>(msg, "text").Text);
    }
}
