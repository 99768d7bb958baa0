using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace TELVIBEX.Common;

/// <summary>
/// An observable collection that can be refilled without one notification per item: ClearSilent
/// and AddSilent change the items quietly, and NotifyReset then tells the views once that the
/// whole list changed. The other members notify as usual.
/// </summary>
public class SilentObservableCollection<T> : ObservableCollection<T>
{
    public void ClearSilent() => Items.Clear();

    public void AddSilent(T item) => Items.Add(item);

    public void NotifyReset()
    {
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
