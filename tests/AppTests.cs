using Android;
using Microsoft.Maui.Controls;
using FTPRushCore.Settings;
using FTPRushMaui.Views;

namespace FTPRushMaui.Tests;

[Collection("core-static")]
public class AppTests
{
    [Fact]
    public void LaunchShowsTabsTitledFromTheLanguage_DeniedFinishes()
    {
        var shell = Device.Start();
        var titles = Phone.Run(() => shell.Items[0].Items.Select(t => t.Title + "|" + string.Join(",", t.Items.Select(c => c.Title))).ToList());
        Assert.Equal(new[] { Options.Lang[L.Servers], Options.Lang[L.RemoteFiles], Options.Lang[L.LocalFile], Options.Lang[L.Transfers], Options.Lang[L.Options] }, titles.Select(t => t.Split('|')[0]));
        Assert.Equal(string.Join(",", Options.Lang[L.QueuedItems], Options.Lang[L.SuccessfulTransfer], Options.Lang[L.FailedItems], Options.Lang[L.SkippedFiles]), titles[3].Split('|')[1]);
        Assert.False(Device.Page<FileView>(PageType.First).IsLocalMode());
        Assert.True(Device.Page<FileView>(PageType.Second).IsLocalMode());

        Device.Start(allFilesAccess: false);
        Assert.Contains(Phone.StartedIntents, i => i.Action == "android.settings.MANAGE_APP_ALL_FILES_ACCESS_PERMISSION");
        Phone.Sleep();
        Phone.Resume();
        Device.Until(() => Phone.Activity.IsFinishing);
        Assert.Null(App.GetPage(PageType.Server));

        // A request's timeout ends that request only, not a later one that waits for the return from the settings.
        var earlier = SettingsPermissionService.OpenManageAllFilesAccessSettingsAsync(300);
        AndroidSettingsHelper.NotifyReturnFromSettings();
        var later = SettingsPermissionService.OpenManageAllFilesAccessSettingsAsync();
        Thread.Sleep(1000);
        Assert.False(earlier.Result);
        Assert.False(later.IsCompleted);
        AndroidSettingsHelper.NotifyReturnFromSettings();
    }
}
