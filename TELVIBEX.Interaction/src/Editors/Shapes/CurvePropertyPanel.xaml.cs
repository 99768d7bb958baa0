/*
 * Edits Bezier, path and polyline shapes in a property panel. For polylines it shows stroke width
 * and expansion, commits each change to the model's undo handler at once, and can start a tool
 * that extends the line. For Bezier and path curves it keeps a pending closed state as a draft in
 * _ClosedPending, _Edited and _ClosedDraftVersion. That draft is applied either as a prepared edit
 * together with the embedded body's curve transform draft, or by writing the curve's closure
 * directly. _EditLifetime and _CanApply let deferred closures detect that the page was rebound or
 * cleaned up and then do nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Editors.Topology;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes
{
	public partial class CurvePropertyPanel : PropertyPanel, IPropertyTopologyDraftPage
	{
		/// <summary>
		/// Workspace captured for polylines only; it supplies the ruler unit and is part of the
		/// ownership check, and it is cleared on cleanup.
		/// </summary>
		private Workspace _OwnerWorkspace;
		/// <summary>
		/// Incremented by both Initialize and Cleanup, so a closure that captured an older value
		/// sees the mismatch and skips its work.
		/// </summary>
		private int _EditLifetime;
		/// <summary>
		/// True while this page writes closure or transform changes, so change notifications from
		/// its own writes do not reload the draft and new applies are refused.
		/// </summary>
		private bool _Applying;
		/// <summary>
		/// Context current at Initialize; _CanApply fails once another context becomes current.
		/// </summary>
		private InteractiveContext _Context;
		/// <summary>
		/// Pending closed state; null means unknown or mixed.
		/// </summary>
		private bool? _ClosedPending;
		private Model _Owner;
		private Body _Body;
		/// <summary>
		/// True only when the pending closed value is non-null and differs from the curve's actual
		/// state.
		/// </summary>
		private bool _Edited;
		/// <summary>
		/// Incremented on every real change to ClosedPending, so an accept can tell whether the
		/// user changed the draft after it was captured.
		/// </summary>
		private long _ClosedDraftVersion;
		/// <summary>
		/// Pairs an expansion mode with its localized label for the expansion selector.
		/// </summary>
		public sealed class StrokeExpansionOption
		{
			public StrokeExpansionOption(StrokeExpansionMode value, string label)
			{
				Value = value;
				Label = label;
			}
			public StrokeExpansionMode Value { get; }
			public string Label { get; }
		}
		      /// <summary>
		      /// Disposes the transform scope first and the drafting scope second, reversing the
		      /// order of entry, and still disposes the drafting scope if the first disposal
		      /// throws.
		      /// </summary>
		      private sealed class CurveTransformGuard : IDisposable
		      {
		          private readonly IDisposable _Curve;
		          private readonly IDisposable _Transform;
		          internal CurveTransformGuard(IDisposable curve, IDisposable transform)
		          { _Curve = curve; _Transform = transform; }
		          public void Dispose()
		          { try { _Transform.Dispose(); } finally { _Curve.Dispose(); } }
		      }
		/// <summary>
		/// Built once per panel, with labels translated at construction.
		/// </summary>
		public IReadOnlyList<StrokeExpansionOption> StrokeExpansionOptions { get; } = new[]
		{
			new StrokeExpansionOption(StrokeExpansionMode.BothSides, Tr.T("Polyline_StrokeBothSides")),
			new StrokeExpansionOption(StrokeExpansionMode.Outward, Tr.T("Polyline_StrokeOutward")),
			new StrokeExpansionOption(StrokeExpansionMode.Inward, Tr.T("Polyline_StrokeInward"))
		};
		/// <summary>
		/// Reports whether this page can take part in an apply-all over the owner model. Polylines
		/// use the stroke check. A preparable curve draft gives a Ready state with a prepared edit.
		/// An unprepared closure edit, stale binding or blocked child gives Blocked. Otherwise it
		/// returns a Clean state that re-validates a snapshot before use.
		/// </summary>
		internal PropertyPageApplyAllState CaptureApplyAll(Model owner)
		{
		    if (SupportsStrokeWidth) return CaptureStrokeApplyAll(owner);
		    if (!PropertyPageApplyAllState.IsDirectOrSelectedChild(Curve))
		        return PropertyPageApplyAllState.Blocked(this,
		            "PropertyApplyAll_UnsupportedProxy");
		    // The page must still be bound to the same curve, body and context, must not be
		    // applying, and must belong to the model being applied.
		    if (!(_CanApply() && !_Applying && ReferenceEquals(_Owner, owner))) return PropertyPageApplyAllState.Blocked(this, "PropertyApplyAll_Stale");
		    var group = EmbeddedBody.CurveTransformGroup;
		    if (group.CanPrepareCurveDraft)
		    {
		        // Any curve-draft input that apply-all cannot carry blocks the whole operation and
		        // reports its class.
		        if (!group.TryCaptureApplyAllCurveRemainder(
		            out var remainder, out var remainderClass))
		            return PropertyPageApplyAllState.Blocked(this,
		                "PropertyApplyAll_UnsupportedDraft", remainderClass);
		        if (!TryPrepareObjectEdit(out var edit))
		            return PropertyPageApplyAllState.Blocked(this,
		                "PropertyApplyAll_Invalid");
		        return PropertyPageApplyAllState.Ready(edit,
		            () => remainder.IsCurrent &&
		                PropertyPageApplyAllState.IsDirectOrSelectedChild(Curve),
		            this, EmbeddedBody, group);
		    }
		    // A closure toggle that cannot go through the prepared path cannot be applied here, so
		    // it blocks under the "Closed" class.
		    if (_Edited) return PropertyPageApplyAllState.Blocked(this,
		        "PropertyApplyAll_UnsupportedDraft", "Closed");
		    var child = EmbeddedBody.CaptureApplyAllClean(owner);
		    if (child.Kind == PropertyPageApplyAllKind.Blocked)
		        return PropertyPageApplyAllState.BlockedChild(this, child);
		    // Snapshot for the Clean check: toggling the closure, rebinding the page or any change
		    // that makes the child stale marks the state stale. The covered list is this page
		    // followed by the child's covered objects.
		    int lifetime = _EditLifetime;
		    long version = _ClosedDraftVersion;
		    bool? closed = _ClosedPending;
		    return PropertyPageApplyAllState.Clean(this, owner, () =>
		        _CanApply() && lifetime == _EditLifetime &&
		        version == _ClosedDraftVersion &&
		        closed == _ClosedPending && !_Edited &&
		        child.IsCurrent && PropertyPageApplyAllState.IsDirectOrSelectedChild(Curve),
		        child.Begin, (new object[] { this }).Concat(child.Covered).ToArray());
		}
		/// <summary>
		/// Returns NotHandled when there is no prepared curve draft, or when the group cannot
		/// prepare one but the legacy draft validates, so the caller falls back to the legacy
		/// closure write. It returns Rejected on a locked layer, missing drawing permission or a
		/// stale binding. It also returns Rejected, after a warning, when preparing or applying
		/// throws ArgumentException or InvalidOperationException.
		/// </summary>
		private PreparedBodyApplyResult _TryPreparedApply()
		{
            var curveGroup = EmbeddedBody.CurveTransformGroup;
            if (!curveGroup.HasPreparedCurveDraft)
                return PreparedBodyApplyResult.NotHandled;
            if (_Applying || !_CanApply() || _Body?.Layer?.IsLocked == true ||
                !UserAccessRuntime.HasPermission(UserPermission.Drawing))
                return PreparedBodyApplyResult.Rejected;
            if (!curveGroup.CanPrepareCurveDraft)
            {
                if (curveGroup.ValidateLegacyCurveDraft())
                    return PreparedBodyApplyResult.NotHandled;
                Core.Messages.Warning(Tr.T("PolygonSize_InvalidInput"));
                return PreparedBodyApplyResult.Rejected;
            }
            try
            {
                // A failed preparation is turned into an exception so it reaches the same warning
                // as a failed apply.
                if (!TryPrepareObjectEdit(out var edit))
                    throw new InvalidOperationException();
                PreparedPropertyPageEdit.Apply(new[] { edit });
                return PreparedBodyApplyResult.Applied;
            }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
            Core.Messages.Warning(Tr.T("PolygonSize_InvalidInput"));
            return PreparedBodyApplyResult.Rejected;
		}
		/// <summary>
		/// Builds one prepared edit that carries the curve transform draft and, only when _Edited
		/// is set, the pending closed value. A null closure leaves the closed state untouched. It
		/// captures the binding and draft values now, so later checks compare against the state the
		/// edit was built from.
		/// </summary>
		private bool _TryPrepareCurveAndBody(
		    out PreparedPropertyPageEdit edit)
		{
		    edit = null;
		    var transformGroup = EmbeddedBody?.CurveTransformGroup;
		    if (_Applying || !_CanApply() || transformGroup is null ||
		        _Body?.Layer?.IsLocked == true ||
		        !UserAccessRuntime.HasPermission(UserPermission.Drawing) ||
		        !transformGroup.TryCaptureCurveDraft(out var transform))
		        return false;
		    var curve = Curve;
		    var owner = _Owner;
		    int lifetime = _EditLifetime;
		    long version = _ClosedDraftVersion;
		    var closed = _ClosedPending;
		    bool edited = _Edited;
		    try
		    {
		        var parts = transform.PrepareParts(
		            owner, edited ? closed : null,
		            null, null, null, null, null, null, null, null);
		        // Still the same page lifetime, curve and transform group, and still bound to the
		        // same model and context.
		        bool Bound() =>
		            lifetime == _EditLifetime &&
		            ReferenceEquals(Curve, curve) && _CanApply() &&
		            ReferenceEquals(EmbeddedBody.CurveTransformGroup, transformGroup);
		        // Also requires the closure draft and transform capture to be unchanged, the layer
		        // to be unlocked and drawing permission to be held.
		        bool Coherent() =>
		            Bound() &&
		            version == _ClosedDraftVersion &&
		            closed == _ClosedPending && edited == _Edited &&
		            transform.IsCurrent &&
		            _Body.Layer?.IsLocked != true &&
		            UserAccessRuntime.HasPermission(UserPermission.Drawing);
		        // Checked once before the edit is built; the same check is also passed to the edit
		        // as its validity test.
		        if (!Coherent()) return false;
		        edit = new PreparedPropertyPageEdit(this, owner, parts,
		            Coherent,
		            () => _EnterCurveTransform(transform, lifetime),
		            () =>
		            {
		                if (!Bound()) return;
		                _AcceptClosureDraft(version);
		                if (Bound()) transform.Accept();
		            });
		        return true;
		    }
		    catch (ArgumentException) { return false; }
		    catch (InvalidOperationException) { return false; }
		}
		/// <summary>
		/// Enters a drafting scope that sets _Applying but writes it only while the lifetime is
		/// unchanged, so a rebound page keeps its own flag. It then begins the transform. If Begin
		/// throws, the drafting scope is disposed before the exception propagates.
		/// </summary>
		private IDisposable _EnterCurveTransform(
		    TransformablePropertyGroup.CurveTransformCapture transform,
		    int lifetime)
		{
		    var drafting = PreparedPropertyPageEdit.Enter(
		        () => _Applying,
		        value => { if (lifetime == _EditLifetime) _Applying = value; });
		    try { return new CurveTransformGuard(drafting, transform.Begin()); }
		    catch { drafting.Dispose(); throw; }
		}
		public string WidthLabel => Tr.T("Polyline_StrokeWidth");
		public string WidthHint => Tr.T("Polyline_StrokeHint");
		public string ExpansionLabel => Tr.T("Polyline_StrokeExpansion");
		public string ExpansionHint => Tr.T("Polyline_StrokeExpansionHint");
		public string FillLabel => Tr.T("Polyline_FillSettings");
		public string StartLabel => Tr.T("Polyline_ContinueStart");
		public string EndLabel => Tr.T("Polyline_ContinueEnd");
		public string UnitLabel => Tr.T(_OwnerWorkspace?.RulerUnit == Workspace.RulerUnits.Inches ? "Common_Inch" : "Common_Millimeter");
		public bool CanContinue => StrokeLine?.CanContinue == true && IsCurrentOwner();
		/// <summary>
		/// Factor from display units to model units: 25.4 for inches, otherwise 1, shown as
		/// millimetres.
		/// </summary>
		private double UnitFactor => _OwnerWorkspace?.RulerUnit == Workspace.RulerUnits.Inches ? 25.4 : 1;
		/// <summary>
		/// The setter ignores undefined enum values and unchanged values. Each accepted change is
		/// committed as its own undo step.
		/// </summary>
		public StrokeExpansionMode StrokeExpansionDisplay
		{
		    get => StrokeLine?.StrokeExpansion ?? StrokeExpansionMode.BothSides;
		    set
		    {
		        if (!IsCurrentOwner() || !Enum.IsDefined(typeof(StrokeExpansionMode), value)) return;
		        var line = StrokeLine; if (line.StrokeExpansion == value) return;
		        line.StrokeExpansion = value;
		        line.Body.Model.UndoHandler.Commit();
		        RaisePropertyChanged(nameof(StrokeExpansionDisplay));
		    }
		}
		/// <summary>
		/// Display width is model width divided by UnitFactor. In inches, a model width of 12.7
		/// shows as 0.5, and typing 0.5 stores 12.7. Negative or non-finite input is ignored, as is
		/// a product that overflows to infinity.
		/// </summary>
		public double StrokeWidthDisplay
		{
		    get => (StrokeLine?.StrokeWidth ?? 0) / UnitFactor;
		    set
		    {
		        if (!IsCurrentOwner() || !double.IsFinite(value) || value < 0) return;
		        var line = StrokeLine; var model = line.Body.Model;
		        var width = value * UnitFactor; if (!double.IsFinite(width) || width == line.StrokeWidth) return;
		        line.StrokeWidth = width; model.UndoHandler.Commit();
		    }
		}
		/// <summary>
		/// Takes the workspace from the controller or the current context and subscribes to line
		/// and workspace changes. _CleanupStrokeProperties removes these subscriptions.
		/// </summary>
		private void _InitializeStrokeProperties()
		{
		    _OwnerWorkspace = WorkspaceController?.Workspace ?? InteractiveContext.Current?.Workspace;
		    StrokeLine.PropertyChanged += LineChanged;
		    if (_OwnerWorkspace != null) _OwnerWorkspace.PropertyChanged += WorkspaceChanged;
		}
		/// <summary>
		/// True only while the line is still its body's shape, the body is still in its model, and
		/// that model and the captured workspace are the current document and workspace.
		/// </summary>
		private bool IsCurrentOwner()
		{
		    var model = StrokeLine?.Body?.Model;
		    return model != null && ReferenceEquals(StrokeLine.Body.Shape, StrokeLine) &&
		        model.Contains(StrokeLine.Body) && ReferenceEquals(_OwnerWorkspace?.Model, model) &&
		        ReferenceEquals(InteractiveContext.Current?.Document, model) &&
		        ReferenceEquals(InteractiveContext.Current?.Workspace, _OwnerWorkspace);
		}
		/// <summary>
		/// Stroke edits commit immediately, so the only draft is unconfirmed text in the width box.
		/// That text must parse to within 0.000051 display units of the model width, or the page
		/// blocks. The Clean check re-verifies the captured line, workspace, width, expansion,
		/// unit, text and selector value.
		/// </summary>
		private PropertyPageApplyAllState CaptureStrokeApplyAll(Model owner)
		{
		    var line = StrokeLine; var workspace = _OwnerWorkspace; var text = StrokeWidthBox.Text;
		    var width = line?.StrokeWidth ?? 0; var expansion = line?.StrokeExpansion ?? StrokeExpansionMode.BothSides;
		    var factor = UnitFactor;
		    if (!Current()) return PropertyPageApplyAllState.Blocked(this, "PropertyApplyAll_Stale");
		    if (!StrokeWidthBox.TryGetPendingValue(out var immediate) ||
		        Math.Abs(immediate - width / factor) > 0.000051)
		        return PropertyPageApplyAllState.Blocked(this, "PropertyApplyAll_UnsupportedDraft");
		    return PropertyPageApplyAllState.Clean(this, owner, Current, null, Array.Empty<object>());
		    bool Current() => IsCurrentOwner() && ReferenceEquals(StrokeLine, line) && ReferenceEquals(line.Body.Model, owner) &&
		        ReferenceEquals(_OwnerWorkspace, workspace) && line.StrokeWidth == width &&
		        line.StrokeExpansion == expansion && UnitFactor == factor && StrokeWidthBox.Text == text &&
		        StrokeExpansionBox.SelectedValue is StrokeExpansionMode value && value == expansion;
		}
		/// <summary>
		/// Starts a polyline tool that extends this line from its start or end. It returns false
		/// when continuing is not allowed or no controller is found.
		/// </summary>
		public bool Continue(bool fromStart)
		{
		    if (!CanContinue) return false;
		    var controller = WorkspaceController ?? InteractiveContext.Current?.WorkspaceController;
		    var line = StrokeLine; if (controller == null) return false;
		    return controller.StartTool(new CreatePolyLineTool(line, fromStart));
		}
		private void ContinueStart_Click(object sender, RoutedEventArgs e) => Continue(true);
		private void ContinueEnd_Click(object sender, RoutedEventArgs e) => Continue(false);
		/// <summary>
		/// Maps line property names to the panel properties whose displayed values depend on them.
		/// </summary>
		private void LineChanged(object sender, PropertyChangedEventArgs e)
		{
		    if (e.PropertyName == nameof(PolyLine.StrokeWidth)) RaisePropertyChanged(nameof(StrokeWidthDisplay));
		    if (e.PropertyName == nameof(PolyLine.StrokeExpansion)) RaisePropertyChanged(nameof(StrokeExpansionDisplay));
		    if (e.PropertyName == nameof(PolyLine.Points)) RaisePropertyChanged(nameof(CanContinue));
		}
		/// <summary>
		/// A ruler unit change rescales the displayed width and changes the unit label.
		/// </summary>
		private void WorkspaceChanged(object sender, PropertyChangedEventArgs e)
		{
		    if (e.PropertyName != nameof(Workspace.RulerUnit)) return;
		    RaisePropertyChanged(nameof(StrokeWidthDisplay)); RaisePropertyChanged(nameof(UnitLabel));
		}
		private void _CleanupStrokeProperties()
		{
		    StrokeLine.PropertyChanged -= LineChanged;
		    if (_OwnerWorkspace != null) _OwnerWorkspace.PropertyChanged -= WorkspaceChanged;
		    _OwnerWorkspace = null;
		}
		/// <summary>
		/// Records the pending closed value with its edited flag under "Closed", plus the transform
		/// draft, keyed to the current curve and its engraving if it has one.
		/// </summary>
		PropertyTopologyDraft IPropertyTopologyDraftPage.CaptureTopologyDraft()
		{
		    var draft = new PropertyTopologyDraft(typeof(CurvePropertyPanel),
		        Curve, (Curve as IEngravable)?.Engraving);
		    draft.Add("Closed", _ClosedPending, _Edited);
		    EmbeddedBody.CurveTransformGroup.CaptureTopologyTransform(draft);
		    return draft;
		}
		void IPropertyTopologyDraftPage.RestoreTopologyDraft(
		    PropertyTopologyDraft draft)
		{
		    // Refuses a draft captured from another source or a page that is no longer bound.
		    if (!ReferenceEquals(draft.Source, Curve) || !_CanApply())
		        throw new InvalidOperationException(
		            "The replacement curve page has a different source.");
		    if (draft.Fields.TryGetValue("Closed", out var field))
		        ClosedPending = (bool?)field.Token;
		    EmbeddedBody.CurveTransformGroup.RestoreTopologyTransform(draft);
		}
		/// <summary>当前编辑的图形。</summary>
		public Shape2D Curve
		{
			get;
			private set;
		}
		private PolyLine StrokeLine => Curve as PolyLine;
		public bool SupportsStrokeWidth => StrokeLine != null;
		public bool SupportsCurveClosure => Curve is BezierCurve || Curve is PathCurve;
		/// <summary>Open display hint for BezierCurve and proven path geometry.</summary>
		public bool ShowCoincidentEndpointsHint
		{
			get => _ClosedPending == false &&
				((Curve is BezierCurve b && b.KeepsClosedGeometryWhenOpened) ||
				 (Curve is PathCurve p && p.KeepsClosedGeometryWhenOpened));
		}
		/// <summary>
		/// True for a path that has path data while ClosedPathState reports no single value.
		/// </summary>
		public bool IsMixedClosedState =>
			Curve is PathCurve path && path.HasPathData &&
			path.ClosedPathState == null;
		public bool ShowMixedClosureHint =>
			_ClosedPending == null && IsMixedClosedState;
		/// <summary>
		/// Actual closed state of the curve; null for polylines and other shapes.
		/// </summary>
		private static bool? _ClosedState(Shape2D curve) => curve switch
		{
			BezierCurve bezier => bezier.IsClosed,
			PathCurve path => path.ClosedPathState,
			_ => null
		};
		/// <summary>Pending closed state.</summary>
		public bool? ClosedPending
		{
			get => _ClosedPending;
			set
			{
				// Equal values return early, so the version moves only on real changes. For
				// example, on a closed curve, setting false bumps the version and sets _Edited;
				// setting true again bumps it again and clears _Edited.
				if (_ClosedPending == value) return;
				_ClosedDraftVersion++;
				_ClosedPending = value;
				_Edited = Curve != null && value != null && value != _ClosedState(Curve);
				RaisePropertyChanged(nameof(ClosedPending));
				RaisePropertyChanged(nameof(ShowCoincidentEndpointsHint));
				RaisePropertyChanged(nameof(ShowMixedClosureHint));
				RaisePropertyChanged(nameof(IsMixedClosedState));
			}
		}
		/// <summary>绑定图形对象。</summary>
		/// <param name="instance">当前编辑对象。</param>
		public override void Initialize(BaseObject instance)
		{
		    // The lifetime bump invalidates closures from any earlier binding. Shapes of other
		    // types leave Curve null.
		    _EditLifetime++;
			_Applying = false;
			Curve = instance is BezierCurve || instance is PathCurve || instance is PolyLine ?
			    (Shape2D)instance : null;
			_Body = Curve?.Body; _Owner = _Body?.Model; _Context = InteractiveContext.Current;
			if (SupportsStrokeWidth) _InitializeStrokeProperties();
			InitializeComponent();
			// Polylines stop here. Cleanup branches on SupportsStrokeWidth in the same way, so it
			// never unhooks what was not hooked.
			if (SupportsStrokeWidth) return;
			// handledEventsToo is true so Enter and Escape reach this handler even after a child
			// control handles them.
			AddHandler(Keyboard.KeyDownEvent, new KeyEventHandler(_KeyDown), true);
			if (Curve != null)
				Curve.PropertyChanged += _Curve_PropertyChanged;
			_LoadFromCurve();
			if (_Body != null) EmbeddedBody.Initialize(_Body);
			if (_Body != null) EmbeddedBody.CurveTransformGroup.EnableCurveDraft(
			    _Body, Curve, WorkspaceController?.Workspace);
			if (_Body != null)
			    EmbeddedBody.PreparedApply = _TryPreparedApply;
			EmbeddedBody.ApplyRequested += _EmbeddedBody_ApplyRequested;
			// The embedded body editor takes the place of a separate body panel.
			this.RemoveSiblingPanelOfType<BodyPropertyPanel>();
		}
		/// <summary>清理事件并释放页面引用。</summary>
		public override void Cleanup()
		{
			// Advances the lifetime before unhooking, so pending closures become no-ops.
			_EditLifetime++;
			if (SupportsStrokeWidth) { _CleanupStrokeProperties(); }
			else
			{
				if (Curve != null)
					Curve.PropertyChanged -= _Curve_PropertyChanged;
				if (EmbeddedBody != null)
				{
					EmbeddedBody.ApplyRequested -= _EmbeddedBody_ApplyRequested;
					EmbeddedBody.Cleanup();
				}
				// A new delegate over the same method and target compares equal, so this removes
				// the handler added in Initialize.
				RemoveHandler(Keyboard.KeyDownEvent, new KeyEventHandler(_KeyDown));
			}
			Curve = null; _Context = null; _Owner = null; _Body = null; _Edited = false;
		}
		protected override void OnSourceUpdated(object sender, DataTransferEventArgs e)
		{
		}
		/// <summary>判断当前闭合切换是否还绑定在同一 Shape、Body 和模型上。</summary>
		private bool _CanApply()
		{
			// Checks the same Shape, Body and model bindings as well as the current context and
			// workspace controller.
			if (Curve == null || _Owner == null || !ReferenceEquals(Instance, Curve)
			    || !ReferenceEquals(Curve.Body, _Body) || !ReferenceEquals(Curve.OwnerDocument, _Owner))
				return false;
			return ReferenceEquals(_Body?.Model, _Owner) && ReferenceEquals(InteractiveContext.Current, _Context)
			    && ReferenceEquals(_Context?.Document, _Owner) && ReferenceEquals(_Context?.WorkspaceController, WorkspaceController);
		}
		/// <summary>
		/// The prepared path is tried first; the legacy closure write runs only when that path
		/// reports NotHandled or no draft can be prepared.
		/// </summary>
		public override void ApplyPendingChanges()
		{
			if (EmbeddedBody?.CurveTransformGroup?.CanPrepareCurveDraft == true)
			{
				if (_TryPreparedApply() != PreparedBodyApplyResult.NotHandled)
					return;
			}
			_ApplyLegacyClosure();
		}
		/// <summary>
		/// Writes the closure straight to the curve with _Applying set, so the change notification
		/// does not reload the draft in the middle of the write. The binding is checked again
		/// afterwards before the draft is accepted.
		/// </summary>
		private void _ApplyLegacyClosure()
		{
			if (_Applying || !_Edited || _ClosedPending == null || !_CanApply()) return;
			var curve = Curve; var lifetime = _EditLifetime; long version = _ClosedDraftVersion;
			bool closed = _ClosedPending.Value;
			_Applying = true;
			try
			{
				switch (curve)
				{
					case BezierCurve b: b.IsClosed = closed; break;
					case PathCurve p: p.SetClosedPathState(closed); break;
				}
			}
			finally { _Applying = false; }
			if (lifetime != _EditLifetime || !ReferenceEquals(Curve, curve) || !_CanApply()) return;
			_AcceptClosureDraft(version);
			// Geometry change refreshes live values/availability.
			EmbeddedBody.RefreshTransformValues();
		}
		internal override bool TryPrepareObjectEdit(out PreparedPropertyPageEdit edit)
		    => _TryPrepareCurveAndBody(out edit);

		/// <summary>
		/// If the draft is unchanged since capture, it reloads from the curve and clears the edit.
		/// Otherwise the user's newer pending value is kept, and _Edited is recomputed against the
		/// curve's new state.
		/// </summary>
		private void _AcceptClosureDraft(long capturedVersion)
		{
			if (_ClosedDraftVersion == capturedVersion)
				_LoadFromCurve();
			else
			{
				_Edited = Curve != null && _ClosedPending != null && _ClosedPending != _ClosedState(Curve);
				RaisePropertyChanged(nameof(ClosedPending));
				RaisePropertyChanged(nameof(ShowCoincidentEndpointsHint));
				RaisePropertyChanged(nameof(ShowMixedClosureHint));
				RaisePropertyChanged(nameof(IsMixedClosedState));
			}
		}
		private void _EmbeddedBody_ApplyRequested(object sender, EventArgs e)
		{
			_ApplyLegacyClosure();
		}
		private void _Curve_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Ignores this page's own writes, deferred topology handoffs and events from other
			// senders. Unrelated changes keep a pending closure edit, but changes to the closure
			// itself reload it.
			if (_Applying || PropertyTopologyHandoff.IsDeferring(_Body) || sender != Curve) return;
			if (!_Edited || e.PropertyName == nameof(BezierCurve.IsClosed) || e.PropertyName == nameof(PathCurve.ClosedPathState)) _LoadFromCurve();
			RaisePropertyChanged(nameof(ShowCoincidentEndpointsHint));
			RaisePropertyChanged(nameof(ShowMixedClosureHint));
			RaisePropertyChanged(nameof(IsMixedClosedState));
		}
		private void _LoadFromCurve()
		{
			if (Curve == null) return;
			_Edited = false;
			_ClosedPending = _ClosedState(Curve);
			RaisePropertyChanged(nameof(ClosedPending));
			RaisePropertyChanged(nameof(ShowCoincidentEndpointsHint));
			RaisePropertyChanged(nameof(ShowMixedClosureHint));
			RaisePropertyChanged(nameof(IsMixedClosedState));
		}
		/// <summary>
		/// Escape discards the closure and transform drafts. Enter on a button is left to the
		/// button. Deferred edit boxes swallow Enter. A prepared draft goes through the host apply.
		/// Otherwise the pending changes are applied and committed to the undo handler of the model
		/// captured before the apply.
		/// </summary>
		private void _KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape && (_Edited || EmbeddedBody.CurveTransformGroup.HasCurveInputDraft))
			{
			    _LoadFromCurve();
			    EmbeddedBody.CurveTransformGroup.ResetCurveDraft();
			    e.Handled = true;
			    return;
			}
			if ((e.Key != Key.Return && e.Key != Key.Enter) ||
				e.OriginalSource is Button) return;
			if (e.OriginalSource is ValueEditBox pending &&
				pending.DeferTextCommit)
			{ e.Handled = true; return; }
			if (!_Edited && !EmbeddedBody.CurveTransformGroup.HasCurveInputDraft)
			    return;
			if (!_CanApply()) return;
			if (EmbeddedBody.CurveTransformGroup.HasPreparedCurveDraft)
			{
			    EmbeddedBody.ApplyFromHost();
			    e.Handled = true;
			    return;
			}
			var owner = _Owner;
			ApplyPendingChanges();
			owner.UndoHandler.Commit();
			e.Handled = true;
		}
	}
}
