/*
 * Shows one transfer item's details in a popup: the constructor binds the item and fills the
 * captions with localized text, the static helper opens it, and the close handler removes the
 * topmost popup.
 */
using FTPRushCore.Models;
using FTPRushCore.Settings;
using RGPopup.Maui.Pages;
using RGPopup.Maui.Services;
using RGPopup.Maui.Extensions;
using System;

namespace FTPRushMaui.Views;
public partial class TaskDetailPage : PopupPage
{
    public TaskDetailPage(TransferItem transferItem)
    {
        InitializeComponent();
        // XAML bindings on this page resolve against the transfer item.
        this.BindingContext = transferItem;
        ButtonClose.Text = Options.Lang[L.Close];
        labelSource.Text = Options.Lang[L.Source];
        labelTarget.Text = Options.Lang[L.Target];
        labelSize.Text = Options.Lang[L.Size];
        labelSpeed.Text = Options.Lang[L.Speed];
    }

    public static void ShowTaskDetail(INavigation navigation, TransferItem transferItem)
    {
        TaskDetailPage taskDetailPage = new TaskDetailPage(transferItem);
        // The push is not awaited, so the method returns before the popup has finished appearing.
        navigation.PushPopupAsync(taskDetailPage);
    }

    async void OnClose(Object sender, EventArgs e)
    {
        await PopupNavigation.Instance.PopAsync();
    }
}
