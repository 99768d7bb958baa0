// Replacement for AvalonDock (not served by any registry): the interfaces of the layout model.
using System.Collections.Generic;

namespace AvalonDock.Layout
{
    /// <summary>An element of a docking layout: it knows the container that holds it.</summary>
    public interface ILayoutElement
    {
        ILayoutContainer Parent { get; }
        LayoutRoot Root { get; }
    }

    /// <summary>An element that holds other elements.</summary>
    public interface ILayoutContainer : ILayoutElement
    {
        IEnumerable<ILayoutElement> Children { get; }
        int ChildrenCount { get; }
        void RemoveChild(ILayoutElement element);
    }

    /// <summary>A container whose children are ordered.</summary>
    public interface ILayoutGroup : ILayoutContainer
    {
        int IndexOfChild(ILayoutElement element);
        void InsertChildAt(int index, ILayoutElement element);
    }

    /// <summary>An element that a panel or pane group may hold: a pane, a pane group or a panel.</summary>
    public interface ILayoutPanelElement : ILayoutElement
    {
    }

    public static class LayoutElementExtensions
    {
        /// <summary>Every element below this one, depth first.</summary>
        public static IEnumerable<ILayoutElement> Descendents(this ILayoutElement element)
        {
            if (element is not ILayoutContainer container) yield break;
            foreach (ILayoutElement child in container.Children)
            {
                yield return child;
                foreach (ILayoutElement below in child.Descendents())
                    yield return below;
            }
        }
    }
}
