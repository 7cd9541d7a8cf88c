/*
 * Builds the MAUI app: it registers App, configures the RGPopup library, uses CustomWebViewHandler
 * for every WebView, and registers two OpenSans fonts under aliases.
 */
using Microsoft.Extensions.Logging;
using RGPopup.Maui.Extensions;
using FTPRushMaui.Views;
using Microsoft.Maui.Controls.Hosting;

namespace FTPRushMaui
{
    public static class MauiProgram
    {
        public static MauiApp CreateMauiApp()
        {
            var builder = MauiApp.CreateBuilder();
            builder
                .UseMauiApp<App>()
                .UseMauiRGPopup(config =>
                {
                    config.BackPressHandler = null;
                    config.FixKeyboardOverlap = true;
                })
                .ConfigureMauiHandlers(handlers =>
                {
                    handlers.AddHandler(typeof(WebView), typeof(CustomWebViewHandler));
                })
                .ConfigureFonts(fonts =>
                {
                    // The second argument is the alias that XAML and styles use to refer to the
                    // font.
                    fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                    fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                });
            return builder.Build();
        }
    }
}
