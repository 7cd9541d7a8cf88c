/*
 * Holds one pane's connection and listing. Login copies the server entry (except the local one),
 * fills in the credentials for Ask logins, connects a client and shows the home folder. Every
 * folder operation goes through Run. Run sets IsActioning, creates the cancellation source and
 * raises ActionEvent only around the outermost action, so nested actions share one token and one
 * pair of events. Show reads listings through DirectoryCache, sets CurrentDir, refills Items
 * through Fill, and for the local pane stores the folder in the settings. Reset drops the client
 * and clears the state after a failed login or a Close.
 */
using System.Collections.ObjectModel;
using FTPRushCore.Cache;
using FTPRushCore.Models;
using FTPRushCore.Protocol;
using FTPRushCore.Settings;

namespace FTPRushCore.ViewModels
{
    /// <summary>
    /// Run awaits ActionEvent through this delegate; with several subscribers, invoking a multicast
    /// delegate returns only the last handler's task.
    /// </summary>
    public delegate Task AsyncEventHandler<T>(object sender, T e);

    /// <summary>
    /// One side of a file pane: this device's files or one server. Items change on the calling
    /// (main) thread.
    /// </summary>
    public partial class FileViewModel
    {
        /// <summary>
        /// Chooses whether this pane reads and writes FirstLocalFolder or SecondLocalFolder.
        /// </summary>
        private readonly bool _isFirst;
        private readonly bool _shareMode;
        /// <summary>
        /// Created in Login, then disposed and set to null by Reset; operations reach it only
        /// through Change, Load and Login, which need a connection or make one.
        /// </summary>
        private IFileClient _client;
        /// <summary>
        /// Replaced by each outermost Run. CancelCurrentAction cancels it, and Run checks it to
        /// tell a cancel from a failure.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// The folder shown after login and by ReturnToHomeDir; it stays null until the first
        /// login.
        /// </summary>
        private string _home;

        /// <summary>Answers of the Ask prompt kept ("always" box) for the app's run, by server entry.</summary>
        internal static readonly List<(Server Entry, Tuple<string, string> Answer)> KeptAnswers = new();

        /// <summary>
        /// GetShareMode: the share-target picker's view; the local side waits for Login and does
        /// not follow or change the remembered folder.
        /// </summary>
        public FileViewModel(bool isLocal, bool isFirst = true, bool GetShareMode = false)
        {
            IsLocal = isLocal;
            _isFirst = isFirst;
            _shareMode = GetShareMode;
            // A remote pane starts with an empty entry until Login replaces it, and Reset puts an
            // empty one back.
            Server = isLocal ? Server.Local : new Server();
            SortType = new SortType(Options.Setting.SortOrder, Options.Setting.SortBy);
            SetTitle();
            // The local pane connects at once. The task is discarded, so a failure shows only
            // through Run's error report.
            if (isLocal && !GetShareMode) _ = Login(Server.Local);
        }

        public event AsyncEventHandler<bool> ActionEvent;
        public event EventHandler<string> DirChangeEvent;
        public event EventHandler<bool> ConnectEvent;

        public ObservableCollection<RushFileInfo> Items { get; } = new();
        /// <summary>
        /// Empty while disconnected. FormatFilePath and ChangeDir append names directly to it.
        /// </summary>
        public string CurrentDir { get; private set; } = "";
        /// <summary>The connected copy of the server, with the answered credentials.</summary>
        public Server Server { get; private set; }
        public bool IsConnected { get; private set; }
        public bool IsLocal { get; }
        public bool IsActioning { get; private set; }
        public string ActionMsg { get; private set; }
        public SortType SortType { get; private set; }
        public string Title { get; private set; }

        /// <summary>
        /// Fill compares CurrentDir with this to decide whether to add "..".
        /// </summary>
        private string Root => IsLocal ? Rush.FormatDir(Rush.FileHelper.GetRootFolder()) : "/";

        public void SetTitle()
        {
            Title = IsLocal ? Options.Lang[L.LocalFile] : IsConnected ? (string.IsNullOrEmpty(Server.Name) ? Server.Host : Server.Name) : Options.Lang[L.RemoteFiles];
        }

