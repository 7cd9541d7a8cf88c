/*
 * Shows a popup where the user picks a sort order and a sort field, starting from an existing
 * choice, and returns the result to an awaiting caller. GetNewSortType creates the page, pushes it
 * as a popup and awaits the page's completion source. OK, Cancel and the back button each pop the
 * popup and then complete that source. Cancel and back return sortType unchanged, while OK first
 * overwrites its order and field from the checked controls.
 */
using FTPRushCore.Settings;
using FTPRushCore.ViewModels;
using RGPopup.Maui.Pages;
using RGPopup.Maui.Services;

namespace FTPRushMaui.Views;

public partial class SortPage : PopupPage
{
    /// <summary>
    /// One per dialog, so a second dialog opened before the first closes completes its own caller.
    /// </summary>
    TaskCompletionSource<SortType> tcs;
    private SortType sortType;

    public SortPage(SortType oldType)
    {
        InitializeComponent();
        // If a background tap closed the popup, none of the handlers below would run, and the
        // caller's await would never get a result.
        CloseWhenBackgroundIsClicked = false;
        tcs = new TaskCompletionSource<SortType>();
        sortType = oldType;

        // Any order other than Asc checks Descending.
        if (sortType.sortOrder == SortOrder.Asc)
        {
            Ascending.IsChecked = true;
        }
        else
        {
            Descending.IsChecked = true;
        }
        // A sortBy value outside these four leaves no field checked.
        if (sortType.sortBy == SortBy.Name)
        {
            ByName.IsChecked = true;
        }   
        if(sortType.sortBy == SortBy.Date)
        {
            ByDate.IsChecked = true;
        }
        if(sortType.sortBy == SortBy.Size)
        {
            BySize.IsChecked = true;
        }
        if(sortType.sortBy == SortBy.Type)
        {
            ByType.IsChecked = true;
        }
        labelSort.Text = Options.Lang[L.SortText];
        labelSortOrder.Text = Options.Lang[L.SortOrder];
        labelSortBy.Text = Options.Lang[L.SortBy];
        labelAscending.Text = Options.Lang[L.Ascending];
        labelDescending.Text = Options.Lang[L.Descent];
        labelName.Text = Options.Lang[L.FileInfoName];
        labelSize.Text = Options.Lang[L.FileInfoSize];
        labelDate.Text = Options.Lang[L.FileInfoDate];
        labelType.Text = Options.Lang[L.FileInfoType];
        ButtonOK.Text = Options.Lang[L.OK];
        ButtonCancel.Text = Options.Lang[L.Cancel];
    }
    public static async Task<SortType> GetNewSortType(SortType oldType)
    {
        SortPage sort = new SortPage(oldType);
        await PopupNavigation.Instance.PushAsync(sort);
        // Resumes only when one of the handlers below sets the result.
        return await sort.tcs.Task;
    }
    public async void OnCancelClicked(object sender, EventArgs args)
    {
        await PopupNavigation.Instance.PopAsync();
        // TrySetResult ignores a second completion, such as a repeated tap, instead of throwing.
        tcs.TrySetResult(sortType);
    }
    public async void OnDoneClicked(object sender, EventArgs args)
    {
        if(Ascending.IsChecked)
        {
            sortType.sortOrder = SortOrder.Asc;
        }
        else
        {
            sortType.sortOrder = SortOrder.Desc;
        }

        // If none of these is checked, sortBy keeps its old value.
        if(ByName.IsChecked)
        {
            sortType.sortBy = SortBy.Name;
        }
        if(ByDate.IsChecked)
        {
            sortType.sortBy = SortBy.Date;
        }
        if(BySize.IsChecked)
        {
            sortType.sortBy = SortBy.Size;
        }
        if(ByType.IsChecked)
        {
            sortType.sortBy = SortBy.Type;
        }
        await PopupNavigation.Instance.PopAsync();
        tcs.TrySetResult(sortType);
    }
    protected override bool OnBackButtonPressed()
    {
        // Not awaited because this override returns synchronously; returning true stops the
        // default back handling.
        PopupNavigation.Instance.PopAsync();
        tcs.TrySetResult(sortType);
        return true;
    }
}
