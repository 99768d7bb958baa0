namespace TELVIBEX.Presentation;

/// <summary>
/// The action commands the user ran last, newest first, so menus can offer to repeat them. A
/// command run again with the same parameter moves to the front instead of standing twice.
/// Commands with TrackInHistory false are not recorded.
/// </summary>
public static class CommandHistory
{
    private const int Capacity = 10;

    private static readonly object _Gate = new();
    private static readonly List<Entry> _Entries = new();

    public sealed class Entry
    {
        internal Entry(IActionCommand command, object parameter)
        {
            Command = command;
            Parameter = parameter;
        }

        public IActionCommand Command { get; }

        public object Parameter { get; }

        /// <summary>
        /// The command's menu text for its parameter (its title when it has no header), in the
        /// current language.
        /// </summary>
        public string Label => Command.GetHeader(Parameter) ?? Command.GetTitle(Parameter);
    }

    /// <summary>
    /// At most count entries, the most recent first.
    /// </summary>
    public static IReadOnlyList<Entry> GetRecent(int count)
    {
        lock (_Gate)
            return _Entries.Take(Math.Max(0, count)).ToList();
    }

    internal static void Record(IActionCommand command, object parameter)
    {
        lock (_Gate)
        {
            _Entries.RemoveAll(entry => ReferenceEquals(entry.Command, command) && Equals(entry.Parameter, parameter));
            _Entries.Insert(0, new Entry(command, parameter));
            if (_Entries.Count > Capacity)
                _Entries.RemoveRange(Capacity, _Entries.Count - Capacity);
        }
    }
}
