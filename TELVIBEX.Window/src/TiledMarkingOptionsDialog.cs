/*
 * Hosts a two-column editor for tiled-marking settings: tabs for tile size, marking order and
 * per-block compensation on the left, and a live tile preview with summary, status and Save/Cancel
 * on the right. Edits to inputs restart a short timer, and the timer rebuilds the plan through
 * ReadConfig, ReadExtentSettings and TiledMarkingExtentPolicy before updating the preview. Offsets
 * typed for the selected block stay pending (_blockDirty) until StoreBlock writes them into a
 * cloned compensation profile, which happens before a block switch, a save or an export. The _sync
 * flag marks programmatic text and selection updates so that change handlers ignore them.
 * TryPrepareSave fills the Edited* properties that callers read after a true DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;
using TELVIBEX.Core.Tiling;
using TELVIBEX.Core.Laser;

namespace TELVIBEX.Window;
public sealed class TiledMarkingOptionsDialog : Dialog
{
    /// <summary>
    /// Read-only template: ReadConfig clones it each time, and it supplies fallbacks for values
    /// whose inputs are hidden or invalid.
    /// </summary>
    private readonly TiledMarkingConfig _source;
    private readonly double _fieldLimit;
    /// <summary>
    /// Division mode used when the tile-size choice is Custom.
    /// </summary>
    private readonly TileDivisionMode _customDivisionMode;
    private double _width, _height;
    private bool _useArtworkBounds;
    private TileSizeChoice _tileSizeChoice;
    /// <summary>
    /// Each extent mode remembers its own tile-size choice, so toggling the fixed-workpiece box
    /// restores the choice last used in that mode.
    /// </summary>
    private TileSizeChoice _artworkSizeChoice = TileSizeChoice.Automatic;
    private TileSizeChoice _workpieceSizeChoice = TileSizeChoice.Custom;
    /// <summary>
    /// Custom tile sizes typed by the user, kept while the tile boxes show the field limit for a
    /// non-custom choice.
    /// </summary>
    private string? _customTileWidthText;
    private string? _customTileHeightText;
    private readonly IReadOnlyList<TELVIBEXPenGroup> _groups;
    /// <summary>
    /// Input controls keyed by their registered names, looked up by Read and the refresh logic.
    /// </summary>
    private readonly Dictionary<string, TextBox> _numbers = [];
    private readonly Dictionary<string, ComboBox> _choices = [];
    private readonly TiledMarkingPreview _preview;
    private readonly TextBlock _summary, _status, _selectedLabel;
    private readonly CheckBox _enabled, _single, _fixedWorkpiece, _snake;
    private readonly StackPanel _workpieceInputs;
    private readonly StackPanel _equalCountInputs;
    private readonly DataGrid _table;
    private readonly System.Windows.Threading.DispatcherTimer _refresh;
    private readonly TextBox _dx = new(), _dy = new(), _angle = new();
    /// <summary>
    /// Working copy of the compensation profile; stored edits replace it with a new clone rather
    /// than changing it in place.
    /// </summary>
    private TiledCompensationProfile? _profile;
    /// <summary>
    /// Uncompensated plan from the last successful refresh; _selected indexes its Tiles.
    /// </summary>
    private TiledMarkingPlan? _basePlan;
    private int _selected;
    /// <summary>
    /// Cell and grid that the offset boxes were filled for, so a pending edit is stored to that
    /// cell even after the selection moves.
    /// </summary>
    private int _editorColumn, _editorRow;
    private TiledGridDefinition? _editorGrid;
    /// <summary>
    /// _initialized blocks handlers during construction; _sync marks programmatic updates;
    /// _blockDirty means the offset boxes hold an unstored edit.
    /// </summary>
    private bool _initialized, _sync, _blockDirty;
    /// <summary>
    /// Edits a copy of the split (source) for the given artwork groups. The tile size may not
    /// exceed fieldLimit. movesHead names the motion layout the split's table directions were
    /// resolved for; the start corner is shown and read in platform terms through them.
    /// </summary>
    internal TiledMarkingOptionsDialog(TiledMarkingConfig source, double workpieceWidthMm, double workpieceHeightMm,
        IReadOnlyList<TELVIBEXPenGroup> groups, double fieldLimit, bool movesHead, bool useArtworkBounds,
        bool automaticTileSize)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _groups = groups ?? [];
        _fieldLimit = fieldLimit;
        _width = workpieceWidthMm;
        _height = workpieceHeightMm;
        _useArtworkBounds = useArtworkBounds;
        // A custom size keeps the source's own division mode; an equal-count source becomes a
        // fixed size.
        _customDivisionMode = source.DivisionMode == TileDivisionMode.EqualCount ? TileDivisionMode.FixedSize : source.DivisionMode;
        // Example: automaticTileSize false, an EqualCount source and workpiece bounds give
        // EqualCount; the same source with artwork bounds gives Custom, because the artwork list
        // has no equal-count entry.
        _tileSizeChoice = automaticTileSize ? TileSizeChoice.Automatic
            : source.DivisionMode == TileDivisionMode.EqualCount && !useArtworkBounds ? TileSizeChoice.EqualCount : TileSizeChoice.Custom;
        // Only the active extent mode takes the initial choice; the other keeps its default
        // (Automatic for artwork, Custom for workpiece).
        if (useArtworkBounds) _artworkSizeChoice = _tileSizeChoice; else _workpieceSizeChoice = _tileSizeChoice;
        _customTileWidthText = N(source.TileWidthMm);
        _customTileHeightText = N(source.TileHeightMm);
        _profile = source.Compensation?.Clone();
        // The named inputs register in the dialog's own scope, as a markup view's would.
        NameScope.SetNameScope(this, new NameScope());
        Title = TilingText.T("OptionsTitle");
        Width = 780; Height = 660;
        // Acts as a debounce: Changed restarts it on every edit, and one plan rebuild runs 250 ms
        // after the last edit.
        _refresh = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _refresh.Tick += (_, _) => { _refresh.Stop(); RefreshPlan(); };

        var tabs = new TabControl();
        var size = Tab(tabs, "TileSizeTab");
        _fixedWorkpiece = new CheckBox { Content = TilingText.T("FixedWorkpiece"), IsChecked = !useArtworkBounds, Margin = new Thickness(0, 4, 0, 0) };
        _fixedWorkpiece.Checked += ExtentModeChanged; _fixedWorkpiece.Unchecked += ExtentModeChanged;
        size.Children.Add(_fixedWorkpiece);
        _workpieceInputs = new StackPanel { Visibility = useArtworkBounds ? Visibility.Collapsed : Visibility.Visible };
        Number(_workpieceInputs, "WorkpieceWidth", "WorkpieceWidth", workpieceWidthMm);
        Number(_workpieceInputs, "WorkpieceHeight", "WorkpieceHeight", workpieceHeightMm);
        size.Children.Add(_workpieceInputs);
        // The selected index is the TileSizeChoice value, so the item list order must match the
        // enum order.
        Choice(size, "DivisionMode", "TileSizeMode", TileSizeChoiceKeys(), (int)_tileSizeChoice);
        _choices["DivisionMode"].SelectionChanged += TileSizeModeChanged;
        Number(size, "TileWidth", "TileWidth", source.TileWidthMm);
        Number(size, "TileHeight", "TileHeight", source.TileHeightMm);
        _equalCountInputs = new StackPanel();
        Number(_equalCountInputs, "EqualColumns", "EqualColumns", source.EqualColumns);
        Number(_equalCountInputs, "EqualRows", "EqualRows", source.EqualRows);
        size.Children.Add(_equalCountInputs);
        Number(size, "OverlapX", "MarginX", source.OverlapX);
        Number(size, "OverlapY", "MarginY", source.OverlapY);

        var order = Tab(tabs, "OrderTab");
        Choice(order, "ObjectMode", "ObjectMode", ["Forced", "Preserve"], (int)source.ObjectMode);
        Choice(order, "PrimaryAxis", "Primary", ["X", "Y"], (int)source.PrimaryAxis);
        // The start corner is shown in platform terms and written back with SetPlatformStartCorner
        // in ReadConfig.
        Choice(order, "StartCorner", "StartCorner", ["BottomLeft", "BottomRight", "TopLeft", "TopRight"], (int)source.GetPlatformStartCorner());
        _snake = new CheckBox { Content = TilingText.T("Snake"), IsChecked = source.SnakeOrder, Margin = new Thickness(0, 10, 0, 0) };
        _snake.Checked += Changed; _snake.Unchecked += Changed;
        order.Children.Add(_snake);
        Choice(order, "SeamStyle", "SeamStyle", ["Straight", "SShape"], (int)source.SeamStyle);
        Number(order, "SeamWidth", "SeamWidth", source.SeamWidthMm);
        Number(order, "SeamPeriod", "SeamPeriod", source.SeamPeriodMm);

        var blocks = Tab(tabs, "CompensationTab");
        _enabled = new CheckBox { Content = TilingText.T("CompensationEnabled"), IsChecked = source.CompensationEnabled };
        _single = new CheckBox { Content = TilingText.T("SelectedBlockOnly"), IsChecked = source.SelectedBlockOnly, Margin = new Thickness(0, 6, 0, 0) };
        // Both checkboxes only schedule a refresh; ReadConfig reads their state.
        foreach (var box in new[] { _enabled, _single }) { box.Checked += Changed; box.Unchecked += Changed; blocks.Children.Add(box); }
        _selectedLabel = new TextBlock { Margin = new Thickness(0, 10, 0, 0) };
        blocks.Children.Add(_selectedLabel);
        foreach (var (box, key) in new[] { (_dx, "OffsetX"), (_dy, "OffsetY"), (_angle, "Rotation") })
        {
            blocks.Children.Add(new TextBlock { Text = TilingText.T(key), Margin = new Thickness(0, 6, 0, 0) });
            // These boxes are not added to _numbers, so Read cannot reach them; StoreBlock parses
            // them directly.
            RegisterAutomationName("Block" + key, box);
            // An edit of the selected block's correction is kept until it is stored.
            box.TextChanged += (_, _) => { if (!_sync) _blockDirty = true; };
            blocks.Children.Add(box);
        }
        var profileButtons = new WrapPanel();
        Button(profileButtons, "OpenCompensation", OpenProfile);
        Button(profileButtons, "SaveCompensation", SaveProfile);
        blocks.Children.Add(profileButtons);
        _table = new DataGrid { IsReadOnly = true, Height = 160, Margin = new Thickness(0, 8, 0, 0) };
        // Picking a row in the compensation table selects the tile at the same column and row in
        // the current base plan.
        _table.SelectionChanged += (_, _) =>
        {
            if (_sync || _table.SelectedItem is not BlockView view || _basePlan is null) return;
            var tile = _basePlan.Tiles.FirstOrDefault(t => t.Column == view.Entry.Column && t.Row == view.Entry.Row);
            if (tile is not null) SelectBlock(tile.Index);
        };
        blocks.Children.Add(_table);

        _preview = new TiledMarkingPreview { MinWidth = 280 };
        // Clicking a tile in the preview goes through SelectBlock, which stores any pending offset
        // edit first.
        _preview.TileSelected += SelectBlock;
        _summary = new TextBlock { Margin = new Thickness(0, 6, 0, 0) };
        _status = new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        var footer = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        // The dialog closes only when every setting and the pending block edit validate; otherwise
        // the error stays in the status line.
        Button(footer, "Save", () => { if (TryPrepareSave()) DialogResult = true; });
        Button(footer, "Cancel", () => DialogResult = false);
        var side = new DockPanel { Margin = new Thickness(12) };
        // DockPanel docks children in order and the last child fills the rest, so footer, status
        // and summary stack at the bottom and the preview takes the remaining space.
        foreach (var (element, dock) in new (UIElement, Dock)[] { (footer, Dock.Bottom), (_status, Dock.Bottom), (_summary, Dock.Bottom) })
        { DockPanel.SetDock(element, dock); side.Children.Add(element); }
        side.Children.Add(_preview);
        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(side, 1);
        root.Children.Add(tabs);
        root.Children.Add(side);
        Content = root;

        // Runs before _initialized is set so that the tile boxes and equal-count panel match the
        // initial choice without triggering a refresh.
        ApplyTileSizeChoice(_tileSizeChoice);
        _initialized = true;
        RefreshPlan();
    }

    /// <summary>
    /// Set only when TryPrepareSave succeeds; null after a failed attempt.
    /// </summary>
    internal TiledMarkingConfig? EditedConfig { get; private set; }
    internal bool EditedAutomaticTileSize { get; private set; }
    internal bool EditedUseArtworkBounds { get; private set; }
    internal double EditedWorkpieceWidthMm { get; private set; }
    internal double EditedWorkpieceHeightMm { get; private set; }
    /// <summary>
    /// Registers the element in the dialog's name scope and sets the same string as its automation
    /// id.
    /// </summary>
    private void RegisterAutomationName(string name, FrameworkElement element) { RegisterName(name, element); AutomationProperties.SetAutomationId(element, name); }
    private static StackPanel Tab(TabControl tabs, string key) { var panel = new StackPanel { Margin = new Thickness(12) }; tabs.Items.Add(new TabItem { Header = TilingText.T(key), Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } }); return panel; }
    /// <summary>
    /// Any exception from the action is turned into status text instead of leaving the click
    /// handler.
    /// </summary>
    private void Button(Panel parent, string key, Action action) { var b = new Button { Content = TilingText.T(key), Padding = new Thickness(10, 7, 10, 7), Margin = new Thickness(0, 8, 8, 0) }; RegisterAutomationName(key + "Button", b); b.Click += (_, _) => { try { action(); } catch (Exception ex) { _status.Text = TiledMarkingErrorText.ForTiling(ex); } }; parent.Children.Add(b); }
    /// <summary>
    /// Tag holds the label key, which Read translates to name the field in parse errors.
    /// </summary>
    private void Number(Panel parent, string name, string key, double value) { parent.Children.Add(new TextBlock { Text = TilingText.T(key), Margin = new Thickness(0, 10, 0, 0) }); var box = new TextBox { Name = name, Tag = key, Text = N(value), Padding = new Thickness(7), Margin = new Thickness(0, 5, 0, 5) }; RegisterAutomationName(name, box); _numbers.Add(name, box); parent.Children.Add(box); box.TextChanged += Changed; }
    private void Choice(Panel parent, string name, string key, string[] items, int selected, string? helpKey = null) { var row = new DockPanel { Margin = new Thickness(0, 10, 0, 0) }; if (helpKey is not null) { var help = new AxisSettingsHelpTip { Text = TilingText.T(helpKey) }; DockPanel.SetDock(help, Dock.Right); row.Children.Add(help); } row.Children.Add(new TextBlock { Text = TilingText.T(key), VerticalAlignment = VerticalAlignment.Center }); parent.Children.Add(row); var box = new ComboBox { Name = name, ItemsSource = items.Select(TilingText.T).ToArray(), SelectedIndex = selected, Padding = new Thickness(6), Margin = new Thickness(0, 5, 0, 5) }; RegisterAutomationName(name, box); _choices.Add(name, box); parent.Children.Add(box); box.SelectionChanged += Changed; }
    /// <summary>
    /// "R" gives a round-trippable number in the current culture, matching what ParseNumber reads
    /// back.
    /// </summary>
    private static string N(double value) => value.ToString("R", CultureInfo.CurrentCulture);
    private double Read(string name) => TiledMarkingDialog.ParseNumber(_numbers[name].Text, TilingText.T((string)_numbers[name].Tag));
    /// <summary>
    /// Ignores edits during construction and programmatic updates; otherwise restarts the debounce
    /// timer.
    /// </summary>
    private void Changed(object sender, RoutedEventArgs e) { if (!_initialized || _sync) return; _refresh.Stop(); _refresh.Start(); }
    /// <summary>
    /// Artwork-bounds mode offers only Automatic and Custom, so its indices 0 and 1 line up with
    /// the enum while EqualCount (2) is left out.
    /// </summary>
    private string[] TileSizeChoiceKeys() => _useArtworkBounds
        ? new[] { "AutomaticTileSize", "CustomTileSize" }
        : new[] { "AutomaticTileSize", "CustomTileSize", "EqualCount" };
    /// <summary>
    /// Automatic maps to FieldSize, and the tile size is then the field limit.
    /// </summary>
    private TileDivisionMode ReadDivisionMode() => _tileSizeChoice switch
    {
        TileSizeChoice.Custom => _customDivisionMode,
        TileSizeChoice.EqualCount => TileDivisionMode.EqualCount,
        _ => TileDivisionMode.FieldSize,
    };
    /// <summary>
    /// A tile-size mode change is applied and refreshed immediately, skipping the debounce timer.
    /// </summary>
    private void TileSizeModeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_initialized || _sync || _choices["DivisionMode"].SelectedIndex < 0)
            return;
        ApplyTileSizeChoice((TileSizeChoice)_choices["DivisionMode"].SelectedIndex);
        _refresh.Stop();
        RefreshPlan();
    }
    private void ApplyTileSizeChoice(TileSizeChoice choice)
    {
        // Leaving Custom saves the typed sizes so that returning to Custom restores them.
        if (_tileSizeChoice == TileSizeChoice.Custom)
        {
            _customTileWidthText = _numbers["TileWidth"].Text;
            _customTileHeightText = _numbers["TileHeight"].Text;
        }
        _tileSizeChoice = choice;
        var custom = choice == TileSizeChoice.Custom;
        // Saves the caller's _sync value and restores it, so a call from inside another synced
        // update does not clear its flag early.
        var sync = _sync;
        _sync = true;
        try
        {
            // Non-custom choices show the field limit read-only; for EqualCount, RefreshPlan later
            // replaces it with the derived tile size.
            _numbers["TileWidth"].Text = custom ? _customTileWidthText : N(_fieldLimit);
            _numbers["TileHeight"].Text = custom ? _customTileHeightText : N(_fieldLimit);
            foreach (var name in new[] { "TileWidth", "TileHeight" })
            {
                _numbers[name].IsReadOnly = !custom;
                if (custom)
                    _numbers[name].ClearValue(Control.BackgroundProperty);
                else
                    _numbers[name].Background = Brushes.WhiteSmoke;
            }
            _equalCountInputs.Visibility = choice == TileSizeChoice.EqualCount
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
        finally { _sync = sync; }
    }
    private void ExtentModeChanged(object sender, RoutedEventArgs e)
    {
        if (!_initialized || _sync) return;
        // An unchecked fixed-workpiece box means the artwork bounds set the extent.
        var artworkBounds = !(_fixedWorkpiece.IsChecked ?? false);
        if (_useArtworkBounds == artworkBounds) return;
        // Stores the choice of the mode being left before switching.
        if (_useArtworkBounds) _artworkSizeChoice = _tileSizeChoice;
        else _workpieceSizeChoice = _tileSizeChoice;
        _useArtworkBounds = artworkBounds;
        _sync = true;
        try
        {
            var division = _choices["DivisionMode"];
            // Replacing the item list changes the options, so the remembered choice for the new
            // mode is selected again by index.
            division.ItemsSource = TileSizeChoiceKeys().Select(TilingText.T).ToArray();
            var selected = _useArtworkBounds ? _artworkSizeChoice : _workpieceSizeChoice;
            division.SelectedIndex = (int)selected;
            ApplyTileSizeChoice(selected);
            _workpieceInputs.Visibility = _useArtworkBounds ? Visibility.Collapsed : Visibility.Visible;
        }
        finally { _sync = false; }
        _refresh.Stop();
        RefreshPlan();
    }
    private TiledMarkingSettings ReadExtentSettings()
    {
        // In artwork mode the workpiece boxes are hidden: valid positive values are still taken,
        // and anything else keeps the last good size for a later switch back.
        if (_useArtworkBounds)
        {
            _width = RememberDimension("WorkpieceWidth", _width);
            _height = RememberDimension("WorkpieceHeight", _height);
        }
        else
        {
            var width = Read("WorkpieceWidth");
            var height = Read("WorkpieceHeight");
            // Only a fixed workpiece needs a positive size, and a bad entry fails the read here.
            if (width <= 0 || height <= 0)
                throw new ArgumentException(TilingText.T("SetupPositive"));
            _width = width;
            _height = height;
        }
        return new() { UseArtworkBounds = _useArtworkBounds, WorkpieceWidthMm = _width, WorkpieceHeightMm = _height };
    }
    private double RememberDimension(string name, double previous)
    {
        // Example: previous 300 with text "0" or unparsable text returns 300; "250" returns 250.
        try { var value = Read(name); return value > 0 ? value : previous; }
        catch (ArgumentException) { return previous; }
    }
    private int RememberCount(string name, int previous)
    {
        var value = RememberDimension(name, previous);
        // Accepts whole counts from 1 to 4096; "2.5", "0" or "5000" give the previous count.
        return value >= 1 && value == Math.Truncate(value) && value <= 4096 ? (int)value : previous;
    }
    private TiledMarkingConfig ReadConfig()
    {
        var config = _source.Clone();
        // Only a custom size is read from the boxes; other choices use the field limit, which
        // always passes the check below.
        config.TileWidthMm = _tileSizeChoice == TileSizeChoice.Custom ? Read("TileWidth") : _fieldLimit;
        config.TileHeightMm = _tileSizeChoice == TileSizeChoice.Custom ? Read("TileHeight") : _fieldLimit;
        if (config.TileWidthMm > _fieldLimit || config.TileHeightMm > _fieldLimit)
            throw new ArgumentException(TilingText.T("OptionsFieldLimit"));
        config.DivisionMode = ReadDivisionMode();
        var equalCount = config.DivisionMode == TileDivisionMode.EqualCount;
        // When equal count is not active, the hidden count boxes are read leniently so that stale
        // entries do not block the preview.
        var columns = equalCount ? Read("EqualColumns") : RememberCount("EqualColumns", _source.EqualColumns);
        var rows = equalCount ? Read("EqualRows") : RememberCount("EqualRows", _source.EqualRows);
        // Example: lenient counts 100 × 50 = 5000 exceed 4096, so both fall back to the source's
        // counts instead of failing.
        if (!equalCount && columns * rows > 4096)
        {
            columns = _source.EqualColumns;
            rows = _source.EqualRows;
        }
        if (columns != Math.Truncate(columns) || rows != Math.Truncate(rows)
            || columns < 1 || rows < 1 || columns * rows > 4096)
            throw new ArgumentException("Invalid equal-count grid.");
        config.EqualColumns = (int)columns;
        config.EqualRows = (int)rows;
        config.ObjectMode = (TileObjectMode)_choices["ObjectMode"].SelectedIndex;
        config.PrimaryAxis = (TilePrimaryAxis)_choices["PrimaryAxis"].SelectedIndex;
        config.SnakeOrder = _snake.IsChecked ?? false;
        config.SetPlatformStartCorner(
            (TileStartCorner)_choices["StartCorner"].SelectedIndex);
        config.SeamStyle = (TileSeamStyle)_choices["SeamStyle"].SelectedIndex;
        // Seam width and period are read only for the S-shaped seam; a straight seam keeps the
        // source values.
        config.SeamWidthMm = config.SeamStyle == TileSeamStyle.SShape ? Read("SeamWidth") : _source.SeamWidthMm;
        config.SeamPeriodMm = config.SeamStyle == TileSeamStyle.SShape ? Read("SeamPeriod") : _source.SeamPeriodMm;
        config.OverlapX = Read("OverlapX");
        config.OverlapY = Read("OverlapY");
        config.SelectedBlockOnly = _single.IsChecked ?? false;
        // The selected index is clamped to the last tile of the current base plan; with no plan
        // yet, the source's selected cell is kept.
        var selectedCell = _basePlan?.Tiles[Math.Min(_selected, _basePlan.Tiles.Count - 1)];
        config.SelectedColumn = selectedCell?.Column ?? _source.SelectedColumn;
        config.SelectedRow = selectedCell?.Row ?? _source.SelectedRow;
        config.Compensation = _profile?.Clone();
        config.CompensationEnabled = _enabled.IsChecked ?? false;
        return config;
    }
    /// <summary>
    /// Returns text only when selected-block-only is on and the table origin is not the artwork
    /// corner, the case in which BuildPlan drops that flag from the preview plan.
    /// </summary>
    private string SelectedBlockNotice()
    {
        if (!(_single.IsChecked ?? false) || _source.TableOriginReference == TileTableOriginReference.ArtworkCorner)
        {
            return "";
        }
        var selectedCell = _basePlan?.Tiles[Math.Min(_selected, _basePlan.Tiles.Count - 1)];
        return TilingText.F("SelectedOnlyPreviewNotice",
            (selectedCell?.Column ?? _source.SelectedColumn) + 1,
            (selectedCell?.Row ?? _source.SelectedRow) + 1);
    }
    /// <summary>
    /// The compensate flag decides whether the preview plan applies the profile; both the
    /// uncompensated and the compensated plans come from the same inputs.
    /// </summary>
    private TiledMarkingPlan BuildPlan(bool compensate)
    {
        var config = ReadConfig();
        config.CompensationEnabled &= compensate;
        // Outside the artwork-corner origin, the preview shows every tile even when
        // selected-block-only is set.
        if (config.TableOriginReference != TileTableOriginReference.ArtworkCorner)
        {
            config.SelectedBlockOnly = false;
        }
        if (!compensate) config.Compensation = null;
        var extent = ReadExtentSettings();
        // Throws when inputs are invalid; callers turn the exception into status text.
        return TiledMarkingExtentPolicy.CreatePreviewPlan(_groups, extent, config, default);
    }
    private void RefreshPlan()
    {
        // The equal-count and seam inputs are enabled to match the current choices before the
        // rebuild, so they stay correct even when it fails.
        _numbers["EqualColumns"].IsEnabled = _numbers["EqualRows"].IsEnabled =
            ReadDivisionMode() == TileDivisionMode.EqualCount;
        _numbers["SeamWidth"].IsEnabled = _numbers["SeamPeriod"].IsEnabled =
            _choices["SeamStyle"].SelectedIndex == 1;
        try
        {
            // Captured before rebuilding so the selection can follow the same column and row into
            // the new plan.
            var previousCell = _basePlan?.Tiles[Math.Min(_selected, _basePlan.Tiles.Count - 1)];
            _basePlan = BuildPlan(false);
            // For EqualCount the tile size comes out of the plan, so it is written into the
            // read-only tile boxes with _sync set to avoid scheduling another refresh.
            if (_tileSizeChoice == TileSizeChoice.EqualCount)
            {
                _sync = true;
                try
                {
                    _numbers["TileWidth"].Text = N(_basePlan.TileWidthMm);
                    _numbers["TileHeight"].Text = N(_basePlan.TileHeightMm);
                }
                finally { _sync = false; }
            }
            // Keeps the previously selected cell when it still exists; otherwise the old index is
            // clamped to the new tile count.
            _selected = _basePlan.Tiles.FirstOrDefault(t =>
                t.Column == previousCell?.Column && t.Row == previousCell?.Row)?.Index
                ?? Math.Min(_selected, _basePlan.Tiles.Count - 1);
            _summary.Text = TilingText.F("OptionsGrid", _basePlan.Columns, _basePlan.Rows,
                _basePlan.TileWidthMm, _basePlan.TileHeightMm);
            // The preview is first drawn from the base plan, then replaced by the compensated
            // plan; if the compensated build throws, the base preview stays and the error shows in
            // the status line.
            _preview.Update(_basePlan, _groups, _selected);
            var compensated = BuildPlan(true);
            _preview.Update(compensated, _groups, _selected);
            _status.Text = SelectedBlockNotice();
            ShowSelected();
        }
        catch (Exception ex) { _status.Text = TiledMarkingErrorText.ForTiling(ex); }
    }
    internal void SelectBlock(int index)
    {
        if (_sync || _basePlan is null || index < 0 || index >= _basePlan.Tiles.Count) return;
        // A pending edit that cannot be stored cancels the switch, so the typed values are not
        // lost.
        if (!StoreBlock()) return;
        _selected = index;
        ShowSelected();
        RefreshPlan();
    }
    private void ShowSelected()
    {
        if (_basePlan is null) return;
        var tile = _basePlan.Tiles[_selected];
        var entry = _profile?.Blocks.FirstOrDefault(b => b.Column == tile.Column && b.Row == tile.Row);
        var sync = _sync; _sync = true;
        try
        {
            _selectedLabel.Text = TilingText.F("SelectedCell", tile.Column + 1, tile.Row + 1);
            // While an edit is pending, the boxes keep the typed values and the cell they belong
            // to; only the label and table follow the new selection.
            if (!_blockDirty)
            {
                _editorColumn = tile.Column;
                _editorRow = tile.Row;
                _editorGrid = _basePlan.GridDefinition;
                // Blocks without a profile entry show zero offsets and zero rotation.
                _dx.Text = N(entry?.OffsetX ?? 0);
                _dy.Text = N(entry?.OffsetY ?? 0);
                _angle.Text = N(entry?.RotationDegrees ?? 0);
            }
            var blocks = _profile?.Blocks.Select(b => new BlockView(b)).ToList();
            _table.ItemsSource = blocks;
            // The table row is matched by entry reference, so a cell without a profile entry
            // leaves nothing selected.
            _table.SelectedItem = blocks?.FirstOrDefault(b => ReferenceEquals(b.Entry, entry));
        }
        finally { _sync = sync; }
    }
    /// <summary>
    /// Row view for the table; column and row are shown one-based.
    /// </summary>
    private sealed record BlockView(TileCompensation Entry)
    {
        public int Column => Entry.Column + 1;
        public int Row => Entry.Row + 1;
        public double OffsetX => Entry.OffsetX; public double OffsetY => Entry.OffsetY;
        public double RotationDegrees => Entry.RotationDegrees;
    }
    private bool StoreBlock()
    {
        if (!_blockDirty) return true;
        try
        {
            var plan = BuildPlan(false);
            // The edit belongs to the grid it was started on; if the grid has since changed, the
            // same column and row could name another cell, so the store is refused.
            if (_editorGrid != plan.GridDefinition)
                throw new ArgumentException(TilingText.T("PendingGridChange"));
            var x = TiledMarkingDialog.ParseNumber(_dx.Text, "X");
            var y = TiledMarkingDialog.ParseNumber(_dy.Text, "Y");
            var angle = TiledMarkingDialog.ParseNumber(_angle.Text, "A");
            // Example: 200 or -181 is rejected; -180 through 180 are accepted.
            if (Math.Abs(angle) > 180) throw new ArgumentException("Rotation must be between -180 and 180 degrees.");
            // Works on a clone, or a new profile built for the plan, so that a failed validation
            // leaves _profile as it was.
            var profile = _profile?.Clone() ?? TiledCompensationProfile.Create(plan);
            profile.ValidateFor(plan.GridDefinition);
            var entry = profile.Blocks.Single(b => b.Column == _editorColumn && b.Row == _editorRow);
            entry.OffsetX = x; entry.OffsetY = y; entry.RotationDegrees = angle;
            profile.Validate();
            _profile = profile;
            _blockDirty = false;
            // Storing a correction turns compensation on.
            _enabled.IsChecked = true;
            return true;
        }
        catch (Exception ex) { _status.Text = TiledMarkingErrorText.ForTiling(ex); return false; }
    }
    internal bool TryPrepareSave()
    {
        EditedConfig = null;
        // A pending offset edit must store cleanly before anything is saved.
        if (!StoreBlock()) return false;
        try
        {
            var plan = BuildPlan(true);
            // Splits the groups of every tile so that errors in the compensated plan surface here
            // rather than after the dialog closes.
            foreach (var tile in plan.Tiles) plan.GetTileGroups(tile);
            RefreshPlan();
            // Read after RefreshPlan so the selected cell refers to the rebuilt base plan.
            EditedConfig = ReadConfig();
            EditedConfig.Validate();
            EditedAutomaticTileSize = _tileSizeChoice == TileSizeChoice.Automatic;
            // Also updates _width and _height, so the returned workpiece size is the one last
            // kept.
            var extent = ReadExtentSettings();
            EditedUseArtworkBounds = extent.UseArtworkBounds;
            EditedWorkpieceWidthMm = extent.WorkpieceWidthMm;
            EditedWorkpieceHeightMm = extent.WorkpieceHeightMm;
            _status.Text = SelectedBlockNotice();
            return true;
        }
        catch (Exception ex) { _status.Text = TiledMarkingErrorText.ForTiling(ex); return false; }
    }
    private void OpenProfile()
    {
        var dialog = new OpenFileDialog { Filter = "SOLROVIA block compensation (*.json)|*.json" };
        if (dialog.ShowDialog(this) != true) return;
        var profile = TiledCompensationFile.Load(dialog.FileName);
        // The loaded profile must fit the current grid before it replaces the working one; errors
        // reach the status line through the button handler.
        profile.ValidateFor(BuildPlan(false).GridDefinition);
        _profile = profile;
        // Loading discards any unstored offset edit, and ShowSelected then fills the boxes from
        // the loaded profile.
        _blockDirty = false;
        _enabled.IsChecked = true;
        RefreshPlan();
    }
    internal TiledCompensationProfile? PrepareProfileExport()
    {
        // Returns null when a pending edit fails to store; the error is already in the status
        // line.
        if (!StoreBlock()) return null;
        // Without a working profile, exports a new one built for the current uncompensated plan.
        var profile = _profile?.Clone() ?? TiledCompensationProfile.Create(BuildPlan(false));
        profile.Validate();
        return profile;
    }
    private void SaveProfile()
    {
        var profile = PrepareProfileExport();
        if (profile is null) return;
        var dialog = new SaveFileDialog
        {
            Filter = "SOLROVIA block compensation (*.json)|*.json",
            DefaultExt = ".json",
            FileName = "SOLROVIA-block-compensation.json",
        };
        // Nothing is written if the file dialog is cancelled.
        if (dialog.ShowDialog(this) == true)
            TiledCompensationFile.Save(dialog.FileName, profile);
    }
    /// <summary>
    /// Member order matches the tile-size combo box indices.
    /// </summary>
    private enum TileSizeChoice
    {
        Automatic,
        Custom,
        EqualCount,
    }
}
