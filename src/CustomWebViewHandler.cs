/*
 * Replaces the default Android WebView with one that runs JavaScript and lets pages loaded from
 * file URLs read local files and reach any origin.
 */
using Android.Webkit;
using Microsoft.Maui.Handlers;
using Object = Java.Lang.Object;
namespace FTPRushMaui
{
	public class CustomWebViewHandler : WebViewHandler
	{
		protected override Android.Webkit.WebView CreatePlatformView()
		{
			var webView = base.CreatePlatformView();

			// Bypass the CORS check
			webView.Settings.AllowFileAccess = true;
			webView.Settings.AllowFileAccessFromFileURLs = true;
			webView.Settings.AllowUniversalAccessFromFileURLs = true;

			// Allow JavaScript
			webView.Settings.JavaScriptEnabled = true;

			return webView;
		}
	}
}
