/*
 * Drives the app's server list page and its popups end to end. Each test writes site.json into the
 * device storage and starts the app, then clicks, types and invokes handlers. It checks both what
 * the pages show and what the app saves. Page reads go through Phone.Run, and waits poll with
 * Device.Until because saving and connecting complete later. The connection tests use the real
 * servers from Servers and mark each root with home-mark.txt, so a pane's listing proves it
 * reached that server's home.
 */
using System.Net.Sockets;
using System.Reflection;
using Android;
using Microsoft.Maui.Controls;
using FTPRushCore.Models;
using FTPRushCore.Settings;
using FTPRushMaui.ViewModels;
using FTPRushMaui.Views;
using Newtonsoft.Json;
using RGPopup.Maui.Services;

namespace FTPRushMaui.Tests;

[Collection("core-static")]
public class ServerJobTests
{
    /// <summary>
    /// The file the app saves its server list to, read back by Saved and by the assertions on its
    /// contents.
    /// </summary>
    static string SiteJson => Path.Combine(Device.Storage, "FTPRush/Config/site.json");

    // Starts the app with these servers in site.json (none: no file).
    static ServersPage Start(params Server[] servers)
    {
        // The callback gets the storage folder before the app starts, so site.json is already in
        // place when the list loads.
        Device.Start(s =>
        {
            // Leaving the file absent is the case where the list shows the Demo entry.
            if (servers.Length == 0) return;
            Directory.CreateDirectory(s + "/FTPRush/Config");
            File.WriteAllText(s + "/FTPRush/Config/site.json", JsonConvert.SerializeObject(servers));
        });
        return Device.Page<ServersPage>(PageType.Server);
    }

    // Waits until site.json holds a list that satisfies done.
    static List<Server> Saved(Func<List<Server>, bool> done)
    {
        // Stays null until a read succeeds, and a file holding only "null" also keeps the wait
        // going.
        List<Server> list = null;
        Device.Until(() =>
        {
            // A missing or half-written file throws, and the wait simply polls again.
            try { list = JsonConvert.DeserializeObject<List<Server>>(File.ReadAllText(SiteJson)); }
            catch (Exception e) when (e is IOException or JsonException) { }
            return list != null && done(list);
        });
        return list;
    }

