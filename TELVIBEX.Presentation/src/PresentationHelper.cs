using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace TELVIBEX.Presentation;

public static class PresentationHelper
{
    private static bool? _isInDesignMode;

    /// <summary>
    /// True while running inside a XAML designer rather than the program.
    /// </summary>
    public static bool IsInDesignMode =>
        _isInDesignMode ??= DesignerProperties.GetIsInDesignMode(new DependencyObject());

    /// <summary>
    /// The nearest ancestor of type T in the visual tree (across content elements through their
    /// logical parent), or null.
    /// </summary>
    public static T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
    {
        DependencyObject current = child == null ? null : Parent(child);
        while (current != null)
        {
            if (current is T found)
                return found;
            current = Parent(current);
        }
        return null;

        static DependencyObject Parent(DependencyObject element) =>
            element is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(element)
                : LogicalTreeHelper.GetParent(element);
    }

    /// <summary>
    /// The nearest ancestor of type T in the logical tree, or null.
    /// </summary>
    public static T FindLogicalParent<T>(DependencyObject child) where T : DependencyObject
    {
        DependencyObject current = child == null ? null : LogicalTreeHelper.GetParent(child);
        while (current != null)
        {
            if (current is T found)
                return found;
            current = LogicalTreeHelper.GetParent(current);
        }
        return null;
    }
}
