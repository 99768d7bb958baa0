/*
 * Keeps a text-properties toolbar in step with the workspace selection and lets the user move the
 * toolbar. When exactly one selected entity is a Body whose Shape is a Text, RefreshFromSelection
 * copies that shape's values into bindable properties. It raises _isUpdatingFromSelection while it
 * does this, so the property setters only notify the UI. At any other time, a setter writes its
 * value back to the shape and redraws the workspace. Selection, shape-change and font-catalog
 * events are subscribed in OnLoaded and removed in OnUnloaded, and the font list is fetched lazily
 * from ApplicationFontCatalog once the toolbar is visible. The drag grip lets the user pull the
 * toolbar out into a FloatingToolbarWindow or dock it at the top or bottom of MainWindow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Common;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Utilities;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window
{
    public partial class MainWindowTextPropertyToolbar : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// True from a left-button press on the grip until FinishDrag or CancelDrag runs; MouseMove
        /// and MouseLeftButtonUp ignore input while it is false.
        /// </summary>
        private bool _isDragging;
        /// <summary>
        /// Press position relative to this control; MouseMove measures its 10-unit start threshold
        /// from this point.
        /// </summary>
        private Point _dragStartPoint;
        /// <summary>
        /// Raised only inside RefreshFromSelection. While it is set, every setter skips writing to
        /// the shape, so loading values from the shape never writes them straight back.
        /// </summary>
        private bool _isUpdatingFromSelection = false;
        /// <summary>
        /// Set before the catalog is awaited, so repeated visibility changes start only one load.
        /// It is reset when the load fails or the catalog is invalidated.
        /// </summary>
        private bool _fontsLoaded;
        /// <summary>
        /// The shape being edited. It is null unless the selection holds exactly one Body whose
        /// Shape is a Text.
        /// </summary>
        private Core.Shapes.Text _CurrentTextShape;
        internal bool HasSelectedText => _CurrentTextShape != null;
        
        /// <summary>
        /// Context whose PropertyChanged tells this control when the workspace controller or
        /// document is swapped.
        /// </summary>
        private InteractiveContext _SelectionContext;
        /// <summary>
        /// Selection manager whose SelectionChanged event is currently subscribed;
        /// TrackSelectionOwner swaps it.
        /// </summary>
        private SelectionManager _SelectionOwner;
        /// <summary>
        /// Press position converted to screen device-independent units by DpiHelper; used to centre
        /// the drag preview when it first appears.
        /// </summary>
        private Point _dragStartScreenPos;
        /// <summary>
        /// True while ToolbarContent lives in _floatingWindow rather than in this control's panel.
        /// </summary>
        private bool _isFloating = false;
        private FloatingToolbarWindow _floatingWindow = null;
        /// <summary>
        /// Width captured at the start of a drag: the floating window's size while floating,
        /// otherwise this control's size. The preview and the floating window are centred on the
        /// cursor using half of it.
        /// </summary>
        private double _toolbarWidth;
        private double _toolbarHeight;
        /// <summary>
        /// Created only after the pointer has moved past the drag threshold; null otherwise.
        /// </summary>
        private ToolbarDragPreviewWindow _dragPreviewWindow;
        
        public event PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters can call this with no
        /// argument.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private string _TextContent;
        /// <summary>
        /// All the editable properties follow this pattern. They ignore an unchanged value, store
        /// the new one and notify. Only outside a refresh, and only with a shape selected, do they
        /// write to the shape and call Invalidate(false) on the current workspace controller.
        /// </summary>
        public string TextContent
        {
            get => _TextContent;
            set
            {
                if (_TextContent != value)
                {
                    _TextContent = value;
                    OnPropertyChanged();
                    if (!_isUpdatingFromSelection && _CurrentTextShape != null)
                    {
                        _CurrentTextShape.TextContent = value;
                        TELVIBEX.Interaction.InteractiveContext.Current.WorkspaceController.Invalidate(false);
                    }
                }
            }
        }

        private List<TextToolbarFontItem> _AvailableFonts;
        /// <summary>
        /// Always replaced with a new list and never changed in place, so a binding sees each
        /// change as a new value; EnsureCurrentFontAvailable copies before inserting.
        /// </summary>
        public List<TextToolbarFontItem> AvailableFonts
        {
            get => _AvailableFonts;
            private set
            {
                _AvailableFonts = value;
                OnPropertyChanged();
            }
        }

        private string _CurrentFontPath;
        /// <summary>
        /// Does not check the refresh flag here; UpdateShapeFont does that itself before touching
        /// the shape.
        /// </summary>
        public string CurrentFontPath
        {
            get => _CurrentFontPath;
            set
            {
                if (_CurrentFontPath != value)
                {
                    _CurrentFontPath = value;
                    OnPropertyChanged();
                    UpdateShapeFont(value);
                }
            }
        }

        private double _CurrentFontSize;
        /// <summary>
        /// Changes of 0.001 or less are ignored, e.g. 12 to 12.0005 neither notifies nor resizes
        /// the shape; a real change goes to UpdateShapeHeight, which sets the shape's Height.
        /// </summary>
        public double CurrentFontSize
        {
            get => _CurrentFontSize;
            set
            {
                if (Math.Abs(_CurrentFontSize - value) > 0.001)
                {
                    _CurrentFontSize = value;
                    OnPropertyChanged();
                    UpdateShapeHeight(value);
                }
            }
        }

        private bool _IsBold;
        public bool IsBold
        {
            get => _IsBold;
            set
            {
                if (_IsBold != value)
                {
                    _IsBold = value;
                    OnPropertyChanged();
                    if (!_isUpdatingFromSelection && _CurrentTextShape != null)
                    {
                        _CurrentTextShape.IsBold = value;
                        TELVIBEX.Interaction.InteractiveContext.Current.WorkspaceController.Invalidate(false);
                    }
                }
            }
        }

        private bool _IsItalic;
        /// <summary>
        /// The shape stores italic as an angle: true writes 15, false writes 0. On refresh, any
        /// angle whose magnitude exceeds 0.1 reads back as italic, e.g. -15 gives true.
        /// </summary>
        public bool IsItalic
        {
            get => _IsItalic;
            set
            {
                if (_IsItalic != value)
                {
                    _IsItalic = value;
                    OnPropertyChanged();
                    if (!_isUpdatingFromSelection && _CurrentTextShape != null)
                    {
                        _CurrentTextShape.ItalicAngle = value ? 15 : 0;
                        TELVIBEX.Interaction.InteractiveContext.Current.WorkspaceController.Invalidate(false);
                    }
                }
            }
        }

        private bool _IsUnderline;
        public bool IsUnderline
        {
            get => _IsUnderline;
            set
            {
                if (_IsUnderline != value)
                {
                    _IsUnderline = value;
                    OnPropertyChanged();
                    if (!_isUpdatingFromSelection && _CurrentTextShape != null)
                    {
                        _CurrentTextShape.IsUnderline = value;
                        TELVIBEX.Interaction.InteractiveContext.Current.WorkspaceController.Invalidate(false);
                    }
                }
            }
        }

        private bool _IsHorizontalAlignment;
        /// <summary>
        /// Only a change to true has an effect, and it clears the vertical flag through its field,
        /// so the pair acts like radio buttons without one setter calling the other. Assigning
        /// false is ignored.
        /// </summary>
        public bool IsHorizontalAlignment
        {
            get => _IsHorizontalAlignment;
            set
            {
                if (_IsHorizontalAlignment != value && value)
                {
                    _IsHorizontalAlignment = value;
                    _IsVerticalAlignment = false; 
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(IsVerticalAlignment));
                    if (!_isUpdatingFromSelection && _CurrentTextShape != null)
                    {
                        _CurrentTextShape.Alignment = Core.Shapes.TextAlignment.Horizontal;
                        TELVIBEX.Interaction.InteractiveContext.Current.WorkspaceController.Invalidate(false);
                    }
                }
            }
        }

        private bool _IsVerticalAlignment;
        /// <summary>
        /// Mirror of IsHorizontalAlignment: assigning true clears the horizontal field and notifies
        /// both names; assigning false does nothing.
        /// </summary>
        public bool IsVerticalAlignment
        {
            get => _IsVerticalAlignment;
            set
            {
                if (_IsVerticalAlignment != value && value)
                {
                    _IsVerticalAlignment = value;
                    _IsHorizontalAlignment = false; 
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(IsHorizontalAlignment));
                    if (!_isUpdatingFromSelection && _CurrentTextShape != null)
                    {
                        _CurrentTextShape.Alignment = Core.Shapes.TextAlignment.Vertical;
                        TELVIBEX.Interaction.InteractiveContext.Current.WorkspaceController.Invalidate(false);
                    }
                }
            }
        }

        private double _LayoutWidth;
        /// <summary>
        /// Written to the shape's LayoutWidth with the same 0.001 tolerance as the other double
        /// properties.
        /// </summary>
        public double LayoutWidth
        {
            get => _LayoutWidth;
            set
            {
                if (Math.Abs(_LayoutWidth - value) > 0.001)
                {
                    _LayoutWidth = value;
                    OnPropertyChanged();
                    if (!_isUpdatingFromSelection && _CurrentTextShape != null)
                    {
                        _CurrentTextShape.LayoutWidth = value;
                        TELVIBEX.Interaction.InteractiveContext.Current.WorkspaceController.Invalidate(false);
                    }
                }
            }
        }

        private TextJustification _Justification;
        public TextJustification Justification
        {
            get => _Justification;
            set
            {
                if (_Justification != value)
                {
                    _Justification = value;
                    OnPropertyChanged();
                    if (!_isUpdatingFromSelection && _CurrentTextShape != null)
                    {
                        _CurrentTextShape.Justification = value;
                        TELVIBEX.Interaction.InteractiveContext.Current.WorkspaceController.Invalidate(false);
                    }
                }
            }
        }

        private double _LineSpacing;
        public double LineSpacing
        {
            get => _LineSpacing;
            set
            {
                if (Math.Abs(_LineSpacing - value) > 0.001)
                {
                    _LineSpacing = value;
                    OnPropertyChanged();
                    if (!_isUpdatingFromSelection && _CurrentTextShape != null)
                    {
                        _CurrentTextShape.LineSpacing = value;
                        TELVIBEX.Interaction.InteractiveContext.Current.WorkspaceController.Invalidate(false);
                    }
                }
            }
        }

        private double _SpacingValue;
        /// <summary>
        /// One toolbar value maps to two shape properties: CharSpacing for TTF fonts and
        /// TextSpacing for any other font type. The shape's FontType is read at the moment of
        /// writing.
        /// </summary>
        public double SpacingValue
        {
            get => _SpacingValue;
            set
            {
                if (Math.Abs(_SpacingValue - value) > 0.001)
                {
                    _SpacingValue = value;
                    OnPropertyChanged();
                    if (!_isUpdatingFromSelection && _CurrentTextShape != null)
                    {
                        if (_CurrentTextShape.FontType == TextFontType.TTF)
                            _CurrentTextShape.CharSpacing = value;
                        else
                            _CurrentTextShape.TextSpacing = value;
                        TELVIBEX.Interaction.InteractiveContext.Current.WorkspaceController.Invalidate(false);
                    }
                }
            }
        }

        /// <summary>
        /// Collapsed until a text shape is selected; RefreshFromSelection shows it and collapses it
        /// again when the selection no longer qualifies.
        /// </summary>
        private Visibility _SpacingVisibility = Visibility.Collapsed;
        public Visibility SpacingVisibility
        {
            get => _SpacingVisibility;
            set
            {
                if (_SpacingVisibility != value)
                {
                    _SpacingVisibility = value;
                    OnPropertyChanged();
                }
            }
        }

        public MainWindowTextPropertyToolbar()
        {
            // Set before InitializeComponent, so the list is never null when
            // EnsureCurrentFontAvailable calls Any on it.
            AvailableFonts = new List<TextToolbarFontItem>();
            InitializeComponent();
            DragGrip.LostMouseCapture += DragGrip_LostMouseCapture;
            DataContext = this;
            // Given its own DataContext because StartFloatingAtPosition moves ToolbarContent into
            // another window, where it would no longer inherit this control's context.
            ToolbarContent.DataContext = this;
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            IsVisibleChanged += OnIsVisibleChanged;
        }

        /// <summary>
        /// Subscribes to two static events and the current context; each must be removed in
        /// OnUnloaded, or the static events would keep this control reachable. Ends by binding to
        /// the current selection and loading its values.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            ApplicationFontCatalog.Invalidated += OnFontCatalogInvalidated;
            _SelectionContext = InteractiveContext.Current;
            if (_SelectionContext != null)
            {
                _SelectionContext.PropertyChanged += OnSelectionContextChanged;
            }
            Shape.ShapeChanged += OnShapeChanged;
            TrackSelectionOwner();
        }

        /// <summary>
        /// Undoes every subscription made in OnLoaded and TrackSelectionOwner. A later Loaded
        /// subscribes afresh from InteractiveContext.Current.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            ApplicationFontCatalog.Invalidated -= OnFontCatalogInvalidated;
            if (_SelectionContext != null)
            {
                _SelectionContext.PropertyChanged -= OnSelectionContextChanged;
            }
            if (_SelectionOwner != null)
            {
                _SelectionOwner.SelectionChanged -= OnSelectionChanged;
            }
            _SelectionContext = null;
            _SelectionOwner = null;
            Shape.ShapeChanged -= OnShapeChanged;
        }

        /// <summary>
        /// Only a swap of the workspace controller or document can change which SelectionManager
        /// applies, so other property names are ignored.
        /// </summary>
        private void OnSelectionContextChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(TELVIBEX.Interaction.InteractiveContext.WorkspaceController) ||
                e.PropertyName == nameof(TELVIBEX.Interaction.InteractiveContext.Document))
            {
                TrackSelectionOwner();
            }
        }

        /// <summary>
        /// Moves the SelectionChanged subscription to the manager the context now exposes, skipping
        /// the swap when it is the same instance. It refreshes in every case, so a call also
        /// reloads the values after a document change.
        /// </summary>
        private void TrackSelectionOwner()
        {
            var selectionOwner = _SelectionContext?.WorkspaceController?.Selection;
            if (!ReferenceEquals(_SelectionOwner, selectionOwner))
            {
                if (_SelectionOwner != null)
                {
                    _SelectionOwner.SelectionChanged -= OnSelectionChanged;
                }

                _SelectionOwner = selectionOwner;

                if (_SelectionOwner != null)
                {
                    _SelectionOwner.SelectionChanged += OnSelectionChanged;
                }
            }

            RefreshFromSelection();
        }

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                EnsureFontsLoaded();
            }
        }

        private void OnSelectionChanged(SelectionManager selectionManager)
        {
            RefreshFromSelection();
        }

        /// <summary>
        /// Reloads only when the changed shape is the one being edited. The flag check skips
        /// notifications raised while a refresh is already running.
        /// </summary>
        private void OnShapeChanged(Core.Shapes.Shape shape)
        {
            if (shape == _CurrentTextShape && !_isUpdatingFromSelection)
            {
                RefreshFromSelection();
            }
        }

        /// <summary>
        /// Reloads all bindable values from the selected text shape. The try/finally clears the
        /// guard flag and notifies MainWindow even on the early returns for an unsuitable
        /// selection.
        /// </summary>
        private void RefreshFromSelection()
        {
            _isUpdatingFromSelection = true;
            try
            {                
                var selectionOwner = _SelectionOwner;
                // Zero selected entities and multiple selected entities are treated alike: the
                // toolbar disables and forgets its shape.
                if (selectionOwner == null || selectionOwner.SelectedEntities.Count != 1)
                {
                    _CurrentTextShape = null;
                    ToolbarContent.IsEnabled = false;
                    SpacingVisibility = Visibility.Collapsed;
                    return;
                }

                // A selected entity that is not a Body, or a Body whose Shape is not a Text, ends
                // with textShape null and the same disabled state.
                var body = selectionOwner.SelectedEntities[0] as Body;
                var textShape = body?.Shape as Core.Shapes.Text;

                if (textShape == null)
                {
                    _CurrentTextShape = null;
                    ToolbarContent.IsEnabled = false;
                    SpacingVisibility = Visibility.Collapsed;
                    return;
                }

                _CurrentTextShape = textShape;
                ToolbarContent.IsEnabled = true;

                SpacingVisibility = Visibility.Visible;

                // The guard flag is set, so this and the following assignments only update fields
                // and raise notifications; none of them writes back to the shape.
                TextContent = textShape.TextContent;
                
                // Single-line SHX shapes keep their font in EnFontPath and every other type in
                // FontPath. The path is first added to the font list if it is missing, so the
                // selector has an item matching CurrentFontPath.
                if (textShape.FontType == TextFontType.SingleLine_SHX)
                {
                    EnsureCurrentFontAvailable(textShape.EnFontPath);
                    CurrentFontPath = textShape.EnFontPath;
                }
                else
                {
                    EnsureCurrentFontAvailable(textShape.FontPath);
                    CurrentFontPath = textShape.FontPath;
                }
                CurrentFontSize = textShape.Height;
                IsBold = textShape.IsBold;
                IsItalic = Math.Abs(textShape.ItalicAngle) > 0.1;
                IsUnderline = textShape.IsUnderline;
                // Both flags are assigned, but only an assignment of true has an effect. If the
                // alignment is neither Horizontal nor Vertical, both flags keep their previous
                // values.
                IsHorizontalAlignment = textShape.Alignment == Core.Shapes.TextAlignment.Horizontal;
                IsVerticalAlignment = textShape.Alignment == Core.Shapes.TextAlignment.Vertical;
                LayoutWidth = textShape.LayoutWidth;
                Justification = textShape.Justification;
                LineSpacing = textShape.LineSpacing;
                // Shows the spacing property that matches the font type, the same mapping the
                // SpacingValue setter uses when writing.
                SpacingValue = textShape.FontType == TextFontType.TTF ? textShape.CharSpacing : textShape.TextSpacing;
            }
            finally
            {
                _isUpdatingFromSelection = false;
                // Runs after the flag is cleared, so MainWindow sees the toolbar's final enabled
                // state and values.
                MainWindow.Current?.RefreshTextPropertyToolbarForSelection(this);
            }
        }

        /// <summary>
        /// The file extension decides the font type. A case-insensitive ".shx" switches the shape
        /// to SingleLine_SHX and sets EnFontPath; any other extension switches it to TTF and sets
        /// FontPath. Empty paths and calls during a refresh are ignored.
        /// </summary>
        private void UpdateShapeFont(string path)
        {
            if (_isUpdatingFromSelection || _CurrentTextShape == null || string.IsNullOrEmpty(path)) return;
            
            if (Path.GetExtension(path).ToLower() == ".shx")
            {
                _CurrentTextShape.FontType = TextFontType.SingleLine_SHX;
                _CurrentTextShape.EnFontPath = path;
            }
            else
            {
                _CurrentTextShape.FontType = TextFontType.TTF;
                _CurrentTextShape.FontPath = path;
            }
            
            // Switching font type changes which spacing property is in effect, so the displayed
            // spacing is re-read from the property the new type uses.
            SpacingValue = _CurrentTextShape.FontType == TextFontType.TTF ? _CurrentTextShape.CharSpacing : _CurrentTextShape.TextSpacing;
            TELVIBEX.Interaction.InteractiveContext.Current.WorkspaceController.Invalidate(false);
        }

        /// <summary>
        /// Adds an entry for a path the list lacks, comparing full paths case-insensitively. The
        /// entry is inserted at the front of a copied list and named after the file name without
        /// its extension. Blank paths are ignored.
        /// </summary>
        private void EnsureCurrentFontAvailable(string path)
        {
            if (string.IsNullOrWhiteSpace(path) ||
                AvailableFonts.Any(entry => string.Equals(entry.FullPath, path, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            var fonts = new List<TextToolbarFontItem>(AvailableFonts);
            fonts.Insert(0, new TextToolbarFontItem
            {
                Name = Path.GetFileNameWithoutExtension(path),
                FullPath = path
            });
            AvailableFonts = fonts;
        }

        private void UpdateShapeHeight(double height)
        {
            // Skipped during a refresh, so loading the selection's height never writes it back.
            if (_isUpdatingFromSelection || _CurrentTextShape == null) return;
            _CurrentTextShape.Height = height;
            TELVIBEX.Interaction.InteractiveContext.Current.WorkspaceController.Invalidate(false);
        }

        /// <summary>
        /// Builds a list by scanning folders directly. TrueType, collection and OpenType files come
        /// first, sorted so that names for which FontPackNaming.HasChineseName is true lead, then
        /// alphabetically, ignoring case. SHX files from the resource folders follow in scan order.
        /// </summary>
        private void LoadAllFonts()
        {
            var allFonts = new List<TextToolbarFontItem>();
            
            var cnFonts = ScanFonts(new[] { @"Source\TELVIBEX.Resources\Cn", @"Resources\Cn", @"C:\Windows\Fonts" }, new[] { "*.ttf", "*.ttc", "*.otf" });
            var sortedCnFonts = cnFonts
                .OrderBy(f => FontPackNaming.HasChineseName(f.Name) ? 0 : 1)
                .ThenBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            allFonts.AddRange(sortedCnFonts);

            var shxFonts = ScanFonts(new[] { @"Source\TELVIBEX.Resources\EnFonts", @"Resources\EnFonts", @"Source\TELVIBEX.Resources\CnFonts", @"Resources\CnFonts" }, new[] { "*.shx" });
            allFonts.AddRange(shxFonts);

            AvailableFonts = allFonts;
        }

        /// <summary>
        /// Marks the list stale and reloads at once only while loaded and shown. ToolbarContent is
        /// checked too because it stays visible in the floating window while this control is
        /// collapsed. Otherwise the next visibility change reloads it.
        /// </summary>
        private void OnFontCatalogInvalidated(object sender, EventArgs e)
        {
            _fontsLoaded = false;
            if (IsLoaded && (IsVisible || ToolbarContent.IsVisible))
            {
                EnsureFontsLoaded();
            }
        }

        /// <summary>
        /// Fetches the font catalog once per invalidation. Any exception resets the flag, so a
        /// later visibility change or invalidation retries. If the continuation runs off the UI
        /// thread, publishing is sent to the dispatcher, because it sets a bound property.
        /// </summary>
        private async void EnsureFontsLoaded()
        {
            if (_fontsLoaded)
            {
                return;
            }

            _fontsLoaded = true;
            StartupProfiler.Mark("Fonts.MainToolbarScan.Deferred.Begin");
            try
            {
                var catalog = await ApplicationFontCatalog.GetAsync();
                if (!Dispatcher.CheckAccess())
                {
                    await Dispatcher.InvokeAsync(() => PublishFontCatalog(catalog));
                    return;
                }

                PublishFontCatalog(catalog);
            }
            catch
            {
                _fontsLoaded = false;
            }
            finally
            {
                StartupProfiler.Mark("Fonts.MainToolbarScan.Deferred.End");
            }
        }

        /// <summary>
        /// Drops a catalog that is no longer the cached one, for example after an invalidation
        /// during the await, and starts a fresh load instead. Otherwise it lists the TTF and
        /// SingleLine_SHX entries in the order the catalog yields them.
        /// </summary>
        private void PublishFontCatalog(
            IReadOnlyDictionary<TextFontType, IReadOnlyList<ApplicationFontCatalogEntry>> catalog)
        {
            if (!ApplicationFontCatalog.TryGetCached(out var cachedCatalog) || !ReferenceEquals(catalog, cachedCatalog))
            {
                _fontsLoaded = false;
                EnsureFontsLoaded();
                return;
            }

            var visibleFonts = catalog
                .Where(pair => pair.Key == TextFontType.TTF || pair.Key == TextFontType.SingleLine_SHX)
                .SelectMany(pair => pair.Value)
                .Select(entry => new TextToolbarFontItem
                {
                    Name = entry.DisplayName,
                    FullPath = entry.FullPath
                })
                .ToList();

            // Keeps the selected shape's font selectable even when the catalog lacks it, by
            // placing it first under its file name without extension.
            var currentPath = CurrentFontPath;
            if (!string.IsNullOrWhiteSpace(currentPath) &&
                !visibleFonts.Any(entry => string.Equals(entry.FullPath, currentPath, StringComparison.OrdinalIgnoreCase)))
            {
                visibleFonts.Insert(0, new TextToolbarFontItem
                {
                    Name = Path.GetFileNameWithoutExtension(currentPath),
                    FullPath = currentPath
                });
            }

            AvailableFonts = visibleFonts;
        }

        /// <summary>
        /// Resolves each relative folder by searching upward from the application base directory,
        /// and uses rooted folders as given. Files are added in folder order, then pattern order,
        /// skipping paths already added (ignoring case). A folder that throws while listing is
        /// skipped, and its files found before the error are kept.
        /// </summary>
        private List<TextToolbarFontItem> ScanFonts(string[] searchPaths, string[] patterns)
        {
            var fonts = new List<TextToolbarFontItem>();
            foreach (var searchPath in searchPaths)
            {
                string fullPath = Path.IsPathRooted(searchPath) ? searchPath : FindDirectoryUpwards(AppDomain.CurrentDomain.BaseDirectory, searchPath);

                if (string.IsNullOrEmpty(fullPath) || !Directory.Exists(fullPath)) continue;
                try
                {
                    foreach (var pattern in patterns)
                    {
                        var files = Directory.GetFiles(fullPath, pattern);

                        foreach (var file in files)
                        {
                            var existing = fonts.Any(f => f.FullPath.ToLower() == file.ToLower());
                            if (!existing)
                            {
                                fonts.Add(new TextToolbarFontItem { Name = FontPackNaming.ResolveDisplayName(file), FullPath = file });
                            }
                        }
                    }
                }
                catch { }
            }
            return fonts;
        }

        /// <summary>
        /// Walks from startPath up to the drive root and returns the first existing
        /// startPath-ancestor\targetPath. For example, from D:\app\bin with Resources\Cn it tries
        /// D:\app\bin\Resources\Cn, then D:\app\Resources\Cn, then D:\Resources\Cn, and returns
        /// null if none exists.
        /// </summary>
        private string FindDirectoryUpwards(string startPath, string targetPath)
        {
            var dir = new DirectoryInfo(startPath);
            while (dir != null)
            {
                var combined = Path.Combine(dir.FullName, targetPath);

                if (Directory.Exists(combined)) return combined;
                dir = dir.Parent;
            }
            return null;
        }

        #region Drag and Drop

        /// <summary>
        /// Losing capture in the middle of a drag ends the drag without docking or floating and
        /// closes any preview.
        /// </summary>
        private void DragGrip_LostMouseCapture(object sender, MouseEventArgs e)
        {
            if (_isDragging)
            {
                CancelDrag();
            }
        }

        /// <summary>
        /// Records where the drag began and the toolbar size to preview. It captures the mouse so
        /// moves and the release keep arriving after the cursor leaves the grip.
        /// </summary>
        private void DragGrip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed) return;
            
            _isDragging = true;
            _dragStartPoint = e.GetPosition(this);
            _dragStartScreenPos = DpiHelper.PointToScreenDip(this, _dragStartPoint);

            if (_isFloating && _floatingWindow != null)
            {
                _toolbarWidth = _floatingWindow.ActualWidth;
                _toolbarHeight = _floatingWindow.ActualHeight;
            }
            else
            {
                _toolbarWidth = ActualWidth;
                _toolbarHeight = ActualHeight;
            }

            DragGrip.CaptureMouse();
            e.Handled = true;
        }

        private void DragGrip_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDragging) return;

            // A move with the button already released ends the drag as a cancel, since the release
            // happened where this control could not see it.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                CancelDrag();
                return;
            }

            var currentPos = e.GetPosition(this);
            var delta = currentPos - _dragStartPoint;

            if (_dragPreviewWindow == null)
            {
                // The preview appears once either axis has moved more than 10 units: a delta of
                // (3, 11) starts it, while (9, 9) does not, so a plain click never shows a
                // preview.
                if (Math.Abs(delta.X) > 10 || Math.Abs(delta.Y) > 10)
                {
                    StartDragPreview();
                }
            }

            if (_dragPreviewWindow != null)
            {
                var screenPos = DpiHelper.PointToScreenDip(this, e.GetPosition(this));
                UpdateDragPreview(screenPos);
            }
        }

        private void DragGrip_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isDragging) return;

            // The release point is treated as the toolbar's intended centre on screen.
            var toolbarCenter = DpiHelper.PointToScreenDip(this, e.GetPosition(this));
            FinishDrag(toolbarCenter);
            e.Handled = true;
        }

        private void CancelDrag()
        {
            _isDragging = false;
            DragGrip.ReleaseMouseCapture();
            if (_dragPreviewWindow != null)
            {
                _dragPreviewWindow.Close();
                _dragPreviewWindow = null;
            }
        }

        /// <summary>
        /// Opens a free-drag preview owned by the main window, sized like the toolbar and centred
        /// on the press point.
        /// </summary>
        private void StartDragPreview()
        {
            _dragPreviewWindow = new ToolbarDragPreviewWindow();
            _dragPreviewWindow.Owner = MainWindow.Current;
            _dragPreviewWindow.SetSize(_toolbarWidth, _toolbarHeight);
            _dragPreviewWindow.SetMode(ToolbarDragPreviewWindow.PreviewMode.FreeDrag);
            _dragPreviewWindow.SetPosition(_dragStartScreenPos.X - _toolbarWidth / 2, _dragStartScreenPos.Y - _toolbarHeight / 2);
            _dragPreviewWindow.Show();
        }

        /// <summary>
        /// Over the top or bottom dock zone, the preview shows MainWindow's docking rectangle,
        /// unless that rectangle is null or empty. In every other case it returns to free-drag
        /// mode, centred on the cursor.
        /// </summary>
        private void UpdateDragPreview(Point screenPos)
        {
            if (_dragPreviewWindow == null) return;

            var window = MainWindow.Current;
            var dockPos = window?.GetDockPosition(screenPos) ?? MainWindow.ToolbarDockPosition.None;

            if (dockPos == MainWindow.ToolbarDockPosition.Top || dockPos == MainWindow.ToolbarDockPosition.Bottom)
            {
                var previewRect = window?.GetHorizontalDockPreviewRectWithSize(screenPos, _toolbarWidth, _toolbarHeight, dockPos, this);
                if (previewRect != null && previewRect.Value != Rect.Empty)
                {
                    _dragPreviewWindow.UpdateDockPreview(previewRect.Value);
                    return;
                }
            }

            _dragPreviewWindow.RestoreFreeDragMode(_toolbarWidth, _toolbarHeight);
            _dragPreviewWindow.SetPosition(screenPos.X - _toolbarWidth / 2, screenPos.Y - _toolbarHeight / 2);
        }

        /// <summary>
        /// Without a preview, meaning the pointer never passed the threshold, only the capture is
        /// released. In a dock zone, the toolbar docks only if the preview was last showing dock
        /// mode. Outside a dock zone, a docked toolbar starts floating and a floating one moves its
        /// window centred on the cursor.
        /// </summary>
        private void FinishDrag(Point screenPos)
        {
            _isDragging = false;
            DragGrip.ReleaseMouseCapture();

            if (_dragPreviewWindow != null)
            {
                bool isInDockArea = IsInDockArea(screenPos);
                // Read before Close, because the preview's mode is needed after the window is
                // released.
                bool wasDockPreview = _dragPreviewWindow.CurrentMode == ToolbarDragPreviewWindow.PreviewMode.DockPreview;

                _dragPreviewWindow.Close();
                _dragPreviewWindow = null;

                if (isInDockArea && wasDockPreview)
                {
                    if (_isFloating)
                    {
                        StopFloatingAtPosition(screenPos);
                    }
                    else
                    {
                        MainWindow.Current?.DockToolbarAtPosition(this, screenPos);
                        MainWindow.Current?.UpdateToolbarRowsVisibility();
                    }
                }
                else if (!isInDockArea)
                {
                    if (!_isFloating)
                    {
                        StartFloatingAtPosition(screenPos);
                    }
                    else if (_floatingWindow != null)
                    {
                        _floatingWindow.Left = screenPos.X - (_toolbarWidth / 2);
                        _floatingWindow.Top = screenPos.Y - (_toolbarHeight / 2);
                    }
                }
            }
        }

        /// <summary>
        /// Only the top and bottom dock positions count; with no main window nothing is a dock
        /// area.
        /// </summary>
        private bool IsInDockArea(Point screenPos)
        {
            var window = MainWindow.Current;
            if (window == null) return false;
            var dockPos = window.GetDockPosition(screenPos);
            return dockPos == MainWindow.ToolbarDockPosition.Top || dockPos == MainWindow.ToolbarDockPosition.Bottom;
        }

        /// <summary>
        /// Moves ToolbarContent out of its current panel into a new floating window centred on
        /// screenPos. It collapses this control so MainWindow can hide an emptied toolbar row, then
        /// shows the window.
        /// </summary>
        private void StartFloatingAtPosition(Point screenPos)
        {
            if (_isFloating) return;

            _isFloating = true;
            _floatingWindow = new FloatingToolbarWindow
            {
                Title = Strings.WTitle_TextPropToolbar,
                Owner = MainWindow.Current,
                Left = screenPos.X - (_toolbarWidth / 2),
                Top = screenPos.Y - (_toolbarHeight / 2)
            };

            var content = ToolbarContent;
            (content.Parent as System.Windows.Controls.Panel)?.Children.Remove(content);
            content.DataContext = this;
            _floatingWindow.SetContent(content);

            _floatingWindow.Closed += FloatingWindow_Closed;
            _floatingWindow.RequestDock += FloatingWindow_RequestDock;
            Visibility = Visibility.Collapsed;
            MainWindow.Current?.UpdateToolbarRowsVisibility();
            _floatingWindow.Show();
        }

        /// <summary>
        /// Auto docking needs a width hint. Once the toolbar has floated, this collapsed control
        /// reports an ActualWidth of 0, so the width captured at drag start is used instead.
        /// </summary>
        private void FloatingWindow_RequestDock(object sender, DockRequestEventArgs e)
        {
            if (e.IsAutoDock)
            {
                double widthHint = ActualWidth > 0 ? ActualWidth : _toolbarWidth;
                StopFloating();
                MainWindow.Current?.DockToolbarAuto(this, widthHint);
            }
            else if (_floatingWindow != null)
            {
                StopFloatingAtPosition(e.DockPosition);
            }
            else
            {
                StopFloating();
            }
        }

        /// <summary>
        /// Puts ToolbarContent back into the grip's parent panel unless it is already there. It
        /// unhooks the window's events before closing it, so FloatingWindow_Closed does not run its
        /// own restore, then docks at screenPos.
        /// </summary>
        private void StopFloatingAtPosition(Point screenPos)
        {
            if (!_isFloating || _floatingWindow == null) return;

            _isFloating = false;
            var content = _floatingWindow.GetContent() as System.Windows.Controls.StackPanel;
            if (content != null)
            {
                var parent = DragGrip.Parent as System.Windows.Controls.Panel;
                if (parent != null && !parent.Children.Contains(content))
                {
                    parent.Children.Add(content);
                }
            }

            _floatingWindow.Closed -= FloatingWindow_Closed;
            _floatingWindow.RequestDock -= FloatingWindow_RequestDock;
            _floatingWindow.Close();
            _floatingWindow = null;

            Visibility = Visibility.Visible;
            MainWindow.Current?.DockToolbarAtPosition(this, screenPos);
            MainWindow.Current?.UpdateToolbarRowsVisibility();
        }

        /// <summary>
        /// Brings a floating toolbar back, makes it visible and sets its orientation to horizontal.
        /// </summary>
        public void Reset()
        {
            if (_isFloating)
            {
                StopFloating();
            }

            Visibility = Visibility.Visible;
            MainWindow.SetToolbarOrientation(this, Orientation.Horizontal);
        }

        /// <summary>
        /// Same restore as StopFloatingAtPosition but without choosing a dock position; the toolbar
        /// returns to the panel that holds the grip.
        /// </summary>
        private void StopFloating()
        {
            if (!_isFloating || _floatingWindow == null) return;

            _isFloating = false;
            var content = _floatingWindow.GetContent() as System.Windows.Controls.StackPanel;
            if (content != null)
            {
                var parent = DragGrip.Parent as System.Windows.Controls.Panel;
                if (parent != null && !parent.Children.Contains(content))
                {
                    parent.Children.Add(content);
                }
            }

            _floatingWindow.Closed -= FloatingWindow_Closed;
            _floatingWindow.RequestDock -= FloatingWindow_RequestDock;
            _floatingWindow.Close();
            _floatingWindow = null;

            Visibility = Visibility.Visible;
            MainWindow.Current?.UpdateToolbarRowsVisibility();
        }

        /// <summary>
        /// Runs only when the floating window closes by some path other than the two stop methods,
        /// which unhook it first. It puts the content back into the grip's panel but leaves this
        /// control collapsed.
        /// </summary>
        private void FloatingWindow_Closed(object sender, EventArgs e)
        {
            if (_isFloating)
            {
                _isFloating = false;
                var content = (_floatingWindow?.GetContent()) as System.Windows.Controls.StackPanel;
                if (content != null)
                {
                    var parent = DragGrip.Parent as System.Windows.Controls.Panel;
                    if (parent != null && !parent.Children.Contains(content))
                    {
                        parent.Children.Add(content);
                    }
                }
                _floatingWindow = null;
                Visibility = Visibility.Collapsed;
                MainWindow.Current?.UpdateToolbarRowsVisibility();
            }
        }

        #endregion

        private void BoldButton_Click(object sender, RoutedEventArgs e)
        {
        }

        private void ItalicButton_Click(object sender, RoutedEventArgs e)
        {
        }

        private void UnderlineButton_Click(object sender, RoutedEventArgs e)
        {
        }

        private void FontFamilyBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void FontSizeBox_ValueChanged(object sender, RoutedEventArgs e)
        {
        }
    }
}
