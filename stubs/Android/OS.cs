// Stands in for Android's OS, widget, web and Java types (Android.OS, Android.Widget, Android.Webkit,
// Java.Lang, Java.IO) and for the generated resource designer. Shared storage is a folder of this
// machine named by FTPRUSH_STORAGE.
using System.Collections.Generic;
using System.Linq;

namespace Android.OS
{
    public class Bundle : Java.Lang.Object { }

    public enum BuildVersionCodes { R = 30 }

    public static class Build
    {
        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => BuildVersionCodes.R;
        }
    }

    public static class Environment
    {
        public static Java.IO.File ExternalStorageDirectory
        {
            get
            {
                var dir = System.Environment.GetEnvironmentVariable("FTPRUSH_STORAGE");
                if (string.IsNullOrEmpty(dir)) dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ftprush-storage");
                dir = System.IO.Path.GetFullPath(dir);
                System.IO.Directory.CreateDirectory(dir);
                return new Java.IO.File(dir);
            }
        }

        // All-files access (MANAGE_EXTERNAL_STORAGE): granted unless a test denies it.
        public static bool IsExternalStorageManager => Phone.AllFilesAccess;
    }
}

namespace Android.Media { }

namespace Android.Widget
{
    public enum ToastLength { Short, Long }

    public class Toast : Java.Lang.Object
    {
        readonly string _text;

        Toast(string text) => _text = text;

        public static Toast MakeText(Android.Content.Context context, string text, ToastLength duration) => new Toast(text);

        public void Show() => System.Console.WriteLine("[device] toast: " + _text);
    }
}

namespace Android.Webkit
{
    public class WebSettings : Java.Lang.Object
    {
        public bool AllowFileAccess { get; set; }
        public bool AllowFileAccessFromFileURLs { get; set; }
        public bool AllowUniversalAccessFromFileURLs { get; set; }
        public bool JavaScriptEnabled { get; set; }
    }

    public class WebView : Java.Lang.Object
    {
        public WebView(Android.Content.Context context) { }

        public WebSettings Settings { get; } = new WebSettings();
    }

    public class MimeTypeMap : Java.Lang.Object
    {
        static readonly Dictionary<string, string> s_types = new Dictionary<string, string>
        {
            ["txt"] = "text/plain", ["html"] = "text/html", ["json"] = "application/json", ["pdf"] = "application/pdf",
            ["zip"] = "application/zip", ["jpg"] = "image/jpeg", ["jpeg"] = "image/jpeg", ["png"] = "image/png",
            ["gif"] = "image/gif", ["mp3"] = "audio/mpeg", ["mp4"] = "video/mp4",
        };

        public static MimeTypeMap Singleton { get; } = new MimeTypeMap();

        public string GetMimeTypeFromExtension(string extension) => s_types.GetValueOrDefault(extension?.ToLowerInvariant() ?? "");
        public string GetExtensionFromMimeType(string mimeType) => s_types.FirstOrDefault(t => t.Value == mimeType).Key;
    }
}

namespace Java.Lang
{
    public class Object { }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        readonly string _path;

        public File(string pathname) => _path = pathname;
        public File(File parent, string child) => _path = System.IO.Path.Combine(parent._path, child);

        public bool Exists() => System.IO.File.Exists(_path) || System.IO.Directory.Exists(_path);

        // rename(2): false on failure, an existing file at the target is replaced.
        public bool RenameTo(File dest)
        {
            try
            {
                if (System.IO.Directory.Exists(_path)) System.IO.Directory.Move(_path, dest._path);
                else System.IO.File.Move(_path, dest._path, true);
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        public override string ToString() => _path;
    }
}

namespace _Microsoft.Android.Resource.Designer
{
    public class ResourceConstant { }
}
