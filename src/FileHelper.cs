/*
 * Implements the app's platform file, media and sharing operations on Android. Storage paths are
 * built from the external storage root. Opening media, sharing text and opening URLs go through
 * implicit intents started from the application context, with a toast when no app can handle them.
 * Sharing and opening files use the MAUI Share and Launcher services. The two picker methods start
 * a system chooser from MainActivity and return the task of a completion source stored on that
 * activity, which MainActivity.OnActivityResult later completes with the chosen paths.
 */
using FTPRushCore;
using FTPRushCore.Settings;
using Microsoft.Maui.Controls;
using Android.Content;
using Android.Media;
using Android.Net;
using Android.Webkit;
using Android.Widget;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Java.IO;
using FTPRushMaui;
using Android.OS;
using Environment = Android.OS.Environment;
using File = Java.IO.File;
using Android.Provider;
using Stream = System.IO.Stream;
using Uri = Android.Net.Uri;

namespace FTPRushMaui
{
    public partial class AndroidFileHelper : IFileHelper
    {
        /// <summary>
        /// Returns the external storage root followed by /FTPRush/Config/, ending in a slash so
        /// callers can append a file name directly.
        /// </summary>
        public string GetSettingFolder()
        {
            return Android.OS.Environment.ExternalStorageDirectory + "/FTPRush/Config/";
        }
        public string GetDefaultStartFolder()
        {
            // Unlike GetSettingFolder, this path carries no storage root prefix.
            return "/FTPRush/Downloads/";
        }

        public string GetRootFolder()
        {
            return Android.OS.Environment.ExternalStorageDirectory.ToString();
        }
        public void OpenLocalVideo(string file)
        {
        }
        public void OpenVideo(string url)
        {
            try
            {
                Android.Net.Uri uri = Android.Net.Uri.Parse(url);
                Intent intent = new Intent(Intent.ActionView, uri);
                // The intent is started from the application context rather than from an activity,
                // which Android only allows when the NewTask flag is set.
                intent.AddFlags(ActivityFlags.NewTask);
                intent.SetDataAndType(uri, "video/*");
                Android.App.Application.Context.StartActivity(intent);
            }
            catch (ActivityNotFoundException)
            {
                Toast.MakeText(Android.App.Application.Context, "Can not find App to open the file", ToastLength.Long).Show();
            }
        }
        public void OpenLocalAudio(string file)
        {
        }
        public void OpenAudio(string url)
        {
            try
            {
                Android.Net.Uri uri = Android.Net.Uri.Parse(url);
                Intent intent = new Intent(Intent.ActionView, uri);
                intent.AddFlags(ActivityFlags.NewTask);
                intent.SetDataAndType(uri, "audio/*");
                Android.App.Application.Context.StartActivity(intent);
            }
            catch (ActivityNotFoundException)
            {
                Toast.MakeText(Android.App.Application.Context, "Can not find App to open the file", ToastLength.Long).Show();
            }
        }
        public void ShareText(string text)
        {
            try
            {
                Intent sharingIntent = new Intent(Intent.ActionSend);
                sharingIntent.SetType("text/plain");
                sharingIntent.PutExtra(Intent.ExtraSubject, "Subject");
                sharingIntent.PutExtra(Intent.ExtraText, text);
                // The chooser is the intent that is actually started, so the NewTask flag goes on
                // it rather than on the inner send intent.
                Intent chooserIntent = Intent.CreateChooser(sharingIntent, "Share via");
                chooserIntent.AddFlags(ActivityFlags.NewTask);
                Android.App.Application.Context.StartActivity(chooserIntent);
            }
            catch (ActivityNotFoundException)
            {
                Toast.MakeText(Android.App.Application.Context, "Can not find App to open the file", ToastLength.Long).Show();
            }
        }

