/*
 * Edits a Text shape through WPF bindings: its font files (one TrueType, one English SHX, one
 * Chinese SHX), its height in the workspace's ruler unit, its alignment, its auto-text
 * configuration and whether bold can be offered. Font lists come from a font catalog that is
 * loaded on a thread-pool task and published back on the dispatcher. A request counter, an owner
 * check and a snapshot check drop results that are out of date. Initialize must run before the
 * panel is used, because it subscribes to the Text, the interactive context and the workspace,
 * then starts the catalog and builds the XAML; Cleanup removes those subscriptions. While the
 * lists are being rebuilt, selection setters are blocked so that combo box resets cannot write
 * back into the Text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TELVIBEX.Common;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Interaction.Dialogs;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Interaction.Utilities;
using Microsoft.Win32;

using TELVIBEX.Core;                        // Workspace 所在的命名空间
using TELVIBEX.Interaction.Editors.Topology; // BodyPropertyPanel 的命名空间
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    /// <summary>
    /// TextPropertyPanel.xaml 的交互逻辑
    /// </summary>
    public partial class TextPropertyPanel : PropertyPanel
    {
        /// <summary>
        /// Catalog that supplies the font lists; the public constructor passes the shared instance.
        /// </summary>
        private readonly LegacyTextFontCatalog _FontCatalog;
        /// <summary>
        /// Generation counter: each load takes the next value, and StopFontCatalog also increments
        /// it, so a load still in flight fails the equality check when it finishes.
        /// </summary>
        private long _FontCatalogRequest;
        /// <summary>
        /// True between StartFontCatalog and StopFontCatalog; while false, loads and selection
        /// writes are ignored.
        /// </summary>
        private bool _FontCatalogActive;
        /// <summary>
        /// True only while SetFontLists runs, so that selection changes raised by swapping
        /// ItemsSource are not taken as user choices.
        /// </summary>
        private bool _PublishingFonts;
        /// <summary>
        /// Snapshot last pushed into the lists. It prevents publishing the same snapshot twice, and
        /// it lets UpdateFontSelection rebuild the lists without a new load.
        /// </summary>
        private LegacyTextFontCatalogSnapshot _PublishedFontCatalog;
        private Task _FontCatalogTask = Task.CompletedTask;
        /// <summary>
        /// Captured in Initialize and written back when the content box is cleared.
        /// </summary>
        private string _FallbackText;
        /// <summary>
        /// Workspace whose PropertyChanged event is currently subscribed; its RulerUnit chooses
        /// between inches and millimetres.
        /// </summary>
        private Core.Workspace _TargetWorkspace;

        public TextPropertyPanel()
            : this(LegacyTextFontCatalog.Shared)
        {
        }

        /// <summary>
        /// Takes the catalog as a parameter so that a different catalog can be passed in; the
        /// public constructor uses the shared one.
        /// </summary>
        internal TextPropertyPanel(LegacyTextFontCatalog catalog)
        {
            _FontCatalog = catalog;
        }
        /// <summary>
        /// Bound to the TrueType picker. The getter reads the Text directly; the setter goes
        /// through CanSelectFont.
        /// </summary>
        public string SelectedTtfPath
        {
            get => Text?.FontPath;
            set
            {
                if (CanSelectFont(value))
                {
                    Text.FontPath = value;
                }
            }
        }

        public string SelectedEnglishPath
        {
            get => Text?.EnFontPath;
            set
            {
                if (CanSelectFont(value))
                {
                    Text.EnFontPath = value;
                }
            }
        }

        public string SelectedChinesePath
        {
            get => Text?.CnFontPath;
            set
            {
                if (CanSelectFont(value))
                {
                    Text.CnFontPath = value;
                }
            }
        }

        /// <summary>
        /// Rejects a write when the catalog is inactive, while lists are being published, when
        /// there is no Text, or when the value is null, such as when a combo box loses its
        /// selection.
        /// </summary>
        private bool CanSelectFont(string value) =>
            _FontCatalogActive && !_PublishingFonts && Text != null && value != null;

        /// <summary>
        /// Publishes whatever snapshot is already cached, then starts a fresh load so the lists can
        /// be refreshed when it completes.
        /// </summary>
        private void StartFontCatalog()
        {
            if (Text == null)
            {
                return;
            }

            // Removing before adding keeps exactly one handler if this is called again for the
            // same panel.
            _FontCatalog.Invalidated -= FontCatalogInvalidated;
            _FontCatalog.Invalidated += FontCatalogInvalidated;
            _FontCatalogActive = true;

            // The return value is ignored, so cached may be null; SetFontLists then builds lists
            // from the Text's current paths and the placeholder only.
            _FontCatalog.TryGetCached(out var cached);
            SetFontLists(cached);
            LoadAllFonts();
        }

        /// <summary>
        /// Clears the published state and lists; incrementing the counter invalidates any load that
        /// is still pending.
        /// </summary>
        private void StopFontCatalog()
        {
            _FontCatalogActive = false;
            _FontCatalog.Invalidated -= FontCatalogInvalidated;
            _FontCatalogRequest++;
            _PublishedFontCatalog = null;
            AvailableTTFFonts = AvailableCnShxFonts = AvailableEnShxFonts = null;
        }

        private void LoadAllFonts()
        {
            if (!_FontCatalogActive || Text == null)
            {
                return;
            }

            // The Text and request number are captured now, so a result that arrives after the
            // panel switches objects or reloads is discarded.
            var owner = Text;
            var request = ++_FontCatalogRequest;
            _FontCatalogTask = LoadAndPublishFonts(owner, request);
        }

        /// <summary>
        /// Runs GetAsync on the thread pool. ConfigureAwait(false) lets the continuation resume off
        /// the UI thread, so publishing is marshalled back through the dispatcher unless shutdown
        /// has begun.
        /// </summary>
        private async Task LoadAndPublishFonts(Text owner, long request)
        {
            try
            {
                var result = await Task.Run(_FontCatalog.GetAsync)
                    .ConfigureAwait(false);

                if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                {
                    return;
                }

                await Dispatcher.InvokeAsync(() =>
                {
                    // Publishes only if the panel is still active, this is the newest request for
                    // the same Text, the catalog's cached snapshot is still this result, and that
                    // snapshot is not already shown.
                    if (_FontCatalogActive && request == _FontCatalogRequest &&
                        ReferenceEquals(owner, Text) &&
                        _FontCatalog.TryGetCached(out var current) &&
                        ReferenceEquals(current, result) &&
                        !ReferenceEquals(_PublishedFontCatalog, result))
                    {
                        SetFontLists(result);
                    }
                });
            }
            catch (Exception)
            {
                // ignore exceptions if loading fonts fails
            }
        }

        /// <summary>
        /// Can be raised on any thread. On the UI thread it reloads at once; otherwise it posts the
        /// reload and skips it if the panel's Text has changed by the time it runs.
        /// </summary>
        private void FontCatalogInvalidated(object sender, EventArgs args)
        {
            if (Dispatcher.CheckAccess())
            {
                LoadAllFonts();
            }
            else if (!Dispatcher.HasShutdownStarted &&
                !Dispatcher.HasShutdownFinished)
            {
                var owner = Text;
                Dispatcher.BeginInvoke(() =>
                {
                    if (ReferenceEquals(owner, Text))
                    {
                        LoadAllFonts();
                    }
                });
            }
        }

        /// <summary>
        /// Rebuilds all three lists, notifies the bindings and then reselects each Text path. The
        /// flag is reset in finally so the setters are unblocked even if this throws.
        /// </summary>
        private void SetFontLists(LegacyTextFontCatalogSnapshot catalog)
        {
            _PublishedFontCatalog = catalog;
            _PublishingFonts = true;

            try
            {
                // Reads Text without a null check; every caller reaches this only while Text is
                // set.
                AvailableTTFFonts = CreateList(catalog?.TrueType, Text.FontPath);
                AvailableEnShxFonts = CreateList(catalog?.EnglishShx, Text.EnFontPath);
                AvailableCnShxFonts = CreateList(catalog?.ChineseShx, Text.CnFontPath);

                RaisePropertyChanged(nameof(AvailableTTFFonts));
                RaisePropertyChanged(nameof(AvailableEnShxFonts));
                RaisePropertyChanged(nameof(AvailableCnShxFonts));

                RestoreSelection(TtfFontPicker, AvailableTTFFonts, Text.FontPath, nameof(SelectedTtfPath));
                RestoreSelection(EnFontPicker, AvailableEnShxFonts, Text.EnFontPath, nameof(SelectedEnglishPath));
                RestoreSelection(CnFontPicker, AvailableCnShxFonts, Text.CnFontPath, nameof(SelectedChinesePath));
            }
            finally
            {
                _PublishingFonts = false;
            }
        }

        /// <summary>
        /// Raises the selection property, forces the ItemsSource binding to refresh so the box
        /// holds the new rows, then selects the row whose path matches exactly. If no row matches,
        /// the selection is cleared.
        /// </summary>
        private void RestoreSelection(
            ComboBox box,
            List<FontDisplayItem> rows,
            string path,
            string selection)
        {
            RaisePropertyChanged(selection);
            // The pickers are null during Initialize's first publish, because StartFontCatalog
            // runs before InitializeComponent.
            if (box == null)
            {
                return;
            }

            box.GetBindingExpression(ItemsControl.ItemsSourceProperty)?.UpdateTarget();
            box.SetCurrentValue(
                Selector.SelectedItemProperty,
                rows.FirstOrDefault(item => item.FullPath == path));
        }

        /// <summary>
        /// Maps catalog entries to rows, then makes sure the Text's own path is present. It looks
        /// for the path ignoring case; if the path is missing, it appends a row named after the
        /// file, so fonts\simplex.shx becomes "simplex". A list that is still empty gets a
        /// placeholder row.
        /// </summary>
        private static List<FontDisplayItem> CreateList(
            System.Collections.Generic.IReadOnlyList<LegacyTextFontEntry> entries,
            string path)
        {
            var rows = entries?
                .Select(item => new FontDisplayItem
                {
                    Name = item.Name,
                    FullPath = item.FullPath
                })
                .ToList() ?? new List<FontDisplayItem>();

            if (!string.IsNullOrEmpty(path))
            {
                var selected = rows.FirstOrDefault(row =>
                    string.Equals(row.FullPath, path, StringComparison.OrdinalIgnoreCase));
                if (selected == null)
                {
                    rows.Add(new FontDisplayItem
                    {
                        Name = Path.GetFileNameWithoutExtension(path),
                        FullPath = path
                    });
                }
                else
                {
                    // Copies the Text's spelling onto the matched row, so catalog "ARIAL.TTF"
                    // becomes "arial.ttf" and the exact comparisons in RestoreSelection and
                    // UpdateFontSelection find it.
                    selected.FullPath = path;
                }
            }

            if (rows.Count == 0)
            {
                rows.Add(new FontDisplayItem { Name = Tr.T("Text_NoFontAvailable"), FullPath = "" });
            }

            return rows;
        }

        /// <summary>
        /// Called for every Text property change; names other than the three font paths map to the
        /// default tuple and return early.
        /// </summary>
        private void UpdateFontSelection(string property)
        {
            if (!_FontCatalogActive || _PublishingFonts)
            {
                return;
            }

            var selected = property switch
            {
                nameof(Text.FontPath) => (AvailableTTFFonts, Text.FontPath, nameof(SelectedTtfPath)),
                nameof(Text.EnFontPath) => (AvailableEnShxFonts, Text.EnFontPath, nameof(SelectedEnglishPath)),
                nameof(Text.CnFontPath) => (AvailableCnShxFonts, Text.CnFontPath, nameof(SelectedChinesePath)),
                _ => default
            };
            if (selected.Item1 == null)
            {
                return;
            }

            // A path that is not in the list, such as a file picked by browsing, makes the lists
            // rebuild from the last snapshot so CreateList appends it; otherwise only the
            // selection is re-notified.
            if (!string.IsNullOrEmpty(selected.Item2) &&
                !selected.Item1.Any(row => row.FullPath == selected.Item2))
            {
                SetFontLists(_PublishedFontCatalog);
            }
            else
            {
                RaisePropertyChanged(selected.Item3);
            }
        }


        /// <summary>
        /// Set by Initialize to the edited object, or null when it is not a Text; Cleanup sets it
        /// back to null.
        /// </summary>
        public Text Text { get; private set; }

        public List<FontDisplayItem> AvailableTTFFonts { get; private set; }
        public List<FontDisplayItem> AvailableCnShxFonts { get; private set; }
        public List<FontDisplayItem> AvailableEnShxFonts { get; private set; }

        /// <summary>
        /// Kept current by CheckBoldSupport, which raises a change only when the value flips.
        /// </summary>
        public bool IsBoldSupported { get; private set; }

        /// <summary>
        /// Returns the dialog's shared collection, so every panel and the dialog work on the same
        /// configurations.
        /// </summary>
        public ObservableCollection<AutoTextConfig> AutoTextConfigs => AutoTextDialog.GlobalConfigs;

        /// <summary>
        /// Shows a configuration only when the Text has exactly one effective configuration; none
        /// or several show as null.
        /// </summary>
        public AutoTextConfig SelectedAutoTextConfig
        {
            get
            {
                var configs = Text?.GetEffectiveAutoTextConfigs();
                if (configs?.Count == 1)
                {
                    return configs[0];
                }
                return null;
            }
            set
            {
                if (Text != null && value != null)
                {
                    // A false result means the selection was not applied, so nothing is committed
                    // or notified.
                    if (!AutoTextDialog.ApplyLegacySingleSelection(Text, value))
                    {
                        return;
                    }

                    CommitChange();
                    RaisePropertyChanged("SelectedAutoTextConfig");
                }
            }
        }



        /// <summary>
        /// Any unit other than inches, or no workspace, shows millimetres.
        /// </summary>
        public string LengthUnitLabel
        {
            get
            {
                var workspace = _TargetWorkspace;
                if (workspace is Core.Workspace ws && ws.RulerUnit == Core.Workspace.RulerUnits.Inches)
                {
                    return Tr.T("Common_Inch");
                }

                return Tr.T("Common_Millimeter");
            }
        }

        /// <summary>
        /// Shows the scaled height: Height 10 with ScaleY 2 gives 20 mm, or 20 / 25.4 ≈ 0.787 in
        /// inches. Setting 0.787 in reverses this to about 20 mm / 2 = 10.
        /// </summary>
        public double InteractiveHeight
        {
            get
            {
                if (Text == null)
                    return 0.0;

                var mmValue = Text.Height * Text.ScaleY;
                return _ToDisplayUnits(mmValue);
            }
            set
            {
                if (Text == null)
                    return;

                var mmValue = _FromDisplayUnits(value);
                var scaleY = System.Math.Max(Text.ScaleY, 0.001); // 避免除零
                Text.Height = mmValue / scaleY;
            }
        }
        
        /// <summary>
        /// Works as one half of a radio pair: setting false is ignored because the other button's
        /// true sets the alignment. Both properties are raised.
        /// </summary>
        public bool IsHorizontalAlignment
        {
            get => Text?.Alignment == TextAlignment.Horizontal;
            set
            {
                if (Text != null && value)
                {
                    Text.Alignment = TextAlignment.Horizontal;
                    RaisePropertyChanged(nameof(IsHorizontalAlignment));
                    RaisePropertyChanged(nameof(IsVerticalAlignment));
                }
            }
        }

        public bool IsVerticalAlignment
        {
            get => Text?.Alignment == TextAlignment.Vertical;
            set
            {
                if (Text != null && value)
                {
                    Text.Alignment = TextAlignment.Vertical;
                    RaisePropertyChanged(nameof(IsVerticalAlignment));
                    RaisePropertyChanged(nameof(IsHorizontalAlignment));
                }
            }
        }

        /// <summary>
        /// Wires events and font lists before InitializeComponent, so bindings see ready data once
        /// DataContext is set. It also makes sure at least one global auto-text configuration
        /// exists.
        /// </summary>
        public override void Initialize(BaseObject instance)
        {
            Text = instance as Text;
            if (Text != null)
            {
                Text.PropertyChanged += Text_PropertyChanged;
                CheckBoldSupport();
                // Takes the first UTF-16 character of the content, or "1" when the content is
                // empty.
                _FallbackText = !string.IsNullOrEmpty(Text.TextContent) ? Text.TextContent.Substring(0, 1) : "1";

            }
            var context = InteractiveContext.Current;
            if (context != null)
            {
                context.PropertyChanged += _Context_PropertyChanged;
            }
            _UpdateWorkspaceSubscription(InteractiveContext.Current?.Workspace);
            // 加载所有可用字体库到 ComboBox 的绑定源中
            StartFontCatalog();
            if (AutoTextDialog.GlobalConfigs.Count == 0)
            {
                var defaultCfg = new AutoTextConfig { Name = Tr.F("AutoText_DefaultName", 1) };
                AutoTextDialog.GlobalConfigs.Add(defaultCfg);
            }

            if (Text?.AutoText != null)
            {
                // Replaces the Text's configuration with the registered instance for the same id,
                // assigning only when the reference differs so no extra change is raised.
                var resolved = AutoTextDialog.RegisterOrResolveById(Text.AutoText);
                if (!ReferenceEquals(Text.AutoText, resolved))
                    Text.AutoText = resolved;
            }

            InitializeComponent();
            DataContext = this;

            // 如果当前面板被添加到了面板管理器中
            if (PanelManager != null)
            {
                // 如果目标对象带有 Body，则将其嵌入面板
                if (Text?.Body != null && EmbeddedBody != null)
                {
                    EmbeddedBody.Initialize(Text.Body);
                    EmbeddedBody.Visibility = System.Windows.Visibility.Visible;

                    // 移除同级的 BodyPropertyPanel
                    this.RemoveSiblingPanelOfType<BodyPropertyPanel>();
                }
            }
        }
        /// <summary>
        /// Stops the font catalog and releases the Text, context and workspace subscriptions set up
        /// by Initialize.
        /// </summary>
        public override void Cleanup()
        {
            StopFontCatalog();
            EmbeddedBody?.Cleanup();
            if (Text != null)
            {
                Text.PropertyChanged -= Text_PropertyChanged;
            }
            Text = null;
            var context = InteractiveContext.Current;
            if (context != null)
            {
                context.PropertyChanged -= _Context_PropertyChanged;
            }
            _UpdateWorkspaceSubscription(null);
        }
        /// <summary>
        /// Routes Text changes to the panel's derived properties; UpdateFontSelection receives
        /// every name and filters the names itself.
        /// </summary>
        private void Text_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // 检查能否加粗
            if (e.PropertyName == "FontType" || e.PropertyName == "FontPath" || e.PropertyName == "IsBold")
            {
                CheckBoldSupport();
            }
            UpdateFontSelection(e.PropertyName);
            if (e.PropertyName == "AutoText")
            {
                RaisePropertyChanged(nameof(SelectedAutoTextConfig));
            }
            if (e.PropertyName == "Height" || e.PropertyName == "ScaleY")
            {
                RaisePropertyChanged(nameof(InteractiveHeight));
            }
            if (e.PropertyName == "Alignment")
            {
                RaisePropertyChanged(nameof(IsHorizontalAlignment));
                RaisePropertyChanged(nameof(IsVerticalAlignment));
            }
        }
        /// <summary>
        /// When the box is emptied, the Text gets the fallback content instead of an empty string,
        /// and the workspace is redrawn; the box itself is left empty.
        /// </summary>
        private void TextContentBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (Text == null) return;
            // 内容被清空时回退到占位文本
            if (string.IsNullOrEmpty(TextContentBox.Text))
            {
                Text.TextContent = _FallbackText;
                // 并通知界面刷新重绘，强制变现占位符
                InteractiveContext.Current?.WorkspaceController?.Invalidate();
                
            }
        }

        private void BrowseTTF_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            BrowseAndSet("TrueType/OpenType (*.ttf;*.otf)|*.ttf;*.ttc;*.otf", 
                path => Text.FontPath = path);
        }

        private void BrowseEnShx_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            BrowseAndSet("AutoCAD SHX (*.shx)|*.shx", 
                path => Text.EnFontPath = path);
        }

        private void BrowseCnShx_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            BrowseAndSet("AutoCAD SHX (*.shx)|*.shx", 
                path => Text.CnFontPath = path);
        }

        /// <summary>
        /// Appends an all-files entry to the filter. After a confirmed pick, the setter's change
        /// reaches UpdateFontSelection through Text_PropertyChanged, which adds the file to the
        /// list, and then the change is committed. Cancelling does nothing.
        /// </summary>
        private void BrowseAndSet(string filter, System.Action<string> setter)
        {
            var d = new OpenFileDialog
            {
                Title = Strings.WTitle_SelectFontFile,
                Filter = $"{filter}|{Tr.T("Text_AllFilesFilter")} (*.*)|*.*",
                CheckFileExists = true,
            };
            // 尝试定位到系统字体目录
            d.InitialDirectory = @"C:\Windows\Fonts";

            if (d.ShowDialog() ?? false)
            {
                setter(d.FileName);
                CommitChange();
            }
        }

        private void EditAutoTextFormat_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (Text == null) return;

            // 弹出自动文本配置管理面板
            var dialog = new AutoTextDialog(Text) { Owner = System.Windows.Application.Current.MainWindow };
            // The dialog can change both the global list and the Text's configuration, so both
            // properties are refreshed after a confirmed close.
            if (dialog.ShowDialog() == true)
            {
                CommitChange();
                RaisePropertyChanged(nameof(SelectedAutoTextConfig));
                RaisePropertyChanged(nameof(AutoTextConfigs));
            }
        }





/// <summary>
/// Delegates to the catalog's static search.
/// </summary>
public string FindDirectoryUpwards(string startPath, string targetRelativePath)
        {
            return LegacyTextFontCatalog.FindDirectoryUpwards(startPath, targetRelativePath);
        }
        /// <summary>
        /// Only TrueType fonts can support bold: either the Text is already bold or a bold variant
        /// file resolves from its path. SHX fonts always report false.
        /// </summary>
        private void CheckBoldSupport()
        {
            bool support = false;
            if (Text.FontType == TextFontType.TTF)
            {
                if (Text.IsBold)
                {
                    support = true; // 已经强制加粗
                }
                else
                {
                    // 检查是否存在加粗变体文件
                    var boldFile = FontFileResolver.GetVariantPath(Text.FontPath, true);
                    if (!string.IsNullOrEmpty(boldFile))
                    {
                        support = true;
                    }
                }
            }

            if (IsBoldSupported != support)
            {
                IsBoldSupported = support;
                RaisePropertyChanged(nameof(IsBoldSupported));
            }
        }


        /// <summary>
        /// Moves the workspace subscription to the new workspace, then refreshes the unit label and
        /// the height.
        /// </summary>
        private void _Context_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Workspace")
            {
                _UpdateWorkspaceSubscription(InteractiveContext.Current?.Workspace);
                _RaiseLengthRelatedPropertiesChanged();
            }
        }

        private void _Workspace_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "RulerUnit")
            {
                _RaiseLengthRelatedPropertiesChanged();
            }
        }

        /// <summary>
        /// Detaches from the old workspace before attaching to the new one, so at most one
        /// subscription exists; passing null only detaches.
        /// </summary>
        private void _UpdateWorkspaceSubscription(Core.Workspace newWorkspace)
        {
            if (_TargetWorkspace != null)
            {
                _TargetWorkspace.PropertyChanged -= _Workspace_PropertyChanged;
            }

            _TargetWorkspace = newWorkspace;

            if (_TargetWorkspace != null)
            {
                _TargetWorkspace.PropertyChanged += _Workspace_PropertyChanged;
            }
        }

        private void _RaiseLengthRelatedPropertiesChanged()
        {
            RaisePropertyChanged(nameof(LengthUnitLabel));
            RaisePropertyChanged(nameof(InteractiveHeight));
        }

        /// <summary>
        /// There are 25.4 mm to an inch, so 50.8 mm shows as 2 in inch mode and stays 50.8
        /// otherwise.
        /// </summary>
        private double _ToDisplayUnits(double mmValue)
        {
            var workspace = _TargetWorkspace;
            if (workspace is Core.Workspace ws && ws.RulerUnit == Core.Workspace.RulerUnits.Inches)
            {
                return mmValue / 25.4;
            }

            return mmValue;
        }

        /// <summary>
        /// The inverse of _ToDisplayUnits: 2 inches become 50.8 mm.
        /// </summary>
        private double _FromDisplayUnits(double displayValue)
        {
            var workspace = _TargetWorkspace;
            if (workspace is Core.Workspace ws && ws.RulerUnit == Core.Workspace.RulerUnits.Inches)
            {
                return displayValue * 25.4;
            }

            return displayValue;
        }

    }
}
