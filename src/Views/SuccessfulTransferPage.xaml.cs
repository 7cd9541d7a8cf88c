/*
 * Shows the successfully transferred items from the shared TransferViewModel and lets the user
 * select them to reset or remove them from the list. Tapping a row toggles its selection while the
 * bottom toolbar is showing, and opens the task detail page otherwise. After each change,
 * SetButtonState recounts the selected items and sets the select-all label, the Delete button's
 * enabled state and the toolbar's visibility. Its pop flag decides whether a count of zero hides
 * the toolbar.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Maui.Controls;

using FTPRushCore.Models;
using FTPRushCore.Settings;
using FTPRushCore.Transfer;

using FTPRushMaui.Converter;
using FTPRushMaui.Controls;
using FTPRushMaui.ViewModels;

using RGPopup.Maui.Extensions;
using RGPopup.Maui.Services;


namespace FTPRushMaui.Views;


public partial class SuccessfulTransferPage : ContentPage {

    public SuccessfulTransferPage() {
        InitializeComponent();
        BindingContext = TransferViewModel.Instance();
        
        SetButtonState(true);
    }

    private void OnItemClicked(
        object sender,
        EventArgs   args
    ) {
        // Taps on rows whose binding context is not a TransferItem are ignored.
        if (((Grid)sender).BindingContext as TransferItem is not TransferItem item) { return; }

        if (IsToolbarVisible()) {
            item.IsSelected = !item.IsSelected;
            // Passing true means deselecting the last item hides the toolbar and ends selection
            // mode.
            SetButtonState(true);
        } else {
            TaskDetailPage.ShowTaskDetail(Navigation, item);
        }
    }

    public void OnButtonClicked(
        object  sender,
        EventArgs   args
    ) {
        var button = (Button)sender;

        // The Select button's current text sets the direction: while it reads SelectAll every item
        // is selected, otherwise all are cleared.
        if (button == Button_Select) {
            /* 全選択状態をを切り替える */
            if (button.Text == Options.Lang[L.SelectAll]) {
                foreach (var item in TransferViewModel.Instance().SuccessItems) {
                    item.IsSelected = true;
                }
            } else {
                foreach (var item in TransferViewModel.Instance().SuccessItems) {
                    item.IsSelected = false;
                }
            }

            // Passing false keeps the toolbar open even after everything was just cleared.
            SetButtonState(false);
            return;
        }

        if (button == Button_Reset) {
            /* リセットするリスト */
            var resetList = new List<TransferItem>();
            
            // Selected items are cleared and collected, then handed to TransferManager as one
            // range.
            foreach (var item in TransferViewModel.Instance().SuccessItems.ToList()) {
                if (item.IsSelected) {
                    item.IsSelected = false;
                    resetList.Add(item);
                }
            }
            
            TransferManager.Instance().ResetSuccessfulItemRange(resetList);
        }

        if (button == Button_Delete) {
            /* 選択状態のやつを削除する */
            foreach (var item in TransferViewModel.Instance().SuccessItems.ToList()) {
                if (item.IsSelected) {
                    // The loop walks a ToList copy, so removing from SuccessItems does not alter
                    // the sequence being enumerated.
                    TransferViewModel.Instance().SuccessItems.Remove(item);
                }
            }
        }

        if (button == Button_Cancel) {
            /* 全解除して、ボトムバーを隠す */
            foreach (var item in TransferViewModel.Instance().SuccessItems) {
                item.IsSelected = false;
            }
            
            BottomToolBar.IsVisible = false;
            return;
        }

        // After a reset or delete no item is selected any more, so this call hides the toolbar.
        SetButtonState(true);
    }

    public bool IsToolbarVisible() {
        return BottomToolBar.IsVisible;
    }

    private int GetSelectedCount() {
        var count = 0;

        foreach (var item in TransferViewModel.Instance().SuccessItems) {
            if (item.IsSelected) {
                count++;
            }
        }

        return count;
    }

    public void SetButtonState(
        bool pop
    ) {
        /* ボタン状態を設定する */
        Button_Reset.Text =  Options.Lang[L.Reset];
        Button_Delete.Text   =  Options.Lang[L.Delete];
        Button_Cancel.Text   =  Options.Lang[L.Cancel];

        var count = GetSelectedCount();

        // With 3 items and 3 selected, the button offers Unselect all; with 2 selected it offers
        // Select all. An empty list also matches (0 equals 0).
        if (count == TransferViewModel.Instance().SuccessCount) {
            Button_Select.ImageSource    = "unselect_all.png";
            Button_Select.Text           = Options.Lang[L.UnselectAll];
        } else {
            Button_Select.ImageSource    = "select_all.png";
            Button_Select.Text           = Options.Lang[L.SelectAll];
        }


        // Any selection forces the toolbar visible, whatever pop is.
        if (count >= 1) {
            Button_Delete.IsEnabled = true;
            BottomToolBar.IsVisible = true;
            return;
        } 

        Button_Delete.IsEnabled = false;
        if (pop) {
            BottomToolBar.IsVisible = false;
        }
    }

    private async void CheckBoxTapped(object sender, bool e) {
        // A checkbox change is re-evaluated the same way as a row tap.
        SetButtonState(true);
    }

    public void SetLanguage() {
        Title               = Options.Lang[L.SuccessTasks];
        // Passing false keeps an open toolbar visible while the labels are refreshed.
        SetButtonState(false);
    }
}
