/*
 * Modal popup bound to a transfer item, with localized title and cancel texts; its cancel button
 * closes the topmost popup and then cancels that transfer.
 */
using FTPRushCore.Models;
using FTPRushCore.Settings;
using RGPopup.Maui.Pages;
using System;

namespace FTPRushMaui.Views
{
    public partial class LoadingPage : PopupPage
    {
        public LoadingPage(TransferItem transferItem)
        {
            InitializeComponent();
            // With this and the back-button override below, the cancel button is the only way to
            // dismiss it.
            CloseWhenBackgroundIsClicked = false;

            BindingContext = transferItem;

            labelTitle.Text = Options.Lang[L.Download] + " ...";
            CancelButton.Text = Options.Lang[L.Cancel];
        }
        private async void OnClose(object sender, EventArgs e)
        {
            await RGPopup.Maui.Services.PopupNavigation.Instance.PopAsync(true);
            (BindingContext as TransferItem).Cancel();
        }
        protected override bool OnBackButtonPressed()
        {
            // Prevent hardware back button for Page
            return true;
        }
    }
}
