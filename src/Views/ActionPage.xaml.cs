/*
 * Shows a popup with an action message from a FileViewModel and a cancel button. One static page
 * instance is reused across calls. ShowAction refreshes its message and pushes it only when it is
 * not already on the popup stack. Cancelling pops the page and then asks the view model to cancel
 * its current action. Neither the back button nor a background tap closes the popup.
 */
using FTPRushCore;
using FTPRushCore.Settings;
using FTPRushCore.ViewModels;
using Microsoft.Maui.Controls.Xaml;
using RGPopup.Maui.Services;
namespace FTPRushMaui.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class ActionPage :
    RGPopup.Maui.Pages.PopupPage
{
    /// <summary>
    /// Created on first use and shared by ShowAction and CloseAction.
    /// </summary>
    private static ActionPage _instance;
    private FileViewModel _fileViewModel;

    public void Set(FileViewModel viewModel)
    {
        label.Text = viewModel.ActionMsg;
        _fileViewModel = viewModel;
    }

    public ActionPage()
	{
		InitializeComponent();
        CloseWhenBackgroundIsClicked = false;
        CancelButton.Text = Options.Lang[L.Cancel];
    }

    protected override bool OnBackButtonPressed()
    {
        // Prevent event bubbling even the event handling is final
        // e.g. Override OnBackButtonPressed and do not call base.OnBackButtonPressed
        return true;
    }

    private async void OnClose(object sender, EventArgs e)
    {
        await PopupNavigation.Instance.PopAsync();
        _fileViewModel.CancelCurrentAction();
    }

    public static async Task ShowAction(FileViewModel viewModel)
    {
        if (_instance == null)
        {
            _instance = new ActionPage();
        }
        // The message is updated before the stack check, so an already visible popup still shows
        // the latest text.
        _instance.Set(viewModel);
        // Check if action view is already on the pop up stack, if it is return
        if(PopupNavigation.Instance.PopupStack.Count > 0)
        {
            if(PopupNavigation.Instance.PopupStack.Contains(_instance))
            {
                return;
            }
        }
        await PopupNavigation.Instance.PushAsync(_instance);
    }

    public static async Task CloseAction()
    {
        // Does nothing when the popup is not on the stack, so calling this repeatedly is harmless.
        if(PopupNavigation.Instance.PopupStack.Contains(_instance))
        {
            await PopupNavigation.Instance.RemovePageAsync(_instance);
        }
    }
}
