// Replacement for AvalonDock (not served by any registry): the contents of the layout: tool windows
// (anchorables), which can be hidden, shown again where they were, floated and closed, and documents.
using System;
using System.Linq;

namespace AvalonDock.Layout
{
    public abstract class LayoutContent : LayoutElement
    {
        private string _title;
        private string _contentId;
        private object _content;
        private bool _isSelected;
        private bool _isActive;
        private bool _canClose = true;
        private bool _canFloat = true;

        public string Title { get => _title; set => Set(ref _title, value, nameof(Title)); }
        public string ContentId { get => _contentId; set => Set(ref _contentId, value, nameof(ContentId)); }
        public object Content { get => _content; set => Set(ref _content, value, nameof(Content)); }
        public object ToolTip { get; set; }
        public bool CanClose { get => _canClose; set => Set(ref _canClose, value, nameof(CanClose)); }
        public bool CanFloat { get => _canFloat; set => Set(ref _canFloat, value, nameof(CanFloat)); }

        /// <summary>The selected tab of its pane; selecting one deselects the others.</summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (value && Parent is LayoutAnchorablePane anchorables) anchorables.Select(this);
                else if (value && Parent is LayoutDocumentPane documents) documents.Select(this);
                SetSelected(value);
            }
        }

        /// <summary>The one content of the layout that has the focus.</summary>
        public bool IsActive
        {
            get => _isActive;
            set
            {
                if (value)
                {
                    IsSelected = true;
                    foreach (var other in Root?.Descendents().OfType<LayoutContent>() ?? Enumerable.Empty<LayoutContent>())
                        if (!ReferenceEquals(other, this) && other._isActive) other.SetActive(false);
                }
                SetActive(value);
            }
        }

        /// <summary>True while it sits in a floating window.</summary>
        public bool IsFloating
        {
            get
            {
                for (ILayoutElement at = Parent; at != null; at = at.Parent)
                    if (at is LayoutFloatingWindow) return true;
                return false;
            }
        }

        /// <summary>Raised before the user closes it; a handler may cancel.</summary>
        public event EventHandler<System.ComponentModel.CancelEventArgs> Closing;

        public event EventHandler Closed;

        /// <summary>Asks the Closing handlers; false when one cancelled.</summary>
        internal bool TestCanClose()
        {
            var args = new System.ComponentModel.CancelEventArgs();
            Closing?.Invoke(this, args);
            return !args.Cancel;
        }

        internal void SetSelected(bool value) => Set(ref _isSelected, value, nameof(IsSelected));

        private void SetActive(bool value) => Set(ref _isActive, value, nameof(IsActive));

        /// <summary>Takes it out of the layout for good.</summary>
        public virtual void Close()
        {
            LayoutRoot root = Root;
            Parent?.RemoveChild(this);
            LayoutAnchorable.PruneEmptyFloatingWindows(root);
            Closed?.Invoke(this, EventArgs.Empty);
        }
    }

    public class LayoutAnchorable : LayoutContent
    {
        private ILayoutGroup _previousContainer;
        private int _previousIndex = -1;
        private bool _wasVisible;
        private bool _canHide = true;

        public bool CanHide { get => _canHide; set => Set(ref _canHide, value, nameof(CanHide)); }

        /// <summary>Raised when it is hidden, shown or closed.</summary>
        public event EventHandler IsVisibleChanged;

        /// <summary>Docked or floating, not hidden and not closed.</summary>
        public bool IsVisible => Parent != null && Parent is not LayoutRoot;

        public bool IsHidden => Parent is LayoutRoot;

        /// <summary>This layout has no auto-hide sides.</summary>
        public bool IsAutoHidden => false;

        protected override void OnParentChanged()
        {
            bool visible = IsVisible;
            if (visible == _wasVisible) return;
            _wasVisible = visible;
            RaisePropertyChanged(nameof(IsVisible));
            IsVisibleChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Moves it to the root's hidden list, remembering the container and place it left.</summary>
        public void Hide()
        {
            if (!IsVisible) return;
            Remember();
            LayoutRoot root = Root;
            if (root == null) return;
            root.Hidden.Add(this);
            PruneEmptyFloatingWindows(root);
        }

        /// <summary>Puts a hidden anchorable back where it was; failing that, into the first tool pane, or a new
        /// pane at the right of the root panel.</summary>
        public void Show()
        {
            if (IsVisible) return;
            LayoutRoot root = Root;
            if (_previousContainer != null && ReferenceEquals(_previousContainer.Root, root) && root != null)
            {
                int index = Math.Min(Math.Max(_previousIndex, 0), _previousContainer.ChildrenCount);
                _previousContainer.InsertChildAt(index, this);
            }
            else if (root?.FirstAnchorablePane() is { } pane)
            {
                pane.Children.Add(this);
            }
            else if (root?.RootPanel != null)
            {
                root.RootPanel.Children.Add(new LayoutAnchorablePane(this));
            }
            else
            {
                return;
            }
            IsSelected = true;
        }

        /// <summary>Takes it into a floating window of its own.</summary>
        public void Float()
        {
            if (IsFloating) return;
            LayoutRoot root = Root;
            if (root == null) return;
            Remember();
            var window = new LayoutAnchorableFloatingWindow { RootPanel = new LayoutAnchorablePaneGroup(new LayoutAnchorablePane(this)) };
            root.FloatingWindows.Add(window);
            IsSelected = true;
        }

        /// <summary>Docks a floating anchorable back into the container it floated from.</summary>
        public void Dock()
        {
            if (!IsFloating) return;
            LayoutRoot root = Root;
            Hide();
            Show();
            PruneEmptyFloatingWindows(root);
        }

        public override void Close()
        {
            _previousContainer = null;
            base.Close();
        }

        private void Remember()
        {
            if (Parent is ILayoutGroup group && !IsFloating)
            {
                _previousContainer = group;
                _previousIndex = group.IndexOfChild(this);
            }
        }

        /// <summary>Drops floating windows that no longer hold any content.</summary>
        internal static void PruneEmptyFloatingWindows(LayoutRoot root)
        {
            if (root == null) return;
            foreach (var window in root.FloatingWindows.ToArray())
                if (!window.Descendents().OfType<LayoutContent>().Any())
                    root.FloatingWindows.Remove(window);
        }
    }

    public class LayoutDocument : LayoutContent
    {
        private string _description;

        public string Description { get => _description; set => Set(ref _description, value, nameof(Description)); }
    }
}