        public async Task<bool> Login(Server server)
        {
            if (server == null) return false;
            if (IsConnected) await Close();
            // A remote entry is cloned, so the answered credentials and the connected state stay
            // off the saved entry.
            var s = server.Protocol == ServerProtocol.Local ? server : server.Clone();
            Tuple<string, string> answer = null;
            if (s.LoginType == LoginType.Ask)
            {
                // With no kept answer, FirstOrDefault returns a default tuple whose Answer is
                // null, so the ?? falls through to the prompt.
                answer = KeptAnswers.FirstOrDefault(k => k.Entry.IsSameServer(server)).Answer ?? await Rush.GuiHelper.AskPassWord(server);
                // A missing answer, or one with both parts null, ends the login with false before
                // any connection is made.
                if (answer == null || answer.Item1 == null && answer.Item2 == null) return false;
                s.Username = answer.Item1;
                s.Password = answer.Item2;
            }
            bool ok = await Run(Options.Lang[L.Connect] + " " + (s.Host ?? s.Name), async ct =>
            {
                _client = FileClient.Create(s);
                await _client.Connect(ct);
                // Server and IsConnected are set only after Connect succeeds. If Show then fails,
                // ok is false and Reset clears them again.
                Server = s;
                IsConnected = true;
                _home = IsLocal ? LocalHome() : _client.HomeDir;
                await Show(_home, true, ct);
            });
            // Reset after a failure, so a failed connect or a failed first listing leaves the pane
            // disconnected, with no client and an empty list.
            if (!ok) Reset();
            // The prompt's "always" box: an answer that connects is kept for the entry.
            if (answer != null)
            {
                // Every answer removes the kept one for this entry, whether it connected or not,
                // including a reused kept answer. The answer goes back in only if it connected and
                // the entry has RememberAskPass set, stored against a clone of the entry.
                KeptAnswers.RemoveAll(k => k.Entry.IsSameServer(server));
                if (ok && server.RememberAskPass) KeptAnswers.Add((server.Clone(), answer));
            }
            SetTitle();
            ConnectEvent?.Invoke(this, IsConnected);
            return ok;
        }

        public async Task Close()
        {
            if (_client != null)
            {
                // Disconnect errors are swallowed, so Reset and the events still run.
                try { await _client.Disconnect(); }
                catch (Exception) { }
            }
            Reset();
            SetTitle();
            ConnectEvent?.Invoke(this, false);
            // After Reset, CurrentDir is empty, so listeners receive "".
            DirChangeEvent?.Invoke(this, CurrentDir);
        }

        /// <summary>Lists the current folder through the cache.</summary>
        public Task<bool> ListDir() => Load(CurrentDir, false);

        /// <summary>Reads the current folder from the server again.</summary>
        public Task<bool> Refresh() => Load(CurrentDir, true);

        /// <summary>Opens a folder of the current one; ".." goes up.</summary>
        public Task<bool> ChangeDir(string name)
        {
            // ".." goes to FileClient.Parent; any other name is appended to CurrentDir and
            // normalized. Both are read through the cache.
            return Load(name == ".." ? FileClient.Parent(CurrentDir) : Rush.FormatDir(CurrentDir + name), false);
        }

        public Task<bool> ReturnToHomeDir() => Load(_home, false);

        public Task ReSortFileList(SortType type)
        {
            // The choice is saved in the settings, and the current list is re-sorted without going
            // to the server. ".." is dropped first because Fill adds it itself.
            SortType = type;
            Options.Setting.SortOrder = type.sortOrder;
            Options.Setting.SortBy = type.sortBy;
            if (IsConnected) Fill(Items.Where(f => f.Name != "..").ToList());
            return Task.CompletedTask;
        }

        public Task<bool> CreateDirectory(string name) => Change(Options.Lang[L.CreateDirectory] + " " + name, () => _client.CreateDirectory(FormatFilePath(name)));

        public Task<bool> DeleteFile(string name) => Change(Options.Lang[L.Delete] + " " + name, () => _client.DeleteFile(FormatFilePath(name)));

        public Task<bool> DeleteDir(string name)
        {
            return Change(Options.Lang[L.Delete] + " " + name, async () =>
            {
                // After the client call, the folder's cache entry is dropped so a later listing
                // cannot serve it from the cache.
                await _client.DeleteDir(FormatFilePath(name) + "/");
                DirectoryCache.Instance().Remove(Server, FormatFilePath(name));
            });
        }

        public Task<bool> RenameFile(string oldName, string newName) => Rename(oldName, newName);

        public Task<bool> RenameDir(string oldName, string newName)
        {
            // The old path's cache entry is removed before the rename is tried, even if Rename
            // then refuses it or fails.
            DirectoryCache.Instance().Remove(Server, FormatFilePath(oldName));
            return Rename(oldName, newName);
        }

        public List<RushFileInfo> GetSelectedItems() => Items.Where(f => f.IsSelected).ToList();

        public string FormatFilePath(string name) => CurrentDir + name;

        public void CancelCurrentAction() => _cts?.Cancel();

        private Task<bool> Rename(string oldName, string newName)
        {
            // An empty name or an unchanged name returns false without calling the server.
            if (string.IsNullOrEmpty(newName) || newName == oldName) return Task.FromResult(false);
            return Change(Options.Lang[L.Rename] + " " + oldName, () => _client.Rename(FormatFilePath(oldName), FormatFilePath(newName)));
        }

