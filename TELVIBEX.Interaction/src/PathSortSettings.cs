using System.ComponentModel;

namespace TELVIBEX.Interaction;

/// <summary>
/// How the selected objects are ordered for marking: the sort mode the sort dialog toggles, and
/// whether each path is run backwards.
/// </summary>
public sealed class PathSortSettings : INotifyPropertyChanged
{
    private PathSortMode _PathSortMode;
    private bool _ReversePath;

    public event PropertyChangedEventHandler? PropertyChanged;

    public PathSortMode PathSortMode
    {
        get => _PathSortMode;
        set
        {
            if (_PathSortMode == value) return;
            _PathSortMode = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PathSortMode)));
        }
    }

    public bool ReversePath
    {
        get => _ReversePath;
        set
        {
            if (_ReversePath == value) return;
            _ReversePath = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ReversePath)));
        }
    }
}
