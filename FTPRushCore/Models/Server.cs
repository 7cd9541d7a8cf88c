using System.ComponentModel;
using System.Runtime.CompilerServices;
using FTPRushCore.Settings;
using Newtonsoft.Json;

namespace FTPRushCore.Models
{
    public enum ServerProtocol { NONE, FTP, SFTP, HTTP, HTTPS, VFolder, Local }

    public enum LoginType { Anonymous, Normal, Ask }

    /// <summary>None = plain FTP; OnlyData = implicit TLS (port 990); All = explicit AUTH TLS.</summary>
    public enum FTPEnryptMode { None, OnlyData, All }

    /// <summary>A site of the server list (saved in site.json) or this device (Local).</summary>
    public class Server : INotifyPropertyChanged
    {
        public static readonly Server Local = new Server { Name = "Local", Protocol = ServerProtocol.Local, Port = 0 };

        private string _name = "", _host = "", _username, _password;
        private int _port = 21;
        private ServerProtocol _protocol = ServerProtocol.FTP;
        private LoginType _loginType = LoginType.Normal;
        private FTPEnryptMode _encryptMode;
        private bool _useHTTPS, _isSelected;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name { get => _name; set => Set(ref _name, value); }
        public string Host { get => _host; set => Set(ref _host, value); }
        public int Port { get => _port; set => Set(ref _port, value); }
        public string Username { get => _username; set => Set(ref _username, value); }
        public string Password { get => _password; set => Set(ref _password, value); }
        public ServerProtocol Protocol { get => _protocol; set => Set(ref _protocol, value); }
        public LoginType LoginType { get => _loginType; set => Set(ref _loginType, value); }
        public FTPEnryptMode FTPEnryptMode { get => _encryptMode; set => Set(ref _encryptMode, value); }
        /// <summary>HTTP and HTTPS share one WebDAV entry; this picks the scheme.</summary>
        public bool UseHTTPS { get => _useHTTPS; set => Set(ref _useHTTPS, value); }
        /// <summary>Set by the password prompt: keep the answered password for the app's run.</summary>
        [JsonIgnore]
        public bool RememberAskPass { get; set; } = true;

        [JsonIgnore]
        public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }

        [JsonIgnore]
        public Server ItSelf => this;

        /// <summary>The address as a URL without credentials, e.g. ftp://host:21.</summary>
        [JsonIgnore]
        public string DisplayText => Protocol switch
        {
            ServerProtocol.Local => Options.Lang[L.LocalFile],
            ServerProtocol.VFolder => "vfolder://" + Username,
            _ => $"{Scheme}://{Host}:{Port}",
        };

        private string Scheme => Protocol switch
        {
            ServerProtocol.FTP => FTPEnryptMode == FTPEnryptMode.OnlyData ? "ftps" : FTPEnryptMode == FTPEnryptMode.All ? "ftpes" : "ftp",
            ServerProtocol.HTTP or ServerProtocol.HTTPS => UseHTTPS ? "https" : "http",
            _ => Protocol.ToString().ToLowerInvariant(),
        };

        /// <summary>Trims the typed fields; the password is kept as typed.</summary>
        public void Trim()
        {
            Name = Name?.Trim();
            Host = Host?.Trim();
            Username = Username?.Trim();
        }

        public bool IsSameServer(Server other)
        {
            return other != null && Protocol == other.Protocol && Port == other.Port &&
                   string.Equals(Host, other.Host, StringComparison.OrdinalIgnoreCase) &&
                   Username == other.Username;
        }

        public Server Clone()
        {
            var s = (Server)MemberwiseClone();
            s.PropertyChanged = null;
            return s;
        }

        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            if (name != nameof(IsSelected))
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayText)));
        }
    }
}
