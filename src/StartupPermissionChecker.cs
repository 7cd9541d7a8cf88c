using Android.OS;

namespace FTPRushMaui
{
    public static class StartupPermissionChecker
    {
        /// <summary>
        /// On app startup, check if MANAGE_ALL_FILES_ACCESS_PERMISSION is granted on Android 11+.
        /// If not granted, automatically open the settings page for the user to grant the permission.
        /// </summary>
        /// <param name="timeoutMs">Timeout in milliseconds to wait for permission grant (default: 60 seconds)</param>
        /// <returns>True if permission is granted or not needed, false if permission was denied or cancelled</returns>
        public static async Task<bool> EnsureStartupPermissionsAsync(int timeoutMs = 60000)
        {
            // On Android 11+ (API 30+), check and request MANAGE_ALL_FILES_ACCESS_PERMISSION
            if (Build.VERSION.SdkInt >= BuildVersionCodes.R)
            {
                // Check if permission is already granted
                if (SettingsPermissionService.IsAllFilesAccessGranted())
                {
                    // On API 30 and above only the all-files check applies; StorageRead is never
                    // requested there.
                    return true;
                }

                // Permission not granted - open settings page to let user grant it
                return await SettingsPermissionService.OpenManageAllFilesAccessSettingsAsync(timeoutMs);
            }

            // On Android 10 and below, check storage permission using MAUI
            var status = await Permissions.CheckStatusAsync<Permissions.StorageRead>();
            // Requests only when not already granted, so a granted user sees no dialog.
            if (status != PermissionStatus.Granted)
            {
                // Request permission
                status = await Permissions.RequestAsync<Permissions.StorageRead>();
            }

            // Denied, restricted or unknown status all yield false.
            return status == PermissionStatus.Granted;
        }
    }
}
