/*
 * Asks the user for Android all-files access by opening the system settings page, and returns a
 * task that completes with the resulting grant state. The object in _tcs, guarded by s_lock,
 * tracks one request at a time. That task completes when NotifyReturnFromSettings runs, when
 * launching settings throws, or when the timeout fires.
 */
using System;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Android.Provider;
using Android.Net;
using Microsoft.Maui.Storage;

namespace FTPRushMaui
{
    public static class AndroidSettingsPlatform
    {
        /// <summary>
        /// Holds the pending request, or null when none is open; it is cleared before its result is
        /// set, so the next call starts a fresh request.
        /// </summary>
        private static TaskCompletionSource<bool>? _tcs;
        private static readonly object s_lock = new();

        public static bool IsAllFilesAccessGranted()
        {
            // Below Android 11 (API 30) this permission does not exist, so access counts as
            // granted.
            if (Build.VERSION.SdkInt < BuildVersionCodes.R) return true;
            return Android.OS.Environment.IsExternalStorageManager;
        }

        public static Task<bool> OpenManageAllFilesAccessSettingsAsync(int timeoutMs = 60000)
        {
            Task<bool> task;
            lock (s_lock)
            {
                // A call made while a request is pending gets the same task and does not open
                // settings again; its own timeoutMs is ignored.
                if (_tcs != null) return _tcs.Task;
                // Continuations run asynchronously, so code awaiting the task does not run inside
                // the lock held by NotifyReturnFromSettings.
                _tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                task = _tcs.Task;
            }

            MainThread.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    
                    //Need to use the new Intent (ACTION_MANAGE_APP_ALL_FILES_ACCESS_PERMISSION)
                    var intent = new Intent("android.settings.MANAGE_APP_ALL_FILES_ACCESS_PERMISSION");
                    intent.SetData(Android.Net.Uri.Parse("package:" + Android.App.Application.Context.PackageName));

                    var activity = Platform.CurrentActivity;
                    if (activity != null)
                    {
                        activity.StartActivity(intent);
                    }
                    else
                    {
                        // Starting an activity from the application context needs NewTask, since
                        // there is no existing activity task to join.
                        intent.SetFlags(ActivityFlags.NewTask);
                        Android.App.Application.Context.StartActivity(intent);
                    }
                }
                catch (Exception)
                {
                    // If the intent cannot be started, the request completes now with the current
                    // grant state, so the caller is not left waiting.
                    NotifyReturnFromSettings();
                }
            });

            // timeout auto complete, of this request only
            if (timeoutMs > 0)
            {
                // The task comparison limits a timeout to the request it was created for; if that
                // request already finished and a newer one is pending, nothing happens.
                // Re-entering s_lock inside NotifyReturnFromSettings works because C# locks are
                // reentrant.
                _ = Task.Delay(timeoutMs).ContinueWith(_ => { lock (s_lock) if (_tcs?.Task == task) NotifyReturnFromSettings(); });
            }

            return task;
        }

        public static void NotifyReturnFromSettings()
        {
            lock (s_lock)
            {
                if (_tcs == null) return;
                // The grant state is read at completion time, not when the request began.
                var granted = IsAllFilesAccessGranted();
                var tcs = _tcs;
                _tcs = null;
                tcs.TrySetResult(granted);
            }
        }
    }
}
