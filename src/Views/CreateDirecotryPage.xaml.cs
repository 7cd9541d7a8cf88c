/*
 * Shows a popup that asks for a new folder name and returns the typed text to an awaiting caller.
 * GetDirName pushes a fresh page and awaits its TaskCompletionSource. OK completes it with the
 * entry text, while Cancel and the back button complete it with null, each after the popup is
 * popped.
 */
using RGPopup.Maui.Pages;
using RGPopup.Maui.Services;
using FTPRushCore.Settings;
using static FTPRushCore.Settings.Options;

namespace FTPRushMaui.Views;

public partial class CreateDirecotryPage : PopupPage
{
    /// <summary>
    /// One per page, so GetDirName awaits the result of the page it created.
    /// </summary>
    TaskCompletionSource<string> tcs;



    public CreateDirecotryPage()
	{
		InitializeComponent();
        // Background taps are turned off because no handler here would complete tcs, so GetDirName
        // would keep waiting.
        CloseWhenBackgroundIsClicked = false;
        tcs = new TaskCompletionSource<string>();
        ButtonOK.Text = Lang[L.Apply];
        ButtonCancel.Text = Lang[L.Cancel];
        labelCreateDir.Text = Lang[L.EnterTheNameTheNewFolder];

    
    }


    public async void OnCancelClicked(object sender, EventArgs args)
    {
        await PopupNavigation.Instance.PopAsync();

        // TrySetResult ignores a second completion, so a repeated tap cannot throw.
        tcs.TrySetResult(null);

    }
    protected override void OnAppearing()
    {
        base.OnAppearing();
        DirNameEntry.Focus();
    }
    public async void OnDoneClicked(object sender, EventArgs args)
    {
        await PopupNavigation.Instance.PopAsync();

        tcs.TrySetResult(DirNameEntry.Text);
    }

    protected override bool OnBackButtonPressed()
    {

        PopupNavigation.Instance.PopAsync();

        tcs.TrySetResult(null);

        return true;


    }

    public static async Task<string> GetDirName()
    {
        var cdp = new CreateDirecotryPage();
        await PopupNavigation.Instance.PushAsync(cdp);




        return await cdp.tcs.Task;

       

    }



}
