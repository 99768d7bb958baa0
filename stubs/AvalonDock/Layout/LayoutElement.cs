// Replacement for AvalonDock (not served by any registry): the base of every layout element, and the child
// collection that keeps each child's Parent in step (an element added to one container leaves its old one).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;

namespace AvalonDock.Layout
{
    /// <summary>
    /// Unlike AvalonDock's LayoutElement, which derives from DependencyObject and also raises
    /// PropertyChanging before a change, this stub is a plain object that raises only
    /// PropertyChanged.
    /// </summary>
    public abstract class LayoutElement : ILayoutElement, INotifyPropertyChanged
    {
        private ILayoutContainer _parent;

        public ILayoutContainer Parent
        {
            get => _parent;
            internal set
            {
                if (ReferenceEquals(_parent, value)) return;
                _parent = value;
                OnParentChanged();
                RaisePropertyChanged(nameof(Parent));
            }
        }

        public LayoutRoot Root
        {
            get
            {
                ILayoutElement current = this;
                while (current.Parent != null) current = current.Parent;
                return current as LayoutRoot;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnParentChanged() { }

        protected void RaisePropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            if (name == nameof(Parent)) return;
            // A content's title, content or selection changes its tab, not the layout.
            if (this is LayoutContent content && name is nameof(LayoutContent.Title) or nameof(LayoutContent.Content)
                    or nameof(LayoutContent.IsSelected) or nameof(LayoutContent.IsActive))
                Root?.NotifyContentChanged(content, name);
            else
                Root?.NotifyUpdated();
        }

        protected bool Set<T>(ref T field, T value, string name)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            RaisePropertyChanged(name);
            return true;
        }
    }

    /// <summary>Children of a layout container: adding sets the child's Parent, removing clears it.</summary>
    public sealed class LayoutChildren<T> : ObservableCollection<T> where T : class, ILayoutElement
    {
        private readonly ILayoutContainer _owner;

        internal LayoutChildren(ILayoutContainer owner) { _owner = owner; }

        protected override void InsertItem(int index, T item)
        {
            ArgumentNullException.ThrowIfNull(item);
            Detach(item, ref index);
            base.InsertItem(index, item);
            ((LayoutElement)(object)item).Parent = _owner;
            _owner.Root?.NotifyUpdated();
        }

        protected override void SetItem(int index, T item)
        {
            ArgumentNullException.ThrowIfNull(item);
            T old = this[index];
            if (ReferenceEquals(old, item)) return;
            Detach(item, ref index);
            base.SetItem(index, item);
            Release(old);
            ((LayoutElement)(object)item).Parent = _owner;
            _owner.Root?.NotifyUpdated();
        }

        protected override void RemoveItem(int index)
        {
            T old = this[index];
            LayoutRoot root = _owner.Root;
            base.RemoveItem(index);
            Release(old);
            root?.NotifyUpdated();
        }

        protected override void ClearItems()
        {
            var old = new List<T>(this);
            LayoutRoot root = _owner.Root;
            base.ClearItems();
            foreach (T item in old) Release(item);
            root?.NotifyUpdated();
        }

        // An element has one parent: it leaves the container that holds it before joining this one.
        private void Detach(T item, ref int index)
        {
            ILayoutContainer oldParent = item.Parent;
            if (oldParent == null) return;
            if (ReferenceEquals(oldParent, _owner))
            {
                int at = IndexOf(item);
                base.RemoveItem(at);
                if (at < index) index--;
                ((LayoutElement)(object)item).Parent = null;
                return;
            }
            oldParent.RemoveChild(item);
        }

        private void Release(T item)
        {
            if (ReferenceEquals(item.Parent, _owner)) ((LayoutElement)(object)item).Parent = null;
        }
    }

    /// <summary>An ordered container of children of one kind.</summary>
    public abstract class LayoutGroup<T> : LayoutElement, ILayoutGroup where T : class, ILayoutElement
    {
        protected LayoutGroup() { Children = new LayoutChildren<T>(this); }

        public LayoutChildren<T> Children { get; }

        public int ChildrenCount => Children.Count;

        IEnumerable<ILayoutElement> ILayoutContainer.Children => Children;

        public void RemoveChild(ILayoutElement element)
        {
            if (element is T child) Children.Remove(child);
        }

        public int IndexOfChild(ILayoutElement element) => element is T child ? Children.IndexOf(child) : -1;

        public void InsertChildAt(int index, ILayoutElement element) => Children.Insert(index, (T)element);
    }

    /// <summary>A group with a docked size: the width and height it asks of its parent panel.</summary>
    public abstract class LayoutPositionableGroup<T> : LayoutGroup<T> where T : class, ILayoutElement
    {
        private GridLength _dockWidth = new GridLength(1, GridUnitType.Star);
        private GridLength _dockHeight = new GridLength(1, GridUnitType.Star);
        private double _dockMinWidth = 25;
        private double _dockMinHeight = 25;

        public GridLength DockWidth { get => _dockWidth; set => Set(ref _dockWidth, value, nameof(DockWidth)); }
        public GridLength DockHeight { get => _dockHeight; set => Set(ref _dockHeight, value, nameof(DockHeight)); }
        public double DockMinWidth { get => _dockMinWidth; set => Set(ref _dockMinWidth, value, nameof(DockMinWidth)); }
        public double DockMinHeight { get => _dockMinHeight; set => Set(ref _dockMinHeight, value, nameof(DockMinHeight)); }
    }
}
