// Stands in for the RGPopup.Maui popup library: navigation and app builder extensions.
using RGPopup.Maui.Pages;
using RGPopup.Maui.Services;

namespace RGPopup.Maui.Extensions
{
    public class PopupConfig
    {
        public Func<bool> BackPressHandler { get; set; }
        public bool FixKeyboardOverlap { get; set; }
    }

    public static class PopupExtensions
    {
        public static PopupConfig Config { get; private set; } = new PopupConfig();

        public static Task PushPopupAsync(this INavigation sender, PopupPage page, bool animate = true)
        {
            return PopupNavigation.Instance.PushAsync(page, animate);
        }

        public static MauiAppBuilder UseMauiRGPopup(this MauiAppBuilder builder, Action<PopupConfig> config = null)
        {
            var c = new PopupConfig();
            config?.Invoke(c);
            Config = c;
            return builder;
        }
    }
}
