/*
 * Backs a settings screen: it builds five fixed groups of setting rows (connection, transfer,
 * interface, FTP, about), fills their titles from the current language table and their detail text
 * or switch state from Options.Setting, and binds them to MainList. A tapped row runs its stored
 * TappedAction, which either asks for a number, flips a flag, opens a popup or page, or launches
 * an external link. Every change is written back to Options.Setting, saved with Options.Save, and
 * redrawn through LoadValue. SetLanguage finds rows by Id, but LoadValue finds most of them by
 * position, so the order set up in InitializeCollection must be kept.
 */
namespace FTPRushMaui.Views;

using static FTPRushCore.Rush;
using FTPRushCore.Settings;
using FTPRushMaui.Views.Settings;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using RGPopup.Maui.Extensions;
using System;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class SettingPage : ContentPage
{
    /// <summary>
    /// Set only at the end of the constructor, so it stays null until a page has been built, and
    /// the most recently built page replaces any earlier one.
    /// </summary>
    public static SettingPage m_instance;

    /// <summary>
    /// Holds the five groups in the order InitializeCollection adds them; SetLanguage's group
    /// titles and LoadValue's first four blocks use these indexes directly.
    /// </summary>
    private System.Collections.ObjectModel.ObservableCollection<SettingGroup> _groups = new();

    public static SettingPage Instance()
    {
        // Returns null if no SettingPage has been constructed yet.
        return m_instance;
    }

    public SettingPage()
    {
        // The order matters: InitializeComponent creates MainList, the collection must exist
        // before SetLanguage and LoadValue walk it, and ItemsSource is attached only once the rows
        // are filled.
        this.InitializeComponent();
        this.InitializeCollection();
        this.SetLanguage();
        this.LoadValue();

        this.MainList.ItemsSource = _groups;
        m_instance = this;
    }

    protected override bool OnBackButtonPressed()
    {
        // Returning true consumes the hardware back press, so the default pop does not happen; the
        // app switches to the server page instead.
        App.SetActivePage(PageType.Server);
        return true;
    }

    private async void TimeOut_Tapped(object sender, EventArgs e)
    {
        // Shows the number prompt with the current value; if the user keeps the value, nothing is
        // saved or redrawn. Otherwise the new value is stored, persisted, and LoadValue rewrites
        // the row's detail text.
        int number = await SettingNumberPage.GetNumber(Options.Lang[L.CONNECTION_TIMEOUT], Options.Setting.ConnectionTimeOut);

        if (Options.Setting.ConnectionTimeOut == number)
            return;
        Options.Setting.ConnectionTimeOut = number;
        Options.Save();
        this.LoadValue();
    }

    private async void DataTimeOut_Tapped(object sender, EventArgs e)
    {
        // Same prompt, compare, save and refresh pattern as TimeOut_Tapped, for the data
        // connection timeout.
        int number = await SettingNumberPage.GetNumber(Options.Lang[L.CONNECTION_DATA_TIMEOUT], Options.Setting.DataConnectionTimeOut);

        if (Options.Setting.DataConnectionTimeOut == number)
            return;
        Options.Setting.DataConnectionTimeOut = number;
        Options.Save();
        this.LoadValue();
    }

    private async void MaxRetry_Tapped(object sender, EventArgs e)
    {
        // Same pattern for the retry count shown in the third Connection row.
        int number = await SettingNumberPage.GetNumber(Options.Lang[L.CONNECTION_RETRY_NUM], Options.Setting.ConnectionRetryNum);

        if (Options.Setting.ConnectionRetryNum == number)
            return;
        Options.Setting.ConnectionRetryNum = number;
        Options.Save();
        this.LoadValue();
    }

    private async void DelayTime_Tapped(object sender, EventArgs e)
    {
        // Same pattern for the connection delay, shown in the fourth Connection row.
        int number = await SettingNumberPage.GetNumber(Options.Lang[L.CONNECTION_DELAY], Options.Setting.ConnectionDelay);

        if (Options.Setting.ConnectionDelay == number) return;
        Options.Setting.ConnectionDelay = number;
        Options.Save();
        this.LoadValue();
    }

    private async void MaxTransfer_Tapped(object sender, EventArgs e)
    {
        // Same pattern for the transfer count shown in the first Transfer row.
        int number = await SettingNumberPage.GetNumber(Options.Lang[L.TRANSFER_MAX_NUM], Options.Setting.TransferMaxNum);

        if (Options.Setting.TransferMaxNum == number)
            return;
        Options.Setting.TransferMaxNum = number;
        Options.Save();
        this.LoadValue();
    }

    private async void ServerToLocalSpeed_Tapped(object sender, EventArgs e)
    {
        // Same pattern; LoadValue shows this limit in the second Transfer row.
        int number = await SettingNumberPage.GetNumber(Options.Lang[L.TRANSFER_SPEED_SERVER_TO_LOCAL], Options.Setting.ServerToLocalSpeedLimit);

        if (Options.Setting.ServerToLocalSpeedLimit == number)
            return;
        Options.Setting.ServerToLocalSpeedLimit = number;
        Options.Save();
        this.LoadValue();
    }

    private async void LocalToServerSpeed_Tapped(object sender, EventArgs e)
    {
        // Same pattern; LoadValue shows this limit in the third Transfer row.
        int number = await SettingNumberPage.GetNumber(Options.Lang[L.TRANSFER_SPEED_LOCAL_TO_SERVER], Options.Setting.LocalToServerSpeedLimit);

        if (Options.Setting.LocalToServerSpeedLimit == number)
            return;
        Options.Setting.LocalToServerSpeedLimit = number;
        Options.Save();
        this.LoadValue();
    }

    private async void ServerToServerSpeed_Tapped(object sender, EventArgs e)
    {
        // Same pattern; LoadValue shows this limit in the fourth Transfer row.
        int number = await SettingNumberPage.GetNumber(Options.Lang[L.TRANSFER_SPEED_SERVER_TO_SERVER], Options.Setting.ServerToServerSpeedLimit);

        if (Options.Setting.ServerToServerSpeedLimit == number)
            return;
        Options.Setting.ServerToServerSpeedLimit = number;
        Options.Save();
        this.LoadValue();
    }

    private async void SSLData_Tapped(object sender, EventArgs e)
    {
        // Nothing is awaited here, so the flip, save and redraw all finish before the tap handler
        // returns.
        Options.Setting.SSLOnData = !Options.Setting.SSLOnData;
        Options.Save();
        this.LoadValue();
    }

    private async void DirectFXP_Tapped(object sender, EventArgs e)
    {
        // Inverts the stored flag, then saves and redraws so the FTP row's switch shows the new
        // state.
        Options.Setting.DirectFXP = !Options.Setting.DirectFXP;
        Options.Save();
        this.LoadValue();
    }

    private async void SSLFXP_Tapped(object sender, EventArgs e)
    {
        // Inverts the stored flag, then saves and redraws so the FTP row's switch shows the new
        // state.
        Options.Setting.SSLOnFXP = !Options.Setting.SSLOnFXP;
        Options.Save();
        this.LoadValue();
    }

    private void Language_Tapped(object sender, EventArgs e)
    {
        SettingLanguagePage page = new();
        // The popup push is not awaited, so this handler returns at once; this page does not
        // reread the language here.
        this.Navigation.PushPopupAsync(page, true);
    }

    private void CellAction_Tapped(object sender, EventArgs e)
    {
        SettingActionPage page = new();
        // Opens the action popup without awaiting it; the Action row's detail text changes only
        // when LoadValue runs again.
        this.Navigation.PushPopupAsync(page, true);
    }

    /// <summary>
    /// Pushes onto the application's main NavigationPage rather than onto this page's own
    /// Navigation.
    /// </summary>
    private void Help_Tapped(object sender, EventArgs e)
    {
        (Application.Current.MainPage as NavigationPage).PushAsync(new HelpPage());
    }

    private void Contact_Tapped(object sender, EventArgs e)
    {
        // Not awaited, so the handler returns before the mail handler opens.
        Microsoft.Maui.ApplicationModel.Launcher.OpenAsync("mailto:support@vendor.example");
    }

    private void WebSite_Tapped(object sender, EventArgs e)
    {
        FileHelper.OpenUrl("https://www.vendor.example");
    }

    public void SetLanguage()
    {
        // Applies the current language to the page title and all row titles; it can be called
        // again after the language changes, and LoadValue is also public for redrawing values.
        this.Title = Options.Lang[L.SETTING];
        // groups
        {
            // Each group title is guarded by Count, so a shorter collection just skips the missing
            // groups.
            if (_groups.Count >= 1)
                _groups[0].Title = Options.Lang[L.CONNECTION]; // Connection

            if (_groups.Count >= 2)
                _groups[1].Title = Options.Lang[L.TRANSFER]; // Transfer

            if (_groups.Count >= 3)
                _groups[2].Title = Options.Lang[L.INTERFACE]; // Interface

            // The FTP group title is a fixed string and is not looked up in the language table.
            if (_groups.Count >= 4)
                _groups[3].Title = "FTP";

            if (_groups.Count >= 5)
                _groups[4].Title = Options.Lang[L.ABOUT];
        }

        // items
        {
            // Rows are matched by Id, not by position, so this part keeps working if rows move;
            // any Id not listed falls to the default case and keeps its title.
            foreach (var sg in _groups)
            {
                foreach (var it in sg)
                {
                    switch (it.Id)
                    {

                        case "TIMEOUT":
                            it.Title = Options.Lang[L.CONNECTION_TIMEOUT];
                            break;
                        case "DATATIMEOUT":
                            it.Title = Options.Lang[L.CONNECTION_DATA_TIMEOUT];
                            break;
                        case "MAXRETRY":
                            it.Title = Options.Lang[L.CONNECTION_RETRY_NUM];
                            break;
                        case "DELAYTIME":
                            it.Title = Options.Lang[L.CONNECTION_DELAY];
                            break;
                        case "MAXTRANSFER":
                            it.Title = Options.Lang[L.TRANSFER_MAX_NUM];
                            break;
                        case "SVR2LOCAL":
                            it.Title = Options.Lang[L.TRANSFER_SPEED_SERVER_TO_LOCAL];
                            break;
                        case "LOCAL2SVR":
                            it.Title = Options.Lang[L.TRANSFER_SPEED_LOCAL_TO_SERVER];
                            break;
                        case "SVR2SVR":
                            it.Title = Options.Lang[L.TRANSFER_SPEED_SERVER_TO_SERVER];
                            break;
                        case "LANG":
                            it.Title = Options.Lang[L.LANGUAGE];
                            break;
                        case "ACTION":
                            it.Title = Options.Lang[L.ACTION];
                            break;
                        case "REMEMBER_LOCAL":
                            it.Title = Options.Lang[L.REMEMBER_LOCAL_FOLDER];
                            break;
                        case "SSL_DATA":
                            it.Title = Options.Lang[L.USE_SSL_ON_DATA];
                            break;
                        case "DIRECT_FXP":
                            it.Title = Options.Lang[L.USE_DIRECT_FXP];
                            break;
                        case "SSL_FXP":
                            it.Title = Options.Lang[L.USE_SSL_ON_FXP];
                            break;
                        case "VER":
                            it.Title = Options.Lang[L.VERSION];
                            break;
                        case "WEBSITE":
                            it.Title = Options.Lang[L.WEB_SITE];
                            break;
                        case "SUPPORT":
                            it.Title = Options.Lang[L.SUPPORT];
                            break;
                        default:
                            break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Writes the current settings into the rows; the first four blocks use fixed row positions, so
    /// LoadValue must stay in step with InitializeCollection's order.
    /// </summary>
    public void LoadValue()
    {
        // Connection
        if (_groups.Count >= 1)
        {
            // For example, a ConnectionTimeOut of 30 shows as the detail text "30" on the first
            // Connection row.
            var g = _groups[0];
            g[0].Detail = Options.Setting.ConnectionTimeOut.ToString();
            g[1].Detail = Options.Setting.DataConnectionTimeOut.ToString();
            g[2].Detail = Options.Setting.ConnectionRetryNum.ToString();
            g[3].Detail = Options.Setting.ConnectionDelay.ToString();
        }

        // Transfer
        if (_groups.Count >= 2)
        {
            var g = _groups[1];
            g[0].Detail = Options.Setting.TransferMaxNum.ToString();
            g[1].Detail = Options.Setting.ServerToLocalSpeedLimit.ToString();
            g[2].Detail = Options.Setting.LocalToServerSpeedLimit.ToString();
            g[3].Detail = Options.Setting.ServerToServerSpeedLimit.ToString();
        }

        // Interface
        if (_groups.Count >= 3)
        {
            var g = _groups[2];
            // Shows the stored language value as it is, not a localized name.
            g[0].Detail = Options.Setting.Lang;
            // Off maps to ACTION_OFF and Add to ACTION_ADD; any other ActionType shows
            // ACTION_TRANSFER.
            g[1].Detail = Options.Setting.DefaultActionType == ActionType.Off ? Options.Lang[L.ACTION_OFF] :
                          Options.Setting.DefaultActionType == ActionType.Add ? Options.Lang[L.ACTION_ADD] :
                          Options.Lang[L.ACTION_TRANSFER];
            // A switch row clears its detail text so only the switch is shown.
            g[2].IsOn = Options.Setting.RememberLocalFolder;
            g[2].Detail = string.Empty;
            g[2].IsSwitch = true;
        }

        // FTP
        if (_groups.Count >= 4)
        {
            var g = _groups[3];
            // By position, the FTP group's rows are SSL on data, direct FXP and SSL on FXP, in
            // that order.
            g[0].IsOn = Options.Setting.SSLOnData;
            g[1].IsOn = Options.Setting.DirectFXP;
            g[2].IsOn = Options.Setting.SSLOnFXP;

            g[0].Detail = string.Empty;
            g[1].Detail = string.Empty;
            g[2].Detail = string.Empty;
        }

        // Switch IsVisible true
        foreach (var g in _groups)
        {
            foreach (var it in g)
            {
                // Sets the same three FTP switches by Id, so their state and look are right
                // wherever those rows sit.
                if (it.Id is "SSL_DATA" or "DIRECT_FXP" or "SSL_FXP")
                {
                    it.IsSwitch = true;
                    if (it.Id is "SSL_DATA")
                        it.IsOn = Options.Setting.SSLOnData;
                    if (it.Id is "DIRECT_FXP")
                        it.IsOn = Options.Setting.DirectFXP;
                    if (it.Id is "SSL_FXP")
                        it.IsOn = Options.Setting.SSLOnFXP;
                    it.Detail = string.Empty;
                }
            }
        }
    }

    private void InitializeCollection()
    {
        // If the language lookup gives null, the group falls back to an English title; the row
        // titles have no such fallback.
        var g0 = new SettingGroup(Options.Lang[L.CONNECTION] ?? "Connection");

        // Each row's TappedAction calls the matching handler, so MainList_ItemTapped can start it
        // from the bound item alone.
        g0.Add(new SettingItem
        {
            Id = "TIMEOUT",
            Title = Options.Lang[L.CONNECTION_TIMEOUT],
            Detail = "",
            TappedAction = () => this.TimeOut_Tapped(this, EventArgs.Empty),
        });

        g0.Add(new SettingItem
        {
            Id = "DATATIMEOUT",
            Title = Options.Lang[L.CONNECTION_DATA_TIMEOUT],
            Detail = "",
            TappedAction = () => this.DataTimeOut_Tapped(this, EventArgs.Empty),
        });

        g0.Add(new SettingItem
        {
            Id = "MAXRETRY",
            Title = Options.Lang[L.CONNECTION_RETRY_NUM],
            Detail = "",
            TappedAction = () => this.MaxRetry_Tapped(this, EventArgs.Empty),
        });

        g0.Add(new SettingItem
        {
            Id = "DELAYTIME",
            Title = Options.Lang[L.CONNECTION_DELAY],
            Detail = "",
            TappedAction = () => this.DelayTime_Tapped(this, EventArgs.Empty),
        });

        // Groups are added in a fixed order: Connection, Transfer, Interface, FTP, About.
        // SetLanguage and LoadValue depend on these indexes.
        this._groups.Add(g0);

        var g1 = new SettingGroup(Options.Lang[L.TRANSFER] ?? "Transfer");

        g1.Add(new SettingItem
        {
            Id = "MAXTRANSFER",
            Title = Options.Lang[L.TRANSFER_MAX_NUM],
            Detail = "",
            TappedAction = () => this.MaxTransfer_Tapped(this, EventArgs.Empty),
        });

        g1.Add(new SettingItem
        {
            Id = "SVR2LOCAL",
            Title = Options.Lang[L.TRANSFER_SPEED_SERVER_TO_LOCAL],
            Detail = "",
            TappedAction = () => this.ServerToLocalSpeed_Tapped(this, EventArgs.Empty),
        });

        g1.Add(new SettingItem
        {
            Id = "LOCAL2SVR",
            Title = Options.Lang[L.TRANSFER_SPEED_LOCAL_TO_SERVER],
            Detail = "",
            TappedAction = () => this.LocalToServerSpeed_Tapped(this, EventArgs.Empty),
        });

        g1.Add(new SettingItem
        {
            Id = "SVR2SVR",
            Title = Options.Lang[L.TRANSFER_SPEED_SERVER_TO_SERVER],
            Detail = "",
            TappedAction = () => this.ServerToServerSpeed_Tapped(this, EventArgs.Empty),
        });

        this._groups.Add(g1);

        var g2 = new SettingGroup(Options.Lang[L.INTERFACE] ?? "Interface");

        g2.Add(new SettingItem
        {
            Id = "LANG",
            Title = Options.Lang[L.LANGUAGE],
            Detail = "",
            TappedAction = () => this.Language_Tapped(this, EventArgs.Empty),
        });

        g2.Add(new SettingItem
        {
            Id = "ACTION",
            Title = Options.Lang[L.ACTION],
            Detail = "",
            TappedAction = () => this.CellAction_Tapped(this, EventArgs.Empty),
        });

        // This row has no TappedAction; its value changes only through Switch_Toggled.
        g2.Add(new SettingItem
        {
            Id = "REMEMBER_LOCAL",
            Title = Options.Lang[L.REMEMBER_LOCAL_FOLDER],
            Detail = string.Empty,
            IsSwitch = true,
            IsOn = Options.Setting.RememberLocalFolder
        });

        this._groups.Add(g2);

        // The FTP group title is the same fixed string that SetLanguage sets.
        var g3 = new SettingGroup("FTP");

        // Both a tap on this row and its switch can change SSLOnData; the tap flips the value,
        // while the switch sets it to the switch's state.
        g3.Add(new SettingItem
        {
            Id = "SSL_DATA",
            Title = Options.Lang[L.USE_SSL_ON_DATA],
            Detail = "",
            IsSwitch = true,
            IsOn = Options.Setting.SSLOnData,
            TappedAction = () => SSLData_Tapped(this, EventArgs.Empty),
        });

        g3.Add(new SettingItem
        {
            Id = "DIRECT_FXP",
            Title = Options.Lang[L.USE_DIRECT_FXP],
            Detail = "",
            IsSwitch = true,
            IsOn = Options.Setting.DirectFXP,
            TappedAction = () => DirectFXP_Tapped(this, EventArgs.Empty),
        });

        g3.Add(new SettingItem
        {
            Id = "SSL_FXP",
            Title = Options.Lang[L.USE_SSL_ON_FXP],
            Detail = "",
            IsSwitch = true,
            IsOn = Options.Setting.SSLOnFXP,
            TappedAction = () => SSLFXP_Tapped(this, EventArgs.Empty),
        });

        this._groups.Add(g3);

        var g4 = new SettingGroup(Options.Lang[L.ABOUT] ?? "About");

        // The version row has no TappedAction, so a tap on it does nothing because the invoke is
        // null-conditional.
        g4.Add(new SettingItem
        {
            Id = "VER",
            Title = Options.Lang[L.VERSION],
            Detail = GetFTPRushVersion(),
        });

        // The detail shows the web address, and a tap opens the same address through FileHelper.
        g4.Add(new SettingItem
        {
            Id = "WEBSITE",
            Title = Options.Lang[L.WEB_SITE],
            Detail = "https://www.vendor.example",
            TappedAction = () => this.WebSite_Tapped(this, EventArgs.Empty),
        });

        // The detail shows the support address, and a tap opens a mail link to it.
        g4.Add(new SettingItem
        {
            Id = "SUPPORT",
            Title = Options.Lang[L.SUPPORT],
            Detail = "support@vendor.example",
            TappedAction = () => this.Contact_Tapped(this, EventArgs.Empty),
        });

        // About is the fifth group; LoadValue has no block for it, since its details are set here
        // once.
        this._groups.Add(g4);
    }

    public void MainList_ItemTapped(object sender, ItemTappedEventArgs e)
    {
        // Any exception thrown before the tapped handler first yields is caught and dropped, so a
        // failing row does not break the list.
        if (e.Item is SettingItem item)
        {
            try { item.TappedAction?.Invoke(); } catch { }
        }

        if (sender is ListView lv)
        {
            // Clearing the selection removes the highlight and lets the same row be tapped again.
            lv.SelectedItem = null;
        }
    }

    /// <summary>
    /// Handles a row switch being flipped: the row's BindingContext says which setting it is, the
    /// setting takes the switch's new value, is saved, and the item's IsOn is updated to match.
    /// </summary>
    public void Switch_Toggled(object sender, ToggledEventArgs e)
    {
        var sw = sender as Switch;
        // Returns at once if the sender is not a Switch or is not bound to a SettingItem.
        if (sw?.BindingContext is not SettingItem item)
            return;
        switch (item.Id)
        {
            case "SSL_DATA":
                Options.Setting.SSLOnData = e.Value;
                break;
            case "DIRECT_FXP":
                Options.Setting.DirectFXP = e.Value;
                break;
            case "SSL_FXP":
                Options.Setting.SSLOnFXP = e.Value;
                break;
            case "REMEMBER_LOCAL":
                Options.Setting.RememberLocalFolder = e.Value;
                break;
        }

        // Saves even when the Id matches none of the cases, though no setting has then changed.
        Options.Save();

        // Keeps the bound item in step with the switch after the setting is stored.
        item.IsOn = e.Value;
    }
}
