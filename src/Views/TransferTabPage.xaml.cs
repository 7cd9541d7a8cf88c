/*
 * Acts as a tab host that keeps four transfer sub-pages, created once, and shows one at a time by
 * moving that page's content into SubPageHost. It starts on the queue page, and each tab button
 * click selects its matching page.
 */
using FTPRushCore.Settings;

namespace FTPRushMaui.Views;

public partial class TransferTabPage : ContentPage
{
    readonly QueuedFilePage _queuedFilePage = new();
    readonly SuccessfulTransferPage _successfulTransferPage = new();
    readonly FailedTransferPage _failedTransferPage = new();
    readonly SkippedTransferPage _skippedTransferPage = new();

    public TransferTabPage()
    {
        InitializeComponent();

        ShowSubPage(_queuedFilePage);
    }

    void OnTabClicked(object? sender, EventArgs e)
    {
        if (sender == BtnQueued)       ShowSubPage(_queuedFilePage);
        else if (sender == BtnSuccess) ShowSubPage(_successfulTransferPage);
        else if (sender == BtnFailed)  ShowSubPage(_failedTransferPage);
        else if (sender == BtnSkipped) ShowSubPage(_skippedTransferPage);
    }

    void ShowSubPage(Page page)
    {
        // Only the page's Content view is hosted, not the page itself; a page that is not a
        // ContentPage yields null and empties the host.
        SubPageHost.Content = (page as ContentPage)?.Content;
    }
}
