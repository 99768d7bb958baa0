/*
 * Builds and runs a window that scales one selected model body along X, Y and Z, either by ratio
 * or by target size. A static weak table keyed by body keeps at most one live dialog per body.
 * ShowForSelection checks the selection with CanOpen, then reuses or creates the dialog and shows
 * or activates it. Text edits and the same-ratio checkbox go into a draft object and bump a
 * version counter. All six boxes are then rewritten under a loading flag so the handlers do not
 * react to their own writes. Apply stores an async task in PendingApply, and closing disposes the
 * session and drops this window's table entry.
 */
namespace TELVIBEX.Interaction.Dialogs;

using System.Linq;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using TELVIBEX.Common;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

internal sealed partial class ScaleModelDialog : Dialog
{
    /// <summary>
    /// Resource set that Text reads from; the culture passed to it picks which localized variant
    /// answers.
    /// </summary>
    private static readonly ResourceManager Labels = new(
        "TELVIBEX.Resources.Strings.ModelScale",
        typeof(LangManager).Assembly);

    /// <summary>
    /// Keys are held weakly, so a deleted body does not stay alive through this table. The value is
    /// a WeakReference, so the table does not keep a closed dialog alive either.
    /// </summary>
    private static readonly ConditionalWeakTable<Body, WeakReference<ScaleModelDialog>> Windows = new();
    private readonly ModelScaleSession _session;
    /// <summary>
    /// Indexed [axis, column]: axis 0..2 is X, Y, Z; column 0 is the ratio box and column 1 is the
    /// size box.
    /// </summary>
    private readonly TextBox[,] _inputs = new TextBox[3, 2];
    private readonly Grid _editPanel = new() { Margin = new Thickness(0, 0, 0, 8) };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly TextBlock _conversion = new()
    {
        Visibility = Visibility.Collapsed,
        Foreground = SystemColors.GrayTextBrush,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 8, 0, 0)
    };

    private readonly Button _apply = new();
    private readonly Button _close = new();
    private readonly CheckBox _same = new();
    private readonly ComboBox _pivot = new() { Width = 130 };
    /// <summary>
    /// May still be null while the handlers run, so every handler checks it before use.
    /// </summary>
    private ModelScaleInputDraft _draft = null!;
    /// <summary>
    /// Set while code writes into the controls, so the TextChanged, Checked and SelectionChanged
    /// handlers ignore those writes.
    /// </summary>
    private bool _loading;
    private bool _busy;
    private bool _publicationFailed;
    /// <summary>
    /// Volatile so a read on another thread sees the latest write.
    /// </summary>
    private volatile bool _closed;
    /// <summary>
    /// Bumped on each user change to the draft or the pivot choice, but never by RenderDraft's own
    /// writes.
    /// </summary>
    private int _draftVersion;

    /// <summary>
    /// Task from the most recent StartApply; it stays null until Apply is first pressed.
    /// </summary>
    internal Task<bool>? PendingApply { get; private set; }
    internal Body Target => _session.Body;

    internal static string Text(string key)
    {
        // Pack ids are compared in lower case, so "CHT" maps to zh-TW. "chs", an empty id or no
        // pack map to the invariant culture, which uses the neutral resources. Any other id maps
        // to en.
        string culture = LangManager.CurrentPackId?.ToLowerInvariant() switch
        {
            "chs" or "" or null => "",
            "cht" => "zh-TW",
            _ => "en",
        };

        // GetString returns null for an unknown key, and the key itself is then shown.
        return Labels.GetString(key, System.Globalization.CultureInfo.GetCultureInfo(culture)) ?? key;
    }

    internal static bool CanOpen()
    {
        var controller = InteractiveContext.Current?.WorkspaceController;
        // Needs a live controller, exactly one selected entity that is a Body with a supported
        // shape, Model permission and an unlocked layer.
        if (controller is not { IsDisposed: false } || controller.Selection?.SelectedEntities is not { Count: 1 } entities ||
            entities[0] is not Body body || !ModelScaleGeometrySnapshot.Supports(body.Shape) ||
            !UserAccessRuntime.HasPermission(UserPermission.Model) ||
            body.Layer?.IsLocked is true)
        {
            return false;
        }

        // Checks that the body and its shape belong to the workspace's model. Each must be found
        // by Guid as the same instance, and the shape must point back to this body.
        var model = body.Model;
        return object.ReferenceEquals(controller.Workspace.Model, model) &&
            model is not null &&
            model.Contains(body) &&
            ReferenceEquals(model.FindInstance(((Entity)body).Guid), body) &&
            model.Workspaces.Contains(controller.Workspace) &&
            object.ReferenceEquals(((Entity)body.Shape).OwnerDocument, model) &&
            object.ReferenceEquals(body.Shape.Body, body) &&
            ReferenceEquals(model.FindInstance(((Entity)body.Shape).Guid), body.Shape);
    }

    internal static ScaleModelDialog? GetOrCreateForSelection()
    {
        if (!CanOpen())
        {
            return null;
        }

        // CanOpen has just confirmed a live controller with one selected Body, so these casts and
        // null-forgiving operators rely on that check.
        var context = InteractiveContext.Current!.WorkspaceController!;
        var body = (Body)context.Selection.SelectedEntities[0];
        // An existing dialog is reused only while its weak target is alive and it has not been
        // closed.
        if (Windows.TryGetValue(body, out var weak) &&
            weak.TryGetTarget(out var existing) &&
            !existing._closed)
        {
            return existing;
        }

        var dialog = new ScaleModelDialog();
        // ConditionalWeakTable.Add throws if the key exists, so any stale entry for a collected or
        // closed dialog is removed first.
        Windows.Remove(body);
        Windows.Add(body, new WeakReference<ScaleModelDialog>(dialog));
        return dialog;
    }

    internal static void ShowForSelection()
    {
        var dialog = GetOrCreateForSelection();
        if (dialog is null)
        {
            return;
        }

        // Refreshed before showing or activating so the Apply button and status match the current
        // state of the target.
        dialog.RefreshAvailability();
        if (dialog.IsVisible)
        {
            dialog.Activate();
            return;
        }

        var main = Application.Current?.MainWindow;
        // The owner is set only when the main window is visible and is not this dialog; WPF
        // rejects a window that owns itself.
        if (main is not null && main.IsVisible && !ReferenceEquals(main, dialog))
        {
            dialog.Owner = main;
        }

        dialog.Show();
    }

    /// <summary>
    /// Gives the element one string as its Name, its namescope entry and its UI Automation id.
    /// </summary>
    private T Named<T>(string name, T element) where T : FrameworkElement
    {
        element.Name = name;
        RegisterName(name, element);
        AutomationProperties.SetAutomationId((DependencyObject)element, name);
        return element;
    }

    /// <summary>
    /// Places a child only in the edit grid, at the given row and column, spanning span columns.
    /// </summary>
    private void Add(FrameworkElement child, int row, int column, int span = 1)
    {
        Grid.SetRow(child, row);
        Grid.SetColumn(child, column);
        Grid.SetColumnSpan(child, span);
        _editPanel.Children.Add(child);
    }

    private void BuildContent()
    {
        // Five auto rows: target caption, edit grid, conversion notice, status, buttons.
        Grid root = Named("ScaleContent", new Grid { Margin = new Thickness(16) });
        for (int i = 0; i < 5; i++)
        {
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        TextBlock target = Named("ScaleTarget", new TextBlock
        {
            Text = Text("Target") + Target.Name,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = Target.Name,
            Margin = new Thickness(0, 0, 0, 10)
        });
        root.Children.Add(target);

        // Six rows: checkbox, column headers, one row per axis, pivot chooser. Columns are a
        // 24-pixel axis label followed by equal ratio and size columns.
        for (int i = 0; i < 6; i++)
        {
            _editPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        _editPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        _editPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _editPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        Named("ScaleSameRatio", _same);
        _same.Content = Text("SameRatio");
        _same.Margin = new Thickness(4, 0, 0, 6);
        _same.Checked += (_, _) => SetSameRatio(true);
        _same.Unchecked += (_, _) => SetSameRatio(false);
        Add(_same, 0, 0, 3);
        Add(Named("ScaleRatioHeader", new TextBlock { Text = Text("Ratio"), Margin = new Thickness(4, 0, 4, 5) }), 1, 1);
        Add(Named("ScaleSizeHeader", new TextBlock { Text = Text("Size"), Margin = new Thickness(4, 0, 4, 5) }), 1, 2);

        for (int axis = 0; axis < 3; axis++)
        {
            // Names the inputs ScaleRatioX through ScaleSizeZ.
            string name = "XYZ"[axis].ToString();
            Add(new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center }, axis + 2, 0);
            for (int column = 0; column < 2; column++)
            {
                // A C# for loop shares one variable across iterations, so each lambda captures a
                // per-iteration copy of the axis instead.
                int axisIndex = axis;
                bool size = column == 1;
                string controlName = "Scale" + (size ? "Size" : "Ratio") + name;
                var input = Named(controlName, new TextBox
                {
                    MinHeight = 26,
                    Margin = new Thickness(4, 3, 4, 3),
                    TextAlignment = System.Windows.TextAlignment.Right,
                    VerticalContentAlignment = VerticalAlignment.Center
                });
                _inputs[axis, column] = input;
                input.TextChanged += (_, _) => EditInput(axisIndex, size, input);
                Add(input, axis + 2, column + 1);
            }
        }

        Grid pivot = new() { Margin = new Thickness(0, 8, 0, 0) };
        pivot.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        pivot.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        pivot.Children.Add(Named("ScaleAxesLabel", new TextBlock
        {
            Text = Text("LocalAxes"),
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center
        }));
        Named("ScalePivot", _pivot);
        _pivot.MinHeight = 26;
        // Tag holds the pivot value; index 1, the local bounds center, is the default.
        _pivot.Items.Add(new ComboBoxItem { Content = Text("Origin"), Tag = ModelScalePivot.LocalOrigin });
        _pivot.Items.Add(new ComboBoxItem { Content = Text("Center"), Tag = ModelScalePivot.LocalBoundsCenter });
        _pivot.SelectedIndex = 1;
        // A pivot change only bumps the version and does not touch the draft.
        _pivot.SelectionChanged += (_, _) => { if (!_loading) { _draftVersion++; } };
        Grid.SetColumn(_pivot, 1);
        pivot.Children.Add(_pivot);
        Add(pivot, 5, 0, 3);

        Grid.SetRow(_editPanel, 1);
        root.Children.Add(_editPanel);

        Named("ScaleConversionNotice", _conversion);
        _conversion.Text = Text("ConvertToSolid");
        Grid.SetRow(_conversion, 2);
        root.Children.Add(_conversion);

        Named("ScaleStatus", _status);
        Grid.SetRow(_status, 3);
        root.Children.Add(_status);

        StackPanel buttons = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0)
        };
        Named("ScaleApply", _apply);
        _apply.Content = Text("Apply");
        _apply.MinWidth = 92;
        _apply.Height = 30;
        _apply.Margin = new Thickness(0, 0, 10, 0);
        _apply.Click += (_, _) => StartApply();
        buttons.Children.Add(_apply);
        Named("ScaleClose", _close);
        _close.Content = Text("Close");
        _close.MinWidth = 92;
        _close.Height = 30;
        _close.Click += (_, _) => Close();
        buttons.Children.Add(_close);
        Grid.SetRow(buttons, 4);
        root.Children.Add(buttons);

        // Horizontal scrolling is disabled so long text wraps instead of widening the window.
        Content = Named("ScaleScroll", new ScrollViewer
        {
            Content = root,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });
    }

    /// <summary>
    /// Size edits are dropped for axes whose size the draft marks as not editable. After an edit,
    /// all six boxes are rewritten from the draft, so any values it recomputes show up.
    /// </summary>
    private void EditInput(int axis, bool size, TextBox input)
    {
        if (_loading || _draft is null || (size && !_draft.CanEditSize(axis)))
        {
            return;
        }

        _draft.Edit(axis, size, input.Text);
        _draftVersion++;
        ClearErrors();
        RenderDraft();
        RefreshAvailability();
    }

    private void SetSameRatio(bool same)
    {
        if (_loading || _draft is null)
        {
            return;
        }

        _draft.SetSameRatio(same);
        _draftVersion++;
        ClearErrors();
        RenderDraft();
        RefreshAvailability();
    }

    private void RenderDraft()
    {
        // The finally block resets the flag even if a write throws, so later user edits are not
        // silently ignored.
        _loading = true;
        try
        {
            for (int axis = 0; axis < 3; axis++)
            {
                _inputs[axis, 0].Text = _draft.Ratios[axis].Text;
                _inputs[axis, 1].Text = _draft.Sizes[axis].Text;
                // A size box the draft cannot edit turns read-only and gets the ZeroAxis tooltip.
                _inputs[axis, 1].IsReadOnly = !_draft.CanEditSize(axis);
                _inputs[axis, 1].ToolTip = _draft.CanEditSize(axis) ? null : Text("ZeroAxis");
            }

            _same.IsChecked = _draft.SameRatio;
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// ClearValue returns each border to its style default. The status text is kept while busy or
    /// after a publication failure so those messages stay visible.
    /// </summary>
    private void ClearErrors()
    {
        foreach (TextBox input in _inputs)
        {
            input.ClearValue(Control.BorderBrushProperty);
        }

        if (!_busy && !_publicationFailed)
        {
            _status.Text = string.Empty;
        }
    }

    private void SetStatus(string text, bool error)
    {
        _status.Text = text;
        _status.Foreground = error ? Brushes.Firebrick : SystemColors.GrayTextBrush;
    }

    private void RefreshAvailability()
    {
        // Apply needs no running apply, no failed publication, a draft and an available session;
        // the edit grid is locked only while busy.
        _apply.IsEnabled = !_busy && !_publicationFailed && _draft is not null && _session.IsAvailable;
        _editPanel.IsEnabled = !_busy;
        // The notice is shown only when the draft yields three factors for which the snapshot
        // reports that the shape would become a solid.
        _conversion.Visibility = _draft is not null && _draft.TryGetFactors(out var factors, out _, out _) &&
            ModelScaleGeometrySnapshot.ConvertsToSolid(Target.Shape, factors[0], factors[1], factors[2])
                ? Visibility.Visible
                : Visibility.Collapsed;
        // The unavailable message is skipped while busy or closed; it is never cleared here and
        // stays until ClearErrors runs.
        if (!_busy && !_closed && !_session.IsAvailable)
        {
            SetStatus(Text("TargetUnavailable"), true);
        }
    }

    private void StartApply()
    {
        // Ignored while an apply is running or after closing, so one press cannot start two
        // overlapping applies.
        if (!_busy && !_closed)
        {
            PendingApply = ApplyAsync();
        }
    }

    /// <summary>
    /// With the pivot dropdown open, Escape is left to close the dropdown, not the window; any
    /// modifier also blocks closing.
    /// </summary>
    internal static bool ShouldCloseFromEscape(Key key, ModifierKeys modifiers, bool pivotDropDownOpen)
        => key == Key.Escape && modifiers == ModifierKeys.None && !pivotDropDownOpen;

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // The preview event tunnels, so this runs before the focused child control sees the key.
        if (ShouldCloseFromEscape(e.Key, Keyboard.Modifiers, _pivot.IsDropDownOpen))
        {
            e.Handled = true;
            Close();
            return;
        }
        // Enter with no modifiers in one of the six inputs applies the draft. Auto-repeat is
        // marked handled but does not start more applies.
        if (Keyboard.Modifiers == ModifierKeys.None && e.Key == Key.Enter &&
            e.OriginalSource is TextBox input && _inputs.Cast<TextBox>().Contains(input))
        {
            e.Handled = true;
            if (!e.IsRepeat)
            {
                StartApply();
            }
            return;
        }

        base.OnPreviewKeyDown(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Marking closed first keeps GetOrCreateForSelection from returning this window and blocks
        // StartApply during teardown.
        _closed = true;
        _session.Dispose();
        // The entry is removed only if it still points at this window, so a newer dialog for the
        // same body keeps its registration.
        if (Windows.TryGetValue(Target, out var weak) && weak.TryGetTarget(out var current) && ReferenceEquals(current, this))
        {
            Windows.Remove(Target);
        }

        base.OnClosed(e);
    }

    /// <summary>
    /// Gives the shape's X, Y and Z extents. Meshes use their local bounds; other shapes use an
    /// OCCT bounding box over the BRep, built without triangulation or shape tolerance.
    /// </summary>
    private static bool TryDimensions(Shape shape, out double[] dimensions)
    {
        dimensions = null!;
        if (shape is MeshShape mesh)
        {
            if (!mesh.TryGetLocalBounds(out var minX, out var maxX, out var minY, out var maxY, out var minZ, out var maxZ))
            {
                return false;
            }
            dimensions = [maxX - minX, maxY - minY, maxZ - minZ];
        }
        else
        {
            var source = shape.GetBRep();
            if (source is null || source.IsNull())
            {
                return false;
            }
            using var bounds = new Bnd_Box();
            BRepBndLib.AddOptimal(source, bounds, false, false);
            // A zero gap keeps the box from being enlarged, so extents are max minus min exactly.
            bounds.SetGap(0);
            if (bounds.IsVoid())
            {
                return false;
            }
            var min = bounds.CornerMin();
            var max = bounds.CornerMax();
            // Example: corners (1,2,3) and (4,2,9) give [3, 0, 6].
            dimensions = [max.X - min.X, max.Y - min.Y, max.Z - min.Z];
        }

        // Zero extents pass, but NaN, infinite or negative ones return false even though
        // dimensions is already set.
        return dimensions.All(value => double.IsFinite(value) && value >= 0);
    }
}
