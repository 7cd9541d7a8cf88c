/*
 * Wires the platform file and GUI helpers into the shared Rush statics and keeps the single shell
 * created with the window. The static page, mode and language helpers pass requests on to that
 * shell and do nothing until the window exists. It loads and saves the server list as site.json in
 * the settings folder, falling back to one demo entry. It also picks which of the two file panes
 * takes a login. Its refresh helpers gather the local and remote view models of both panes and
 * reload those bound to a matching server.
 */
using static FTPRushCore.Rush;
using FTPRushCore.Models;
using FTPRushCore.ViewModels;
using FTPRushMaui.ViewModels;
using FTPRushMaui.Views;
using Newtonsoft.Json;
using RGPopup.Maui.Services;
using System.Collections.ObjectModel;

namespace FTPRushMaui;

public partial class App : Application
{
    /// <summary>
    /// Set only in CreateWindow. Before that, every static helper below returns null or does
    /// nothing through the null-conditional calls.
    /// </summary>
    private static AppShell _shell;

    public static void SetActivePage(PageType id) 
    { 
        _shell?.SetPage(id);
    }

    public static Page GetPage(PageType id) {
        return _shell?.GetPage(id);
    }

    public App()
    {
        // These assign the Rush statics imported by the using static directive. Later calls such
        // as GetSettingFolder depend on them being set here.
        FileHelper = new AndroidFileHelper();
        GuiHelper = new GUIHelper();
        InitializeComponent();
    }

    protected override void OnSleep()
    {
        // Options are written on sleep only when remembering the local folder is enabled.
        // Otherwise nothing is saved at this point.
        if (FTPRushCore.Settings.Options.Setting.RememberLocalFolder)
        {
            FTPRushCore.Settings.Options.Save(null);
        }

        base.OnSleep();
    }

    public static void SelectFile(List<string> fileList)
    {
        // The popup push is started but not awaited. Exceptions from the discarded task are not
        // observed here.
        _ = PopupNavigation.Instance.PushAsync(new SelectShareTargetView(fileList));
    }

    protected override Window CreateWindow(IActivationState activationState)
    {
        _shell = new AppShell();
        return new Window(_shell);
    }

    public static async Task LoginServer(FTPRushCore.Models.Server server)
    {
        FileView firstView = GetPage(PageType.First) as FileView;
        if (firstView == null) return;

        // The first pane gets the login when its remote side is free. If it is busy and the second
        // pane is free, the second pane gets it. If both are connected, the first pane's session
        // is closed and replaced. If the first pane is connected and the second page is not a
        // FileView, nothing happens.
        if (firstView.GetRemoteViewModel().IsConnected)
        {
            FileView secondView = GetPage(PageType.Second) as FileView;

            if (secondView != null && secondView.GetRemoteViewModel().IsConnected)
            {
                SetActivePage(PageType.First);
                firstView.SwitchToRemote();
                await firstView.GetRemoteViewModel().Close();
                await firstView.LoginServer(server);
            }
            else if (secondView != null)
            {
                SetActivePage(PageType.Second);
                secondView.SwitchToRemote();
                await secondView.LoginServer(server);
            }
        }
        else
        {
            SetActivePage(PageType.First);
            firstView.SwitchToRemote();
            await firstView.LoginServer(server);
        }
    }

    public void LoadServerItems(ServersViewModel serversViewModel)
    {
        const string fileName = "site.json";
        // Unlike SaveServerItems, this does not create the folder. A missing folder simply makes
        // File.Exists return false, which leads to the demo entry.
        var rootPath = FTPRushCore.Rush.FileHelper.GetSettingFolder();
        var fullFile = Path.Combine(rootPath, fileName);
        try
        {
            if (File.Exists(fullFile))
            {
                string text = File.ReadAllText(fullFile);

                if (!string.IsNullOrWhiteSpace(text))
                {
                    ObservableCollection<FTPRushCore.Models.Server> serverItems = JsonConvert.DeserializeObject<ObservableCollection<FTPRushCore.Models.Server>>(text);
                    if (serverItems != null)
                    {
                        // The list is cleared and refilled rather than reassigned, so the
                        // collection instance held by serversViewModel stays the same.
                        serversViewModel.Items.Clear();
                        foreach (FTPRushCore.Models.Server item in serverItems)
                        {
                            serversViewModel.Items.Add(item);
                        }
                        return;
                    }
                }
            }
        }
        catch (Exception e)
        {
            // An unreadable file is not taken for a missing one: the reason is shown, no demo entry.
            ReportError(e.Message);
            return;
        }

        // Reached when the file is missing, blank or deserializes to null. The list is then
        // replaced with a single demo entry.
        serversViewModel.Items.Clear();

        FTPRushCore.Models.Server server = new FTPRushCore.Models.Server
        {
            Name = "Demo",
            Host = "demo.filehost.example",
            Port = 21,
            Protocol = ServerProtocol.FTP,
            Username = "demo",
            Password = "demo"
        };

        serversViewModel.Items.Add(server);
    }

