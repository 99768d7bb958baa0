/*
 * Pushes pending text from each TextBox and editable ComboBox below a root into its bound source.
 * This keeps a typed but not yet committed value, as with an update on lost focus, from being
 * lost. Descendants walks the visual tree lazily, depth-first, and TryUpdateSource writes back
 * only bindings whose mode can update the source.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis;

/// <summary>
/// 提交扩展轴面板内的编辑框，避免关闭等操作丢失刚输入的值。
/// </summary>
internal static class ExtensionAxisPanelEditCommit
{
    public static void CommitEdits(DependencyObject? root)
    {
        if (root == null)
            return;

        foreach (var child in Descendants(root))
        {
            switch (child)
            {
                case TextBox tb:
                    TryUpdateSource(tb.GetBindingExpression(TextBox.TextProperty));
                    break;
                case ComboBox { IsEditable: true } cb:
                    TryUpdateSource(cb.GetBindingExpression(ComboBox.TextProperty));
                    break;
            }
        }
    }

    private static void TryUpdateSource(BindingExpression? be)
    {
        // Default is included because TextBox.Text and ComboBox.Text bind two-way by default. A
        // null expression, or a OneWay or OneTime binding, is skipped.
        if (be?.ParentBinding?.Mode is BindingMode.TwoWay or BindingMode.OneWayToSource
            or BindingMode.Default)
        {
            be.UpdateSource();
        }
    }

    private static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        // Pre-order recursion through the visual tree only, yielding each child before its own
        // descendants.
        var n = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < n; i++)
        {
            var c = VisualTreeHelper.GetChild(root, i);
            yield return c;
            foreach (var d in Descendants(c))
                yield return d;
        }
    }
}
