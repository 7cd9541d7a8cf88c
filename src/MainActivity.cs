/*
 * Serves as the app's launcher activity. It turns incoming Android intents and picker results into
 * local file paths for the app. Files shared into the app and content or file URIs it is asked to
 * view are copied by ProcessUri into a Share folder under the documents directory, and the copies
 * are passed to App.SelectFile. Other view URIs go to AuthRedirectManager as redirects. Picker
 * results for PickFileId complete the PickFileTaskCompletionSource set by the file helper. The
 * Share folder is deleted whenever the activity is created, so copies last only while the activity
 * lives.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Content;
using FTPRushCore.Protocol;
using FTPRushCore;
using Android.Webkit;

namespace FTPRushMaui;

/// <summary>
/// SingleTask launch mode makes shares and redirects sent to a running instance arrive through
/// OnNewIntent rather than through a new activity. The listed configuration changes, such as
/// rotation, do not recreate the activity. The filters accept sends of any MIME type and view
/// intents for the app's own URI scheme.
/// </summary>
[Activity(Theme = "@style/Maui.SplashTheme", ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density, MainLauncher = true, LaunchMode = LaunchMode.SingleTask)]
[IntentFilter(new[] { Intent.ActionSend, Intent.ActionSendMultiple },
    Categories = new[] { Intent.CategoryDefault },
    DataMimeType = "*/*")]
[IntentFilter(new[] { Intent.ActionView },
    Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable },
    DataSchemes = new[] { "com.jalsabex.ftprush" })]
public class MainActivity : MauiAppCompatActivity
{
    // Request code that OnActivityResult matches to recognise results from the file pickers.
    public static readonly int PickFileId = 1000;
    // Assigned by the file helper's pick methods and completed once in OnActivityResult.
    public TaskCompletionSource<List<string>> PickFileTaskCompletionSource { get; set; }

    protected override void OnCreate(Bundle? savedInstanceState)
    {
        // The base call comes first so that MAUI is initialised before any intent handling reaches
        // App.
        base.OnCreate(savedInstanceState);
        try
        {
            // Clean up old Share directory
            string basePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments, System.Environment.SpecialFolderOption.Create);
            // This is the same folder that ProcessUri copies into, so deleting it here removes
            // copies made during a previous run. A failure is only reported, and startup
            // continues.
            string shareDir = Path.Combine(basePath, "Share");
            if (Directory.Exists(shareDir))
            {
                Directory.Delete(shareDir, true);
            }
        }
        catch (Exception e)
        {
            Rush.ReportError("Failed to delete Share directory: " + e.ToString());
        }
        
