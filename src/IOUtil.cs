using Android.Content;

namespace FTPRushMaui;

public static class IOUtil
{
    /// <summary>
    /// The real path of a file URI, or the _data column a content provider offers; null otherwise.
    /// </summary>
    public static string getPath(Context context, Android.Net.Uri uri)
    {
        if (uri == null) return null;
        if (string.Equals(uri.Scheme, "file", StringComparison.OrdinalIgnoreCase)) return uri.Path;
        if (!string.Equals(uri.Scheme, "content", StringComparison.OrdinalIgnoreCase)) return null;
        var cursor = context.ContentResolver.Query(uri, new[] { "_data" }, null, null, null);
        if (cursor == null) return null;
        try
        {
            int index = cursor.MoveToFirst() ? cursor.GetColumnIndex("_data") : -1;
            return index >= 0 ? cursor.GetString(index) : null;
        }
        finally
        {
            cursor.Close();
        }
    }
}
