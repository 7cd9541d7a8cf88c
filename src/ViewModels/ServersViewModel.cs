using System.Collections.ObjectModel;
using FTPRushCore.Models;

namespace FTPRushMaui.ViewModels;

/// <summary>
/// The saved servers; App.LoadServerItems fills it from site.json and SaveServerItems writes it.
/// </summary>
public class ServersViewModel
{
    public ObservableCollection<Server> Items { get; } = new();

    public void AddItem(Server server) => Items.Add(server);

    public void DeleteItem(Server server) => Items.Remove(server);

    public List<Server> GetSelectedItems() => Items.Where(s => s.IsSelected).ToList();
}