        /// <summary>
        /// Splits each path into a folder and a file name and rebuilds them as Java files. For
        /// example, /a/b/old.txt gives the folder /a/b and the name old.txt. Returns false, without
        /// throwing, when the source does not exist or the rename fails.
        /// </summary>
        public bool RenameFile(string oldname, string newname)
        {
            File oldFolder = new File(Path.GetDirectoryName(oldname));
            string oldFilename = Path.GetFileName(oldname);
            File newFolder = new File(Path.GetDirectoryName(newname));
            string newFilename = Path.GetFileName(newname);

            File from = new File(oldFolder, oldFilename);
            File to = new File(newFolder, newFilename);
            return from.Exists() && from.RenameTo(to);
        }
        public void ShareFile(string filename)
        {
            // The request task is not awaited, so the method returns as soon as the share sheet
            // has been requested.
            Share.Default.RequestAsync(new ShareFileRequest
            {
                Title = "Share text file",
                File = new ShareFile(filename)
            });
        }

        public void OpenFile(string filename)
        {
            // As with ShareFile, the launch task is not awaited.
            Launcher.Default.OpenAsync(new OpenFileRequest
            {
                Title = "Open File",
                File = new ReadOnlyFile(filename),
            });
        }

        public string GetBaseUrl()
        {
            return "file:///android_asset/help/help.html";
        }

        public bool CheckVLCPlayerInstall()
        {
            return false;
        }

        public void OpenVLCPlayer(string url)
        {
        }


        public Task<List<string>> PickImageAsync()
        {
            Intent intent = new Intent();
            intent.SetType("*/*");
            intent.SetAction(Intent.ActionGetContent);
            intent.PutExtra(Intent.ExtraAllowMultiple, true);
            // CategoryOpenable restricts results to URIs that can be opened as streams, which
            // MainActivity needs in order to copy them.
            intent.AddCategory(Intent.CategoryOpenable);
            string[] mimeTypes = new string[] { "image/*", "video/*" };
            intent.PutExtra(Intent.ExtraMimeTypes, mimeTypes);

            MainActivity mainActivity = Platform.CurrentActivity as MainActivity;
            mainActivity.StartActivityForResult(Intent.CreateChooser(intent, "Select Picture"), MainActivity.PickFileId);
            // The completion source is replaced on each call, so only the most recently assigned
            // one is completed by the activity result.
            mainActivity.PickFileTaskCompletionSource = new TaskCompletionSource<List<string>>();
            return mainActivity.PickFileTaskCompletionSource.Task;
        }

        /// <summary>
        /// Same flow as PickImageAsync without the MIME filter, so a file of any type can be
        /// chosen.
        /// </summary>
        public Task<List<string>> PickFileAsync()
        {
            Intent intent = new Intent();
            intent.SetType("*/*");
            intent.SetAction(Intent.ActionGetContent);
            intent.PutExtra(Intent.ExtraAllowMultiple, true);
            intent.AddCategory(Intent.CategoryOpenable);

            MainActivity mainActivity = Platform.CurrentActivity as MainActivity;
            mainActivity.StartActivityForResult(Intent.CreateChooser(intent, "Select File"), MainActivity.PickFileId);
            mainActivity.PickFileTaskCompletionSource = new TaskCompletionSource<List<string>>();
            return mainActivity.PickFileTaskCompletionSource.Task;
        }

        public void OpenUrl(string url)
        {
            try
            {
                Android.Net.Uri uri = Android.Net.Uri.Parse(url);
                // No MIME type is set, so Android picks a handler from the URI scheme, for example
                // a browser for an http link.
                Intent intent = new Intent(Intent.ActionView, uri);
                intent.AddFlags(ActivityFlags.NewTask);
                Android.App.Application.Context.StartActivity(intent);
            }
            catch (ActivityNotFoundException)
            {
                Toast.MakeText(Android.App.Application.Context, "Can not find App to open the URL", ToastLength.Long).Show();
            }
        }

        public void CloseUrl()
        {

        }
    }
}
