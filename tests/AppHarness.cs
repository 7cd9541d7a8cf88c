using Android;
using Microsoft.Maui.Controls;
using FTPRushMaui.Views;
using RGPopup.Maui.Pages;
using RGPopup.Maui.Services;

namespace FTPRushMaui.Tests;

/// <summary>The phone with the app on it: a fresh start on new storage, and the user's hands.</summary>
internal static class Device
{
    public static string Storage { get; private set; }

    /// <summary>Starts the app as the launcher (or another app, with intent) does, on new storage that prepare may fill first (or on storage again).</summary>
    public static AppShell Start(Action<string> prepare = null, bool allFilesAccess = true, string storage = null, Func<Android.Content.Intent> intent = null)
    {
        Phone.Reset();
        Storage = storage ?? Path.Combine(Path.GetTempPath(), "rush-phone-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Storage);
        Environment.SetEnvironmentVariable("FTPRUSH_STORAGE", Storage);
        prepare?.Invoke(Storage);
        Phone.AllFilesAccess = allFilesAccess;
        Phone.Launch(intent?.Invoke());
        if (allFilesAccess) Until(() => App.GetPage(PageType.Misc) != null);
        return Phone.Run(() => (AppShell)Application.Current.Windows[0].Page);
    }

    public static T Page<T>(PageType id) where T : Page => Phone.Run(() => (T)App.GetPage(id));

    /// <summary>Waits, on the main thread, until the condition holds.</summary>
    public static void Until(Func<bool> condition, int seconds = 30)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!Phone.Run(condition))
        {
            if (DateTime.Now > end) throw new TimeoutException("condition not met");
            Thread.Sleep(50);
        }
    }

    /// <summary>Waits until the top popup is a T and returns it.</summary>
    public static T Popup<T>() where T : PopupPage
    {
        Until(() => PopupNavigation.Instance.PopupStack.LastOrDefault() is T);
        return Phone.Run(() => (T)PopupNavigation.Instance.PopupStack.Last());
    }

    public static int PopupCount => Phone.Run(() => PopupNavigation.Instance.PopupStack.Count);

    public static T Find<T>(Element page, string name) => Phone.Run(() => (T)page.FindByName(name));

    public static void Click(Element page, string button) => Phone.Run(() => ((Button)page.FindByName(button)).SendClicked());

    /// <summary>Clicks the popup's button, then presses back while the popup is still closing (a quick second press).</summary>
    public static void ClickThenBack(Page page, string button) => Phone.Run(() => { ((Button)page.FindByName(button)).SendClicked(); page.SendBackButtonPressed(); });

    public static void Type(Element page, string entry, string text) => Phone.Run(() => ((Entry)page.FindByName(entry)).Text = text);
}
