/*
 * Displays help content by pointing this page's web view at the base URL that FileHelper provides.
 */
using static FTPRushCore.Rush;
using Microsoft.Maui.Controls;
using Microsoft.Maui;

namespace FTPRushMaui.Views
{
    public partial class HelpPage : ContentPage
    {

        private void OpenBrowser(string url)
        {
        }

        public HelpPage()
        {
            InitializeComponent();

            // Must run after InitializeComponent, which creates the webview control.
            webview.Source = FileHelper.GetBaseUrl();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }
    }
}
