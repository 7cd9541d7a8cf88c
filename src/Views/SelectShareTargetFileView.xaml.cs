/*
 * A MAUI popup that lets the user choose a destination folder for a list of shared paths, browsing
 * either the device or a connected server through two FileViewModel instances. _isLocal decides
 * which model GetViewModel returns, and SetLocalMode rebinds the page and refreshes its labels.
 * Directory, connection and action events from the models update the labels, enable buttons or
 * show the action page. Select copies or moves the entries into the local folder and updates the
 * directory cache, or queues uploads through TransferManager for a remote target; Back reopens
 * SelectShareTargetView with the same list.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FTPRushCore;
using FTPRushCore.Cache;
using FTPRushCore.Models;
using FTPRushCore.Settings;
using FTPRushCore.Transfer;
using FTPRushCore.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using RGPopup.Maui.Pages;
using RGPopup.Maui.Services;

namespace FTPRushMaui.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class SelectShareTargetFileView : PopupPage
{
    private FileViewModel _localFileViewModel;
    private FileViewModel _remoteFileViewModel;
    /// <summary>
    /// Starts true. Every GetViewModel call, and so every button action, goes to the model this
    /// flag selects.
    /// </summary>
    private bool _isLocal = true;

    /// <summary>
    /// Kept so the Back paths can reopen the previous popup with the same list, and so Select can
    /// iterate it.
    /// </summary>
    private List<string> _shareFileList = null;

    public SelectShareTargetFileView(List<string> fileList)
    {
        InitializeComponent();

        _localFileViewModel = new FileViewModel(true, GetShareMode: true);
        _remoteFileViewModel = new FileViewModel(false, GetShareMode: true);
        // Only the remote model's ActionEvent is handled, so only remote work shows the action
        // page.
        _remoteFileViewModel.ActionEvent += OnActionEvent;
        _localFileViewModel.DirChangeEvent += DirChangeEvent;
        _remoteFileViewModel.DirChangeEvent += DirChangeEvent;

        _localFileViewModel.ConnectEvent += ConnectEvent;
        _remoteFileViewModel.ConnectEvent += ConnectEvent;

        SetLanguage();

        _shareFileList = fileList;
        // Tapping outside does not dismiss the popup; it closes only through its buttons or the
        // back key.
        CloseWhenBackgroundIsClicked = false;
    }

    private void Refresh()
    {
        GetViewModel().Refresh();
    }

    private async void CreateDir()
    {
        var name = await CreateDirecotryPage.GetDirName();
        if (name == null || name == string.Empty)
            return;

        if (_isLocal)
        {
            // The path is built by plain concatenation, so CurrentDir must end with a separator,
            // e.g. "/data/" + "new" gives "/data/new".
            Rush.MkDir(GetViewModel().CurrentDir + name);
            Refresh();
        }
        else
        {
            await GetRemoteViewModel().CreateDirectory(name);
        }
    }

    private void ConnectEvent(object sender, bool e)
    {
        // Both models share this handler, but it reads the model selected by _isLocal rather than
        // the sender.
        if (GetViewModel().IsConnected)
        {
            labelTitle.Text = Options.Lang[L.SELECT_TARGET_TITLE] + " " + GetViewModel().Title;
            ButtonCreate.IsEnabled = true;
            ButtonSelect.IsEnabled = true;
        }
        else
        {
            ButtonCreate.IsEnabled = false;
            ButtonSelect.IsEnabled = false;
        }
    }

    private void DirChangeEvent(object sender, string e)
    {
        label.Text = GetViewModel().CurrentDir;
    }

    private async Task OnActionEvent(object sender, bool e)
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

    public bool IsLocalMode()
    {
        return _isLocal;
    }

    /// <summary>
    /// The constructor does not set BindingContext, so the page binds to a model only once this is
    /// called.
    /// </summary>
    public void SetLocalMode(bool local)
    {
        _isLocal = local;
        BindingContext = GetViewModel();
        labelTitle.Text = Options.Lang[L.SELECT_TARGET_TITLE] + " " + GetViewModel().Title;
        if (GetViewModel().IsActioning)
        {
            label.Text = GetViewModel().ActionMsg;
        }
        else
        {
            label.Text = GetViewModel().CurrentDir;
        }

        // The list's refresh spinner follows the selected model's busy state.
        ListView.IsRefreshing = GetViewModel().IsActioning;
    }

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

    private void OnItemClicked(object sender, EventArgs args)
    {
        // The tapped StackLayout's parent carries the row's RushFileInfo. Taps on entries that are
        // not directories are ignored.
        RushFileInfo file = ((StackLayout)sender).Parent.BindingContext as RushFileInfo;
        if (file != null && file.Dir)
        {
            GetViewModel().ChangeDir(file.Name);
        }
    }

    protected override bool OnBackButtonPressed()
    {
        // Swaps this popup for SelectShareTargetView. Returning true stops the platform's default
        // back handling.
        PopupNavigation.Instance.PopAsync(true);
        PopupNavigation.Instance.PushAsync(new SelectShareTargetView(_shareFileList), true);
        return true;
    }

    public async void OnButtonClicked(Object sender, EventArgs args)
    {
        Button button = (Button)sender;
        if (button == ButtonBack)
        {
            PopupNavigation.Instance.PopAsync(true);
            PopupNavigation.Instance.PushAsync(new SelectShareTargetView(_shareFileList), true);
        }

        // After the Back branch runs, this chain matches nothing further, so no other action
        // follows.
        if (button == ButtonCancel)
        {
            await PopupNavigation.Instance.PopAsync(true);
        }
        else if (button == ButtonSelect)
        {
            if (_isLocal)
            {
                //local
                foreach (String file in _shareFileList)
                {
                    // The target keeps only the last path part, e.g. "/sd/a/b.txt" with CurrentDir
                    // "/dst/" gives "/dst/b.txt".
                    var path = GetViewModel().CurrentDir + Rush.GetPathLastPart(file);
                    if (Rush.FileExist(file))
                    {
                        Rush.CopyFile(file, path);
                        var rf = Rush.FileInfo(path);
                        if (rf != null)
                        {
                            // The cache entry uses the size read back from the copy and
                            // DateTime.MinValue as its time.
                            DirectoryCache.Instance().AddFile(path, rf.Size, DateTime.MinValue, Server.Local);
                        }
                    }
                    else
                    {
                        // An entry that is not an existing file is treated as a directory. It is
                        // normalised by FormatDir and moved rather than copied.
                        var dir = Rush.FormatDir(file);
                        if (Rush.DirectoryExist(dir))
                        {
                            Rush.MoveDirectory(dir, path);
                            DirectoryCache.Instance().AddDir(path, DateTime.MinValue, Server.Local);
                        }
                    }
                }
                // Lets the app redraw its local file lists after the copies and moves.
                await (Application.Current as App).RefreshFileList(Server.Local);


            }
            else
            {
                foreach (String file in _shareFileList)
                {
                    // Each entry is sent with the directory or the file transfer call, depending
                    // on whether it exists as a directory.
                    if (Rush.DirectoryExist(file))
                    {
                        TransferManager.Instance().TransferLocalDir(file, _remoteFileViewModel);
                    }
                    else
                    {
                        TransferManager.Instance().TransferLocalFile(file, _remoteFileViewModel);
                    }
                }
            }
            // Reached after both the local and the remote branch, so the popup closes once the
            // work is done or queued.
            await PopupNavigation.Instance.PopAsync(true);
        }
        else if (button == ButtonCreate)
        {
            var name = await CreateDirecotryPage.GetDirName();
            if (string.IsNullOrEmpty(name))
                return;

            // Unlike CreateDir, both the local and the remote case go through the model here,
            // followed by an explicit Refresh.
            await GetViewModel().CreateDirectory(name);
            Refresh();
        }
    }

    // language
    public void SetLanguage()
    {
        // Both titles are set first because labelTitle reads the selected model's Title.
        GetLocalViewModel().SetTitle();
        GetRemoteViewModel().SetTitle();
        labelTitle.Text = Options.Lang[L.SELECT_TARGET_TITLE] + " " + GetViewModel().Title;
        ButtonCreate.Text = Options.Lang[L.CREATE];
        ButtonSelect.Text = Options.Lang[L.SELECTED];
        ButtonBack.Text = Options.Lang[L.SKIP_FILE];
        ButtonCancel.Text = Options.Lang[L.CANCEL];
    }

    
}
