using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace TELVIBEX.Presentation;

/// <summary>
/// Attaches an <see cref="IActionCommand"/> to a button or menu item: the element runs it as its
/// command, and code reads it back for names, checked state and shortcuts.
/// </summary>
public static class Command
{
    public static readonly DependencyProperty ActionProperty =
        DependencyProperty.RegisterAttached("Action", typeof(IActionCommand), typeof(Command),
            new PropertyMetadata(null, OnActionChanged));

    public static IActionCommand GetAction(DependencyObject element) =>
        (IActionCommand)element.GetValue(ActionProperty);

    public static void SetAction(DependencyObject element, IActionCommand value) =>
        element.SetValue(ActionProperty, value);

    private static void OnActionChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        var action = (IActionCommand)e.NewValue;
        switch (element)
        {
            case ButtonBase button:
                button.Command = action;
                break;
            case MenuItem item:
                item.Command = action;
                break;
        }
    }
}
