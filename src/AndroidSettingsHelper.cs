/*
 * Forwards the all-files-access check and the settings-screen request to AndroidSettingsPlatform,
 * with the same 60-second default timeout.
 */
namespace FTPRushMaui
{
    public static class AndroidSettingsHelper
    {
        public static bool IsAllFilesAccessGranted() => AndroidSettingsPlatform.IsAllFilesAccessGranted();

        public static Task<bool> OpenManageAllFilesAccessSettingsAsync(int timeoutMs = 60000)
            => AndroidSettingsPlatform.OpenManageAllFilesAccessSettingsAsync(timeoutMs);

        public static void NotifyReturnFromSettings() => AndroidSettingsPlatform.NotifyReturnFromSettings();
    }
}
