using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.RegularExpressions;
using FluentFTP;
using FTPRushCore.Models;
using FTPRushCore.Protocol;
using FTPRushCore.Settings;

namespace FTPRushCore.Transfer
{
    /// <summary>
    /// Owns the transfer lists and runs queued items on background tasks. The lists change on the
    /// thread that created the manager (its SynchronizationContext); without one, inline under a lock.
    /// </summary>
    public class TransferManager : INotifyPropertyChanged
    {
        static TransferManager _instance;
        static readonly object _instanceLock = new();

        public static TransferManager Instance()
        {
            lock (_instanceLock) return _instance ??= new TransferManager();
        }

        readonly SynchronizationContext _ctx = SynchronizationContext.Current;
        readonly object _lock = new();
        readonly SemaphoreSlim _askLock = new(1, 1);
        // Running items with the bytes and time of the last speed sample.
        readonly Dictionary<TransferItem, (long Bytes, DateTime Time)> _running = new();
        readonly Dictionary<TransferType, DateTime> _nextSend = new();
        CancellationTokenSource _stop = new();
        TargetExist? _always;
        int _active;
        bool _isActive;

        public ObservableCollection<TransferItem> QueueItems { get; } = new();
        public ObservableCollection<TransferItem> SuccessItems { get; } = new();
        public ObservableCollection<TransferItem> FailedItems { get; } = new();
        public ObservableCollection<TransferItem> SkippedItems { get; } = new();

        public event PropertyChangedEventHandler PropertyChanged;

        // An item deleted from the queue while it runs is stopped.
        TransferManager() => QueueItems.CollectionChanged += (s, e) =>
        {
            foreach (TransferItem item in e.OldItems ?? Array.Empty<TransferItem>())
                lock (_lock) if (_running.ContainsKey(item)) item.Cancel();
        };