        // Handle share intent
        try
        {
            // Handles the intent that launched the activity, so that a share made while the app
            // was closed is processed at startup.
            ProcessIntent(Intent);
        }
        catch (Exception ex)
        {
            Rush.ReportError(ex.Message);
        }
    }

    protected override void OnResume()
    {
        base.OnResume();
        try
        {
            // Notify return from settings for MANAGE_ALL_FILES_ACCESS_PERMISSION
            AndroidSettingsHelper.NotifyReturnFromSettings();
        }
        catch (Exception e)
        {
            // Ignore any errors
        }
    }

    // Returns the full path of a local copy of the URI's content inside the Share folder and
    // throws when the stream cannot be opened or the name is unusable. A copy is made even when a
    // real path is resolved, which is then used only for its file name. Otherwise the name comes
    // from the provider's display name or, failing that, from pickedfile_ plus a 14-digit local
    // timestamp and an extension derived from the MIME type, such as png for image/png.
    private string? ProcessUri(Android.Net.Uri fileUri)
    {
        // Try to get path from content URI
        string? path = null;
        try
        {
            path = IOUtil.getPath(Application.ApplicationContext, fileUri);
        }
        catch (Exception ex)
        {
            path = null;
        }

        string? filename = null;
        if (!string.IsNullOrEmpty(path))
        {
            // best-effort filename guess from path (if available)
            filename = Rush.GetPathLastPart(path);
        }
        else
        {
            // Try to query the display name from the content provider first (preferred)
            try
            {
                // Only the DisplayName column is requested, which is the name the provider shows
                // for the item.
                var cursor = ContentResolver.Query(fileUri, new[] { Android.Provider.IOpenableColumns.DisplayName }, null, null, null);
                if (cursor != null)
                {
                    if (cursor.MoveToFirst())
                    {
                        int nameIndex = cursor.GetColumnIndex(Android.Provider.IOpenableColumns.DisplayName);
                        if (nameIndex >= 0)
                        {
                            filename = cursor.GetString(nameIndex);
                        }
                    }
                    cursor.Close();
                }
            }
            catch
            {
                filename = null;
            }

            // If still missing, try to build a filename using the content resolver's MIME type and timestamp
            if (string.IsNullOrEmpty(filename))
            {
                try
                {
                    var mime = ContentResolver.GetType(fileUri);
                    string ext = null;
                    if (!string.IsNullOrEmpty(mime))
                    {
                        ext = MimeTypeMap.Singleton.GetExtensionFromMimeType(mime);
                    }
                    // Falls back to bin when the MIME type is missing or unknown to MimeTypeMap.
                    if (string.IsNullOrEmpty(ext)) ext = "bin";
                    var now = DateTime.Now.ToString("yyyyMMddHHmmss");
                    filename = $"pickedfile_{now}.{ext}";
                }
                catch
                {
                    var now = DateTime.Now.ToString("yyyyMMddHHmmss");
                    filename = $"pickedfile_{now}.bin";
                }
            }
        }

        // Open the input stream from the content URI and copy to a temp file in Share
        Stream? inputStream = null;
        try
        {
            inputStream = ContentResolver.OpenInputStream(fileUri);
            if (inputStream == null)
            {
                throw new Exception("Cannot open input stream for uri");
            }

            string basePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments, System.Environment.SpecialFolderOption.Create);
            string shareDir = basePath + "/Share/";
            if (!Directory.Exists(shareDir))
            {
                Directory.CreateDirectory(shareDir);
            }

            string fullShareDir = Path.GetFullPath(shareDir);
            // Path.GetFileName drops any directory parts from the name given by the provider, so
            // ../x.txt becomes x.txt. The check below then requires the target to lie inside the
            // Share folder and not to be the folder itself. An empty name gives a target equal to
            // the folder, whose length is not greater, so the method throws.
            string fullTarget = Path.GetFullPath(Path.Combine(fullShareDir, Path.GetFileName(filename) ?? string.Empty));
            if (!fullTarget.StartsWith(fullShareDir, StringComparison.Ordinal) || fullTarget.Length <= fullShareDir.Length)
            {
                throw new Exception("Invalid file name for uri");
            }
            // The content is written under a .tmp name first, so a partly copied file never
            // appears under the final name.
            string temp = fullTarget + ".tmp";

            try
            {
                using (var fs = new FileStream(temp, FileMode.Create, FileAccess.Write))
                {
                    byte[] buffer = new byte[81920]; // 80 KB buffer
                    int read;
                    // Copies in 80 KB chunks until Read returns 0 at the end of the stream.
                    while ((read = inputStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        fs.Write(buffer, 0, read);
                    }
                    fs.Flush();
                }

                // atomically move temp to final target (overwrite if exists)
                try
                {
                    // The two-argument File.Move fails when the target exists, so an earlier copy
                    // with the same name is deleted first. If that delete fails, the error is
                    // ignored and the Move throws.
                    if (File.Exists(fullTarget)) File.Delete(fullTarget);
                }
                catch (Exception ex)
                {
                }
                File.Move(temp, fullTarget);

                return fullTarget;
            }
            finally
            {
                // ensure temp is removed if still present
                try
                {
                    // After a successful move the temp file no longer exists. After a failed copy
                    // or move, this removes the partial file.
                    if (File.Exists(temp)) File.Delete(temp);
                }
                catch { }
            }
        }
        finally
        {
            // The provider's stream is disposed on every path, including when creating the folder
            // or copying fails.
            if (inputStream != null) inputStream.Dispose();
        }
    }

    // Dispatches on the intent's action. For a single share, one failure in ProcessUri reaches the
    // outer catch, is reported, and App.SelectFile is not called. For a multiple share, one
    // failing URI ends the loop, and none of the files are passed on.
    private void ProcessIntent(Intent intent)
    {
        try
        {
            if (intent == null) return;
            var action = intent.Action;
            var mime = intent.Type;
            List<string> files = new List<string>();

            if (Intent.ActionSend == action && mime != null)
            {
                // Single shared file
                Android.Net.Uri fileUri = (Android.Net.Uri)intent.GetParcelableExtra(Intent.ExtraStream);
                if (fileUri != null)
                {
                    files.Add(ProcessUri(fileUri));
                    App.SelectFile(files);
                }
                return;
            }
            else if (Intent.ActionSendMultiple == action && mime != null)
            {
                // Multiple shared files
                var uris = intent.GetParcelableArrayListExtra(Intent.ExtraStream);
                if (uris != null)
                {
                    foreach (var u in uris)
                    {
                        if (u is Android.Net.Uri fileUri)
                        {
                            files.Add(ProcessUri(fileUri));
                        }
                    }
                    if (files.Count > 0)
                    {
                        App.SelectFile(files);
                    }
                }
                return;
            }
            else if (Intent.ActionView == action && intent.Data != null)
            {
                // Handle redirect URI this way
                Android.Net.Uri uri = intent.Data;
                if (uri != null)
                {
                    // The scheme is lowercased before comparison. Content and file URIs are
                    // treated as files to open, and any other scheme, such as the app's own
                    // redirect scheme, is handed to AuthRedirectManager.
                    string? scheme = uri.Scheme?.ToLowerInvariant();
                    if (scheme == "content" || scheme == "file")
                    {
                        files.Add(ProcessUri(uri));
                        App.SelectFile(files);
                        return;
                    }
                    try
                    {
                        AuthRedirectManager.OnRedirect(uri.ToString());
                    }
                    catch (Exception e)
                    {
                        Rush.ReportError("Failed to process redirect URI: " + e.Message);
                    }
                }
                return;
            }
        }
        catch (Exception ex)
        {
            Rush.ReportError(ex.Message);
        }
    }

    // Because of SingleTask mode, later shares and redirects arrive here instead of in OnCreate.
    protected override void OnNewIntent(Intent? intent)
    {
        base.OnNewIntent(intent);
        ProcessIntent(intent);
    }

    // A multi-select result arrives in ClipData and a single pick in Data. For each URI a direct
    // path from IOUtil.getPath is used when available, with no copy made. Otherwise ProcessUri
    // copies the content. Items that still yield no path are skipped. The finally block completes
    // the task even after an error, so the awaiting picker call never hangs. A cancelled pick
    // completes it with null rather than an empty list.
    protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
    {
        base.OnActivityResult(requestCode, resultCode, data);
        if (requestCode == PickFileId)
        {
            if (resultCode == Result.Ok && data != null)
            {
                List<string> result = new List<string>();
                try
                {
                    if (data.ClipData != null)
                    {
                        for (int i = 0; i < data.ClipData.ItemCount; i++)
                        {
                            Android.Net.Uri fileUri = data.ClipData.GetItemAt(i).Uri;
                            string filePath = IOUtil.getPath(Application.ApplicationContext, fileUri);
                            if (string.IsNullOrEmpty(filePath))
                            {
                                try { filePath = ProcessUri(fileUri); } catch (Exception ex) { filePath = null; }
                            }
                            if (!string.IsNullOrEmpty(filePath)) result.Add(filePath);
                        }
                    }
                    else
                    {
                        Android.Net.Uri fileUri = data.Data;
                        string filePath = IOUtil.getPath(Application.ApplicationContext, fileUri);
                        if (string.IsNullOrEmpty(filePath))
                        {
                            try { filePath = ProcessUri(fileUri); } catch (Exception ex) { filePath = null; }
                        }
                        if (!string.IsNullOrEmpty(filePath)) result.Add(filePath);
                    }
                }
                catch (Exception ex)
                {
                    Rush.ReportError(ex.Message);
                }
                finally
                {
                    PickFileTaskCompletionSource.SetResult(result);
                }
            }
            else
            {
                PickFileTaskCompletionSource.SetResult(null);
            }
        }
    }
}
