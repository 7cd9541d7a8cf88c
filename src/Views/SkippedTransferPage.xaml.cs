using FTPRushCore.Models;
using FTPRushCore.Settings;
using FTPRushCore.Transfer;
using FTPRushMaui.ViewModels;

namespace FTPRushMaui.Views;

/// <summary>
/// The files skipped because their target existed; Reset puts the selected ones back in the queue.
/// </summary>
public partial class SkippedTransferPage : ContentPage
{
    public SkippedTransferPage()
    {
        InitializeComponent();
        BindingContext = TransferViewModel.Instance();
        SetButtonState();
    }

    private void OnItemClicked(object sender, EventArgs args)
    {
        if (((Grid)sender).BindingContext is not TransferItem item) return;
        // While the toolbar is shown, a tap toggles selection instead of opening details.
        if (BottomToolBar.IsVisible)
        {
            item.IsSelected = !item.IsSelected;
            SetButtonState();
        }
        else
        {
            TaskDetailPage.ShowTaskDetail(Navigation, item);
        }
    }

    public void OnButtonClicked(object sender, EventArgs args)
    {
        var items = TransferViewModel.Instance().SkippedItems;
        if (sender == Button_Select)
        {
            bool select = Button_Select.Text == Options.Lang[L.SelectAll];
            foreach (var item in items) item.IsSelected = select;
            // Keeps the toolbar open after Unselect all.
            SetButtonState(false);
            return;
        }
        if (sender == Button_Cancel)
        {
            foreach (var item in items) item.IsSelected = false;
            BottomToolBar.IsVisible = false;
            return;
        }
        // A copy, as both actions change the list.
        var selected = items.Where(i => i.IsSelected).ToList();
        foreach (var item in selected) item.IsSelected = false;
        if (sender == Button_Reset)
            TransferManager.Instance().ResetSkippedItemRange(selected);
        else if (sender == Button_Delete)
            foreach (var item in selected) items.Remove(item);
        SetButtonState();
    }

    public void SetButtonState(bool pop = true)
    {
        Button_Reset.Text = Options.Lang[L.Reset];
        Button_Delete.Text = Options.Lang[L.Delete];
        Button_Cancel.Text = Options.Lang[L.Cancel];
        int selected = TransferViewModel.Instance().SkippedItems.Count(i => i.IsSelected);
        bool all = selected == TransferViewModel.Instance().SkippedCount;
        Button_Select.ImageSource = all ? "unselect_all.png" : "select_all.png";
        Button_Select.Text = Options.Lang[all ? L.UnselectAll : L.SelectAll];
        Button_Delete.IsEnabled = selected > 0;
        // Any selection opens selection mode; none closes it unless pop is false.
        if (selected > 0 || pop) BottomToolBar.IsVisible = selected > 0;
    }

    private void CheckBoxTapped(object sender, bool e)
    {
        SetButtonState();
    }

    public void SetLanguage()
    {
        Title = Options.Lang[L.SkippedFiles];
        SetButtonState(false);
    }
}