        public bool IsActive
        {
            get => _isActive;
            private set
            {
                if (_isActive == value) return;
                _isActive = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsActive)));
            }
        }

        public void StartProcess() => Run(() => { IsActive = true; Pump(); });

        /// <summary>Running items are stopped and stay queued; removeAll also empties the queue.</summary>
        public void StopProcess(bool removeAll)
        {
            Run(() =>
            {
                _stop.Cancel();
                _stop = new CancellationTokenSource();
                IsActive = false;
                _always = null;
                if (removeAll) QueueItems.Clear();
            });
        }

        public void StopAndRemoveAll() => StopProcess(true);

        /// <summary>Uploads a device file into the target's current folder.</summary>
        public void TransferLocalFile(string localPath, ViewModels.FileViewModel target)
        {
            Add([NewItem(Server.Local, localPath, target.Server, target.CurrentDir + Rush.GetPathLastPart(localPath))], false);
        }

        /// <summary>Uploads a device folder, recursively, into the target's current folder.</summary>
        public Task TransferLocalDir(string localPath, ViewModels.FileViewModel target)
        {
            var dir = Rush.FormatDir(localPath);
            return AddDirs(Server.Local, target.Server, [(dir, target.CurrentDir + Rush.GetPathLastPart(dir) + "/")], false);
        }

        /// <summary>Downloads one item at once (no queue, overwrites) and returns its final state.</summary>
        public async Task<TransferState> LoadFile(TransferItem item)
        {
            item.TransferState = TransferState.Transfering;
            lock (_lock) _running[item] = (0, DateTime.Now);
            var state = await Task.Run(() => Process(item, CancellationToken.None, true));
            lock (_lock) _running.Remove(item);
            item.TransferState = state;
            // Reported after the caller's own continuation, which closes its loading popup.
            if (state == TransferState.Failed) (_ctx ?? new SynchronizationContext()).Post(_ => Rush.ReportError(item.Error), null);
            return state;
        }

        public void ResetFailedItemRange(IEnumerable<TransferItem> items) => Reset(items, FailedItems);

        public void ResetSuccessfulItemRange(IEnumerable<TransferItem> items) => Reset(items, SuccessItems);

        public void ResetSkippedItemRange(IEnumerable<TransferItem> items) => Reset(items, SkippedItems);

        /// <summary>Speed of each running item since the last call.</summary>
        public void RefreshSpeed()
        {
            lock (_lock)
            {
                var now = DateTime.Now;
                foreach (var item in _running.Keys.ToList())
                {
                    var (bytes, time) = _running[item];
                    var sec = (now - time).TotalSeconds;
                    if (sec < 0.1) continue;
                    item.Speed = (long)((item.Transferred - bytes) / sec);
                    _running[item] = (item.Transferred, now);
                }
            }
        }

        internal static TransferItem NewItem(Server source, string sourceName, Server target, string targetName)
        {
            return new TransferItem
            {
                SourceServer = source,
                TargetServer = target,
                SourceName = sourceName,
                TargetName = targetName,
                TransferType = source.Protocol == ServerProtocol.Local ? TransferType.Upload
                    : target.Protocol == ServerProtocol.Local ? TransferType.Download : TransferType.ServerToServer,
                TransferState = TransferState.Queued
            };
        }

        /// <summary>Queues items; unless bqueue, processing starts.</summary>
        internal void Add(IEnumerable<TransferItem> items, bool bqueue)
        {
            Run(() =>
            {
                foreach (var item in items) QueueItems.Add(item);
                if (!bqueue) IsActive = true;
                Pump();
            });
        }

        /// <summary>Walks each source folder, creating the target folders and queuing every file.</summary>
        internal async Task AddDirs(Server source, Server target, IEnumerable<(string Source, string Target)> dirs, bool bqueue)
        {
            try
            {
                using var src = FileClient.Create(source);
                using var dst = FileClient.Create(target);
                await src.Connect();
                await dst.Connect();
                var items = new List<TransferItem>();
                foreach (var (s, t) in dirs) await Walk(src, dst, s, t, items);
                Add(items, bqueue);
            }
            catch (Exception ex)
            {
                Rush.ReportError(ex.Message);
            }
        }

        async Task Walk(IFileClient src, IFileClient dst, string srcDir, string dstDir, List<TransferItem> items)
        {
            await dst.CreateDirectory(dstDir);
            Cache.DirectoryCache.Instance().AddDir(dstDir, DateTime.Now, dst.Server);
            foreach (var f in await src.ListDir(srcDir))
            {
                if (f.Dir) await Walk(src, dst, srcDir + f.Name + "/", dstDir + f.Name + "/", items);
                else items.Add(NewItem(src.Server, srcDir + f.Name, dst.Server, dstDir + f.Name));
            }
        }

        void Reset(IEnumerable<TransferItem> items, ObservableCollection<TransferItem> from)
        {
            Run(() =>
            {
                foreach (var item in items.ToList())
                {
                    from.Remove(item);
                    item.TransferState = TransferState.Queued;
                    item.Transferred = 0;
                    item.Percent = 0;
                    item.Speed = 0;
                    item.Error = null;
                    item.RetryCount = 0;
                    QueueItems.Add(item);
                }
                IsActive = true;
                Pump();
            });
        }

        // Runs on the manager's thread under the lock: starts queued items up to TransferMaxNum.
        void Pump()
        {
            if (!IsActive) return;
            foreach (var item in QueueItems.ToList())
            {
                if (_active >= Math.Max(1, Options.Setting.TransferMaxNum)) break;
                if (item.TransferState != TransferState.Queued || _running.ContainsKey(item)) continue;
                item.TransferState = TransferState.Transfering;
                _running[item] = (item.Transferred, DateTime.Now);
                _active++;
                var stop = _stop.Token;
                Task.Run(async () =>
                {
                    var state = await Process(item, stop, false);
                    Run(() =>
                    {
                        _running.Remove(item);
                        _active--;
                        item.TransferState = state;
                        var list = state switch
                        {
                            TransferState.Finished => SuccessItems,
                            TransferState.Failed => FailedItems,
                            TransferState.Skipped => SkippedItems,
                            _ => null
                        };
                        if (list != null && QueueItems.Remove(item)) list.Add(item);
                        Pump();
                    });
                });
            }
            if (_active == 0)
            {
                IsActive = false;
                _always = null;
            }
        }

        /// <summary>
        /// One item with retries. Returns Queued when the manager stopped it, Stopped when the item was
        /// cancelled.
        /// </summary>
        async Task<TransferState> Process(TransferItem item, CancellationToken stop, bool load)
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(item.Token, stop);
            var ct = cts.Token;
            TargetExist? mode = load ? TargetExist.覆盖 : null;
            while (true)
            {
                try
                {
                    using var src = FileClient.Create(item.SourceServer);
                    using var dst = FileClient.Create(item.TargetServer);
                    await src.Connect(ct);
                    await dst.Connect(ct);
                    var info = await src.GetFileInfo(item.SourceName, ct)
                        ?? throw new FileNotFoundException("File not found: " + item.SourceName);
                    item.Size = info.Size;
                    mode ??= await Decide(item, info, dst, ct);
                    if (mode == TargetExist.跳过) return TransferState.Skipped;

                    // WebDAV cannot append, and a target not smaller than the source is no part of it: both are written whole.
                    long offset = mode == TargetExist.续传 && dst is not WebDavFileClient ? (await dst.GetFileInfo(item.TargetName, ct))?.Size ?? 0 : 0;
                    if (offset >= info.Size) offset = 0;
                    var start = DateTime.Now;
                    if (Options.Setting.DirectFXP && src is FtpFileClient fs && dst is FtpFileClient fd)
                    {
                        await Fxp(fs, fd, item, offset, ct);
                    }
                    else
                    {
                        await using var input = await src.OpenRead(item.SourceName, offset, ct);
                        await using (var output = await dst.OpenWrite(item.TargetName, offset > 0, ct))
                            await Copy(input, output, item, offset, ct);
                    }
                    item.Transferred = item.Size;
                    item.Percent = 1;
                    item.Speed = (long)((item.Size - offset) / Math.Max((DateTime.Now - start).TotalSeconds, 0.001));
                    var dir = FileClient.Parent(item.TargetName);
                    var server = item.TargetServer;
                    Cache.DirectoryCache.Instance().AddFile(item.TargetName, item.Size, DateTime.Now, server);
                    Run(() => Rush.GuiHelper?.ResetFileList(dir, server));
                    return TransferState.Finished;
                }
                catch (Exception) when (ct.IsCancellationRequested)
                {
                    return stop.IsCancellationRequested ? TransferState.Queued : TransferState.Stopped;
                }
                catch (Exception ex)
                {
                    if (item.RetryCount >= Options.Setting.ConnectionRetryNum)
                    {
                        item.Error = ex.Message;
                        return TransferState.Failed;
                    }
                    item.RetryCount++;
                    try { await Task.Delay(TimeSpan.FromSeconds(Math.Max(0, Options.Setting.ConnectionDelay)), ct); }
                    catch (OperationCanceledException) { return stop.IsCancellationRequested ? TransferState.Queued : TransferState.Stopped; }
                }
            }
        }

        /// <summary>What to do with the target: asks when it exists; rename loops until a free name. A skipped item keeps its name.</summary>
        async Task<TargetExist> Decide(TransferItem item, RushFileInfo source, IFileClient dst, CancellationToken ct)
        {
            string original = item.TargetName;
            while (true)
            {
                var target = await dst.GetFileInfo(item.TargetName, ct);
                if (target == null) return TargetExist.覆盖;
                TargetExist ret;
                await _askLock.WaitAsync(ct);
                try
                {
                    if (_always is TargetExist always)
                    {
                        ret = always;
                    }
                    else
                    {
                        var answer = await OnUi(() => Rush.GuiHelper.AskFileExistAction(
                            new TransferFileInfo { Name = item.SourceName, Size = source.Size, Date = source.Date },
                            new TransferFileInfo { Name = item.TargetName, Size = target.Size, Date = target.Date }));
                        ret = answer.TaskExist;
                        if (answer.Always) _always = ret;
                    }
                }
                finally
                {
                    _askLock.Release();
                }
                if (ret == TargetExist.跳过) item.TargetName = original;
                if (ret != TargetExist.重命名) return ret;
                var name = await OnUi(() => Rush.GuiHelper.GetNewFileName(item.TargetName));
                if (string.IsNullOrEmpty(name))
                {
                    item.TargetName = original;
                    return TargetExist.跳过;
                }
                item.TargetName = FileClient.Parent(item.TargetName) + name;
            }
        }

        async Task Copy(Stream input, Stream output, TransferItem item, long offset, CancellationToken ct)
        {
            var buf = new byte[32768];
            item.Transferred = offset;
            int n;
            while ((n = await input.ReadAsync(buf, ct)) > 0)
            {
                await Throttle(item.TransferType, n, ct);
                await output.WriteAsync(buf.AsMemory(0, n), ct);
                item.Transferred += n;
                item.Percent = item.Size > 0 ? Math.Min(1, (double)item.Transferred / item.Size) : 1;
            }
        }

        // Shared per direction: each chunk is scheduled after the previous one at the limit's rate.
        async Task Throttle(TransferType type, int n, CancellationToken ct)
        {
            double kb = type switch
            {
                TransferType.Upload => Options.Setting.LocalToServerSpeedLimit,
                TransferType.Download => Options.Setting.ServerToLocalSpeedLimit,
                _ => Options.Setting.ServerToServerSpeedLimit
            };
            if (kb <= 0) return;
            TimeSpan wait;
            lock (_nextSend)
            {
                var now = DateTime.UtcNow;
                var next = _nextSend.TryGetValue(type, out var t) && t > now ? t : now;
                _nextSend[type] = next + TimeSpan.FromSeconds(n / (kb * 1024));
                wait = next - now;
            }
            if (wait > TimeSpan.Zero) await Task.Delay(wait, ct);
        }

        // FXP: the target listens (PASV), the source sends to it (PORT). The data channel is
        // protected only with SSLOnFXP (the source is asked to be the TLS client, SSCN).
        static async Task Fxp(FtpFileClient src, FtpFileClient dst, TransferItem item, long offset, CancellationToken ct)
        {
            AsyncFtpClient s = src.Client, d = dst.Client;
            bool ssl = Options.Setting.SSLOnFXP;
            foreach (var c in new[] { src, dst })
                if (c.Server.FTPEnryptMode != FTPEnryptMode.None)
                    Ok(await c.Client.Execute(ssl ? "PROT P" : "PROT C", ct));
            if (ssl) await s.Execute("SSCN ON", ct);
            Ok(await s.Execute("TYPE I", ct));
            Ok(await d.Execute("TYPE I", ct));
            var pasv = Ok(await d.Execute("PASV", ct));
            Ok(await s.Execute("PORT " + Regex.Match(pasv.Message, @"\d+,\d+,\d+,\d+,\d+,\d+").Value, ct));
            if (offset > 0) Ok(await s.Execute("REST " + offset, ct));
            Ok(await s.Execute("RETR " + item.SourceName, ct));
            Ok(await d.Execute((offset > 0 ? "APPE " : "STOR ") + item.TargetName, ct));
            var done = Task.WhenAll(s.GetReply(ct), d.GetReply(ct));
            // Progress: the target's size read through a third connection.
            using var probe = FileClient.Create(dst.Server);
            await probe.Connect(ct);
            while (await Task.WhenAny(done, Task.Delay(1000, ct)) != done)
            {
                item.Transferred = (await probe.GetFileInfo(item.TargetName, ct))?.Size ?? 0;
                item.Percent = item.Size > 0 ? Math.Min(1, (double)item.Transferred / item.Size) : 0;
            }
            foreach (var reply in await done) Ok(reply);
        }

        static FtpReply Ok(FtpReply reply) => reply.Success ? reply : throw new IOException(reply.Code + " " + reply.Message);

        void Run(Action action)
        {
            if (_ctx == null || SynchronizationContext.Current == _ctx)
            {
                lock (_lock) action();
            }
            else
            {
                _ctx.Post(_ => { lock (_lock) action(); }, null);
            }
        }

        // Questions to the user run on the manager's thread too.
        Task<T> OnUi<T>(Func<Task<T>> f)
        {
            if (_ctx == null || SynchronizationContext.Current == _ctx) return f();
            var tcs = new TaskCompletionSource<T>();
            _ctx.Post(async _ =>
            {
                try { tcs.SetResult(await f()); }
                catch (Exception ex) { tcs.SetException(ex); }
            }, null);
            return tcs.Task;
        }
    }
}