        // A change of the current folder, then its listing read again.
        private Task<bool> Change(string msg, Func<Task> action)
        {
            if (!IsConnected) return Task.FromResult(false);
            return Run(msg, async ct =>
            {
                await action();
                // reload true re-reads the folder from the server, so the listing shows the
                // change.
                await Show(CurrentDir, true, ct);
            });
        }

        private Task<bool> Load(string dir, bool reload)
        {
            if (!IsConnected) return Task.FromResult(false);
            return Run(Options.Lang[L.RefreshFileList] + " " + dir, ct => Show(dir, reload, ct));
        }

        private async Task Show(string dir, bool reload, CancellationToken ct)
        {
            // CurrentDir changes only after the listing arrives, so a failed or cancelled change
            // leaves the pane on its previous folder.
            var list = await DirectoryCache.Instance().ListDir(_client, dir, reload, ct);
            CurrentDir = dir;
            Fill(list);
            if (IsLocal && !_shareMode)
            {
                // Outside share mode, the local pane remembers the last folder shown, for
                // LocalHome at the next login.
                if (_isFirst) Options.Setting.FirstLocalFolder = dir;
                else Options.Setting.SecondLocalFolder = dir;
            }
            DirChangeEvent?.Invoke(this, dir);
        }

        // Folders first, then the sort key and order; ".." on top below the root.
        private void Fill(List<RushFileInfo> list)
        {
            bool desc = SortType.sortOrder == SortOrder.Desc;
            var by = SortType.sortBy;
            var cmp = Comparer<RushFileInfo>.Create((a, b) =>
            {
                // For SortBy.Name, r starts at 0 and the name comparison below decides.
                int r = by switch
                {
                    SortBy.Date => a.Date.CompareTo(b.Date),
                    SortBy.Size => a.Size.CompareTo(b.Size),
                    SortBy.Type => string.Compare(Path.GetExtension(a.Name), Path.GetExtension(b.Name), StringComparison.OrdinalIgnoreCase),
                    _ => 0,
                };
                // Ties on date, size or extension fall back to the name, ignoring case.
                if (r == 0) r = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
                // Desc negates the whole result, tie-break included. Example: Size Desc with 10
                // and 20 byte files puts 20 first.
                return desc ? -r : r;
            });
            Items.Clear();
            // ".." is added first, above everything the loop adds.
            if (CurrentDir != Root) Items.Add(new RushFileInfo { Name = "..", Dir = true });
            // OrderBy(!Dir) comes before the comparer and is not reversed, so folders lead in both
            // orders.
            foreach (var f in list.OrderBy(f => !f.Dir).ThenBy(f => f, cmp)) Items.Add(f);
        }

        private string LocalHome()
        {
            string remembered = _isFirst ? Options.Setting.FirstLocalFolder : Options.Setting.SecondLocalFolder;
            // The remembered folder is used only outside share mode, with RememberLocalFolder on,
            // and only if the folder still exists.
            if (!_shareMode && Options.Setting.RememberLocalFolder && Directory.Exists(remembered)) return Rush.FormatDir(remembered);
            string home = _client.HomeDir;
            // The client's home folder is created if it is missing, so the first listing has
            // something to read.
            Directory.CreateDirectory(home);
            return home;
        }

        private void Reset()
        {
            _client?.Dispose();
            _client = null;
            IsConnected = false;
            if (!IsLocal) Server = new Server();
            CurrentDir = "";
            Items.Clear();
        }

        /// <summary>Runs one action: ActionEvent true/false around it; failures are reported, cancels are not.</summary>
        internal async Task<bool> Run(string msg, Func<CancellationToken, Task> action)
        {
            // A Run started while another is active is not outer. It reuses the running _cts,
            // raises no ActionEvent, and only updates ActionMsg.
            bool outer = !IsActioning;
            ActionMsg = msg;
            if (outer)
            {
                IsActioning = true;
                _cts = new CancellationTokenSource();
                if (ActionEvent != null) await ActionEvent(this, true);
            }
            try
            {
                await action(_cts.Token);
                return true;
            }
            catch (Exception e)
            {
                // After a cancel, any exception is swallowed rather than reported; the result is
                // still false.
                if (!_cts.IsCancellationRequested) Rush.ReportError(e.Message);
                return false;
            }
            finally
            {
                // Only the outer Run clears IsActioning, and the finally block runs after both
                // success and failure.
                if (outer)
                {
                    IsActioning = false;
                    if (ActionEvent != null) await ActionEvent(this, false);
                }
            }
        }
    }
}
