// Stands in for Android's app model (Android.App, Android.Content.PM, Android.Runtime): the
// application, activities and the manifest attributes, run by Android.Phone.
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace Android.App
{
    public enum Result { Canceled = 0, Ok = -1 }

    public class Application : Context
    {
        // One application per process.
        public static Context Context { get; private set; }

        public Application() => Context = this;

        public virtual void OnCreate() { }
    }

    public class Activity : Context
    {
        public Intent Intent { get; set; }
        public Application Application => (Application)Application.Context;
        public bool IsFinishing { get; private set; }

        public void StartActivityForResult(Intent intent, int requestCode) => Phone.Start(intent, this, requestCode);

        public void Finish()
        {
            IsFinishing = true;
            System.Console.WriteLine("[device] activity finished");
        }

        public void FinishAffinity() => Finish();

        // Unhandled back: the activity ends, as on Android 11.
        public virtual void OnBackPressed() => Finish();

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }
        protected virtual void OnRestart() { }
        protected virtual void OnNewIntent(Intent intent) { }
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }

        // The device's calls into the lifecycle.
        internal void PerformCreate() => OnCreate(null);
        internal void PerformResume() => OnResume();
        internal void PerformPause() => OnPause();
        internal void PerformStop() => OnStop();
        internal void PerformRestart() => OnRestart();
        internal void PerformNewIntent(Intent intent) => OnNewIntent(intent);
        internal void PerformActivityResult(int code, Result result, Intent data) => OnActivityResult(code, result, data);
    }

    [System.AttributeUsage(System.AttributeTargets.Class)]
    public sealed class ApplicationAttribute : System.Attribute { }

    [System.AttributeUsage(System.AttributeTargets.Class)]
    public sealed class ActivityAttribute : System.Attribute
    {
        public string Theme { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public bool MainLauncher { get; set; }
        public LaunchMode LaunchMode { get; set; }
    }

    [System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : System.Attribute
    {
        public IntentFilterAttribute(string[] actions) => Actions = actions;
        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataMimeType { get; set; }
        public string[] DataSchemes { get; set; }
    }
}

namespace Android.Content.PM
{
    [System.Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80, ScreenLayout = 0x100, UiMode = 0x200, ScreenSize = 0x400,
        SmallestScreenSize = 0x800, Density = 0x1000
    }

    public enum LaunchMode { Multiple, SingleTop, SingleTask, SingleInstance }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer, TransferLocalRef, TransferGlobalRef }
}
