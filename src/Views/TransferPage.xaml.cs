/*
 * Shows the file-transfer screen as a tabbed page of queued, successful, failed and skipped
 * transfers, with the tab bar placed at the bottom on Android. It listens to property changes on
 * the transfer view model and the transfer manager, and to its own tab switches. On the queue tab
 * this keeps an overflow "more" menu in step: Start or Stop plus Remove while the queue has items,
 * and hidden otherwise. A title label follows the selected tab and is re-localized through
 * SetLanguage.
 */
using FTPRushCore.Settings;
using FTPRushCore.Transfer;
using FTPRushMaui.Controls;
using FTPRushMaui.Extensions;
using FTPRushMaui.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;
using System.Collections.Generic;
using System.ComponentModel;

namespace FTPRushMaui.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class TransferPage : TabbedPage
{
    /// <summary>
    /// These three items are created once and reused; SetButtonMore only swaps which pair is shown,
    /// and SetLanguage updates their text in place.
    /// </summary>
    private readonly MenuItem _startProcess = new();
    private readonly MenuItem _stopProcess = new();
    private readonly MenuItem _clear = new();

    public TransferPage()
    {
        InitializeComponent();
        BarBackgroundColor = Color.FromArgb("F5F5F5");
        Microsoft.Maui.Controls.PlatformConfiguration.AndroidSpecific.TabbedPage.SetToolbarPlacement(On<Microsoft.Maui.Controls.PlatformConfiguration.Android>(), Microsoft.Maui.Controls.PlatformConfiguration.AndroidSpecific.ToolbarPlacement.Bottom);

        // Icons are assigned by position, so they must match the order of the child pages declared
        // in XAML.
        Children[0].IconImageSource = ImageManager.Queue_Transfer;
        Children[1].IconImageSource = ImageManager.Queue_Success;
        Children[2].IconImageSource = ImageManager.Queue_Fail;
        Children[3].IconImageSource = ImageManager.Queue_Skip;
        CurrentPageChanged += TransferPage_CurrentPageChanged;

        // The handlers below re-check the current tab, so changes raised while another tab is
        // shown leave the menu hidden.
        BindingContext = TransferViewModel.Instance();
        TransferViewModel.Instance().PropertyChanged += TransferViewModel_PropertyChanged;
        TransferManager.Instance().PropertyChanged += TransferManager_PropertyChanged;

        _startProcess.Text = Options.Lang[L.Start];
        _stopProcess.Text = Options.Lang[L.Stop];
        _clear.Text = Options.Lang[L.Remove];

        _startProcess.Command = new Command(StartProcess);
        _stopProcess.Command = new Command(StopProcess);
        _clear.Command = new Command(Clear);

        // No tab check is made here, so the first menu state comes from the queue count at
        // construction time.
        SetButtonMore();
        SetTitle();
    }

    void TransferManager_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A change in IsActive swaps the Start item for Stop or back, but only while the queue tab
        // is visible.
        if (e.PropertyName is nameof(TransferManager.IsActive) && CurrentPage is QueuedFilePage)
            SetButtonMore();
    }

    void StartProcess()
    {
        TransferManager.Instance().StartProcess();
    }

    void StopProcess()
    {
        TransferManager.Instance().StopProcess(false);
    }

    void Clear()
    {
        TransferManager.Instance().StopAndRemoveAll();
    }

    void SetButtonMore()
    {
        // For example, QueueCount 3 with the manager active shows Stop and Remove; QueueCount 0
        // hides the button whatever the active state.
        if (TransferViewModel.Instance().QueueCount > 0)
        {
            buttonMore.IsVisible = true;
            if (TransferManager.Instance().IsActive)
                buttonMore.Items = [_stopProcess, _clear];
            else
                buttonMore.Items = [_startProcess, _clear];
            buttonMore.ItemsContainerHeight = 110;
        }
        else
            buttonMore.IsVisible = false;
    }

    void TransferViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(TransferViewModel.QueueCount) && CurrentPage is QueuedFilePage)
            SetButtonMore();
    }

    void TransferPage_CurrentPageChanged(object? sender, EventArgs e)
    {
        // Leaving the queue tab has to hide the menu here, because the property handlers ignore
        // every other tab and would never hide it.
        if (CurrentPage is QueuedFilePage)
            SetButtonMore();
        else
            buttonMore.IsVisible = false;
        SetTitle();
    }

    void SetTitle()
    {
        // If the current page matches none of these types, the existing label text is left
        // unchanged.
        if (CurrentPage is QueuedFilePage)
            labelTitle.Text = Options.Lang[L.Queue];
        else if (CurrentPage is SuccessfulTransferPage)
            labelTitle.Text = Options.Lang[L.SuccessfulTransfer];
        else if (CurrentPage is FailedTransferPage)
            labelTitle.Text = Options.Lang[L.FailedTransfer];
        else if (CurrentPage is SkippedTransferPage)
            labelTitle.Text = Options.Lang[L.SkippedTransfer];
    }

    public void SetLanguage()
    {
        // The generic title is set first; SetTitle then replaces it when the current page is one
        // of the four known tab types.
        labelTitle.Text = Options.Lang[L.FileTransfer];
        SetTitle();
        _startProcess.Text = Options.Lang[L.Start];
        _stopProcess.Text = Options.Lang[L.Stop];
        _clear.Text = Options.Lang[L.Remove];
    }

    protected override bool OnBackButtonPressed()
    {
        App.SetActivePage(PageType.Server);
        // Returning true consumes the back press, so the app switches to the server page instead
        // of running the default back handling.
        return true;
    }
}
