using FTPRushCore.ViewModels;

namespace FTPRushCore.Settings
{
    /// <summary>What the Options tab picks for tapping a file: ask (0), open in the app (1), share (2).</summary>
    public enum ActionType
    {
        Default = 0,
        Off = 0,
        InAppLocalPreview = 1,
        Add = 1,
        Transfer = 2,
    }

    /// <summary>The saved settings (setting.json in the setting folder).</summary>
    public class Setting
    {
        // Connection, seconds
        public int ConnectionTimeOut { get; set; } = 30;
        public int DataConnectionTimeOut { get; set; } = 30;
        public int ConnectionRetryNum { get; set; } = 3;
        public int ConnectionDelay { get; set; } = 5;

        // Transfer; speed limits in KB/s, 0 = none
        public int TransferMaxNum { get; set; } = 2;
        public int ServerToLocalSpeedLimit { get; set; }
        public int LocalToServerSpeedLimit { get; set; }
        public int ServerToServerSpeedLimit { get; set; }

        // FTP
        public bool SSLOnData { get; set; } = true;
        public bool SSLOnFXP { get; set; }
        public bool DirectFXP { get; set; }

        // Interface
        public string Lang { get; set; } = "English";
        public ActionType DefaultActionType { get; set; } = ActionType.Default;
        public bool RememberLocalFolder { get; set; }
        public string FirstLocalFolder { get; set; }
        public string SecondLocalFolder { get; set; }
        public bool FirstIsLocal { get; set; }
        public bool SecondIsLocal { get; set; } = true;
        /// <summary>The kept file-list sort.</summary>
        public SortOrder SortOrder { get; set; }
        public SortBy SortBy { get; set; }
    }
}
