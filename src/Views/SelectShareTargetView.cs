/*
 * Shows a popup listing the saved servers, with the local entry placed first, so the user can pick
 * where to share a list of files. Tapping an entry closes this popup and opens a file-target popup
 * for that server, carrying the file list along.
 */
#pragma warning disable

namespace FTPRushMaui.Views;
using System;
using System.Collections.Generic;
using FTPRushCore.Models;
using FTPRushCore.Settings;
using FTPRushMaui.ViewModels;
using RGPopup.Maui.Pages;
using RGPopup.Maui.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class SelectShareTargetView : PopupPage
{
    public SelectShareTargetView(List<string> fileList)
    {
        this.InitializeComponent();
        var viewModel = new ServersViewModel();
        (Application.Current as App).LoadServerItems(viewModel);
        // Inserted after loading so the local entry always sits at the top.
        viewModel.Items.Insert(0, Server.Local);
        this.BindingContext = viewModel;
        // Only Cancel or Back dismiss the popup.
        CloseWhenBackgroundIsClicked = false;
        labelTitle.Text = Options.Lang[L.SELECT_SHARE_TARGET];
        ButtonCancel.Text = Options.Lang[L.CANCEL];
        _fileList = fileList;
    }

    private async void OnItemClicked(object sender, EventArgs args)
    {
        await PopupNavigation.Instance.PopAsync(true);
        var layout = (StackLayout)sender;
        // The server comes from the parent of the tapped layout, so this depends on the item
        // template's nesting.
        var server = layout.Parent.BindingContext as Server;
        var fileView = new SelectShareTargetFileView(_fileList);
        await PopupNavigation.Instance.PushAsync(fileView, true);
        // Local mode is chosen when the tapped entry is the inserted local item.
        fileView.SetLocalMode(server == Server.Local);
        await fileView.LoginServer(server);

    }

    protected override bool OnBackButtonPressed()
    {
        // Returning true marks Back as handled; the pop runs without being awaited.
        _ = PopupNavigation.Instance.PopAsync(true);
        return true;
    }

    public async void OnCancelClicked(System.Object sender, System.EventArgs e)
    {
        await PopupNavigation.Instance.PopAsync(true);
    }

    private List<string> _fileList;
}