    // Runs a private event handler as the tapped view would.
    static void Tap(object page, string handler, object sender, object args = null) => Phone.Run(() =>
        page.GetType().GetMethod(handler, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Invoke(page, new[] { sender, args ?? EventArgs.Empty }));

    /// <summary>
    /// The list page's data as bound to its CollectionView, not the saved file.
    /// </summary>
    static List<Server> Items(ServersPage page) => Phone.Run(() => ((IEnumerable<Server>)Device.Find<CollectionView>(page, "ServerListView").ItemsSource).ToList());

    static ServerDetailsPage Add(ServersPage page)
    {
        // A null sender is enough for the add handler, which opens a ServerDetailsPage popup.
        Phone.Run(() => page.OnAddButtonClicked(null, EventArgs.Empty));
        return Device.Popup<ServerDetailsPage>();
    }

    static string Text(Element page, string name) => Phone.Run(() => ((Entry)page.FindByName(name)).Text);

    [Fact]
    public void ServerListShowsSiteJson_DemoWhenNone()
    {
        // With no site.json, the list holds just the Demo entry.
        Assert.Equal(new[] { "Demo" }, Items(Start()).Select(s => s.Name));
        var page = Start(new Server { Name = "a", Host = "h1" }, new Server { Name = "b", Host = "h2", Protocol = ServerProtocol.SFTP, Port = 22 });
        // An unset FTP port shows as 21 in DisplayText, while the SFTP entry keeps its given 22.
        Assert.Equal(new[] { "a ftp://h1:21", "b sftp://h2:22" }, Items(page).Select(s => s.Name + " " + s.DisplayText));

        // An unreadable site.json shows the reason and is kept; no demo entry stands in for it.
        Device.Start(s => { Directory.CreateDirectory(s + "/FTPRush/Config"); File.WriteAllText(s + "/FTPRush/Config/site.json", "[{"); });
        // The parse error is reported in a MessagePage before the list is checked.
        Device.Popup<MessagePage>();
        Assert.Empty(Items(Device.Page<ServersPage>(PageType.Server)));
        // The broken file is left byte for byte as written.
        Assert.Equal("[{", File.ReadAllText(SiteJson));
    }

    [Fact]
    public void AddServer_SavedToSiteJson_UrlHostFillsFields_EmptyFieldShowsMessage()
    {
        var page = Start();
        // Name left untouched, host left untouched, port cleared: each shows a message and saves nothing.
        foreach (var typed in new[] { new[] { "entryHost", "h" }, new[] { "entryName", "n" }, new[] { "entryName", "n", "entryHost", "h", "entryPort", "" } })
        {
            // The cases are host only, name only, and name and host with the port cleared, and
            // each must be refused.
            var bad = Add(page);
            for (int i = 0; i < typed.Length; i += 2) Device.Type(bad, typed[i], typed[i + 1]);
            Device.Click(bad, "ButtonOK");
            Device.Popup<MessagePage>();
            // Clears every popup so the next Add starts from an empty popup stack.
            Phone.Run(() => PopupNavigation.Instance.PopupStack.ToList().ForEach(p => PopupNavigation.Instance.RemovePageAsync(p)));
        }
        // No refused form wrote a file.
        Assert.False(File.Exists(SiteJson));

        // The typed port stays after the protocol and encryption pickers are set from the scheme.
        foreach (var (url, port) in new[] { ("ftp", 2121), ("ftps", 2990), ("ftpes", 2122), ("https", 8443) })
        {
            var form = Add(page);
            Device.Type(form, "entryName", url);
            Device.Type(form, "entryHost", $"{url}://bob:secret@example.test:{port}");
            Device.Click(form, "ButtonOK");
            // Assert.Single also proves that a save added one entry rather than repeating one.
            var s = Assert.Single(Saved(l => l.Any(s => s.Name == url)), s => s.Name == url);
            // The host is cut out of the URL, the credentials move to their own fields, and
            // DisplayText rebuilds the URL without them.
            Assert.Equal(("example.test", $"{url}://example.test:{port}", "bob", "secret"), (s.Host, s.DisplayText, s.Username, s.Password));
            // The form's fields are rewritten from the parsed URL.
            Assert.Equal(new[] { "example.test", port.ToString(), "bob", "secret" }, new[] { "entryHost", "entryPort", "entryUser", "entryPass" }.Select(n => Text(form, n)));
            // OK closes the form once the entry is valid.
            Assert.Equal(0, Device.PopupCount);
            Assert.Contains(Items(page), i => i.Name == url);
        }
    }

    [Fact]
    public void EditAndDeleteSelected_SelectAllUnselectCancelSetTheToolbar()
    {
        var page = Start(new Server { Name = "a", Host = "h1" }, new Server { Name = "b", Host = "h2" }, new Server { Name = "c", Host = "h3" });
        var items = Items(page);
        // Toolbar: shown, Select's label, Edit and Delete enabled.
        string Bar() => Phone.Run(() => $"{page.IsToolbarVisible()} {Device.Find<Button>(page, "Button_Select").Text} {Device.Find<Button>(page, "Button_Edit").IsEnabled} {Device.Find<Button>(page, "Button_Delete").IsEnabled}");
        // The checkbox is set first, then its handler runs with true, as a real tap would deliver.
        void Check(Server s) { Phone.Run(() => s.IsSelected = true); Tap(page, "CheckBoxTapped", null, true); }
        // With nothing checked, the toolbar is hidden.
        Assert.Equal($"False {Options.Lang[L.Select]} False False", Bar());

        // One checked item enables both Edit and Delete.
        Check(items[0]);
        Assert.Equal($"True {Options.Lang[L.Select]} True True", Bar());
        Device.Click(page, "Button_Edit");
        var form = Device.Popup<ServerDetailsPage>();
        Assert.Equal("h1", Text(form, "entryHost"));
        Device.Type(form, "entryName", "a2");
        Device.Type(form, "entryPort", "2121");
        Device.Click(form, "ButtonOK");
        // The edited server keeps its place at index 0, with the new name and port.
        Assert.Equal(2121, Saved(l => l[0].Name == "a2")[0].Port);
        // Saving an edit ends selection mode.
        Assert.False(Phone.Run(page.IsToolbarVisible));

        Check(items[1]);
        Device.Click(page, "Button_Select");
        // Select with an item checked selects all: the label turns to DeSelect, and Edit turns off
        // because more than one item is checked.
        Assert.Equal($"True {Options.Lang[L.DeSelect]} False True", Bar());
        Device.Click(page, "Button_Select");
        // A second press unselects all and disables both, but the toolbar stays until Cancel.
        Assert.Equal($"True {Options.Lang[L.Select]} False False", Bar());
        Device.Click(page, "Button_Cancel");
        Assert.False(Phone.Run(page.IsToolbarVisible));

        Check(items[1]);
        // In selection mode, a row tap toggles that row instead of connecting, so two items are
        // checked and Edit is off.
        Tap(page, "OnItemClicked", new Grid { BindingContext = items[2] });
        Assert.Equal($"True {Options.Lang[L.Select]} False True", Bar());
        Device.Click(page, "Button_Delete");
        // b and c are deleted, leaving only the edited entry.
        Assert.Equal(new[] { "a2" }, Saved(l => l.Count == 1).Select(s => s.Name));
        Assert.Equal(new[] { "a2" }, Items(page).Select(s => s.Name));
        Assert.False(Phone.Run(page.IsToolbarVisible));
    }

    // The pane lists the server's home folder: the marker file, the path label, the title.
    static void AssertHome(FileView pane, Server server, string home)
    {
        var vm = pane.GetRemoteViewModel();
        // Matching port, encryption mode and HTTPS flag ensure the pane shows this server and not
        // one connected earlier.
        Device.Until(() => vm.IsConnected && !vm.IsActioning && vm.Server.Port == server.Port && vm.Server.FTPEnryptMode == server.FTPEnryptMode && vm.Server.UseHTTPS == server.UseHTTPS);
        Assert.False(pane.IsLocalMode());
        // The path label and CurrentDir both show home, and the pane's title is the server name.
        Assert.Equal((home, home, server.Name), Phone.Run(() => (vm.CurrentDir, Device.Find<Label>(pane, "label").Text, pane.Title)));
        Assert.Contains(Phone.Run(() => vm.Items.Select(f => f.Name).ToList()), n => n == "home-mark.txt");
        Assert.Equal(0, Device.PopupCount);
    }

    // Puts a marker file in the server's root; returns the user's home as the pane shows it.
    static string Mark((Server Server, string Root) site)
    {
        File.WriteAllText(Path.Combine(site.Root, "home-mark.txt"), "x");
        // The FTP local user's home is the root itself, while SFTP and WebDAV serve their root as
        // "/".
        return site.Server.Protocol == ServerProtocol.FTP ? site.Root + "/" : "/";
    }

    [Fact]
    public void TapServerConnects_FirstPaneThenSecond_EachProtocol()
    {
        // Six sites: plain FTP, two encrypted FTP modes, SFTP, and WebDAV over http and https.
        var sites = new[] { Servers.Ftp(), Servers.Ftp(FTPEnryptMode.OnlyData), Servers.Ftp(FTPEnryptMode.All), Servers.Sftp(), Servers.WebDav(), Servers.WebDav(true) };
        var homes = sites.Select(Mark).ToList();
        var page = Start(sites.Select(s => s.Server).ToArray());
        var items = Items(page);
        for (int i = 0; i < sites.Length; i++)
        {
            // The first pane; the second while only the first is connected; with both connected, the first again.
            var pane = Device.Page<FileView>(i == 1 ? PageType.Second : PageType.First);
            Tap(page, "OnItemClicked", new Grid { BindingContext = items[i] });
            AssertHome(pane, sites[i].Server, homes[i]);
        }
    }

    // The pane menu's Connect (as the action sheet runs it), then a tap on the server in SelectServerPage.
    static void MenuConnect(FileView pane, int row)
    {
        // Reaches the pane's private Connect menu item and runs its command, as the action sheet
        // would.
        Phone.Run(() => ((MenuItem)typeof(FileView).GetField("_connectServer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pane)).Command.Execute(null));
        var select = Device.Popup<SelectServerPage>();
        // A ViewCell bound to the row's server, whose view is then passed to the handler as the
        // tapped sender.
        var cell = Phone.Run(() => new ViewCell { BindingContext = ((ServersViewModel)select.BindingContext).Items[row], View = new StackLayout() });
        Tap(select, "OnItemClicked", cell.View);
    }

    [Fact]
    public void AskAnsweredConnects_CancelConnectsNothing_AnonymousConnects()
    {
        var site = Servers.Ftp();
        string home = Mark(site);
        // With Ask and no stored password, connecting must prompt for the password.
        site.Server.LoginType = LoginType.Ask;
        site.Server.Password = null;
        var page = Start(site.Server);
        var first = Device.Page<FileView>(PageType.First);
        foreach (bool answer in new[] { false, true })
        {
            MenuConnect(first, 0);
            var ask = Device.Popup<AskPassPage>();
            // The prompt is prefilled with the server's username.
            Assert.Equal(Servers.User, Text(ask, "entryUser"));
            Device.Type(ask, "entryPass", Servers.Pass);
            Device.ClickThenBack(ask, answer ? "ButtonOK" : "ButtonCancel");
            Device.Until(() => Device.PopupCount == 0 && !first.GetRemoteViewModel().IsActioning);
            // Cancel leaves the pane disconnected, and OK connects it.
            Assert.Equal(answer, first.GetRemoteViewModel().IsConnected);
        }
        AssertHome(first, site.Server, home);

        // The kept answer: the next connect asks nothing, site.json holds none of it, a restart asks again.
        Phone.Run(() => ((MenuItem)typeof(FileView).GetField("_disconnect", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(first)).Command.Execute(null));
        Device.Until(() => !first.GetRemoteViewModel().IsConnected);
        // After a disconnect, connecting again goes straight through, and AssertHome's popup count
        // of 0 shows no prompt appeared.
        MenuConnect(first, 0);
        AssertHome(first, site.Server, home);
        // The answered password and any remember flag stay out of the saved file.
        Assert.DoesNotContain(Servers.Pass, File.ReadAllText(SiteJson));
        Assert.DoesNotContain("RememberAskPass", File.ReadAllText(SiteJson));

        // Anonymous, from the form's Connect: the first pane is connected, so the second signs in.
        var form = Add(page);
        Device.Type(form, "entryName", "anon");
        Device.Type(form, "entryHost", "127.0.0.1");
        Device.Type(form, "entryPort", site.Server.Port.ToString());
        // The picker index is the enum value, which assumes the picker lists login types in enum
        // order.
        Phone.Run(() => Device.Find<Picker>(form, "pickLoginType").SelectedIndex = (int)LoginType.Anonymous);
        Device.Click(form, "ButtonConnect");
        // Anonymous FTP lands in "/", on the second pane because the first is still connected.
        AssertHome(Device.Page<FileView>(PageType.Second), Items(page).Last(), "/");

        // Restarting on the same storage drops the kept answer, so the next connect prompts again.
        Device.Start(storage: Device.Storage);
        MenuConnect(Device.Page<FileView>(PageType.First), 0);
        Device.Popup<AskPassPage>();
    }

    [Fact]
    public void WrongPasswordOrDeadPortShowsTheReason()
    {
        // Binds an ephemeral port and releases it, leaving a port nothing listens on, so a connect
        // is refused.
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int dead = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var (ftp, _) = Servers.Ftp();
        var (dav, _) = Servers.WebDav();
        // Both real servers get a bad password, so FTP and WebDAV each reject the login.
        ftp.Password = dav.Password = "wrong";
        var page = Start(ftp, dav, new Server { Name = "dead", Host = "127.0.0.1", Port = dead, Protocol = ServerProtocol.SFTP, Username = "u", Password = "p" });
        var items = Items(page);
        var first = Device.Page<FileView>(PageType.First);
        // The expected text in each error message: the FTP login reply, the HTTP 401 status, and
        // the refused socket.
        foreach (var (i, reason) in new[] { (0, "Login incorrect"), (1, "401"), (2, "refused") })
        {
            Tap(page, "OnItemClicked", new Grid { BindingContext = items[i] });
            var message = Device.Popup<MessagePage>();
            Assert.Equal(Options.Lang[L.Error], Phone.Run(() => ((Label)message.FindByName("title")).Text));
            Assert.Contains(reason, Phone.Run(() => ((Label)message.FindByName("text")).Text));
            Device.Click(message, "CancelButton");
            // Waits for the message to close and the connect attempt to finish before checking the
            // pane stayed disconnected.
            Device.Until(() => Device.PopupCount == 0 && !first.GetRemoteViewModel().IsActioning);
            Assert.False(first.GetRemoteViewModel().IsConnected);
        }
    }
}
