using System.ComponentModel;

namespace FTPRushCore.Models
{
    /// <summary>One entry of a folder listing.</summary>
    public class RushFileInfo : INotifyPropertyChanged
    {
        private bool _isSelected;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name { get; set; }
        public bool Dir { get; set; }
        public long Size { get; set; }
        public DateTime Date { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public RushFileInfo ItSelf => this;
    }

    /// <summary>The source or target shown when a transfer's target exists.</summary>
    public class TransferFileInfo
    {
        public string Name { get; set; }
        public long Size { get; set; }
        public DateTime Date { get; set; }
    }

    /// <summary>覆盖 overwrite, 续传 resume, 重命名 rename, 跳过 skip.</summary>
    public enum TargetExist { 覆盖, 续传, 重命名, 跳过 }

    /// <summary>The answer to an existing target; Always holds it for the rest of the run.</summary>
    public class AskRet
    {
        public TargetExist TaskExist { get; set; }
        public bool Always { get; set; }
    }
}
