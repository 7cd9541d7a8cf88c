/*
 * Shows the app's servers in a popup and, when one is tapped, closes the popup and asks the given
 * FileView to log in to it. Back and Cancel only close the popup.
 */
using FTPRushCore.Models;
using FTPRushCore.Settings;
using FTPRushMaui.ViewModels;
using RGPopup.Maui.Pages;
using RGPopup.Maui.Services;

namespace FTPRushMaui.Views;

public partial class SelectServerPage : PopupPage
{
    private FileView _fileView = null;
    public SelectServerPage(FileView fileView)
    {
        InitializeComponent();

        ServersViewModel serverViewModel = new ServersViewModel();
        ((App)Application.Current).LoadServerItems(serverViewModel);

        BindingContext = serverViewModel;

        CloseWhenBackgroundIsClicked = true;

        _fileView = fileView;

        labelTitle.Text = Options.Lang[L.SELECTEINSERVER];
        ButtonCancel.Text = Options.Lang[L.CANCEL];
    }

    private async void OnItemClicked(object sender, EventArgs args)
    {
        // The popup is dismissed before the login is awaited.
        await PopupNavigation.Instance.PopAsync();
        StackLayout stackLayout = (StackLayout)sender;
        // The Server comes from the binding context of the tapped layout's parent; it is null if
        // that context is not a Server.
        Server selectedItem = stackLayout.Parent.BindingContext as Server;
        await _fileView.LoginServer(selectedItem);
    }

    protected override bool OnBackButtonPressed()
    {
        PopupNavigation.Instance.PopAsync();
        // Returning true marks the back press as handled.
        return true;
    }

    private void OnCancelClicked(object sender, System.EventArgs e)
    {
        PopupNavigation.Instance.PopAsync();
    }
}
