/*
 * Shows a rename popup prefilled with the current name and gives the caller a task that completes
 * when the popup closes. GetNewName builds the page, pushes it without awaiting, and returns the
 * page's task; the OK, Cancel and back-button handlers pop the popup and resolve that task with
 * the new name or null.
 */
using FTPRushCore.Settings;
using RGPopup.Maui.Extensions;
using RGPopup.Maui.Pages;
using RGPopup.Maui.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using System.Threading.Tasks;
namespace FTPRushMaui.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RenamePage : PopupPage
    {
        /// <summary>
        /// One per page, so GetNewName returns the task of the page it just built.
        /// </summary>
        TaskCompletionSource<string> tcs = null;
        private string m_oldname;
        public RenamePage(string oldname)
        {
            InitializeComponent();

            // Background taps are disabled, so the popup closes only through a handler that
            // resolves the task.
            CloseWhenBackgroundIsClicked = false;
            NewNameEntry.Text = oldname;
            m_oldname = oldname;

            tcs = new TaskCompletionSource<string>();

            ButtonOK.Text = Options.Lang[L.OK];
            ButtonCancel.Text = Options.Lang[L.CANCEL];

            labelRename.Text = Options.Lang[L.RENAME];
        }

        public async void OnCancelClicked(System.Object sender, System.EventArgs args)
        {
            await PopupNavigation.Instance.PopAsync(true);
            // TrySetResult does not throw if another handler already completed the task.
            tcs.TrySetResult(null);
        }

        protected override bool OnBackButtonPressed()
        {
            PopupNavigation.Instance.PopAsync(true);
            tcs.TrySetResult(null);
            // Returning true consumes the back press so only this popup closes.
            return true;
        }
        public async void OnDoneClicked(System.Object sender, System.EventArgs args)
        {
            // An unchanged name resolves to null, like cancel: old "a.txt" with entry "a.txt"
            // gives null, entry "b.txt" gives "b.txt".
            if (m_oldname == NewNameEntry.Text)
            {
                await PopupNavigation.Instance.PopAsync(true);
                tcs.TrySetResult(null);
            }
            else
            {
                await PopupNavigation.Instance.PopAsync(true);
                tcs.TrySetResult(NewNameEntry.Text);
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            NewNameEntry.Focus();
        }

        public static Task<string> GetNewName(INavigation navigation, string oldname)
        {
            RenamePage popup = new RenamePage(oldname);
            // The push is not awaited; the returned task completes only when the user closes the
            // popup.
            navigation.PushPopupAsync(popup, true);

            return popup.tcs.Task;
        }
    }
}
