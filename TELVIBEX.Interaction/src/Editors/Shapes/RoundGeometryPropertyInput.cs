/*
 * Shows and edits the center and the two radii of a round 2D shape, converting between model
 * millimetres and the workspace ruler unit. Attach links the control to a shape and its panels and
 * fills the boxes. Edits are tracked per box, and the equal-radius toggle mirrors the X radius
 * into Y. Enter or the body panel's apply calls Apply, which runs TryPrepare to build a deferred
 * edit. That edit re-checks at apply time that the shape, inputs, unit and geometry have not
 * changed since preparation. Detach must run before the control is reused.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Editors.Topology;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Occt;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;
using static TELVIBEX.Core.Workspace;

namespace TELVIBEX.Interaction.Editors.Shapes;

public partial class RoundGeometryPropertyInput : UserControl
{
    private PropertyPanel? _page;
    private BodyPropertyPanel? _bodyPage;
    private Shape2D? _shape;
    private TELVIBEX.Core.Workspace? _workspace;
    private ValueEditBox[] _inputs = Array.Empty<ValueEditBox>();
    /// <summary>
    /// Boxes the user has typed into; Refresh leaves their text alone and Pending returns null for
    /// any box not in this set.
    /// </summary>
    private readonly HashSet<ValueEditBox> _dirty = new();
    /// <summary>
    /// Null means the equal flag follows the geometry; it is set only when the user flips the
    /// toggle.
    /// </summary>
    private bool? _equal;
    /// <summary>
    /// Y radius text saved when equal is switched on, so switching it off can restore it.
    /// </summary>
    private string? _independentYText;
    /// <summary>
    /// Unit in force at the first edit, so typed numbers are converted with the unit they were
    /// entered in even if the ruler unit changes later.
    /// </summary>
    private RulerUnits? _entryUnit;
    /// <summary>
    /// _refreshing stops the change handlers from reacting to text set by code; _applying is held
    /// by Scope while an edit is applied.
    /// </summary>
    private bool _refreshing, _applying;
    /// <summary>
    /// Bumped on every edit and on detach; a prepared edit compares it to notice later typing.
    /// </summary>
    private long _revision;

    public RoundGeometryPropertyInput()
    {
        InitializeComponent();
    }

    internal void Attach(PropertyPanel page, BodyPropertyPanel bodyPage, Shape2D shape)
    {
        _page = page;
        _bodyPage = bodyPage;
        _shape = shape;
        _workspace = InteractiveContext.Current?.Workspace;
        // The order matters: indices 0 to 3 are used by Refresh's values array and by Pending.
        _inputs = new[] { CenterXInput, CenterYInput, RadiusXInput, RadiusYInput };
        bodyPage.CurveTransformGroup.EnableCurveDraft(shape.Body, shape, _workspace);
        bodyPage.PreparedApply = Apply;
        // Filling the boxes before subscribing to TextChanged keeps the initial values from being
        // marked dirty.
        Refresh();
        foreach (var input in _inputs) input.TextChanged += Edited;
        EqualRadiusToggle.Checked += EqualChanged;
        EqualRadiusToggle.Unchecked += EqualChanged;
        // Passing true also delivers Enter presses that a child control already marked handled.
        page.AddHandler(Keyboard.PreviewKeyDownEvent, new KeyEventHandler(KeyDown), true);
    }

    internal void Detach()
    {
        foreach (var input in _inputs) input.TextChanged -= Edited;
        EqualRadiusToggle.Checked -= EqualChanged;
        EqualRadiusToggle.Unchecked -= EqualChanged;
        // A new delegate for the same instance method compares equal, so this removes the handler
        // added in Attach.
        _page?.RemoveHandler(Keyboard.PreviewKeyDownEvent, new KeyEventHandler(KeyDown));
        if (_bodyPage is not null)
        {
            _bodyPage.PreparedApply = null;
            _bodyPage.CurveTransformGroup.DisableCurveDraft();
        }

        _shape = null;
        _bodyPage = null;
        _page = null;
        _workspace = null;
        // Makes the Source check of any edit prepared earlier fail.
        _revision++;
        _dirty.Clear();
        _equal = null;
        _entryUnit = null;
        _independentYText = null;
    }

    private void Mark()
    {
        _revision++;
        // ??= keeps the unit of the first edit until the state is cleared.
        _entryUnit ??= _workspace?.RulerUnit;
    }

    private void Edited(object? sender, TextChangedEventArgs e)
    {
        if (_refreshing || _shape is null) return;
        var input = (ValueEditBox)sender!;
        _dirty.Add(input);
        Mark();
        // While equal is on, Y copies X under the _refreshing guard, so Y is not marked dirty;
        // Pending only reads Y when equal is off.
        if (input == RadiusXInput && EqualRadiusToggle.IsChecked == true)
        {
            _refreshing = true;
            try { RadiusYInput.Text = input.Text; }
            finally { _refreshing = false; }
        }
    }

    private void EqualChanged(object? sender, RoutedEventArgs e)
    {
        if (_refreshing || _shape is null) return;
        _equal = EqualRadiusToggle.IsChecked == true;
        Mark();
        RadiusYInput.IsEnabled = !_equal.Value;
        _refreshing = true;
        try
        {
            if (_equal.Value)
            {
                _independentYText = RadiusYInput.Text;
                RadiusYInput.Text = RadiusXInput.Text;
            }
            else if (_independentYText is not null)
            {
                RadiusYInput.Text = _independentYText;
                _independentYText = null;
            }
        }
        finally { _refreshing = false; }
    }

    private void KeyDown(object? sender, KeyEventArgs e)
    {
        // Only Enter with keyboard focus inside one of the four boxes triggers an apply.
        if (e.Key != Key.Enter || !_inputs.Any(input => input.IsKeyboardFocusWithin)) return;
        e.Handled = true;
        Apply();
    }

    internal void Refresh()
    {
        // An empty _inputs means Attach has not run yet.
        if (_shape is null || _refreshing || _applying || _inputs.Length == 0) return;
        _refreshing = true;
        try
        {
            var geometry = RoundPrimitiveGeometry.Read(_shape);
            var unit = _entryUnit ?? _workspace?.RulerUnit ?? RulerUnits.Millimeter;
            // Model values are millimetres; in inches a radius of 50.8 is shown as 2.
            var factor = unit == RulerUnits.Inch ? 25.4 : 1.0;
            // The curve draft point is preferred; otherwise the local center is moved to world
            // space with the body transformation and only X and Y are kept.
            if (!_bodyPage!.CurveTransformGroup.TryReadCurveDraftPoint(
                geometry.Center, out var centerX, out var centerY))
            {
                var world = new Pnt(geometry.Center.X, geometry.Center.Y, 0).Transformed(
                    _shape.Body.GetTransformation());
                centerX = world.X;
                centerY = world.Y;
            }

            var values = new[]
            {
                centerX / factor, centerY / factor,
                geometry.RadiusX / factor, geometry.RadiusY / factor
            };
            for (var index = 0; index < _inputs.Length; index++)
                if (!_dirty.Contains(_inputs[index])) _inputs[index].Value = values[index];

            var equal = _equal ?? geometry.Equal;
            EqualRadiusToggle.IsChecked = equal;
            RadiusYInput.IsEnabled = !equal;
            // Y is copied from X only when the user forced equal or typed a new X; otherwise both
            // boxes already hold the geometry's values.
            if (equal && (_equal is true || _dirty.Contains(RadiusXInput)))
                RadiusYInput.Text = RadiusXInput.Text;

            var unitText = Tr.T(unit == RulerUnits.Inch ? "Common_Inch" : "Common_Millimeter");
            foreach (var label in new[] { CenterXUnit, CenterYUnit, RadiusXUnit, RadiusYUnit })
                label.Text = unitText;
        }
        finally { _refreshing = false; }
    }

    internal bool TryPrepare(out PreparedPropertyPageEdit? edit)
    {
        edit = null;
        var shape = _shape; var body = shape?.Body; var owner = body?.Model; var context = InteractiveContext.Current;
        var workspace = _workspace; var group = _bodyPage?.CurveTransformGroup;
        // Gives up before any work if state is stale, the layer is locked, modify permission is
        // missing or no curve draft can be captured.
        if (_applying || !Valid() || group is null || (body!.Layer?.IsLocked ?? false)
            || !UserAccessRuntime.HasPermission(UserPermission.Modify)
            || !group.TryCaptureCurveDraft(out var transform)) return false;
        var revision = _revision;
        // A snapshot of each box's text and value, which Source compares against at apply time.
        var raw = _inputs.Select(i => (i, i.Text, i.Value)).ToArray();
        var unit = workspace!.RulerUnit;
        var state = RoundPrimitiveGeometry.Read(shape!);
        try
        {
            // When equal is in effect, Y is passed as null so the X radius drives both; Pending
            // returns null for boxes not edited, leaving those values as they are.
            var next = state.WithRadii(
                Pending(2), _equal ?? state.Equal ? null : Pending(3), _equal);
            var parts = transform.PrepareParts(owner!, null, null, null, null, Pending(0), Pending(1), null, next, null);
            // Re-checked at apply time; any change to inputs, unit, draft transform, lock,
            // permission or geometry makes the prepared edit stale.
            bool current() => Valid() && Source() && workspace!.RulerUnit == unit && transform.IsCurrent &&
                body.Layer?.IsLocked != true && UserAccessRuntime.HasPermission(UserPermission.Modify)
                && RoundPrimitiveGeometry.Read(shape) == state;
            if (!current()) return false;
            // After a successful apply the draft is accepted; if the user typed since preparing,
            // their pending state is kept, otherwise it is cleared and the bound values are
            // reloaded.
            edit = new PreparedPropertyPageEdit(
                _page!, owner!, parts, current, () => new Scope(this, transform), () =>
                {
                    if (!Valid()) return;
                    transform.Accept();
                    if (revision != _revision) return;
                    _dirty.Clear(); _equal = null; _entryUnit = null; _independentYText = null;
                    _refreshing = true;
                    try
                    { foreach (var input in _inputs) input.GetBindingExpression(ValueEditBox.ValueProperty)?.UpdateTarget(); }
                    finally { _refreshing = false; }
                });
            return true;
        }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }

        // Confirms that the attached shape, body, document and workspace are the same objects as
        // at preparation and that the shape is still found in the model.
        bool Valid() => shape is not null && body is not null && owner is not null && workspace is not null
            && ReferenceEquals(shape, _shape) && ReferenceEquals(context, InteractiveContext.Current)
            && ReferenceEquals(context!.Document, owner) && ReferenceEquals(context.Workspace, workspace)
            && ReferenceEquals(owner.FindInstance(shape.Guid), shape) && ReferenceEquals(shape.Body, body)
            && PropertyPageApplyAllState.IsDirectOrSelectedChild(shape);
        bool Source() => _revision == revision && raw.All(i => i.i.Text == i.Text && i.i.Value.Equals(i.Value));
        // An unparsable or non-finite entry throws, and the catch below turns that into a false
        // result; 2 typed in inches becomes 50.8.
        double? Pending(int index)
        {
            if (!_dirty.Contains(_inputs[index])) return null;
            if (!_inputs[index].TryGetPendingValue(out var value) || !double.IsFinite(value))
                throw new ArgumentException("Invalid numeric draft.");
            return value * ((_entryUnit ?? unit) == RulerUnits.Inch ? 25.4 : 1.0);
        }
    }

    /// <summary>
    /// Blocked results are returned in order: unsupported proxy, unsupported draft, then an invalid
    /// edit or one for another model.
    /// </summary>
    internal PropertyPageApplyAllState Capture(Model owner)
    {
        var group = _bodyPage?.CurveTransformGroup;
        if (group is null || !PropertyPageApplyAllState.IsDirectOrSelectedChild(_shape))
            return PropertyPageApplyAllState.Blocked(_page, "PropertyApplyAll_UnsupportedProxy");
        if (!group.TryCaptureApplyAllCurveRemainder(out var remainder, out var reason))
            return PropertyPageApplyAllState.Blocked(_page, "PropertyApplyAll_UnsupportedDraft", reason);
        if (!TryPrepare(out var edit) || edit!.Owner != owner)
            return PropertyPageApplyAllState.Blocked(_page, "PropertyApplyAll_Invalid");
        return PropertyPageApplyAllState.Ready(
            edit, () => remainder.IsCurrent, _page, _bodyPage, group);
    }

    /// <summary>
    /// Mapping and projection errors show their own message; a false TryPrepare or an argument or
    /// state error falls through to the generic warning.
    /// </summary>
    internal PreparedBodyApplyResult Apply()
    {
        try
        {
            if (TryPrepare(out var edit))
            {
                PreparedPropertyPageEdit.Apply(new[] { edit! });
                return PreparedBodyApplyResult.Applied;
            }
        }
        catch (OperationCanceledException) { return PreparedBodyApplyResult.Rejected; }
        catch (TELVIBEX.Core.Auxiliary.SurfaceMappingException ex)
        {
            OperatorErrorText.RecordDiagnostic(ex.ToString());
            Messages.Warning(OperatorErrorText.ForDisplay(ex.Message));
            return PreparedBodyApplyResult.Rejected;
        }
        catch (Core.CylinderProjectionValidationException ex)
        {
            OperatorErrorText.RecordDiagnostic(ex.ToString());
            Messages.Warning(ex.UserMessage);
            return PreparedBodyApplyResult.Rejected;
        }
        catch (ArgumentException) { }
        catch (InvalidOperationException) { }

        Messages.Warning(Tr.T("PropertyApplyAll_Invalid"));
        return PreparedBodyApplyResult.Rejected;
    }

    /// <summary>
    /// Holds _applying for the length of the transform scope so Refresh is suppressed; if Begin
    /// throws, the flag is reset before rethrowing.
    /// </summary>
    private sealed class Scope : IDisposable
    {
        private readonly RoundGeometryPropertyInput _page;
        private readonly IDisposable _nested;
        internal Scope(RoundGeometryPropertyInput page, TransformablePropertyGroup.CurveTransformCapture transform)
        {
            _page = page;
            _page._applying = true;
            try { _nested = transform.Begin(); }
            catch { _page._applying = false; throw; }
        }

        public void Dispose()
        {
            try { _nested.Dispose(); }
            finally { _page._applying = false; _page.Refresh(); }
        }
    }
}
