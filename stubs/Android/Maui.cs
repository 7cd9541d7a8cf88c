// Stands in for MAUI's Android layer: the application and activity base classes that start the app
// and pass the lifecycle to its window, Platform.CurrentActivity, the Android WebViewHandler and the
// platform's named font sizes (FontSize="Small" in XAML).
using Android.OS;
using Android.Runtime;
using Microsoft.Extensions.DependencyInjection;
using RGPopup.Maui.Services;

namespace Microsoft.Maui
{
    public abstract class MauiApplication : global::Android.App.Application, IPlatformApplication
    {
        protected MauiApplication(IntPtr handle, JniHandleOwnership ownership) { }

        public static MauiApplication Current { get; private set; }
        public IServiceProvider Services { get; private set; }
        public IApplication Application { get; private set; }

        protected abstract MauiApp CreateMauiApp();

        public override void OnCreate()
        {
            Current = this;
            IPlatformApplication.Current = this;
            Microsoft.Maui.Controls.DependencyService.RegisterSingleton<Microsoft.Maui.Controls.Internals.IFontNamedSizeService>(new FontNamedSizes());
            Services = CreateMauiApp().Services;
            Application = Services.GetRequiredService<IApplication>();
            base.OnCreate();
        }
    }

    // Android's sizes in sp for the named sizes.
    class FontNamedSizes : Microsoft.Maui.Controls.Internals.IFontNamedSizeService
    {
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10, NamedSize.Small => 14, NamedSize.Medium => 17, NamedSize.Large => 22,
            NamedSize.Body => 16, NamedSize.Caption => 12, NamedSize.Header => 96, NamedSize.Subtitle => 16, NamedSize.Title => 24,
            _ => 14,
        };
    }

    // Lifecycle as MAUI maps it on Android: create → Created, resume → Activated, pause → Deactivated,
    // stop → Stopped (the app's OnSleep), restart → Resumed (the app's OnResume).
    public class MauiAppCompatActivity : global::Android.App.Activity
    {
        IWindow _window;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            var app = MauiApplication.Current;
            _window = app.Application.CreateWindow(new ActivationState(new MauiContext(app.Services)));
            _window.Created();
        }

        protected override void OnResume() { base.OnResume(); _window.Activated(); }
        protected override void OnPause() { base.OnPause(); _window.Deactivated(); }
        protected override void OnStop() { base.OnStop(); _window.Stopped(); }
        protected override void OnRestart() { base.OnRestart(); _window.Resumed(); }

        // The top popup first, then the window's page (the shell passes it to its current page).
        public override void OnBackPressed()
        {
            if (!PopupNavigation.HandleBackPress() && !_window.BackButtonClicked())
                base.OnBackPressed();
        }
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    public static class AndroidPlatformExtensions
    {
        extension(Platform)
        {
            public static global::Android.App.Activity CurrentActivity => global::Android.Phone.Activity;
        }
    }
}

namespace Microsoft.Maui.Handlers
{
    public class WebViewHandler : ViewHandler<IWebView, global::Android.Webkit.WebView>
    {
        public WebViewHandler() : base(ViewMapper) { }

        protected override global::Android.Webkit.WebView CreatePlatformView() =>
            new global::Android.Webkit.WebView(global::Android.App.Application.Context);
    }
}
