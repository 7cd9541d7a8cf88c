/*
 * Shows a local file in a web view, with a button that shares it. The constructor turns the given
 * name into the view's source and logs any error instead of throwing, then sets the label and
 * button text.
 */
using FTPRushCore;
using FTPRushCore.Settings;

namespace FTPRushMaui.Views;

public partial class PreviewLocalPage : ContentPage
{
    private string FileName;

    public PreviewLocalPage(string filename)
    {
        InitializeComponent();
        try
        {
            FileName = filename;
            if (!string.IsNullOrEmpty(filename))
            {
                Uri? uri;
                if (!Uri.TryCreate(filename, UriKind.Absolute, out uri) || (uri != null && !uri.IsAbsoluteUri))
                {
                    if (Path.IsPathRooted(filename))
                    {
                        UriBuilder builder = new UriBuilder() { Scheme = "file", Path = filename };
                        uri = new Uri(builder.Uri.AbsoluteUri);
                    }
                    else
                    {
                        // Relative names go to the view unchanged, and clearing uri skips the
                        // assignment below.
                        webView.Source = filename;
                        uri = null;
                    }
                }
                if (uri != null)
                {
                    webView.Source = uri.AbsoluteUri;
                }
            }

            webView.Navigated += FinishLoading;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"PreviewLocalPage initialization error: {ex}");
        }
        // Runs even if setup above failed, so the page still shows the name.
        label.Text = Rush.GetPathLastPart(filename);
        buttonOpen.Text = Options.Lang[L.c_0207_Open];
    }

    public void FinishLoading(object? sender, WebNavigatedEventArgs e)
    {
    }

    // on open
    public void OnButtonOpenClick(object s, EventArgs e)
    {
        // Shares the name as passed in, not the built URI.
        Rush.FileHelper.ShareFile(FileName); 
    }
}
