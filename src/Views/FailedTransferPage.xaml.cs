/*
 * Shows the failed transfers held by the shared TransferViewModel and lets the user retry or
 * remove selected ones. Selection lives in each TransferItem's IsSelected flag, and SetButtonState
 * recomputes the toolbar from the selected count after changes. The visible bottom toolbar acts as
 * multi-select mode: then a row tap toggles selection, otherwise it opens task details.
 */
using FTPRushCore.Settings;
using FTPRushCore.Transfer;
using FTPRushCore.Models;
using FTPRushMaui.ViewModels;
using FTPRushMaui.Views;

namespace FTPRushMaui.Views;

public partial class FailedTransferPage : ContentPage
{
	public FailedTransferPage()
	{
		InitializeComponent();
		BindingContext = TransferViewModel.Instance();
		SetButtonState();
	}
	private async void OnItemClicked(object sender, EventArgs args)
	{
		var grid = (Grid)sender;
		TransferItem? item = grid.BindingContext as TransferItem;
		if (item != null)
		{
			if (this.IsToolbarVisible())
			{
				//MultiSelect mode - reverse checkbox
				item.IsSelected = !item.IsSelected;
				SetButtonState();
			}
			else
			{
                TaskDetailPage.ShowTaskDetail(this.Navigation, item);
			}
		}
	}
    public async void OnButtonClicked(object sender, EventArgs args)
    {
        var button = (Button)sender;
        if (button == Button_Select)
        {
            // The label last set by SetButtonState decides whether this press selects or clears
            // every item.
            if (button.Text == Options.Lang[L.SelectAll])
            {
                //Select all
                foreach (var item in TransferViewModel.Instance().FailedItems)
                {
					item.IsSelected = true;
                }
            }
            else
            {
                //Unselect all
                foreach (var item in TransferViewModel.Instance().FailedItems)
                {
					item.IsSelected = false;
                }
            }
            // False keeps the toolbar open after clearing everything, so multi-select mode
            // survives Unselect All.
            SetButtonState(false);
            return;
        }
        else if(button == Button_Reset)
        {
            var resetList = new List<TransferItem>();
			foreach (var item in TransferViewModel.Instance().FailedItems.ToList())
			{
				if (item.IsSelected)
				{
					// Flags are cleared before handing items to ResetFailedItemRange, so retried
					// items no longer count as selected.
					item.IsSelected = false;
					resetList.Add(item);
				}
			}
            TransferManager.Instance().ResetFailedItemRange(resetList);
		}
		else if (button == Button_Delete)
		{
			// Loops over a copy because Remove changes FailedItems, which would break enumeration
			// of the live collection.
			foreach (var item in TransferViewModel.Instance().FailedItems.ToList())
			{
				if (item.IsSelected)
				{
					TransferViewModel.Instance().FailedItems.Remove(item);
				}
			}
		}
        else if (button == Button_Cancel)
		{
			foreach (var item in TransferViewModel.Instance().FailedItems)
			{
				item.IsSelected = false;
			}
			// Hiding the toolbar ends multi-select mode, so later row taps open details again.
			this.BottomToolBar.IsVisible = false;
			return;
		}
		SetButtonState();
	}
    public bool IsToolbarVisible()
    {
        return BottomToolBar.IsVisible;
    }
    private int GetSelectedCount()
    {
        var count = 0;
        foreach (var item in TransferViewModel.Instance().FailedItems)
        {
            if (item.IsSelected) count++;
        }
        return count;
    }
	public void SetButtonState(bool pop = true)
	{
		Button_Reset.Text = Options.Lang[L.Retry];
        Button_Delete.Text = Options.Lang[L.Delete];
        Button_Cancel.Text = Options.Lang[L.Cancel];
		//Select all
		int selected = this.GetSelectedCount();
		// With 3 failed and 3 selected the button offers Unselect All, with 2 selected Select All;
		// when both are 0 it also shows Unselect All.
		if (selected == TransferViewModel.Instance().FailedCount)
		{
			//All was selected - Changing button image and text
			this.Button_Select.ImageSource = "unselect_all.png";
			this.Button_Select.Text = Options.Lang[L.UnselectAll];
		}
		else
		{
			this.Button_Select.ImageSource = "select_all.png";
			this.Button_Select.Text = Options.Lang[L.SelectAll];
		}
		//Delete
		if (selected < 1)
		{
			// Only Delete is disabled here; Retry stays enabled, and the toolbar closes only when
			// pop is true.
			Button_Delete.IsEnabled = false;
			if (pop)
			{
				this.BottomToolBar.IsVisible = false;
			}
		}
		else
		{
			this.Button_Delete.IsEnabled = true;
			// Any selection, including a checkbox tap, opens the toolbar and so enters
			// multi-select mode.
			this.BottomToolBar.IsVisible = true;
		}
	}
    private async void CheckBoxTapped(object? sender, bool e)
    {
		SetButtonState();
	}
	public void SetLanguage()
	{
        this.Title = Options.Lang[L.FailedTransfers];
        // False avoids closing an open toolbar just because nothing is selected.
        SetButtonState(false);
	}
}
