// Stands in for Android's intents and content access (Android.Content, Android.Net, Android.Database,
// Android.Provider): a content provider that serves files of this machine by content:// URI.
using System.Collections.Generic;
using System.Linq;
using Android.Database;

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public Context ApplicationContext => Android.App.Application.Context;
        public string PackageName => Android.App.Application.Context.GetType().Namespace.ToLowerInvariant();
        public ContentResolver ContentResolver { get; } = new ContentResolver();

        public void StartActivity(Intent intent) => Phone.Start(intent);
    }

    [System.Flags]
    public enum ActivityFlags { NewTask = 0x10000000 }

    public class ActivityNotFoundException : System.Exception { }

    public class Intent : Java.Lang.Object
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionSendMultiple = "android.intent.action.SEND_MULTIPLE";
        public const string ActionGetContent = "android.intent.action.GET_CONTENT";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
        public const string CategoryOpenable = "android.intent.category.OPENABLE";
        public const string ExtraStream = "android.intent.extra.STREAM";
        public const string ExtraSubject = "android.intent.extra.SUBJECT";
        public const string ExtraText = "android.intent.extra.TEXT";
        public const string ExtraTitle = "android.intent.extra.TITLE";
        public const string ExtraIntent = "android.intent.extra.INTENT";
        public const string ExtraAllowMultiple = "android.intent.extra.ALLOW_MULTIPLE";
        public const string ExtraMimeTypes = "android.intent.extra.MIME_TYPES";

        readonly Dictionary<string, object> _extras = new Dictionary<string, object>();

        public Intent() { }
        public Intent(string action) => Action = action;
        public Intent(string action, Android.Net.Uri uri) : this(action) => Data = uri;

        public string Action { get; set; }
        public Android.Net.Uri Data { get; private set; }
        public string Type { get; private set; }
        public ActivityFlags Flags { get; private set; }
        public List<string> Categories { get; } = new List<string>();
        public ClipData ClipData { get; set; }

        public Intent SetAction(string action) { Action = action; return this; }
        // As on Android, setting the data clears the type and setting the type clears the data.
        public Intent SetData(Android.Net.Uri uri) { Data = uri; Type = null; return this; }
        public Intent SetType(string type) { Type = type; Data = null; return this; }
        public Intent SetDataAndType(Android.Net.Uri uri, string type) { Data = uri; Type = type; return this; }
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }
        public Intent AddCategory(string category) { Categories.Add(category); return this; }

        public Intent PutExtra(string name, object value) { _extras[name] = value; return this; }
        public Intent PutParcelableArrayListExtra(string name, IList<Java.Lang.Object> value) => PutExtra(name, value);
        public Java.Lang.Object GetParcelableExtra(string name) => _extras.GetValueOrDefault(name) as Java.Lang.Object;
        public IList<Java.Lang.Object> GetParcelableArrayListExtra(string name) => _extras.GetValueOrDefault(name) as IList<Java.Lang.Object>;
        public string GetStringExtra(string name) => _extras.GetValueOrDefault(name) as string;

        public static Intent CreateChooser(Intent target, string title) =>
            new Intent(ActionChooser).PutExtra(ExtraIntent, target).PutExtra(ExtraTitle, title);

        public override string ToString()
        {
            var text = string.Join(" ", new object[] { Action, Data, Type }.Where(part => part != null));
            if (GetParcelableExtra(ExtraStream) is Java.Lang.Object stream) text += " " + stream;
            if (GetParcelableArrayListExtra(ExtraStream) is { } streams) text += " " + string.Join(" ", streams);
            if (GetParcelableExtra(ExtraIntent) is Intent inner) text += " -> " + inner;
            return text;
        }
    }

    public class ClipData : Java.Lang.Object
    {
        readonly List<Item> _items = new List<Item>();

        public ClipData(IEnumerable<Android.Net.Uri> uris)
        {
            foreach (var uri in uris) _items.Add(new Item(uri));
        }

        public int ItemCount => _items.Count;
        public Item GetItemAt(int index) => _items[index];

        public class Item : Java.Lang.Object
        {
            public Item(Android.Net.Uri uri) => Uri = uri;
            public Android.Net.Uri Uri { get; }
        }
    }

    // The device's one content provider: files of this machine handed out as content:// URIs.
    public class ContentResolver : Java.Lang.Object
    {
        static readonly Dictionary<string, string> s_files = new Dictionary<string, string>();

        internal static Android.Net.Uri Serve(string path)
        {
            lock (s_files)
            {
                var uri = Android.Net.Uri.Parse($"content://device.files/{s_files.Count}/{System.Uri.EscapeDataString(System.IO.Path.GetFileName(path))}");
                s_files[uri.ToString()] = System.IO.Path.GetFullPath(path);
                return uri;
            }
        }

        internal static void Clear() { lock (s_files) s_files.Clear(); }

        static string Find(Android.Net.Uri uri) { lock (s_files) return s_files.GetValueOrDefault(uri.ToString()); }

        public ICursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
        {
            var path = Find(uri);
            if (path == null) return null;
            var cursor = new MatrixCursor(projection);
            cursor.AddRow(System.Array.ConvertAll(projection, column => column switch
            {
                Android.Provider.IOpenableColumns.DisplayName => System.IO.Path.GetFileName(path),
                "_data" => path,
                _ => null
            }));
            return cursor;
        }

        public string GetType(Android.Net.Uri uri)
        {
            var path = Find(uri);
            if (path == null) return null;
            var ext = System.IO.Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
            return Android.Webkit.MimeTypeMap.Singleton.GetMimeTypeFromExtension(ext) ?? "application/octet-stream";
        }

        public System.IO.Stream OpenInputStream(Android.Net.Uri uri)
        {
            var path = Find(uri) ?? (uri.Scheme == "file" ? uri.Path : null);
            if (path == null) throw new System.IO.FileNotFoundException("No content provider: " + uri);
            return System.IO.File.OpenRead(path);
        }
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly string _text;

        Uri(string text) => _text = text;

        public static Uri Parse(string uriString) => new Uri(uriString);

        public string Scheme
        {
            get
            {
                int colon = _text.IndexOf(':');
                return colon > 0 && _text.IndexOfAny(new[] { '/', '?', '#' }, 0, colon) < 0 ? _text.Substring(0, colon) : null;
            }
        }

        // Null for an opaque URI such as mailto: or package:, as on Android.
        public string Path => Scheme == null ? _text
            : _text.Length > Scheme.Length + 1 && _text[Scheme.Length + 1] == '/' && System.Uri.TryCreate(_text, System.UriKind.Absolute, out var uri)
                ? System.Uri.UnescapeDataString(uri.AbsolutePath) : null;

        public override string ToString() => _text;
    }
}

namespace Android.Database
{
    public interface ICursor
    {
        bool MoveToFirst();
        int GetColumnIndex(string columnName);
        string GetString(int columnIndex);
        void Close();
    }

    public class MatrixCursor : Java.Lang.Object, ICursor
    {
        readonly string[] _columns;
        readonly List<object[]> _rows = new List<object[]>();
        int _position = -1;

        public MatrixCursor(string[] columnNames) => _columns = columnNames;

        public void AddRow(object[] columnValues) => _rows.Add(columnValues);
        public bool MoveToFirst() { _position = 0; return _rows.Count > 0; }
        public int GetColumnIndex(string columnName) => System.Array.IndexOf(_columns, columnName);
        public string GetString(int columnIndex) => _rows[_position][columnIndex]?.ToString();
        public void Close() { }
    }
}

namespace Android.Provider
{
    public interface IOpenableColumns
    {
        const string DisplayName = "_display_name";
    }
}
