// Stands in for the phone: its main (UI) thread, the system's handling of started activities (another
// app, or the file picker answering with queued files) and the launcher that starts the app.
using System.Collections.Concurrent;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.Runtime;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using RGPopup.Maui.Services;

namespace Android
{
    public static class Phone
    {
        static readonly MainLoop Loop = new MainLoop();
        static readonly List<string> s_picked = new List<string>();

        public static bool AllFilesAccess { get; set; } = true;
        public static List<Intent> StartedIntents { get; } = new List<Intent>();
        // Exceptions that escaped work on the main thread (on a phone: a crash).
        public static List<Exception> Errors => Loop.Errors;
        public static Android.App.Application Application { get; private set; }
        public static Activity Activity { get; private set; }

        static Phone()
        {
            DispatcherProvider.SetCurrent(Loop);
            // Essentials' defaults throw without a platform; their setters are internal.
            const BindingFlags Internal = BindingFlags.Static | BindingFlags.NonPublic;
            typeof(MainThread).GetMethod("SetCustomImplementation", Internal).Invoke(null, new object[] { (Func<bool>)(() => Loop.IsCurrent), (Action<Action>)(a => Loop.Dispatch(a)) });
            typeof(Launcher).GetMethod("SetDefault", Internal).Invoke(null, new object[] { new DeviceLauncher() });
            typeof(Share).GetMethod("SetDefault", Internal).Invoke(null, new object[] { new DeviceShare() });
        }

        // Starts the app as the launcher or another app does: the application (once per process), then
        // the main activity with the intent. A running activity (singleTask) gets the intent instead.
        public static Activity Launch(Intent intent = null)
        {
            Run(() =>
            {
                if (Activity is { IsFinishing: false })
                {
                    if (intent != null) Activity.PerformNewIntent(intent);
                    return;
                }
                var types = typeof(Phone).Assembly.GetTypes();
                if (Application == null)
                {
                    // The app's private folder (SpecialFolder.MyDocuments lies under HOME) is in the device's storage.
                    System.Environment.SetEnvironmentVariable("HOME", Path.Combine(Android.OS.Environment.ExternalStorageDirectory.ToString(), "Android/data/FTPRushMaui"));
                    var appType = types.First(t => t.IsDefined(typeof(ApplicationAttribute)));
                    Application = (Android.App.Application)System.Activator.CreateInstance(appType, IntPtr.Zero, JniHandleOwnership.DoNotTransfer);
                    Application.OnCreate();
                }
                Activity = (Activity)System.Activator.CreateInstance(types.First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true));
                Activity.Intent = intent ?? new Intent(Intent.ActionMain);
                Activity.PerformCreate();
                Activity.PerformResume();
            });
            return Activity;
        }

        // Runs on the main thread and waits; exceptions come back to the caller.
        public static void Run(Action action) => Run(() => { action(); return true; });

        public static T Run<T>(Func<T> func) => Loop.IsCurrent ? func() : RunAsync(() => Task.FromResult(func())).GetAwaiter().GetResult();

        public static Task RunAsync(Func<Task> func) => RunAsync(async () => { await func(); return true; });

        public static Task<T> RunAsync<T>(Func<Task<T>> func)
        {
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Loop.Dispatch(async () =>
            {
                try { done.SetResult(await func()); }
                catch (Exception e) { done.SetException(e); }
            });
            return done.Task;
        }

        // Returns once the main thread has run everything queued so far and nothing more is queued.
        public static void WaitIdle()
        {
            do Run(() => { }); while (!Loop.IsIdle);
        }

        // Files the next picker (StartActivityForResult) answers with.
        public static void QueuePickedFiles(params string[] paths)
        {
            lock (s_picked) s_picked.AddRange(paths);
        }

        // A file of this machine as a content:// URI of the device's content provider.
        public static Android.Net.Uri Serve(string path) => ContentResolver.Serve(path);

        // What another app sends: SEND with one file, SEND_MULTIPLE with several.
        public static Intent SendIntent(params string[] paths)
        {
            var uris = paths.Select(Serve).ToList();
            if (uris.Count == 1)
                return new Intent(Intent.ActionSend).SetType(new ContentResolver().GetType(uris[0])).PutExtra(Intent.ExtraStream, uris[0]);
            return new Intent(Intent.ActionSendMultiple).SetType("*/*").PutParcelableArrayListExtra(Intent.ExtraStream, uris.ToList<Java.Lang.Object>());
        }

        public static void Back() => Run(() => Activity.OnBackPressed());

        public static void Sleep() => Run(() => { Activity.PerformPause(); Activity.PerformStop(); });

        public static void Resume() => Run(() => { Activity.PerformRestart(); Activity.PerformResume(); });

        // A fresh device for the next start: no process, no popups, nothing recorded or queued.
        public static void Reset()
        {
            Run(() =>
            {
                foreach (var popup in PopupNavigation.Instance.PopupStack.ToList())
                    _ = PopupNavigation.Instance.RemovePageAsync(popup);
            });
            Application = null;
            Activity = null;
            AllFilesAccess = true;
            StartedIntents.Clear();
            Errors.Clear();
            lock (s_picked) s_picked.Clear();
            ContentResolver.Clear();
        }

