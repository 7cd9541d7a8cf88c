using Android.OS;
using System.Threading.Tasks;

namespace FTPRushMaui
{
    /// <summary>
    /// Both members forward to AndroidSettingsPlatform unchanged, and that class gives the
    /// behaviour the summaries describe.
    /// </summary>
    public static class SettingsPermissionService
    {
        /// <summary>
        /// Check if MANAGE_ALL_FILES_ACCESS_PERMISSION is granted (Android 11+).
        /// For Android 10 and below, this always returns true as normal storage permissions are sufficient.
        /// </summary>
        /// <returns>True if MANAGE_ALL_FILES_ACCESS_PERMISSION is granted or not needed, false otherwise</returns>
        public static bool IsAllFilesAccessGranted()
        {
            return AndroidSettingsPlatform.IsAllFilesAccessGranted();
        }

        /// <summary>
        /// Open app's settings page to allow user to grant MANAGE_ALL_FILES_ACCESS_PERMISSION.
        /// For Android 11+, opens the specific MANAGE_ALL_FILES_ACCESS settings.
        /// For Android 10 and below, opens the general app settings.
        /// </summary>
        /// <param name="timeoutMs">Timeout in milliseconds to wait for permission grant (default: 60 seconds)</param>
        /// <returns>True if permission was granted, false otherwise</returns>
        public static Task<bool> OpenManageAllFilesAccessSettingsAsync(int timeoutMs = 60000)
        {
            // timeoutMs passes through as is; the 60000 default is one minute.
            return AndroidSettingsPlatform.OpenManageAllFilesAccessSettingsAsync(timeoutMs);
        }
    }
}
