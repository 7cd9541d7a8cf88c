using FTPRushCore.Settings;
using RGPopup.Maui.Pages;
using RGPopup.Maui.Services;

namespace FTPRushMaui.Views;

public partial class MessagePage : PopupPage
{
    private static MessagePage _instance;

    public MessagePage()
    {
        InitializeComponent();

        // Tapping outside the box closes it, as the button does.
        CloseWhenBackgroundIsClicked = true;
    }

    public void Set(string strTitle, string strText)
    {
        CancelButton.Text = Options.Lang[L.c_0089_Cancel];
        title.Text = strTitle;
        text.Text = strText;
    }

    // ### Methods for Rg.PopupView animation handling
    protected override bool OnBackButtonPressed()
    {
        PopupNavigation.Instance.PopAsync();
        // Returning true stops the platform back action; the pop is started without waiting.
        return true;
    }

    // Called when the Close button is clicked
    private async void OnClose(object sender, EventArgs e)
    {
        await PopupNavigation.Instance.PopAsync();
    }

    public static void ShowMessage(string title, string text)
    {
        // singleton
        if (_instance == null)
        {
            // Only one instance is ever created; later calls reuse it, so its title and text are
            // overwritten by each new message.
            _instance = new MessagePage();
        }

        // Text is updated even when the popup is already showing, so a repeated call replaces the
        // visible message.
        _instance.Set(title, text);

        // Check if the popup is already in the stack
        if (PopupNavigation.Instance.PopupStack.Count > 0 && PopupNavigation.Instance.PopupStack.Contains(_instance))
        {
            // If the popup exists, return without pushing to avoid the exception
            return;
        }

        // If the popup doesn't exist, push it to the stack
        PopupNavigation.Instance.PushAsync(_instance);
    }
}
