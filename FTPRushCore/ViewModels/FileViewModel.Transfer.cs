using FTPRushCore.Transfer;

namespace FTPRushCore.ViewModels
{
    /// <summary>Transfers from this side to the other side (target).</summary>
    public partial class FileViewModel
    {
        // Null: the target's current folder; a name without a leading '/' is inside it.
        static string TargetDir(FileViewModel target, string targetDirName)
        {
            if (string.IsNullOrEmpty(targetDirName)) return target.CurrentDir;
            return Rush.FormatDir(targetDirName.StartsWith('/') ? targetDirName : target.CurrentDir + targetDirName);
        }

        public void TransferFile(string name, FileViewModel target, string targetDirName, bool bqueue)
        {
            var item = TransferManager.NewItem(Server, FormatFilePath(name), target.Server, TargetDir(target, targetDirName) + name);
            TransferManager.Instance().Add([item], bqueue);
        }

        /// <summary>Folders (names ending with '/') recursively; the target folders are created.</summary>
        public Task TraverseDir(List<string> dirNames, FileViewModel target, string targetDirName, bool bqueue)
        {
            if (dirNames == null || dirNames.Count == 0) return Task.CompletedTask;
            var dir = TargetDir(target, targetDirName);
            return TransferManager.Instance().AddDirs(Server, target.Server, dirNames.Select(d => (CurrentDir + d, dir + d)).ToList(), bqueue);
        }

        /// <summary>The named file of this folder goes to the other side's folder under saveAsName.</summary>
        public void ManualTransferFile(string fileName, FileViewModel target, string saveAsName, bool queue)
        {
            if (string.IsNullOrWhiteSpace(fileName)) return;
            if (string.IsNullOrWhiteSpace(saveAsName)) saveAsName = fileName;
            var item = TransferManager.NewItem(Server, FormatFilePath(fileName), target.Server, target.CurrentDir + saveAsName);
            TransferManager.Instance().Add([item], queue);
        }
    }
}
