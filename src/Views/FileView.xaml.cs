/*
 * Shows one file list at a time, switching between a local and a remote FileViewModel that the
 * page holds side by side; _isLocal picks which one GetViewModel returns and which one is the
 * binding context. Menu items built in the constructor carry handler commands and are offered
 * through an action sheet whose entries depend on the mode and on whether the partner page's model
 * is connected. Tapping an item changes directory, toggles selection, previews a local file, or
 * downloads a remote file and then previews it. Selection drives the bottom toolbar through
 * SetButtonState. Transfers always go from this page's visible model to the visible model of the
 * other FileView page, found through _isFirst.
 */
using FTPRushCore;
using FTPRushCore.Models;
using static FTPRushCore.Rush;
using FTPRushCore.Settings;
using FTPRushCore.Transfer;
using FTPRushCore.ViewModels;
using RGPopup.Maui.Extensions;
using RGPopup.Maui.Pages;
using RGPopup.Maui.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using FTPRushMaui.Converter;

namespace FTPRushMaui.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class FileView : ContentPage
{
    /// <summary>
    /// Both models live as long as the page and both stay subscribed to DirChangeEvent and
    /// ConnectEvent. Their handlers read GetViewModel(), the visible model, and not the sender.
    /// </summary>
    FileViewModel _localFileViewModel;
    FileViewModel _remoteFileViewModel;

    /// <summary>
    /// These items are never shown as toolbar items. OnMoreClicked uses each item's Text as an
    /// action-sheet label and as the key back to its Command, so SetLanguage must fill the texts
    /// first, and two items with equal Text would both resolve to the one added last.
    /// </summary>
    MenuItem _switchToLocal = new();
    MenuItem _switchToRemote = new();
    MenuItem _connectServer = new();
    MenuItem _disconnect = new();
    MenuItem _refresh = new();
    MenuItem _returnHome = new();
    MenuItem _uploadPhoto = new();
    MenuItem _uploadFile = new();
    MenuItem _importPhoto = new();
    MenuItem _importFile = new();
    MenuItem _createDir = new();
    MenuItem _sort = new();
    MenuItem _manualTransfer = new();

    /// <summary>
    /// _isFirst tells whether this page is App's first or second FileView, which decides the
    /// partner page and which setting stores the mode. _inProcess stops Connect from pushing the
    /// server popup twice.
    /// </summary>
    private bool _isLocal = true;
    private bool _isFirst = true;
    private bool _inProcess = false;
    
    private bool _isRefreshing;
    /// <summary>
    /// The property raises PropertyChanged only on a real change, so setting the same value twice
    /// gives no binding update.
    /// </summary>
    public bool IsRefreshing
    {
        get => _isRefreshing;
        set
        {
            if (_isRefreshing != value)
            {
                _isRefreshing = value;
                OnPropertyChanged(nameof(IsRefreshing));
            }
        }
    }

    public ICommand RefreshCommand { get; }

