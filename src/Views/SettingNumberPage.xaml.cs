/*
 * Shows a modal popup that asks for an integer and hands it back to an awaiting caller. GetNumber
 * pushes a new page and awaits its TaskCompletionSource, which OK, Cancel and Back each complete
 * after popping, falling back to the starting number.
 */
using RGPopup.Maui.Pages;
using RGPopup.Maui.Services;
using System;
using System.Threading.Tasks;

namespace FTPRushMaui.Views;

using FTPRushCore.Settings;


public partial class SettingNumberPage : PopupPage
{
    /// <summary>
    /// One per page, so GetNumber always awaits the page it just created.
    /// </summary>
    TaskCompletionSource<int> tcs;
    /// <summary>
    /// Fallback result for Cancel, Back and unparsable input.
    /// </summary>
    int _oldNumber;

    public SettingNumberPage(string label, int number)
    {
        InitializeComponent();

        labelNumber.Text = label;
        entryNumber.Text = number.ToString();
        ButtonOK.Text = Options.Lang[L.DialogOK];
        ButtonCancel.Text = Options.Lang[L.Cancel];
        _oldNumber = number;
        tcs = new TaskCompletionSource<int>();

        //コメント：ダイアログ外をクリックして閉じない
        this.CloseWhenBackgroundIsClicked = false;
    }

    public async void OnDoneClicked(object sender, EventArgs args)
    {
        await PopupNavigation.Instance.PopAsync(true);
        try
        {
            // int.Parse throws on empty, non-numeric or out-of-range text, so "abc" yields the old
            // number.
            var num = int.Parse(entryNumber.Text);
            // TrySetResult keeps a second completion from throwing.
            tcs.TrySetResult(num);
        }
        catch (Exception)
        {
            tcs.TrySetResult(_oldNumber);
        }
    }

    public async void OnCancelClicked(object sender, EventArgs args)
    {
        await PopupNavigation.Instance.PopAsync(true);
        tcs.TrySetResult(_oldNumber);
    }

    public static async Task<int> GetNumber(string label, int number)
    {
        var sn = new SettingNumberPage(label, number);
        await PopupNavigation.Instance.PushAsync(sn, true);

        return await sn.tcs.Task;
    }

    protected override bool OnBackButtonPressed()
    {
        PopupNavigation.Instance.PopAsync(true);
        tcs.TrySetResult(_oldNumber);

        // Returning true stops the platform's own back handling.
        return true;
    }
}
