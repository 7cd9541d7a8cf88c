/*
 * Maps files, servers and transfers to image file names. The names become ImageSource through its
 * implicit string conversion, for the converters' bindings.
 */
using FTPRushCore;
using FTPRushCore.Models;
using FTPRushCore.Transfer;

namespace FTPRushMaui.Extensions;

/// <summary>
/// Picks the image file (Resources/Images) shown for a file, a server or a transfer.
/// </summary>
public static class ImageManager
{
    public const string Queue_Transfer = "queue_transfer.png";
    public const string Queue_Success = "queue_success.png";
    public const string Queue_Fail = "queue_fail.png";
    public const string Queue_Skip = "queue_skip.png";

    /// <summary>
    /// Transfer file entries always count as files, never as folders.
    /// </summary>
    public static ImageSource GetImage(TransferFileInfo file) => GetFileImage(file.Name, false);

    /// <summary>
    /// ".." is checked before the folder flag, so the parent entry shows up.png even though it is a
    /// folder.
    /// </summary>
    public static ImageSource GetImage(RushFileInfo file) => file.Name == ".." ? "up.png" : GetFileImage(file.Name, file.Dir);

    public static ImageSource GetImage(Server server) => server.Protocol == ServerProtocol.Local ? "local.png" : "server.png";

    public static ImageSource GetImage(TransferItem item) => item.TransferType switch
    {
        TransferType.Upload => "upload.png",
        TransferType.Download => "download.png",
        _ => "transfer.png"
    };

    /// <summary>
    /// Tried in order: folder, image, video, audio, document. The first match wins, and anything
    /// else gets file.png.
    /// </summary>
    static string GetFileImage(string name, bool dir) =>
        dir ? "folder.png" :
        Rush.IsImageFile(name) ? "file_image.png" :
        Rush.IsVideoFile(name) ? "file_video.png" :
        Rush.IsAudioFile(name) ? "file_audio.png" :
        Rush.IsDocFile(name) ? "file_doc.png" : "file.png";
}
