/*
 * Sorts shape property-change notifications, returning false for listed geometry properties of
 * Shape, PolyLine and Group2D senders, and true for every other sender or property name.
 */
using System.ComponentModel;
using TELVIBEX.Core.Shapes;
namespace TELVIBEX.Interaction.Editors.Shapes;
internal static class ObjectProcessPanelRefresh
{
    internal static bool IsProcessChange(object? sender, PropertyChangedEventArgs change)
    {
        if (sender is Shape && change.PropertyName == "BRep") return false;
        if (sender is PolyLine && change.PropertyName is "Points" or "Length") return false;
        if (sender is Group2D && change.PropertyName is "Width" or "Height" or "BaseWidth" or "BaseHeight" or
            "ScaleX" or "ScaleY") return false;
        // Any sender not matched above, including null, and any unlisted property name fall
        // through to true.
        return true;
    }
}
