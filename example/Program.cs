// The phone's part: shared storage, the launch (sharing the files named on the command line, if
// any), then what the first screen shows.
// Usage: dotnet run [--storage DIR] [FILE...]   (storage also from FTPRUSH_STORAGE, default ./storage)
using Android;
using FTPRushMaui;
using FTPRushMaui.ViewModels;
using Microsoft.Maui.Controls;

var files = args.ToList();
var storage = System.Environment.GetEnvironmentVariable("FTPRUSH_STORAGE") ?? "storage";
int at = files.IndexOf("--storage");
if (at >= 0)
{
    storage = files[at + 1];
    files.RemoveRange(at, 2);
}
System.Environment.SetEnvironmentVariable("FTPRUSH_STORAGE", Path.GetFullPath(storage));

Phone.Launch(files.Count > 0 ? Phone.SendIntent(files.ToArray()) : null);
Phone.WaitIdle();
Phone.Run(() =>
{
    var shell = (Shell)Microsoft.Maui.Controls.Application.Current.Windows[0].Page;
    foreach (var tab in shell.Items.SelectMany(item => item.Items))
        Console.WriteLine("tab: " + tab.Title + (tab.Items.Count > 1 ? " (" + string.Join(", ", tab.Items.Select(c => c.Title)) + ")" : ""));
    foreach (var server in ((ServersViewModel)App.GetPage(PageType.Server).BindingContext).Items)
        Console.WriteLine("server: " + server.Name);
});
return Phone.Errors.Count == 0 ? 0 : 1;
