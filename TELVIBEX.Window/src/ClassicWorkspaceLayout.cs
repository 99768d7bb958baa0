/*
 * Moves the pen anchorable into its own full-height pane at the right end of a horizontal root
 * panel and selects it. It acts only when the pen is docked in a pane that sits directly in the
 * root, or in a pane group under the root holding only the listed tool panels. A pane that holds
 * just the pen is moved whole; otherwise the pen is taken out into a new 280-wide pane. Returns
 * the pen's pane, or null when the layout was left untouched.
 */
using AvalonDock.Layout;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace TELVIBEX.Window;

internal static class ClassicWorkspaceLayout
{
    internal static LayoutAnchorablePane? PlacePenOnRight(
        LayoutPanel root,
        LayoutAnchorable pen)
    {
        // A null pen also returns here, since the null-conditional comparison yields true.
        if (root is null ||
            root.Orientation != Orientation.Horizontal ||
            pen?.IsFloating != false ||
            pen.Parent is not LayoutAnchorablePane source)
            return null;

        if (source.Parent != root)
        {
            bool allDockable = source.Parent is LayoutAnchorablePaneGroup g &&
                ReferenceEquals(g.Parent, root) &&
                g.Descendents().OfType<LayoutAnchorable>().All(
                    item => item.ContentId is "Engraving"
                        or "NormalThreeDWorkflow" or "Layers" or "Properties"
                        or "DocumentExplorer");
            if (!allDockable) return null;
        }

        // Already the sole item in the root's last pane, so nothing needs to move.
        if (source.ChildrenCount == 1 &&
            source.Parent == root &&
            root.Children.IndexOf(source) == root.ChildrenCount - 1)
        {
            return source;
        }

        var oldParent = source.Parent as ILayoutGroup;
        LayoutAnchorablePane target;
        if (source.ChildrenCount == 1)
        {
            target = source;
            // Detaching the pane first lets the Add below move it to the end, even when it was
            // already directly in root.
            oldParent?.RemoveChild(source);
        }
        else
        {
            source.Children.Remove(pen);
            target = new LayoutAnchorablePane { DockWidth = new GridLength(280), DockMinWidth = 260 };
            target.Children.Add(pen);
        }

        target.DockHeight = new GridLength(1d, GridUnitType.Star);
        root.Children.Add(target);
        // A group emptied by the move is removed from its own parent.
        if (oldParent is LayoutAnchorablePaneGroup group && group.ChildrenCount == 0)
            (group.Parent as ILayoutGroup)?.RemoveChild(group);
        pen.IsSelected = true;
        return target;
    }
}
