using System.Reflection;
using System.Windows;

namespace TELVIBEX.Window;

/// <summary>
/// Joins the main window's markup to the element fields written out in MainWindow.xaml.cs. The
/// markup marks those elements with Field rather than x:Name, which would declare every field a
/// second time. Once the markup has loaded, each marked element gets its name (the toolbar rows
/// are found by name) and is registered for FindName and stored in the field (or property) of that name.
/// </summary>
public static class MainWindowElements
{
    public static readonly DependencyProperty FieldProperty =
        DependencyProperty.RegisterAttached("Field", typeof(string), typeof(MainWindowElements));

    public static string GetField(DependencyObject element) => (string)element.GetValue(FieldProperty);

    public static void SetField(DependencyObject element, string value) => element.SetValue(FieldProperty, value);

    internal static void Connect(MainWindow window)
    {
        if (NameScope.GetNameScope(window) is null)
            NameScope.SetNameScope(window, new NameScope());
        Connect(window, window);
    }

    private static void Connect(MainWindow window, DependencyObject element)
    {
        if (GetField(element) is { Length: > 0 } name)
        {
            if (element is FrameworkElement framework)
                framework.Name = name;
            if (window.FindName(name) is null)
                window.RegisterName(name, element);
            const BindingFlags members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            // A name stands for a field, or for a property (Docking, which the pen table reads by reflection).
            if (typeof(MainWindow).GetField(name, members) is { } field)
                field.SetValue(window, element);
            else
                typeof(MainWindow).GetProperty(name, members)?.SetValue(window, element);
        }
        foreach (object child in LogicalTreeHelper.GetChildren(element))
            if (child is DependencyObject dependency)
                Connect(window, dependency);
    }
}