    // Prevent overlapping refresh operations that can cause binding crashes
    private bool _refreshInProgress = false;
    /// <summary>
    /// A call made while another is running returns at once and leaves IsRefreshing to the running
    /// call. Refresh runs on the main thread and its exceptions are swallowed, so the finally block
    /// always clears the flag. The finally block then schedules a reset of both this property and
    /// the MainRefresh control's own IsRefreshing 200 ms later.
    /// </summary>
    private async Task PerformRefreshAsync()
    {
        if (_refreshInProgress) return;
        _refreshInProgress = true;
        try
        {
            // Always update IsRefreshing from the UI thread
            MainThread.BeginInvokeOnMainThread(() => IsRefreshing = true);

            // Run Refresh on the main thread
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                try { Refresh(); } catch { /* swallow to avoid crash in refresh */ }
                return Task.CompletedTask;
            });
        }
        finally
        {
            _refreshInProgress = false;
            // Delay turning off IsRefreshing until after UI processes the command
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                await Task.Delay(200); // Small delay to ensure UI has time to update
                try
                {
                    IsRefreshing = false;
                    // Defensive: Also update MainRefresh's native state if still refreshing
                    if (MainRefresh != null && MainRefresh.IsRefreshing)
                        MainRefresh.IsRefreshing = false;
                }
                catch (Exception) { /* Ignore property errors to prevent crash */ }
            });
        }
    }

    /// <summary>
    /// RefreshCommand is attached to MainRefresh in code rather than through bindings, because
    /// BindingContext is set to a view model at the end, not to the page.
    /// </summary>
    public FileView(bool first)
    {
        _isFirst = first;
        RefreshCommand = new Command(async () => await PerformRefreshAsync());
        InitializeComponent();
        try
        {
            if (this.MainRefresh != null)
                this.MainRefresh.Command = this.RefreshCommand;
        }
        catch
        {
            // ignore if Command not available
        }
        _localFileViewModel = new FileViewModel(true, _isFirst);
        _remoteFileViewModel = new FileViewModel(false, _isFirst);
        // Only the remote model's ActionEvent is handled, so the ActionPage popup follows remote
        // operations only.
        _remoteFileViewModel.ActionEvent += OnActionEvent;
        _localFileViewModel.DirChangeEvent += DirChangeEvent;
        _remoteFileViewModel.DirChangeEvent += DirChangeEvent;
        _localFileViewModel.ConnectEvent += ConnectEvent;
        _remoteFileViewModel.ConnectEvent += ConnectEvent;

        _switchToLocal.Command = new Command(SwitchToLocal);
        _switchToRemote.Command = new Command(SwitchToRemote);
        _connectServer.Command = new Command(Connect);
        _disconnect.Command = new Command(Disconnect);
        _refresh.Command = new Command(Refresh);
        _returnHome.Command = new Command(ReturnHome);
        _createDir.Command = new Command(CreateDir);
        _uploadPhoto.Command = new Command(UploadPhoto);
        _uploadFile.Command = new Command(UploadFile);
        _importPhoto.Command = new Command(ImportPhoto);
        _importFile.Command = new Command(ImportFile);
        _sort.Command = new Command(Sort);
        _manualTransfer.Command = new Command(ManualTransfer);

        // With nothing selected, SetButtonState(true) hides the toolbar. SetLanguage fills the
        // menu texts that OnMoreClicked needs, so it must run before any menu is shown. _isLocal
        // starts true, so the local model is bound first.
        SetButtonState(true);
        SetLanguage();
        this.BindingContext = GetViewModel();
    }

    /// <summary>
    /// Awaits the dialog's TCS result. When it is confirmed, the file goes from the visible model
    /// to the partner's model, keeping its name unless SaveAs supplies SaveAsFileName.
    /// </summary>
    async void ManualTransfer()
    {
        var dlg = new ManualTransferPage();
        await PopupNavigation.Instance.PushAsync(dlg);
        var confirmed = await dlg.TCS.Task;
        if (confirmed)
        {
            if (dlg.SaveAs)
            {
                GetViewModel().ManualTransferFile(dlg.FileName, GetOtherFileViewModel(), dlg.SaveAsFileName, dlg.Queue);
            }
            else
            {
                GetViewModel().ManualTransferFile(dlg.FileName, GetOtherFileViewModel(), dlg.FileName, dlg.Queue);
            }
        }
    }

    /// <summary>
    /// Re-sorts and persists the options only when the chosen type differs from the current one, so
    /// choosing the same rule does nothing.
    /// </summary>
    async void Sort()
    {
        SortType type = await SortPage.GetNewSortType(GetViewModel().SortType);
        if (GetViewModel().SortType != type)
        {
            await GetViewModel().ReSortFileList(type);
            Options.Save();
        }
    }

    /// <summary>
    /// Does not change _isLocal itself; it hands the switch to App for the first or the second page
    /// according to _isFirst, and does nothing when the page is already local.
    /// </summary>
    public void SwitchToLocal()
    {
        if (_isLocal == false)
        {
            if (_isFirst) App.SetFirstPageMode(true);
            else App.SetSecondPageMode(true);
        }
    }
    
    public void SwitchToRemote()
    {
        if (_isLocal == true)
        {
            if (_isFirst) App.SetFirstPageMode(false);
            else App.SetSecondPageMode(false);
        }
    }
    private void Cancel()
    {
        GetViewModel().CancelCurrentAction();
        HideToolbar();
    }

    /// <summary>
    /// Besides reloading the visible model, this clears every selection and hides the toolbar, so a
    /// pending multi-select is dropped.
    /// </summary>
    private void Refresh()
    {
        GetViewModel().Refresh();
        HideToolbar();
    }

    private void ReturnHome()
    {
        GetViewModel().ReturnToHomeDir();
    }

    /// <summary>
    /// The upload always targets _remoteFileViewModel whatever the mode; this item is offered only
    /// in the connected remote menu. A null list from the picker ends here, and each picked path is
    /// handed to TransferManager separately.
    /// </summary>
    private async void UploadPhoto()
    {
        List<string> filelist = await FileHelper.PickImageAsync();
        if (filelist == null)
        {
            return;
        }

        foreach (string s in filelist)
        {
            TransferManager.Instance().TransferLocalFile(s, _remoteFileViewModel);
        }
    }

    private async void UploadFile()
    {
        List<string> filelist = await FileHelper.PickFileAsync();
        if (filelist == null)
        {
            return;
        }

        foreach (string s in filelist)
        {
            TransferManager.Instance().TransferLocalFile(s, _remoteFileViewModel);
        }
    }

    /// <summary>
    /// The target path is CurrentDir with the file name appended, so CurrentDir must end with a
    /// separator. For example, "/data/files/" and a picked "/tmp/a.jpg" give "/data/files/a.jpg".
    /// The list is refreshed after all copies.
    /// </summary>
    private async void ImportPhoto()
    {
        List<string> filelist = await FileHelper.PickImageAsync();
        if (filelist == null)
        {
            return;
        }

        foreach (string s in filelist)
        {
            string fname = System.IO.Path.GetFileName(s);
            Rush.CopyFile(s, GetViewModel().CurrentDir + fname);
        }
        Refresh();
    }

    /// <summary>
    /// Same flow as ImportPhoto but with the general file picker; offered only in the local menu,
    /// so the copies land in the local current directory.
    /// </summary>
    private async void ImportFile()
    {
        List<string> filelist = await FileHelper.PickFileAsync();
        if (filelist == null)
        {
            return;
        }

        foreach (string s in filelist)
        {
            string fname = System.IO.Path.GetFileName(s);
            Rush.CopyFile(s, GetViewModel().CurrentDir + fname);
        }
        Refresh();
    }

    /// <summary>
    /// A null or empty name from the dialog cancels. Refresh waits until the directory has been
    /// created.
    /// </summary>
    private async void CreateDir()
    {
        string dirname = await CreateDirecotryPage.GetDirName();
        if (string.IsNullOrEmpty(dirname))
            return;
        await GetViewModel().CreateDirectory(dirname);
        Refresh();
    }

    /// <summary>
    /// A second tap while the popup push is awaited is ignored, because _inProcess is still set.
    /// </summary>
    private async void Connect()
    {
        if (!_inProcess)
        {
            _inProcess = true;
            await this.Navigation.PushPopupAsync(new SelectServerPage(this), true);
            _inProcess = false;
        }
    }

    private async void Disconnect()
    {
        await _remoteFileViewModel.Close();
    }

    /// <summary>
    /// Runs for either model's event. When the page is in remote mode and the event reports true,
    /// the server list from ServersPage is saved through App. The title is updated in every case.
    /// </summary>
    private void ConnectEvent(object sender, bool e)
    {
        if (!_isLocal && e == true)
        {
            ServersPage page = App.GetPage(PageType.Server) as ServersPage;
            if (page != null)
            {
                var app = Application.Current as App;
                app.SaveServerItems(page.GetViewModel());
            }
        }
        Title = GetViewModel().Title;
    }

    /// <summary>
    /// Shows the visible model's directory even when the hidden model raised the event.
    /// </summary>
    private void DirChangeEvent(object sender, string e)
    {
        label.Text = GetViewModel().CurrentDir;
    }


    /// <summary>
    /// The popup is shown or closed by the visible model's IsActioning, not by the sender. The
    /// scaned argument is not read.
    /// </summary>
    async Task OnActionEvent(object sender, bool scaned)
    {
        if (GetViewModel().IsActioning)
        {
            await ActionPage.ShowAction(GetViewModel());
            
        }
        else
        {
            await ActionPage.CloseAction();
        }
    }

    public virtual FileViewModel GetViewModel()
    {
        if (_isLocal)
        {
            return _localFileViewModel;
        }
        else
        {
            return _remoteFileViewModel;
        }
    }

    /// <summary>
    /// Builds the entries from the mode and the connection states. For example, in local mode with
    /// a connected partner there are 8 entries, ending with manual transfer, and in remote mode
    /// without a connection there are only connect and switch-to-local. The chosen label is mapped
    /// back through menuMap.
    /// </summary>
    public async void OnMoreClicked(object sender, EventArgs e)
    {
        List<string> actions = new List<string>();
        Dictionary<string, MenuItem> menuMap = new Dictionary<string, MenuItem>();

        if (_isLocal)
        {
            if (GetOtherFileViewModel()?.IsConnected ?? false)
            {
                var items = new[] { _switchToRemote, _refresh, _returnHome, _sort, _createDir, _importPhoto, _importFile, _manualTransfer };
                foreach (var item in items) { actions.Add(item.Text); menuMap[item.Text] = item; }
            }
            else
            {
                var items = new[] { _switchToRemote, _refresh, _returnHome, _sort, _createDir, _importPhoto, _importFile };
                foreach (var item in items) { actions.Add(item.Text); menuMap[item.Text] = item; }
            }
        }
        else
        {
            if (_remoteFileViewModel.IsConnected)
            {
                if (GetOtherFileViewModel()?.IsConnected ?? false)
                {
                    var items = new[] { _disconnect, _switchToLocal, _refresh, _returnHome, _sort, _createDir, _uploadPhoto, _uploadFile, _manualTransfer };
                    foreach (var item in items) { actions.Add(item.Text); menuMap[item.Text] = item; }
                }
                else
                {
                    var items = new[] { _disconnect, _switchToLocal, _refresh, _returnHome, _sort, _createDir, _uploadPhoto, _uploadFile };
                    foreach (var item in items) { actions.Add(item.Text); menuMap[item.Text] = item; }
                }
            }
            else
            {
                var items = new[] { _connectServer, _switchToLocal };
                foreach (var item in items) { actions.Add(item.Text); menuMap[item.Text] = item; }
            }
        }

        string result = await DisplayActionSheet(
            Options.Lang[L.FileViewMenuTitle],
            Options.Lang[L.CancelOpreation],
            null,
            actions.ToArray()
        );

        // A null result (sheet dismissed), the cancel label or an unknown label runs nothing.
        if (result != null && result != Options.Lang[L.CancelOpreation] && menuMap.ContainsKey(result))
        {
            menuMap[result].Command?.Execute(menuMap[result].CommandParameter);
        }
    }

    public bool IsLocalMode()
    {
        return _isLocal;
    }

    /// <summary>
    /// Switching to local logs the local model in with Server.Local the first time. Login is not
    /// awaited, so rebinding continues while it is in progress. The label shows ActionMsg while an
    /// action runs, otherwise the directory. Only the newly shown model's selection is cleared. The
    /// mode goes into Options.Setting but Options.Save is not called here.
    /// </summary>
    public void SetLocalMode(bool local)
    {
        _isLocal = local;
        if (_isLocal)
        {
            if (!_localFileViewModel.IsConnected)
                _localFileViewModel.Login(Server.Local);
        }
        this.BindingContext = GetViewModel();
        this.Title = GetViewModel().Title;
        this.label.Text =
            GetViewModel().IsActioning ? GetViewModel().ActionMsg : GetViewModel().CurrentDir;
        foreach (RushFileInfo c in GetViewModel().Items)
        {
            c.IsSelected = false;
        }

        BottomToolBar.IsVisible = false;

        if (_isFirst)
        {
            Options.Setting.FirstIsLocal = _isLocal;
        }
        else
        {
            Options.Setting.SecondIsLocal = _isLocal;
        }
    }

    /// <summary>
    /// Logs the visible model in, so the caller must already have put the page in remote mode for a
    /// remote server.
    /// </summary>
    public async Task LoginServer(Server server)
    {
        await GetViewModel().Login(server);
    }

    public FileViewModel GetRemoteViewModel()
    {
        return _remoteFileViewModel;
    }

    public FileViewModel GetLocalViewModel()
    {
        return _localFileViewModel;
    }

    /// <summary>
    /// Passes true so the toolbar hides again when the last checkbox is cleared.
    /// </summary>
    async void CheckBoxTapped(object sender, bool e)
    {
        SetButtonState(true);
    }

    /// <summary>
    /// The sender must be the item's Grid, since it is cast directly. When the toolbar is visible a
    /// tap only toggles selection. Otherwise a directory is entered, a local file is previewed, and
    /// a remote file is downloaded through LoadFile.
    /// </summary>
    async void OnItemClicked(object sender, EventArgs args)
    {
        Grid content = (Grid)sender;
        RushFileInfo item = content.BindingContext as RushFileInfo;
        if (item != null)
        {
            if (item.Dir)
            {
                if (!IsToolbarVisible())
                {
                    GetViewModel().ChangeDir(item.Name);
                }
                else
                {
                    item.IsSelected = !item.IsSelected;
                    SetButtonState(true);
                }
            }
            else
            {
                if (IsToolbarVisible())
                {
                    item.IsSelected = !item.IsSelected;
                    SetButtonState(true);
                }
                else if (_isLocal)
                {
                    PreviewFile(GetViewModel().CurrentDir + item.Name);
                }
                else
                {
                    LoadFile(item.Name);
                }
            }
        }
    }

    /// <summary>
    /// Each branch except Select ends in HideToolbar. Select toggles by comparing the button's
    /// current text with the SelectAll label, then passes false so the toolbar stays visible even
    /// after everything is deselected, and returns early.
    /// </summary>
    public async void OnButtonClicked(object sender, EventArgs args)
    {
        Button button = (Button)sender;
        if (button == Button_Select)
        {
            if (button.Text == Options.Lang[L.SelectAll])
            {
                foreach (RushFileInfo item in GetViewModel().Items)
                {
                    item.IsSelected = true;
                }
            }
            else
            {
                foreach (RushFileInfo item in GetViewModel().Items)
                {
                    item.IsSelected = false;
                }
            }

            SetButtonState(false);
            return;
        }
        else if (button == Button_Delete)
        {
            // The ".." entry is skipped. Each delete is awaited, so items are removed one after
            // another.
            foreach (RushFileInfo item in GetViewModel().GetSelectedItems())
            {
                if (item.IsSelected && item.Name != "..")
                {
                    if (item.Dir)
                    {
                        await GetViewModel().DeleteDir(item.Name);
                    }
                    else
                    {
                        await GetViewModel().DeleteFile(item.Name);
                    }
                }
            }
        }
        else if (button == Button_Rename)
        {
            // Each item is deselected before its prompt. A null name from RenamePage stops the
            // loop, and items not yet reached keep their selection until HideToolbar clears it.
            foreach (RushFileInfo item in GetViewModel().GetSelectedItems())
            {
                item.IsSelected = false;
                string name = await RenamePage.GetNewName(Navigation, item.Name);
                if (name == null)
                {
                    break;
                }

                if (item.Dir)
                {
                    await GetViewModel().RenameDir(item.Name, name);
                }
                else
                {
                    await GetViewModel().RenameFile(item.Name, name);
                }
            }
        }
        else if (button == Button_Cancel)
        {
            foreach (RushFileInfo item in GetViewModel().Items)
            {
                item.IsSelected = false;
            }
        }
        else if (button == Button_Transfer)
        {
            // Not awaited, but TransferSelectedItem reads the selection and starts every file
            // transfer before its first await, so clearing the selection right after is safe for
            // this call.
            _ = TransferSelectedItem();
            foreach (RushFileInfo item in GetViewModel().Items)
            {
                item.IsSelected = false;
            }
        }

        HideToolbar();
    }

    public bool IsToolbarVisible()
    {
        return BottomToolBar.IsVisible;
    }

    public void HideToolbar()
    {
        foreach (RushFileInfo item in GetViewModel().Items)
        {
            item.IsSelected = false;
        }
        BottomToolBar.IsVisible = false;
    }
    /// <summary>
    /// Returning true consumes the back press; the app switches to the server page instead of
    /// popping this one.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        App.SetActivePage(PageType.Server);
        return true;
    }

    /// <summary>
    /// The first page pairs with the second and the reverse. The result is the partner's visible
    /// model, local or remote, or null when the partner is not a FileView.
    /// </summary>
    FileViewModel GetOtherFileViewModel()
    {
        if (_isFirst)
            return (App.GetPage(PageType.Second) as FileView)?.GetViewModel();
        else
            return (App.GetPage(PageType.First) as FileView)?.GetViewModel();
    }

    /// <summary>
    /// Always the partner's local model, whatever its mode; LoadFile downloads into that model's
    /// current directory.
    /// </summary>
    FileViewModel GetOtherLocalFileViewModel()
    {
        if (_isFirst)
            return (App.GetPage(PageType.Second) as FileView).GetLocalViewModel();
        else
            return (App.GetPage(PageType.First) as FileView).GetLocalViewModel();
    }


    /// <summary>
    /// Does nothing unless the partner's model is connected. Files are transferred one by one
    /// without awaiting. Directories are collected with a trailing "/" and handed to TraverseDir
    /// together, which is the only awaited step.
    /// </summary>
    public async Task TransferSelectedItem(string targetDirName = null, bool bqueue = false)
    {
        if (!GetOtherFileViewModel().IsConnected)
            return;
        List<string> dirlist = new List<string>();
        foreach (RushFileInfo item in GetViewModel().GetSelectedItems())
        {
            if (item.Name != "..")
            {
                if (item.Dir == true)
                {
                    dirlist.Add(item.Name + "/");
                }
                else
                {
                    GetViewModel().TransferFile(item.Name, GetOtherFileViewModel(), targetDirName, bqueue);
                }
            }
        }

        await GetViewModel().TraverseDir(dirlist, GetOtherFileViewModel(), targetDirName, bqueue);
    }

    int GetSelectedCount()
    {
        return GetViewModel().GetSelectedItems().Count;
    }

    /// <summary>
    /// With 5 items and 5 selected, the button reads UnSelectAll. An empty list gives 0 == 0, so it
    /// also shows UnSelectAll. With exactly 1 selected, rename is enabled. Transfer is enabled only
    /// when the partner is connected. With nothing selected, pop decides whether the toolbar hides;
    /// with false its visibility is left as it was.
    /// </summary>
    public void SetButtonState(bool pop)
    {
        Button_Rename.Text = Options.Lang[L.Rename];
        Button_Delete.Text = Options.Lang[L.Delete];
        Button_Cancel.Text = Options.Lang[L.CancelOpreation];
        Button_Transfer.Text = Options.Lang[L.Transfer];

        int cnt = GetSelectedCount();
        if (cnt == GetViewModel().Items.Count)
        {
            Button_Select.ImageSource = "unselect_all.png";
            Button_Select.Text = Options.Lang[L.UnSelectAll];
        }
        else
        {
            Button_Select.ImageSource = "select_all.png";
            Button_Select.Text = Options.Lang[L.SelectAll];
        }

        if (cnt >= 1)
        {
            if (GetOtherFileViewModel().IsConnected == true)
            {
                Button_Transfer.IsEnabled = true;
            }
            else
            {
                Button_Transfer.IsEnabled = false;
            }

            Button_Delete.IsEnabled = true;
            Button_Rename.IsEnabled = false;
            BottomToolBar.IsVisible = true;
            if (cnt == 1)
            {
                Button_Rename.IsEnabled = true;
            }
        }
        else
        {
            Button_Transfer.IsEnabled = false;
            Button_Delete.IsEnabled = false;
            Button_Rename.IsEnabled = false;
            if (pop) BottomToolBar.IsVisible = false;
        }
    }

    /// <summary>
    /// The source is the remote path formatted by the remote model. The target is the partner's
    /// local directory plus the last path part. After LoadFile returns, the top popup is closed if
    /// any is open, and the file is previewed only when the state is Finished.
    /// </summary>
    private async void LoadFile(string filename)
    {
        string sourcefile = GetRemoteViewModel().FormatFilePath(filename);
        string dstFile = GetOtherLocalFileViewModel().CurrentDir + Rush.GetPathLastPart(sourcefile);

        TransferItem transferItem = new TransferItem()
        {
            SourceServer = GetRemoteViewModel().Server,
            TargetServer = Server.Local,
            SourceName = sourcefile,
            TargetName = dstFile,
            TransferType = TransferType.Download,
            TransferState = TransferState.Transfering
        };
        LoadingPage dlg = new LoadingPage(transferItem);
        await this.Navigation.PushPopupAsync(dlg);

        var state = await TransferManager.Instance().LoadFile(transferItem);

        if (PopupNavigation.Instance.PopupStack.Count > 0)
        {
            await PopupNavigation.Instance.PopAsync(true);
        }

        if (state == TransferState.Finished)
        {
            PreviewFile(transferItem.TargetName);
        }
    }

    /// <summary>
    /// VerifyLocalPath may rewrite fullname through ref; false ends the preview. With the Default
    /// action the user chooses, InAppLocalPreview opens the file directly, and any other setting
    /// shares it. Unlike PreviewFile, every file type is offered the choice.
    /// </summary>
    private async void PreviewFileAndroid(string fullname)
    {
        if (!Rush.VerifyLocalPath(ref fullname)) return;

        if (Options.Setting.DefaultActionType == ActionType.Default)
        {
            string action = await DisplayActionSheet(
            Options.Lang[L.PreviewFileTitle],
            Options.Lang[L.CancelOpreation],
            null,
            Options.Lang[L.InAppLocalPreview],
            Options.Lang[L.ShareWithOther]
            );
            if (action == Options.Lang[L.InAppLocalPreview])
            {
                FileHelper.OpenFile(fullname);
            }
            else if (action == Options.Lang[L.ShareWithOther])
            {
                FileHelper.ShareFile(fullname);
            }
        }
        else if (Options.Setting.DefaultActionType == ActionType.InAppLocalPreview)
        {
            FileHelper.OpenFile(fullname);
        }
        else
        {
            FileHelper.ShareFile(fullname);
        }
    }

    /// <summary>
    /// Android is handed to PreviewFileAndroid without awaiting. Elsewhere only video, audio,
    /// document and image files can be opened in PreviewLocalPage, and every other type is always
    /// shared.
    /// </summary>
    private async void PreviewFile(string fullname)
    {
        if (Rush.DeviceOS == FTPRushCore.DeviceOS.Android)
        {
            PreviewFileAndroid(fullname);
            return;
        }

        if (!Rush.VerifyLocalPath(ref fullname)) return;

        string fileName = Rush.GetPathLastPart(fullname);
        if (Rush.IsVideoFile(fileName) || Rush.IsAudioFile(fileName) || Rush.IsDocFile(fileName) || Rush.IsImageFile(fileName))
        {
            if (Options.Setting.DefaultActionType == ActionType.Default)
            {
                string action = await DisplayActionSheet(
                    Options.Lang[L.PreviewFileTitle],
                    Options.Lang[L.CancelOpreation],
                    null,
                    Options.Lang[L.InAppLocalPreview],
                    Options.Lang[L.ShareWithOther]
                    );
                if (action == Options.Lang[L.InAppLocalPreview])
                {
                    await Navigation.PushAsync(new PreviewLocalPage(fullname));
                }
                else if (action == Options.Lang[L.ShareWithOther])
                {
                    FileHelper.ShareFile(fullname);
                }
            }
            else if (Options.Setting.DefaultActionType == ActionType.InAppLocalPreview)
            {
                await Navigation.PushAsync(new PreviewLocalPage(fullname));
            }
            else
            {
                FileHelper.ShareFile(fullname);
            }
        }
        else
        {
            FileHelper.ShareFile(fullname);
        }

    }

    /// <summary>
    /// Besides the menu texts, both models' titles are rebuilt and the page title follows the
    /// visible one. SetButtonState(false) relabels the toolbar buttons without hiding the toolbar.
    /// </summary>
    public void SetLanguage()
    {
        _switchToLocal.Text = Options.Lang[L.LocalDeviceMenuItemTitle];
        _switchToRemote.Text = Options.Lang[L.RemoteServerMenuItemTitle];
        _connectServer.Text = Options.Lang[L.Connect];
        _disconnect.Text = Options.Lang[L.Disconnect];
        _refresh.Text = Options.Lang[L.RefreshFileList];
        _returnHome.Text = Options.Lang[L.RerurntToHomeDir];
        _sort.Text = Options.Lang[L.SortFileListRule];
        _uploadPhoto.Text = Options.Lang[L.UploadPhoto];
        _uploadFile.Text = Options.Lang[L.UploadFile];
        _importPhoto.Text = Options.Lang[L.ImportPhoto];
        _importFile.Text = Options.Lang[L.ImportFile];
        _createDir.Text = Options.Lang[L.CreateDirectory];
        _manualTransfer.Text = Options.Lang[L.ManualTransfer];
        GetLocalViewModel().SetTitle();
        GetRemoteViewModel().SetTitle();
        Title = GetViewModel().Title;
        SetButtonState(false);
    }
}