        // The system side of StartActivity(ForResult): the intent goes to another app. A caller waiting
        // for a result gets, later on the main thread, the queued files, or Canceled when none are.
        internal static void Start(Intent intent, Activity caller = null, int requestCode = -1)
        {
            lock (StartedIntents) StartedIntents.Add(intent);
            Console.WriteLine("[device] start activity: " + intent);
            if (caller == null) return;
            List<Android.Net.Uri> uris;
            lock (s_picked)
            {
                uris = s_picked.Select(Serve).ToList();
                s_picked.Clear();
            }
            Intent data = null;
            if (uris.Count == 1) data = new Intent().SetData(uris[0]);
            else if (uris.Count > 1) data = new Intent { ClipData = new ClipData(uris) };
            Loop.Dispatch(() => caller.PerformActivityResult(requestCode, data == null ? Result.Canceled : Result.Ok, data));
        }

        // Launcher and Share hand the file or URL to another app as VIEW or SEND.
        sealed class DeviceLauncher : ILauncher
        {
            public Task<bool> CanOpenAsync(System.Uri uri) => Task.FromResult(true);
            public Task<bool> TryOpenAsync(System.Uri uri) => OpenAsync(uri);

            public Task<bool> OpenAsync(System.Uri uri)
            {
                Start(new Intent(Intent.ActionView, Android.Net.Uri.Parse(uri.OriginalString)).AddFlags(ActivityFlags.NewTask));
                return Task.FromResult(true);
            }

            public Task<bool> OpenAsync(OpenFileRequest request)
            {
                var uri = Serve(request.File.FullPath);
                Start(new Intent(Intent.ActionView).SetDataAndType(uri, new ContentResolver().GetType(uri)).AddFlags(ActivityFlags.NewTask));
                return Task.FromResult(true);
            }
        }

        sealed class DeviceShare : IShare
        {
            public Task RequestAsync(ShareTextRequest request) =>
                Send(new Intent(Intent.ActionSend).SetType("text/plain").PutExtra(Intent.ExtraText, request.Text), request.Title);

            public Task RequestAsync(ShareFileRequest request) =>
                Send(SendIntent(request.File.FullPath), request.Title);

            public Task RequestAsync(ShareMultipleFilesRequest request) =>
                Send(SendIntent(request.Files.Select(f => f.FullPath).ToArray()), request.Title);

            static Task Send(Intent intent, string title)
            {
                Start(intent.PutExtra(Intent.ExtraTitle, title).AddFlags(ActivityFlags.NewTask));
                return Task.CompletedTask;
            }
        }
    }

    // The main thread: one thread running posted work in order, with its SynchronizationContext and
    // MAUI dispatcher.
    sealed class MainLoop : SynchronizationContext, IDispatcher, IDispatcherProvider
    {
        readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        readonly Thread _thread;

        public MainLoop()
        {
            _thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            _thread.Start();
        }

        public List<Exception> Errors { get; } = new List<Exception>();
        public bool IsCurrent => Thread.CurrentThread == _thread;
        public bool IsIdle => _queue.Count == 0;

        void Loop()
        {
            SetSynchronizationContext(this);
            foreach (var work in _queue.GetConsumingEnumerable())
            {
                try { work(); }
                catch (Exception e)
                {
                    lock (Errors) Errors.Add(e);
                    Console.WriteLine("[device] main thread exception: " + e);
                }
            }
        }

        public override void Post(SendOrPostCallback d, object state) => _queue.Add(() => d(state));
        public override void Send(SendOrPostCallback d, object state) => Phone.Run(() => d(state));

        public bool IsDispatchRequired => !IsCurrent;
        public bool Dispatch(Action action) { _queue.Add(action); return true; }
        public bool DispatchDelayed(TimeSpan delay, Action action) { Task.Delay(delay).ContinueWith(_ => Dispatch(action)); return true; }
        public IDispatcherTimer CreateTimer() => new Timer(this);
        public IDispatcher GetForCurrentThread() => IsCurrent ? this : null;

        sealed class Timer : IDispatcherTimer
        {
            readonly MainLoop _loop;
            System.Threading.Timer _timer;

            public Timer(MainLoop loop) => _loop = loop;

            public TimeSpan Interval { get; set; }
            public bool IsRepeating { get; set; } = true;
            public bool IsRunning => _timer != null;
            public event EventHandler Tick;

            public void Start()
            {
                Stop();
                System.Threading.Timer timer = null;
                timer = new System.Threading.Timer(_ => _loop.Dispatch(() =>
                {
                    if (_timer != timer) return;
                    if (!IsRepeating) Stop();
                    Tick?.Invoke(this, EventArgs.Empty);
                }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
                _timer = timer;
            }

            public void Stop()
            {
                _timer?.Dispose();
                _timer = null;
            }
        }
    }
}
