using System.ComponentModel;
using FTPRushCore.Transfer;

namespace FTPRushCore.Models
{
    /// <summary>One file to copy from SourceServer/SourceName to TargetServer/TargetName.</summary>
    public class TransferItem : INotifyPropertyChanged
    {
        private readonly CancellationTokenSource _cts = new();
        private TransferState _state;
        private long _size, _transferred, _speed;
        private double _percent;
        private string _name, _error;
        private bool _isSelected;

        public event PropertyChangedEventHandler PropertyChanged;

        public Server SourceServer { get; set; }
        public Server TargetServer { get; set; }
        public string SourceName { get; set; }
        public string TargetName { get; set; }
        public TransferType TransferType { get; set; }
        public int RetryCount { get; set; }

        /// <summary>The file name shown; the last part of SourceName unless set.</summary>
        public string Name
        {
            get => _name ?? Rush.GetPathLastPart(SourceName);
            set { _name = value; Changed(nameof(Name)); }
        }

        public TransferState TransferState
        {
            get => _state;
            set { _state = value; Changed(nameof(TransferState), nameof(DisplaySize), nameof(DisplaySpeedSizePercent)); }
        }

        public long Size
        {
            get => _size;
            set { _size = value; Changed(nameof(Size), nameof(DisplaySize), nameof(DisplaySpeedSizePercent)); }
        }

        public long Transferred
        {
            get => _transferred;
            set { _transferred = value; Changed(nameof(Transferred), nameof(DisplaySize), nameof(DisplaySpeedSizePercent)); }
        }

        /// <summary>Bytes per second.</summary>
        public long Speed
        {
            get => _speed;
            set { _speed = value; Changed(nameof(Speed), nameof(DisplaySpeed), nameof(DisplaySpeedSizePercent)); }
        }

        public string Error
        {
            get => _error;
            set { _error = value; Changed(nameof(Error)); }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; Changed(nameof(IsSelected)); }
        }

        public TransferItem ItSelf => this;

        /// <summary>0..1, set by the transfer as it runs.</summary>
        public double Percent
        {
            get => _percent;
            set { _percent = value; Changed(nameof(Percent), nameof(DisplaySpeedSizePercent)); }
        }

        public string DisplaySize => TransferState == TransferState.Finished ? Size.FormatBytes() : Transferred.FormatBytes() + " / " + Size.FormatBytes();

        public string DisplaySpeed => Speed.FormatBytes() + "/s";

        public string DisplaySpeedSizePercent => $"{DisplaySpeed}  {DisplaySize}  {Percent:P0}";

        /// <summary>Where from and where to, e.g. "ftp://host:21 → Local files".</summary>
        public string DisplayText => $"{SourceServer?.DisplayText} → {TargetServer?.DisplayText}";

        /// <summary>Observed by the running transfer; Cancel() stops it.</summary>
        public CancellationToken Token => _cts.Token;

        public void Cancel() => _cts.Cancel();

        private void Changed(params string[] names)
        {
            foreach (var n in names)
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        }
    }
}
