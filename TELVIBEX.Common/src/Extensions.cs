using System.Collections.ObjectModel;
using System.Windows.Input;

namespace TELVIBEX.Common;

public static class StringExtensions
{
    /// <summary>
    /// The instance form of <see cref="string.IsNullOrEmpty"/>; it may be called on null.
    /// </summary>
    public static bool IsNullOrEmpty(this string? value) => string.IsNullOrEmpty(value);

    /// <summary>
    /// True when the string equals one of the candidates (ordinal comparison).
    /// </summary>
    public static bool Is(this string? value, params string[] candidates) => Array.IndexOf(candidates, value) >= 0;

    /// <summary>
    /// Splits a camel-case name into words: "WorkspaceSelection" gives "Workspace Selection" and
    /// "XYStage" gives "XY Stage". Null gives null.
    /// </summary>
    public static string? CamelCaseToWords(this string? value)
    {
        if (string.IsNullOrEmpty(value)) return value;
        var words = new System.Text.StringBuilder(value.Length + 8);
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            if (i > 0 && char.IsUpper(c) && value[i - 1] != ' '
                && (!char.IsUpper(value[i - 1]) || (i + 1 < value.Length && char.IsLower(value[i + 1]))))
                words.Append(' ');
            words.Append(c);
        }
        return words.ToString();
    }
}

public static class ModifierKeysExtensions
{
    /// <summary>
    /// True when every key of <paramref name="flag"/> is pressed (other keys may be pressed too).
    /// </summary>
    public static bool Has(this ModifierKeys keys, ModifierKeys flag) => (keys & flag) == flag;
}

public static class ObservableCollectionExtensions
{
    /// <summary>
    /// The index of the first item that matches, or -1.
    /// </summary>
    public static int IndexOfFirst<T>(this ObservableCollection<T> collection, Func<T, bool> predicate)
    {
        for (int i = 0; i < collection.Count; i++)
        {
            if (predicate(collection[i]))
                return i;
        }
        return -1;
    }
}

public static class CommandExtensions
{
    /// <summary>
    /// Asks bound controls to query CanExecute again, through WPF's command manager.
    /// </summary>
    public static void RaiseCanExecuteChanged(this ICommand command) => CommandManager.InvalidateRequerySuggested();
}
