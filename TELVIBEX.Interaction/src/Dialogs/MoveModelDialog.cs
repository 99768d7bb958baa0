/*
 * Moves the single selected 3D model body by a typed target, either an absolute centre point or a
 * relative offset, or by snapping its bounding box against Z = 0 or onto the origin. A session
 * object captures the body and its starting pose. It keeps one live session per body and watches
 * body edits, entity removal, layer interactivity and permission changes. Any of these invalidates
 * the session on the dispatcher thread, which disposes it and closes the dialog. Every move goes
 * through the session's Apply, which records undo steps. Afterwards the dialog recomputes the
 * bounding-box centre and resets its input fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using TELVIBEX.Presentation;

namespace TELVIBEX.Interaction.Dialogs;

/// <summary>
/// Holds static event subscriptions from construction until Dispose, so every session must be
/// disposed; the dialog does this in OnClosed.
/// </summary>
internal sealed class ModelTransformDialogSession : IDisposable {
    /// <summary>
    /// Keyed weakly by body, with a weak reference to the session, so the table keeps neither
    /// object alive; only the newest session for a body stays registered.
    /// </summary>
    private static readonly ConditionalWeakTable<Body, WeakReference<ModelTransformDialogSession>> Sessions = new();

    private readonly WorkspaceController _workspace;
    private readonly Model _document;
    private readonly UndoHandler _undo;
    private readonly TransformPreview _preview = new();
    private readonly System.Windows.Threading.Dispatcher _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
    private bool _disposed;
    /// <summary>
    /// Set while Apply writes the body, so BodyChanged ignores the session's own edits instead of
    /// invalidating itself.
    /// </summary>
    private bool _writing;
    internal Body Body { get; }
    internal Pnt OriginalPosition { get; private set; }
    internal Quaternion OriginalRotation { get; private set; }
    internal Trsf? PreviewTransform { get; private set; }
    internal event Action? Invalidated;

    /// <summary>
    /// Returns null unless the first selected entity is a Body that its Model contains and that
    /// resolves by Guid to the same instance.
    /// </summary>
    internal static ModelTransformDialogSession? CaptureSelection() {
        var workspace = InteractiveContext.Current?.WorkspaceController;
        var body = workspace?.Selection?.SelectedEntities.FirstOrDefault() as Body;
        var document = body?.Model;
        return document is null || !document.Contains(body) || document.FindInstance(body!.Guid) != body
            ? null
            : new ModelTransformDialogSession(workspace!, document, body);
    }

    /// <summary>
    /// An older live session for the same body is invalidated first, which closes its dialog.
    /// Remove precedes Add because ConditionalWeakTable.Add throws when the key already exists.
    /// </summary>
    private ModelTransformDialogSession(WorkspaceController workspace, Model document, Body body) {
        if (Sessions.TryGetValue(body, out var existing) && existing.TryGetTarget(out var previous))
            previous.Invalidate();
        Sessions.Remove(body);
        Sessions.Add(body, new(this));
        _workspace = workspace; _document = document; _undo = document.UndoHandler; Body = body;
        OriginalPosition = body.Position; OriginalRotation = body.Rotation;
        body.PropertyChanged += BodyChanged;
        Entity.EntityRemoved += EntityRemoved;
        Layer.InteractivityChanged += LayerChanged;
        UserAccessRuntime.Changed += AccessChanged;
    }

    /// <summary>
    /// Rechecked before each preview or move, because the workspace, model, permissions or layer
    /// lock can change while the dialog is open.
    /// </summary>
    internal bool IsAvailable => !_disposed && _workspace?.IsDisposed == false && Body.Model == _document
        && _document.Contains(Body) && _document.FindInstance(Body.Guid) == Body
        && _document.Workspaces.Contains(_workspace.Workspace)
        && UserAccessRuntime.HasPermission(UserPermission.EditObject)
        && Body.Layer?.IsLocked != true;

    /// <summary>
    /// delta = target pose × inverse(original pose), so it maps the recorded pose onto the
    /// requested one. For example, original (10,0,0) to target (12,0,0) with the same rotation
    /// gives a translation of (2,0,0). A rotation change previews only this body; a pure
    /// translation also previews the expanded relief targets.
    /// </summary>
    internal bool Preview(Pnt position, Quaternion rotation) {
        if (!IsAvailable || !IsFinite(position) || !IsFinite(rotation)) return false;
        var delta = new Trsf(rotation, position.ToVec()).Multiplied(new Trsf(OriginalRotation, OriginalPosition.ToVec()).Inverted());
        var targets = !rotation.IsEqual(OriginalRotation) ? [Body] : TransformUtils.ExpandReliefTranslationTargets([Body], out _).OfType<Body>();
        // Restoring first keeps successive previews from stacking on top of each other.
        _preview.Restore(_workspace);
        foreach (var body in targets.Where(b => b.IsVisible && (b.Layer?.IsVisible ?? true)))
            _preview.Apply(_workspace.VisualObjects.Get(body, true), delta);
        PreviewTransform = delta;
        _workspace.Invalidate(false, false);
        return true;
    }

    /// <summary>
    /// Returns true with no edit when position (tolerance 1e-12) and rotation are both unchanged.
    /// Any pending checkpoint is committed first, so earlier edits stay a separate undo step.
    /// </summary>
    internal bool Apply(Pnt position, Quaternion rotation) {
        if (!IsAvailable || !IsFinite(position) || !IsFinite(rotation)) return false;
        CancelPreview();
        var keepInView = !Body.Position.IsEqual(position, 1e-12);
        if (!keepInView && Body.Rotation.IsEqual(rotation)) return true;
        if (_undo.CreatePendingCheckpoint() != 0) _undo.Commit();
        _writing = true;
        try {
            // For a pure translation the relief-stock path is tried first. If it takes the move
            // but reports nothing translated, Apply fails. If it declines, the direct assignment
            // below runs.
            if (Body.Rotation.IsEqual(rotation) && TransformUtils.TryTranslateReliefStock([Body], new(Body.Position, position), out var translated)) {
                if (!translated) return false;
            } else {
                Body.Position = position; Body.Rotation = rotation; _undo.Commit();
            }
            // Rebases the recorded pose so later preview deltas start from the new position.
            OriginalPosition = Body.Position; OriginalRotation = Body.Rotation;
            if (keepInView) _workspace.ActiveViewControlller?.KeepReliefModelInViewAfterMove(Body);
            _workspace.Invalidate(false, false);
            return true;
        } finally { _writing = false; }
    }

    internal void CancelPreview() {
        _preview.Restore(_workspace);
        PreviewTransform = null;
        // Skips the redraw once the workspace is disposed.
        if (!_workspace?.IsDisposed ?? false) _workspace.Invalidate(false, false);
    }

    private void BodyChanged(object? sender, PropertyChangedEventArgs e) {
        if (!_writing && e.PropertyName is nameof(Body.Position) or nameof(Body.Rotation) or nameof(Body.Shape) or nameof(Body.IsVisible) or nameof(Body.LayerId))
            Invalidate();
    }
    private void LayerChanged(Layer layer) { if (Body.Layer == layer && (layer.IsLocked || !layer.IsVisible)) Invalidate(); }
    private void AccessChanged(object? sender, EventArgs e) { if (!UserAccessRuntime.HasPermission(UserPermission.EditObject)) Invalidate(); }
    private void EntityRemoved(Entity entity) { if (entity == Body) Invalidate(); }
    /// <summary>
    /// Marshals to the dispatcher captured at construction. It disposes before raising Invalidated,
    /// so handlers see a finished session, and repeated calls do nothing.
    /// </summary>
    private void Invalidate() {
        if (!_dispatcher.CheckAccess()) { _dispatcher.BeginInvoke(Invalidate); return; }
        if (_disposed) return; Dispose(); Invalidated?.Invoke();
    }
    public void Dispose() {
        if (_disposed) return; _disposed = true; CancelPreview();
        Body.PropertyChanged -= BodyChanged; Entity.EntityRemoved -= EntityRemoved;
        Layer.InteractivityChanged -= LayerChanged; UserAccessRuntime.Changed -= AccessChanged;
        // The entry is removed only while it still points to this session, so a newer session for
        // the same body stays registered.
        if (Sessions.TryGetValue(Body, out var weak) && weak.TryGetTarget(out var current) && ReferenceEquals(current, this)) Sessions.Remove(Body);
    }
    /// <summary>
    /// Guards against NaN or infinite coordinates reaching the transform.
    /// </summary>
    private static bool IsFinite(Pnt p) => double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z);
    private static bool IsFinite(Quaternion q) => double.IsFinite(q.X) && double.IsFinite(q.Y) && double.IsFinite(q.Z) && double.IsFinite(q.W);
}

public partial class MoveModelDialog : Dialog, INotifyPropertyChanged
{
    private double _TargetX;
    private double _TargetY;
    private double _TargetZ;
    private bool _IsRelative;
    private readonly Body? _TargetBody;
    private readonly ModelTransformDialogSession? _Session;
    /// <summary>
    /// World bounding-box centre of the body; valid only while _IsInitialized is true.
    /// </summary>
    private Pnt _CurrentCenter;
    private bool _IsInitialized;

    public double TargetX
    {
        get => _TargetX;
        // Changes under 1e-9 are ignored, so rounding noise from the editors raises no change
        // notification.
        set { if (Math.Abs(_TargetX - value) > 1e-9) { _TargetX = value; OnPropertyChanged(); } }
    }

    public double TargetY
    {
        get => _TargetY;
        set { if (Math.Abs(_TargetY - value) > 1e-9) { _TargetY = value; OnPropertyChanged(); } }
    }

    public double TargetZ
    {
        get => _TargetZ;
        set { if (Math.Abs(_TargetZ - value) > 1e-9) { _TargetZ = value; OnPropertyChanged(); } }
    }

    public bool IsRelative
    {
        get => _IsRelative;
        set
        {
            if (_IsRelative != value)
            {
                _IsRelative = value;
                OnPropertyChanged();
                // Switching mode rewrites the fields: zeros for relative, the current centre for
                // absolute.
                _ResetTargetsForMode();
            }
        }
    }

    /// <summary>
    /// Requires exactly one selected 3D model body in the active workspace's model, no running tool
    /// and an unlocked layer.
    /// </summary>
    internal static bool CanMoveSelectedModel()
    {
        var workspace = InteractiveContext.Current?.WorkspaceController;
        return workspace is not null && !workspace.IsDisposed && workspace.CurrentTool is null
            && workspace.Selection.SelectedEntities.Count == 1
            && workspace.Selection.SelectedEntities[0] is Body body
            && VisualShape.Is3DModelShape(body.Shape) && body.Model == workspace.Workspace.Model
            && body.Model?.Contains(body) == true && body.Layer?.IsLocked != true;
    }

    public MoveModelDialog() : base(null)
    {
        InitializeComponent();
        // The session is created only when the selection qualifies; otherwise every action button
        // stays disabled through _RefreshTarget.
        _Session = CanMoveSelectedModel() ? ModelTransformDialogSession.CaptureSelection() : null;
        _TargetBody = _Session?.Body;
        if (_TargetBody is not null)
            Title = $"{Title} — {_TargetBody.Name}";
        // Invalidation of the session, for example by deletion, a layer lock or lost permission,
        // closes the dialog.
        if (_Session is not null) _Session.Invalidated += Close;

        _RefreshTarget();
    }

    private void _RefreshTarget()
    {
        _IsInitialized = _TryGetCenter(out _CurrentCenter);
        bool enabled = _IsInitialized;
        // All action buttons follow whether a centre could be computed.
        BtnApply.IsEnabled = BtnAboveZ.IsEnabled = BtnCenterZ.IsEnabled = BtnBelowZ.IsEnabled = BtnCenterModel.IsEnabled = enabled;
        if (!enabled)
        {
            CenterPointText.Text = string.Empty;
            return;
        }

        CenterPointText.Text = $"( {_CurrentCenter.X:F6} , {_CurrentCenter.Y:F6} , {_CurrentCenter.Z:F6} )";
        _ResetTargetsForMode();
    }

    /// <summary>
    /// Midpoint of the box corners: min (0,0,-5) and max (10,4,5) give (5,2,0).
    /// </summary>
    private bool _TryGetCenter(out Pnt center)
    {
        center = Pnt.Origin;
        if (!_TryGetCurrentBounds(out var box)) return false;
        using (box)
        {
            var min = box.CornerMin();
            var max = box.CornerMax();
            center = new Pnt((min.X + max.X) * 0.5, (min.Y + max.Y) * 0.5, (min.Z + max.Z) * 0.5);
        }
        return true;
    }

    /// <summary>
    /// Uses the lightweight world box first and falls back to a box built from the transformed
    /// BRep. A void box counts as failure. On success the caller owns the box and must dispose it.
    /// </summary>
    private bool _TryGetCurrentBounds(out Bnd_Box? box)
    {
        box = null;
        if (_Session?.IsAvailable != true) return false;
        if (TELVIBEX.Interaction.Utilities.LightweightBoundsHelper.TryGetWorldBox(_TargetBody, out box) && box is not null && !box.IsVoid()) return true;
        box?.Dispose();
        box = null;

        var shape = _TargetBody.Shape?.GetTransformedBRep();
        if (shape is null || shape.IsNull()) return false;
        box = new Bnd_Box();
        BRepBndLib.Add(shape, box);
        if (box.IsVoid())
        {
            box.Dispose();
            box = null;
            return false;
        }
        return true;
    }

    private void _ResetTargetsForMode()
    {
        if (!_IsInitialized) return;
        if (IsRelative)
        {
            TargetX = 0.0;
            TargetY = 0.0;
            TargetZ = 0.0;
        }
        else
        {
            TargetX = _CurrentCenter.X;
            TargetY = _CurrentCenter.Y;
            TargetZ = _CurrentCenter.Z;
        }
    }

    /// <summary>
    /// Shifts by -min.Z so the bottom lands on Z = 0: min.Z = -3 moves the model by +3.
    /// </summary>
    private void MoveAboveZ_Click(object sender, RoutedEventArgs e) => _PlaceZ((min, max) => min.Z);

    private void CenterZ_Click(object sender, RoutedEventArgs e) => _PlaceZ((min, max) => (min.Z + max.Z) * 0.5);

    /// <summary>
    /// Shifts by -max.Z so the top lands on Z = 0 and the model sits below it.
    /// </summary>
    private void MoveBelowZ_Click(object sender, RoutedEventArgs e) => _PlaceZ((min, max) => max.Z);

    /// <summary>
    /// Always a relative move along Z only, derived from the bounds at the moment of the click.
    /// </summary>
    private void _PlaceZ(Func<Pnt, Pnt, double> anchor)
    {
        if (!_TryGetCurrentBounds(out var box)) return;
        using (box)
            _ApplyMove(0.0, 0.0, -anchor(box.CornerMin(), box.CornerMax()), relative: true);
        _RefreshTarget();
    }

    /// <summary>
    /// An absolute target of (0,0,0) moves the bounding-box centre onto the origin.
    /// </summary>
    private void CenterModel_Click(object sender, RoutedEventArgs e)
    {
        _ApplyMove(0.0, 0.0, 0.0, relative: false);
        _RefreshTarget();
    }

    private void ApplyButton_Click(object sender, RoutedEventArgs e)
    {
        // Stops at the first editor whose pending text won't commit, and selects it for
        // correction.
        foreach (var editor in new[] { TbTargetX, TbTargetY, TbTargetZ })
            if (!editor.TryCommitPendingText())
            {
                editor.Focus(); editor.SelectAll(); return;
            }
        _ApplyMove(TbTargetX.Value, TbTargetY.Value, TbTargetZ.Value, IsRelative);
        _RefreshTarget();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// An absolute target becomes an offset from the current centre: centre (5,2,0) with target
    /// (0,0,0) gives delta (-5,-2,0). Offsets shorter than 1e-6 (squared length under 1e-12) are
    /// ignored. Rotation is passed unchanged, so Apply takes its translation path.
    /// </summary>
    private void _ApplyMove(double x, double y, double z, bool relative)
    {
        if (_Session?.IsAvailable != true || !double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(z)) return;
        Vec delta = new Vec(x, y, z);
        if (!relative)
        {
            if (!_TryGetCenter(out var center)) return;
            delta = new Vec(x - center.X, y - center.Y, z - center.Z);
        }

        if (delta.SquareMagnitude() < 1e-12) return;
        _Session.Apply(_TargetBody!.Position.Translated(delta), _TargetBody.Rotation);
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Escape closes the dialog before any child control sees the key.
        if (e.Key == Key.Escape) { Close(); e.Handled = true; return; }
        base.OnPreviewKeyDown(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Unhooks Close before disposing, which releases the session's static subscriptions and
        // its table entry.
        if (_Session is not null) { _Session.Invalidated -= Close; _Session.Dispose(); }
        base.OnClosed(e);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
