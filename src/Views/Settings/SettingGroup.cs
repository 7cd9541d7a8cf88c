using System.Collections.ObjectModel;
using System.ComponentModel;

namespace FTPRushMaui.Views.Settings;

/// <summary>
/// One titled section of the settings list.
/// </summary>
public class SettingGroup(string title) : ObservableCollection<SettingItem>
{
    string _title = title;

    public string Title
    {
        get => _title;
        set { _title = value; OnPropertyChanged(new PropertyChangedEventArgs(nameof(Title))); }
    }
}
