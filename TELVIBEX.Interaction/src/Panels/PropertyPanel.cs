using System.Windows;
using System.Windows.Data;
using TELVIBEX.Common;

namespace TELVIBEX.Interaction.Panels
{
    /// <summary>
    /// A page of the properties panel that edits one object (a shape, a body, a component). The
    /// editor that owns the object creates the page, hands it the object (at once, or when the page
    /// is first shown for a deferred page) and adds it to the panel manager; Cleanup runs when the
    /// editor stops. Edits made through bindings are committed as one undo step each.
    /// </summary>
    public abstract partial class PropertyPanel : PanelBase, IDisposable
    {
        /// <summary>
        /// Marks the row of a page that the properties pane shows as its footer (e.g. the Apply
        /// buttons) instead of inside the page.
        /// </summary>
        public static readonly DependencyProperty IsPaneFooterProperty = DependencyProperty.RegisterAttached(
            "IsPaneFooter", typeof(bool), typeof(PropertyPanel), new FrameworkPropertyMetadata(false));

        public static bool GetIsPaneFooter(DependencyObject element) => (bool)element.GetValue(IsPaneFooterProperty);

        public static void SetIsPaneFooter(DependencyObject element, bool value) => element.SetValue(IsPaneFooterProperty, value);

        private string _Header;
        private bool _IsCollapsed;
        private bool _IsDisposed;

        protected PropertyPanel()
        {
            AddHandler(Binding.SourceUpdatedEvent, new EventHandler<DataTransferEventArgs>(OnSourceUpdated));
            IsVisibleChanged += (_, _) => FooterAvailabilityChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The object the page edits.
        /// </summary>
        public BaseObject Instance { get; private set; }

        /// <summary>
        /// The title of the page in the properties pane.
        /// </summary>
        public string Header
        {
            get => _Header;
            set
            {
                if (_Header == value)
                    return;
                _Header = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// True while the page is folded to its header.
        /// </summary>
        public bool IsCollapsed
        {
            get => _IsCollapsed;
            set
            {
                if (_IsCollapsed == value)
                    return;
                _IsCollapsed = value;
                RaisePropertyChanged();
                FooterAvailabilityChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// True for a page created deferred whose Initialize has not run yet.
        /// </summary>
        public bool IsInitializationDeferred { get; private set; }

        /// <summary>
        /// The footer row the properties pane hosts for this page, and the pane that hosts it.
        /// </summary>
        public FrameworkElement ActivePaneFooter { get; set; }

        public FrameworkElement ActiveFooterHost { get; set; }

        /// <summary>
        /// Raised when the page's footer may have to be given back: the page collapsed, expanded,
        /// hid or showed.
        /// </summary>
        public event EventHandler FooterAvailabilityChanged;

        private IPropertyPanelManager _PanelManager;

        /// <summary>
        /// The panel manager the page was added to; before that, the context's one.
        /// </summary>
        public IPropertyPanelManager PanelManager => _PanelManager ?? InteractiveContext.Current?.PropertyPanelManager;

        public WorkspaceController WorkspaceController => InteractiveContext.Current?.WorkspaceController;

        /// <summary>
        /// Takes the object to edit; the page builds its view here.
        /// </summary>
        public virtual void Initialize(BaseObject instance)
        {
        }

        /// <summary>
        /// Releases what Initialize subscribed to; called when the owning editor stops.
        /// </summary>
        public virtual void Cleanup()
        {
        }

        /// <summary>
        /// Applies what the user typed but has not committed yet.
        /// </summary>
        public virtual void ApplyPendingChanges()
        {
        }

        /// <summary>
        /// Why the last preparation failed, for the apply-all message; null for the generic text.
        /// </summary>
        internal virtual string ApplyFailureDetail => null;

        /// <summary>
        /// A page of type T initialized with the object.
        /// </summary>
        public static T CreatePanel<T>(BaseObject instance) where T : PropertyPanel, new()
        {
            var panel = new T();
            panel.InitializeInstance(instance);
            return panel;
        }

        /// <summary>
        /// A page of type T for the object that initializes when first shown; the header, when
        /// given, names it until then.
        /// </summary>
        public static T CreateDeferredPanel<T>(BaseObject instance, string header) where T : PropertyPanel, new()
        {
            var panel = new T();
            panel.DeferInitialization(instance);
            if (header != null)
                panel.Header = header;
            return panel;
        }

        /// <summary>
        /// Hands the page its object and initializes it.
        /// </summary>
        internal void InitializeInstance(BaseObject instance)
        {
            Instance = instance;
            IsInitializationDeferred = false;
            Initialize(instance);
        }

        /// <summary>
        /// Hands the page its object but leaves Initialize to the first EnsureInitialized, so a
        /// page that is never shown costs nothing.
        /// </summary>
        internal void DeferInitialization(BaseObject instance)
        {
            Instance = instance;
            IsInitializationDeferred = true;
        }

        /// <summary>
        /// Runs a deferred Initialize; false when the page was disposed and cannot be shown.
        /// </summary>
        public bool EnsureInitialized()
        {
            if (_IsDisposed)
                return false;
            if (!IsInitializationDeferred)
                return true;
            IsInitializationDeferred = false;
            Initialize(Instance);
            RaiseInitializationCompleted();
            return true;
        }

        internal void NotifyAddedToPane(IPropertyPanelManager manager)
        {
            _PanelManager = manager;
            OnAddedToPane(manager);
        }

        /// <summary>
        /// Called when the page was added to a panel manager.
        /// </summary>
        public virtual void OnAddedToPane(IPropertyPanelManager manager)
        {
        }

        /// <summary>
        /// A binding wrote a value into the edited object: the change becomes one undo step.
        /// </summary>
        protected virtual void OnSourceUpdated(object sender, DataTransferEventArgs e)
        {
            CommitChange();
        }

        /// <summary>
        /// Closes the pending changes of the document as one undo step and redraws the workspace.
        /// </summary>
        protected void CommitChange()
        {
            InteractiveContext.Current?.UndoHandler?.Commit();
            WorkspaceController?.Invalidate();
        }

        /// <summary>
        /// A scope in which undo and redo are held off while a prepared edit installs.
        /// </summary>
        protected IDisposable ProhibitUndoRedo()
        {
            var undoHandler = InteractiveContext.Current?.UndoHandler;
            return undoHandler != null ? undoHandler.BeginPreparedObjectEdit() : new EmptyScope();
        }

        public virtual void Dispose()
        {
            if (_IsDisposed)
                return;
            _IsDisposed = true;
            RemoveHandler(Binding.SourceUpdatedEvent, new EventHandler<DataTransferEventArgs>(OnSourceUpdated));
            ActivePaneFooter = null;
            ActiveFooterHost = null;
        }

        private sealed class EmptyScope : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}