    public static void SetFirstPageMode(bool blocal)
    {
        _shell?.SetFirstPageMode(blocal);
    }

    public static void SetSecondPageMode(bool blocal)
    {
        _shell?.SetSecondPageMode(blocal);
    }

    public static void SetLanguage()
    {
        _shell?.SetLanguage();    
    }

    public void OnOpenFile(List<string> fileList)
    {
        try
        {
            // A null or empty list does nothing. Any exception thrown while starting the popup is
            // swallowed.
            if ( fileList != null && fileList.Count > 0)
            {
                App.SelectFile(fileList);
            }
        }
        catch  
        { 
        
        }
    }

    /// <summary>
    /// Overwrites site.json with the whole current list. A failure is reported to the user.
    /// </summary>
    public async Task SaveServerItems(ServersViewModel serversViewModel)
    {
        try
        {
            const string fileName = "site.json";
            var rootPath = FileHelper.GetSettingFolder();
            // The folder is created first because WriteAllTextAsync fails when the directory is
            // missing.
            if (!Directory.Exists(rootPath))
            {
                Directory.CreateDirectory(rootPath);
            }

            var fullFile = Path.Combine(rootPath, fileName);
            // The whole Items collection is serialized and the file is fully overwritten. An entry
            // removed from the list therefore also disappears from disk.
            string jsonstring = JsonConvert.SerializeObject(serversViewModel.Items);
            await File.WriteAllTextAsync(fullFile, jsonstring);
        }
        catch (Exception e)
        {
            ReportError(e.Message);
        }
    }

    public async Task ResetFileList(string dir, FTPRushCore.Models.Server serverItem)
    {
        // Holds up to four view models, the local and remote one of each page that is a FileView.
        List<FileViewModel> fileViewModelList = new List<FileViewModel>();

        FileView firstView = GetPage(PageType.First) as FileView;
        if (firstView != null)
        {
            fileViewModelList.Add(firstView.GetLocalViewModel());
            fileViewModelList.Add(firstView.GetRemoteViewModel());
        }
        FileView secondView = GetPage(PageType.Second) as FileView;
        if (secondView != null)
        {
            fileViewModelList.Add(secondView.GetLocalViewModel());
            fileViewModelList.Add(secondView.GetRemoteViewModel());
        }

        foreach (FileViewModel fileViewModel in fileViewModelList)
        {
            // The directory test is exact string equality, so "/pub" and "/pub/" do not match.
            // Matching views are relisted one after another, each awaited in turn.
            if (serverItem.IsSameServer(fileViewModel.Server) && dir == fileViewModel.CurrentDir)
            {
                await fileViewModel.ListDir();
            }
        }
    }

    public async Task RefreshFileList(FTPRushCore.Models.Server serverItem)
    {
        List<FileViewModel> fileViewModelList = new List<FileViewModel>();

        FileView firstView = GetPage(PageType.First) as FileView;
        if (firstView != null)
        {
            fileViewModelList.Add(firstView.GetLocalViewModel());
            fileViewModelList.Add(firstView.GetRemoteViewModel());
        }
        FileView secondView = GetPage(PageType.Second) as FileView;
        if (secondView != null)
        {
            fileViewModelList.Add(secondView.GetLocalViewModel());
            fileViewModelList.Add(secondView.GetRemoteViewModel());
        }

        foreach (FileViewModel fileViewModel in fileViewModelList)
        {
            if (serverItem.IsSameServer(fileViewModel.Server))
            {
                // Unlike ResetFileList, every view on the same server is refreshed whatever
                // directory it shows. The refreshes are also awaited in sequence.
                await fileViewModel.Refresh();
            }
        }
    }

}
