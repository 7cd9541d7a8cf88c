using FTPRushCore.Settings;

namespace FTPRushMaui.Controls;

/// <summary>
/// A button whose click offers Items in an action sheet of its page and activates the chosen one
/// (its Command and Clicked).
/// </summary>
public class ContextMenuButton : Button
{
    public IList<MenuItem> Items { get; set; } = new List<MenuItem>();

    /// <summary>
    /// The height asked for the list; the action sheet sizes itself.
    /// </summary>
    public double ItemsContainerHeight { get; set; }

    public ContextMenuButton()
    {
        Clicked += OnClicked;
    }

    async void OnClicked(object sender, EventArgs e)
    {
        var items = Items?.ToList() ?? [];
        Element element = this;
        while (element != null && element is not Page) element = element.Parent;
        var page = element as Page ?? Application.Current?.Windows.FirstOrDefault()?.Page;
        if (page == null || items.Count == 0) return;
        string chosen = await page.DisplayActionSheetAsync(null, Options.Lang[L.Cancel], null, items.Select(i => i.Text).ToArray());
        var item = items.FirstOrDefault(i => i.Text == chosen);
        if (item != null) ((IMenuItemController)item).Activate();
    }
}
