/*
 * Exposes the transfer manager's four lists through one shared view model. Each list's changes
 * become a PropertyChanged for its matching count, so bound counters follow items as they move
 * between lists.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using FTPRushCore.Models;
using FTPRushCore.Transfer;

namespace FTPRushMaui.ViewModels;

/// <summary>
/// The transfer manager's four lists for the transfer pages, with counts that raise
/// PropertyChanged when their list changes.
/// </summary>
public class TransferViewModel : INotifyPropertyChanged
{
    static TransferViewModel _instance;

    /// <summary>
    /// Created on the first call; the constructor runs once, so there is one set of handlers.
    /// </summary>
    public static TransferViewModel Instance() => _instance ??= new TransferViewModel();

    public event PropertyChangedEventHandler PropertyChanged;

    TransferViewModel()
    {
        // Subscribes to the collections the manager holds at construction, while the properties
        // below fetch them anew on each read.
        Watch(QueueItems, nameof(QueueCount));
        Watch(SuccessItems, nameof(SuccessCount));
        Watch(FailedItems, nameof(FailedCount));
        Watch(SkippedItems, nameof(SkippedCount));
    }

    public ObservableCollection<TransferItem> QueueItems => TransferManager.Instance().QueueItems;
    public ObservableCollection<TransferItem> SuccessItems => TransferManager.Instance().SuccessItems;
    public ObservableCollection<TransferItem> FailedItems => TransferManager.Instance().FailedItems;
    public ObservableCollection<TransferItem> SkippedItems => TransferManager.Instance().SkippedItems;

    public int QueueCount => QueueItems.Count;
    public int SuccessCount => SuccessItems.Count;
    public int FailedCount => FailedItems.Count;
    public int SkippedCount => SkippedItems.Count;

    void Watch(INotifyCollectionChanged list, string countName)
    {
        // Every kind of change (add, remove, move or reset) raises the count's name; the count
        // itself is read on demand.
        list.CollectionChanged += (s, e) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(countName));
    }
}
