/*
 * Shows the box minimum values and size of the selected bodies, read through TryReadWorldBox, in
 * three per-axis boxes, and lets the user move the selection by typing a coordinate. Loading hooks
 * the interactive context, access and layer events. ObserveWorkspace then tracks the current
 * controller and document, and ObserveSelection tracks the captured bodies and their shapes. Each
 * change reaches Refresh either directly or through QueueRefresh, which merges a burst of events
 * into one dispatcher call. Typed text is kept as a per-axis draft until Enter or a step commits
 * it through CommitAxis, which hands a millimetre target to TrySetCenter.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using TELVIBEX.Common;
using TELVIBEX.Interaction;
using TELVIBEX.Core;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Window;

public partial class MainWindowModelPositionToolbar : UserControl
{
    /// <summary>
    /// The X, Y and Z boxes in that order; an index into this array is also cast to
    /// ModelToolbarSelection.Axis in CommitAxis.
    /// </summary>
    private readonly TransformToolbarValueEditBox[] _inputs;
    private readonly TextBlock[] _sizes;
    /// <summary>
    /// Last formatted model value per axis, or empty when no box could be read; InputChanged
    /// compares typed text against it.
    /// </summary>
    private readonly string[] _display = new string[3];
    /// <summary>
    /// User text that differs from the displayed value, or null when the box just mirrors the
    /// model.
    /// </summary>
    private readonly string[] _draft = new string[3];
    private InteractiveContext _context;
    private WorkspaceController _controller;
    private Model _document;
    private ModelToolbarSelection _selection;
    /// <summary>
    /// Distinct shapes of the observed bodies, kept so that DisplayInvalidated handlers can be
    /// detached once the selection is replaced.
    /// </summary>
    private TELVIBEX.Core.Shapes.Shape[] _watchedShapes = Array.Empty<TELVIBEX.Core.Shapes.Shape>();
    /// <summary>
    /// Set while a merged refresh is waiting on the dispatcher; QueueRefresh schedules nothing more
    /// while it is set.
    /// </summary>
    private DispatcherOperation _pendingRefresh;
    /// <summary>
    /// True while Refresh writes the boxes, so the TextChanged events this raises are not taken as
    /// user input and nested Refresh calls return at once.
    /// </summary>
    private bool _refreshing;

    public MainWindowModelPositionToolbar()
    {
        InitializeComponent();
        _inputs = new[] { CenterXBox, CenterYBox, CenterZBox };
        _sizes = new[] { SizeXText, SizeYText, SizeZText };
        foreach (var input in _inputs)
        {
            input.TextChanged += InputChanged;
            input.PreviewKeyDown += InputKey;
            input.DraftStepped += InputStepped;
        }

        Loaded += LoadedToolbar;
        Unloaded += UnloadedToolbar;
    }

    private void LoadedToolbar(object sender, RoutedEventArgs e)
    {
        // Loaded can fire more than once, and this return keeps the handlers from being attached
        // twice.
        if (_context != null)
        {
            return;
        }

        _context = InteractiveContext.Current;

        // Without a context the toolbar stays inert, and QueueRefresh also does nothing while
        // _context is null.
        if (_context == null)
        {
            return;
        }

        _context.PropertyChanged += ContextChanged;
        UserAccessRuntime.Changed += AccessChanged;
        Layer.InteractivityChanged += LayerChanged;
        ObserveWorkspace(_context.WorkspaceController, _context.Document);
    }

    private void UnloadedToolbar(object sender, RoutedEventArgs e)
    {
        if (_context == null)
        {
            return;
        }

        _context.PropertyChanged -= ContextChanged;
        UserAccessRuntime.Changed -= AccessChanged;
        Layer.InteractivityChanged -= LayerChanged;
        _context = null;
        // The queued refresh is aborted so it cannot run after the toolbar has unhooked.
        _pendingRefresh?.Abort();
        _pendingRefresh = null;
        // Passing nulls detaches the controller, document and selection handlers and then
        // refreshes to an empty state.
        ObserveWorkspace(null, null);
    }

    private void ContextChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(InteractiveContext.WorkspaceController) ||
            e.PropertyName == nameof(InteractiveContext.Workspace) ||
            e.PropertyName == nameof(CoreContext.Document))
        {
            ObserveWorkspace(_context.WorkspaceController, _context.Document);
        }
    }

    private void ObserveWorkspace(WorkspaceController controller, Model document)
    {
        // Handlers move only when the controller or document actually changes, but a refresh runs
        // either way.
        if (controller != _controller || document != _document)
        {
            if (_controller != null)
            {
                _controller.Selection.SelectionChanged -= SelectionChanged;
                _controller.Workspace.PropertyChanged -= WorkspaceChanged;
            }

            if (_document != null)
            {
                _document.CollectionChanged -= CollectionChanged;
            }

            // The old selection is dropped with the old workspace, so the next Refresh captures a
            // new one against the new document.
            ObserveSelection(null);
            _controller = controller;
            _document = document;

            if (controller != null)
            {
                controller.Selection.SelectionChanged += SelectionChanged;
                controller.Workspace.PropertyChanged += WorkspaceChanged;
            }

            if (document != null)
            {
                document.CollectionChanged += CollectionChanged;
            }
        }

        Refresh();
    }

    private void ObserveSelection(ModelToolbarSelection next)
    {
        if (_selection != null)
        {
            foreach (var body in _selection.Bodies)
            {
                body.PropertyChanged -= BodyChanged;
            }
        }

        foreach (var shape in _watchedShapes)
        {
            shape.DisplayInvalidated -= QueueRefresh;
        }

        // Drafts belong to the previous selection, so they are discarded before switching.
        Array.Clear(_draft);
        _selection = next;
        _watchedShapes = next == null
            ? Array.Empty<TELVIBEX.Core.Shapes.Shape>()
            : next.Bodies.Select(body => body.Shape).Distinct().ToArray();

        if (next != null)
        {
            foreach (var body in next.Bodies)
            {
                body.PropertyChanged += BodyChanged;
            }
        }

        foreach (var shape in _watchedShapes)
        {
            shape.DisplayInvalidated += QueueRefresh;
        }
    }

    private void WorkspaceChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(Workspace.RulerUnit))
        {
            return;
        }

        // Drafts were typed in the old unit, so they are dropped before the values are shown in
        // the new one.
        Array.Clear(_draft);
        Refresh();
    }

    private void SelectionChanged(SelectionManager selection)
    {
        Refresh();
    }

    private void CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        QueueRefresh();
    }

    private void BodyChanged(object sender, PropertyChangedEventArgs e)
    {
        QueueRefresh();
    }

    private void AccessChanged(object sender, EventArgs e)
    {
        QueueRefresh();
    }

    private void LayerChanged(Layer layer)
    {
        QueueRefresh();
    }

    private void QueueRefresh()
    {
        if (_context == null || _pendingRefresh != null)
        {
            return;
        }

        // DataBind priority merges several events from one pass into a single Refresh. The handle
        // is cleared before Refresh runs, so events raised later can queue again.
        _pendingRefresh = Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action(() =>
        {
            _pendingRefresh = null;
            Refresh();
        }));
    }

    /// <summary>
    /// Moving needs a selection, the ModifyModel permission and no body on a locked layer; a body
    /// with no layer counts as unlocked.
    /// </summary>
    private bool CanMove =>
        _selection != null &&
        UserAccessRuntime.HasPermission(UserPermission.ModifyModel) &&
        _selection.Bodies.All(body => body.Layer?.IsLocked != true);

    private bool InInches => _controller is { Workspace.RulerUnit: TELVIBEX.Core.Workspace.RulerUnits.Inches };

    private void Refresh()
    {
        if (_refreshing)
        {
            return;
        }

        var entities = _controller?.Selection.SelectedEntities;

        // The selection is captured again whenever it no longer matches the document's current
        // selected entities.
        if (_selection == null || !_selection.IsCurrent(_document, entities))
        {
            ObserveSelection(ModelToolbarSelection.Capture(_document, entities));
        }

        var minimum = Pnt.Origin;
        var size = new Vec(0, 0, 0);
        var valid = _selection != null && _selection.TryReadWorldBox(out minimum, out size);
        // Values are divided by 25.4 in inch mode, so a coordinate of 50.8 mm shows as 2.000 in.
        var multiplier = InInches ? 25.4 : 1;
        UnitText.Text = InInches ? "in" : "mm";
        var values = new[] { minimum.X, minimum.Y, minimum.Z };
        var sizes = new[] { size.X, size.Y, size.Z };

        _refreshing = true;

        try
        {
            for (var i = 0; i < _inputs.Length; i++)
            {
                var input = _inputs[i];
                var editable = valid && CanMove;
                // An axis that cannot be edited loses its draft, so stale text is not shown in a
                // disabled box.
                if (!editable)
                {
                    _draft[i] = null;
                }

                var value = values[i] / multiplier;
                _display[i] = valid ? value.ToString("F3", CultureInfo.InvariantCulture) : "";
                input.HasTargetValues = valid;
                input.IsEnabled = editable;
                input.Value = value;
                // A pending draft wins over the model value, so an unrelated refresh does not
                // overwrite what the user is typing.
                input.Text = _draft[i] ?? _display[i];

                if (_draft[i] == null)
                {
                    input.EvaluationError = false;
                }

                _sizes[i].Text = valid ? (sizes[i] / multiplier).ToString("F3", CultureInfo.InvariantCulture) : "";
            }
        }
        finally
        {
            _refreshing = false;
        }
    }

    private void InputChanged(object sender, TextChangedEventArgs e)
    {
        if (_refreshing || !CanMove)
        {
            return;
        }

        var input = (TransformToolbarValueEditBox)sender;
        var axis = Array.IndexOf(_inputs, input);
        // Text equal to the displayed value is not a draft, so a box typed back to its value no
        // longer counts as pending.
        _draft[axis] = input.Text == _display[axis] ? null : input.Text;
    }

    private void InputKey(object sender, KeyEventArgs e)
    {
        var input = (TransformToolbarValueEditBox)sender;
        var axis = Array.IndexOf(_inputs, input);

        // Escape discards the draft, and the refresh puts the model value back into the box.
        if (e.Key == Key.Escape)
        {
            _draft[axis] = null;
            Refresh();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            CommitAxis(axis);
            e.Handled = true;
        }
    }

    private void InputStepped(object sender, EventArgs e)
    {
        CommitAxis(Array.IndexOf(_inputs, (TransformToolbarValueEditBox)sender));
    }

    private void CommitAxis(int axis)
    {
        // The commit goes ahead only while the context still points at the same document and
        // controller and the selection is current; otherwise the toolbar just resyncs.
        if (!CanMove ||
            _context?.Document != _document ||
            _context?.WorkspaceController != _controller ||
            !_selection.IsCurrent(_document, _controller.Selection.SelectedEntities))
        {
            Refresh();
            return;
        }

        var text = _draft[axis];

        // With no draft nothing was typed, so there is nothing to apply.
        if (text == null)
        {
            return;
        }

        if (!TransformToolbarValueEditBox.TryReadNumber(text, out var number))
        {
            _inputs[axis].EvaluationError = true;
            return;
        }

        // A typed 2 in inch mode becomes a target of 50.8 mm. A value that overflows to infinity
        // is marked as an error, not applied.
        var target = InInches ? number * 25.4 : number;
        if (!double.IsFinite(target))
        {
            _inputs[axis].EvaluationError = true;
            return;
        }

        try
        {
            // The draft is cleared when the move succeeds, or when the target already equals the
            // shown value within 1E-10. A failed move to a different value keeps the draft.
            if (_selection.TrySetCenter(
                _document,
                _controller.Selection.SelectedEntities,
                (ModelToolbarSelection.Axis)axis,
                target) ||
                Math.Abs(target - _inputs[axis].Value * (InInches ? 25.4 : 1)) <= 1E-10)
            {
                _draft[axis] = null;
            }
        }
        catch (SurfaceMappingException exception)
        {
            // A surface mapping failure marks the box and reports the message, and the draft is
            // kept so the user can correct it.
            _inputs[axis].EvaluationError = true;
            Messages.Error(exception.Message);
            return;
        }

        // The refresh shows the position the model actually ended at after the move.
        Refresh();
    }
}
