/*
 * Builds the app's tab shell once startup permissions are granted, and lets other code look up,
 * switch and relabel its pages. On first appearance it waits up to 60 seconds for permissions and
 * closes the app if they are refused or the check throws. It then initialises the core library and
 * creates the pages. A 500 ms timer refreshes transfer speeds on the main thread for the shell's
 * lifetime. The page fields stay null until CreatePage runs.
 */
using FTPRushCore;
using FTPRushCore.Settings;
using FTPRushCore.Transfer;
using FTPRushMaui.Views;
using Microsoft.Maui.ApplicationModel;
using System;
using System.Timers;
using static FTPRushCore.Settings.Options;

namespace FTPRushMaui
{
    public partial class AppShell : Shell
    {
        private ServersPage _serverPage;
        private FileView _firstFilePage;
        private FileView _secondFilePage;
        private SettingPage _settingPage;
        private QueuedFilePage _queuedFilePage;
        private SuccessfulTransferPage _successfulTransferPage;
        private FailedTransferPage _failedTransferPage;
        private SkippedTransferPage _skippedTransferPage;
        private Tab _transferTab;
        /// <summary>
        /// The timer fires on a thread-pool thread. It is enabled in the constructor, so ticks
        /// start before any page exists.
        /// </summary>
        private System.Timers.Timer _updateTimer = new(500);
        private bool _init = false;
        public AppShell()
        {
            InitializeComponent();
            _updateTimer.Elapsed += OnUpdateTimerEvent;
            _updateTimer.Enabled = true;
        }

        private void OnUpdateTimerEvent(Object source, ElapsedEventArgs e)
        {
            // Elapsed runs off the UI thread, so the speed refresh is posted to the main thread.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                TransferManager.Instance().RefreshSpeed();
            });
        }

        protected override async void OnAppearing()
        {
            // OnAppearing can run again each time the shell reappears, and the flag limits the
            // permission check and page creation to the first time. The flag is set before the
            // await, so a second appearance during the wait goes straight to base.OnAppearing.
            if (!this._init)
            {
                this._init = true;
                try
                {
                    var granted = await StartupPermissionChecker.EnsureStartupPermissionsAsync(60000);
                    if (!granted)
                    {
                        ExitApp();
                        return;
                    }
                }
                catch (Exception)
                {
                    ExitApp();
                    return;
                }
                // Core initialisation runs only after the permission check has passed.
                Rush.Initialize(FTPRushCore.DeviceOS.Android, FTPRushCore.ProgramType.Maui);
                CreatePage();
            }
            base.OnAppearing();
        }

        private void ExitApp()
        {
            try
            {
                // FinishAffinity closes this activity and the ones below it in its task. If no
                // activity is available or the call throws, the process is ended instead.
                var act = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
                if (act != null)
                {
                    act.FinishAffinity();
                    return;
                }
            }
            catch
            {
            }
            System.Environment.Exit(0);
        }

        private void CreatePage()
        {
            this._serverPage = new ServersPage { Title = Options.Lang[L.Servers], IconImageSource = "site.png" };
            this._firstFilePage = new FileView(true) { Title = Options.Lang[L.RemoteFiles], IconImageSource = "server.png" };
            this._secondFilePage = new FileView(false) { Title = Options.Lang[L.LocalFile], IconImageSource = "local.png" };
            this._settingPage = new SettingPage { Title = Options.Lang[L.Options], IconImageSource = "about.png" };
            // The order of these additions sets the indices SetPage relies on: servers 0, first
            // file view 1, second 2, transfers 3, options 4.
            this.tabBar.Items.Add(this._serverPage);
            this.tabBar.Items.Add(this._firstFilePage);
            this.tabBar.Items.Add(this._secondFilePage);
            this._queuedFilePage = new QueuedFilePage { Title = Options.Lang[L.QueuedItems], IconImageSource = "queue_transfer.png" };
            this._successfulTransferPage = new SuccessfulTransferPage { Title = Options.Lang[L.SuccessfulTransfer], IconImageSource = "queue_success.png" };
            this._failedTransferPage = new FailedTransferPage { Title = Options.Lang[L.FailedItems], IconImageSource = "queue_fail.png" };
            this._skippedTransferPage = new SkippedTransferPage { Title = Options.Lang[L.SkippedFiles], IconImageSource = "queue_skip.png" };
            this._transferTab = new Tab { Title = Options.Lang[L.Transfers], Icon = "transfer.png" };
            this._transferTab.Items.Add(this._queuedFilePage);
            this._transferTab.Items.Add(this._successfulTransferPage);
            this._transferTab.Items.Add(this._failedTransferPage);
            this._transferTab.Items.Add(this._skippedTransferPage);
            this.tabBar.Items.Add(this._transferTab);
            this.tabBar.Items.Add(this._settingPage);
            // The first file view starts in remote mode and the second in local mode. These calls
            // also replace the titles and icons set above with the view model's title and the
            // matching icon.
            this.SetFirstPageMode(false);
            this.SetSecondPageMode(true);
        }
        public Page GetPage(PageType id)
        {
            switch (id)
            {
                case PageType.Server:
                    return this._serverPage;
                case PageType.First:
                    return this._firstFilePage;
                case PageType.Second:
                    return this._secondFilePage;
                case PageType.Transfer:
                    // The transfer tab is a Tab, not a Page, so its first child, the queued-items
                    // page, stands in for it.
                    return this._queuedFilePage;
                case PageType.Misc:
                    return this._settingPage;
                default:
                    return null;
            }
        }
        public void SetPage(PageType id)
        {
            // Unknown ids fall back to index 0, the servers tab. The range check covers calls made
            // before CreatePage has filled the tab bar; for example, PageType.Misc maps to 4 and
            // needs at least five items.
            var index = id switch
            {
                PageType.Server => 0,
                PageType.First => 1,
                PageType.Second => 2,
                PageType.Transfer => 3,
                PageType.Misc => 4,
                _ => 0,
            };
            if (index >= 0 && index < this.tabBar.Items.Count)
            {
                tabBar.CurrentItem = tabBar.Items[index];
            }
        }
        public void SetFirstPageMode(bool blocal)
        {
            this._firstFilePage?.SetLocalMode(blocal);
            // The title is read from the view model after the mode change, so it matches the new
            // mode.
            this._firstFilePage.Title = this._firstFilePage.GetViewModel().Title;
            this._firstFilePage.IconImageSource = blocal ? "local.png" : "server.png";
        }
        public void SetSecondPageMode(bool blocal)
        {
            this._secondFilePage?.SetLocalMode(blocal);
            this._secondFilePage.Title = this._secondFilePage.GetViewModel().Title;
            this._secondFilePage.IconImageSource = blocal ? "local.png" : "server.png";
        }
        public void SetLanguage()
        {
            this._serverPage?.SetLanguage();
            this._settingPage?.SetLanguage();
            this._firstFilePage?.SetLanguage();
            this._secondFilePage?.SetLanguage();
            this._queuedFilePage?.SetLanguage();
            this._successfulTransferPage?.SetLanguage();
            this._failedTransferPage?.SetLanguage();
            this._skippedTransferPage?.SetLanguage();

            // Tab titles are reassigned from Options.Lang in the current language. The file views
            // pick the local or remote label from their present mode.
            if (this._serverPage != null) this._serverPage.Title = Options.Lang[L.Servers];
            if (this._firstFilePage != null) this._firstFilePage.Title = this._firstFilePage.IsLocalMode() ? Options.Lang[L.LocalFile] : Options.Lang[L.RemoteFiles];
            if (this._secondFilePage != null) this._secondFilePage.Title = this._secondFilePage.IsLocalMode() ? Options.Lang[L.LocalFile] : Options.Lang[L.RemoteFiles];

            if (this._transferTab != null) this._transferTab.Title = Options.Lang[L.Transfers];
            if (this._settingPage != null) this._settingPage.Title = Options.Lang[L.Options];
        }
    }
}
