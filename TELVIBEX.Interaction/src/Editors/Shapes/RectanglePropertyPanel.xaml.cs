/*
 * Edits a Rectangle's four corner radii, corner linking and its embedded body transform as one
 * draft, then applies them through prepared edits. Typed corner values live in a cache indexed 0
 * bottom-left, 1 bottom-right, 2 top-right, 3 top-left. A bitmask records which corners the user
 * touched, so model refreshes only overwrite untouched ones. A revision counter and a lifetime
 * counter let closures captured at preparation time detect later typing or a re-initialised page.
 * Initialize must run before any apply path, and Cleanup detaches every subscription it made.
 * Topology draft capture and restore carry the same state onto a replacement page.
 */
using System.Globalization;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Editors.Topology;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;
namespace TELVIBEX.Interaction.Editors.Shapes;

public partial class RectanglePropertyPanel : PropertyPanel, IPropertyTopologyDraftPage
{
    /// <summary>
    /// Draft corner values, read by the Corner0..3Pending properties; index 3 is the top-left
    /// corner that drives the others while linked.
    /// </summary>
    private readonly double[] _CornerNumbers = new double[4];
    /// <summary>
    /// Incremented by both Initialize and Cleanup; closures compare it to their captured copy, so a
    /// cleaned-up or re-initialised page makes them report stale.
    /// </summary>
    private int _ApplyAllLifetime = 0;
    private bool _LinkedCorners;
    /// <summary>
    /// Set once the user toggles the link, after which model reloads no longer take the linked flag
    /// from the Rectangle.
    /// </summary>
    private bool _LinkEdited = false;
    /// <summary>
    /// True after linking in this session, so committed corners are not reused even when the
    /// top-left value matches them.
    /// </summary>
    private bool _Relinked = false;
    /// <summary>
    /// Suppresses SetCornerNumber, the LinkedCorners setter and CornerTextChanged while the page
    /// itself writes values, so programmatic updates are not counted as edits.
    /// </summary>
    private bool _RenderingCorners = false;
    /// <summary>
    /// True only while a RectangleApplyScope is alive; blocks corner reloads and re-entrant
    /// preparation during an apply.
    /// </summary>
    private bool _ApplyingRectangle = false;
    /// <summary>
    /// Bit i set means corner i was edited; 15 is all four, 8 the top-left, 7 the other three.
    /// </summary>
    private int _EditedCorners = 0;
    /// <summary>
    /// Bumped by every corner or link change; a prepared edit compares it to its captured copy to
    /// notice typing after preparation.
    /// </summary>
    private int _CornerRevision = 0;
    private Workspace? _TargetWorkspace;
    private InteractiveContext? _SubscribedContext;
    /// <summary>
    /// Model captured at Initialize; saving defaults requires the current document to still be this
    /// same instance.
    /// </summary>
    private Model? _CornerDefaultsOwner;
    private string _CornerDefaultsStatusText = string.Empty;
    /// <summary>
    /// Property names in corner index order, raised by RenderCorners and the topology restore.
    /// </summary>
    private static readonly string[] CornerProperties =
    [
        nameof(Corner0Pending), nameof(Corner1Pending), nameof(Corner2Pending), nameof(Corner3Pending)
    ];
    /// <summary>
    /// Snapshot of one input's text and parsed value; Current is true only when both are unchanged,
    /// and Equals makes a NaN value match itself.
    /// </summary>
    sealed record CapturedCorner(ValueEditBox Control, string Text, double Value)
    {
        internal bool Current => Control.Text == Text && Control.Value.Equals(Value);
    }

    private sealed record CornerLinkToken(bool Linked, bool Relinked);

    private sealed record CornerNumberToken(TopologyNumber Number, double DraftValue);

    public Rectangle? Rectangle { get; private set; }

    public string CornerDefaultsStatusText => _CornerDefaultsStatusText;

    /// <summary>
    /// Falls back to millimetres when no workspace is subscribed.
    /// </summary>
    public string LengthUnitLabel =>
        _TargetWorkspace?.RulerUnit == Workspace.RulerUnits.Inch
            ? Tr.T("Common_Inch")
            : Tr.T("Common_Millimeter");

    public double DimensionXDisplay
    {
        // Prefers the embedded transform group's size; without it, the model dimension is
        // converted to display units, and 0 is shown when no Rectangle is set.
        get => EmbeddedBody?.CurveTransformGroup?.SizeX ?? _ToDisplayUnits(Rectangle?.DimensionX ?? 0d);
        set
        {
            // Writes go only to the transform group's draft; with no embedded group the value is
            // dropped.
            var group = EmbeddedBody?.CurveTransformGroup;
            if (group is not null)
                group.SizeX = value;
        }
    }

    public double DimensionYDisplay
    {
        get => EmbeddedBody?.CurveTransformGroup?.SizeY ?? _ToDisplayUnits(Rectangle?.DimensionY ?? 0d);
        set
        {
            var group = EmbeddedBody?.CurveTransformGroup;
            if (group is not null)
                group.SizeY = value;
        }
    }

    /// <summary>
    /// Order matters: corners are loaded before InitializeComponent, so the inputs are still null
    /// and only the cache is filled; TextChanged handlers are attached afterwards, so construction
    /// text is not counted as typing.
    /// </summary>
    public override void Initialize(BaseObject instance)
    {
        _ApplyAllLifetime++;
        Rectangle = instance as Rectangle;
        _CornerDefaultsOwner = Rectangle?.OwnerDocument as Model;
        if (Rectangle is not null)
            Rectangle.PropertyChanged += _Rectangle_PropertyChanged;
        _SubscribedContext = InteractiveContext.Current;
        if (_SubscribedContext is not null)
            _SubscribedContext.PropertyChanged += _Context_PropertyChanged;
        // The workspace must be known before loading corners and enabling the curve draft, both of
        // which depend on the ruler unit.
        _UpdateWorkspaceSubscription();
        LoadRectangleCorners(true);
        InitializeComponent();
        foreach (var input in CornerInputs)
            input.TextChanged += CornerTextChanged;
        if (Rectangle?.Body is not null)
        {
            EmbeddedBody?.Initialize(Rectangle.Body);
            EmbeddedBody.CurveTransformGroup.EnableCurveDraft(Rectangle.Body, Rectangle, _TargetWorkspace);
            // Routes the embedded body's apply through this page, so corners and transform are
            // committed together.
            EmbeddedBody.PreparedApply = ApplyRectangleDraft;
        }
        this.RemoveSiblingPanelOfType<BodyPropertyPanel>();
    }

    /// <summary>
    /// The lifetime bump makes every captured Current closure false before subscriptions are
    /// removed.
    /// </summary>
    public override void Cleanup()
    {
        _ApplyAllLifetime++;
        foreach (var input in CornerInputs)
        {
            // Inputs may be null when InitializeComponent never ran.
            if (input is not null)
                input.TextChanged -= CornerTextChanged;
        }
        if (EmbeddedBody is not null)
        {
            EmbeddedBody.PreparedApply = null;
            EmbeddedBody.CurveTransformGroup.DisableCurveDraft();
        }
        EmbeddedBody?.Cleanup();
        if (Rectangle is not null)
            Rectangle.PropertyChanged -= _Rectangle_PropertyChanged;
        Rectangle = null;
        _CornerDefaultsOwner = null;
        if (_SubscribedContext is not null)
        {
            _SubscribedContext.PropertyChanged -= _Context_PropertyChanged;
            _SubscribedContext = null;
        }
        // Passing null only detaches the current workspace handler.
        _SetWorkspaceSubscription(null);
    }

    private void _SaveCornerDefaults_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        SaveCornerDefaults();
    }

    /// <summary>Stores the current corner draft as the local rectangle corner defaults.</summary>
    public bool SaveCornerDefaults()
    {
        if (!_CanSaveCornerDefaults())
            return _SetCornerDefaultsStatus(Tr.T("Rect_DefaultsTargetChanged"), false);
        if (!TryReadRectangleCorners(out var corners))
            return _SetCornerDefaultsStatus(Tr.T("Rect_DefaultsInvalid"), false);
        // Validate signals invalid defaults by throwing ArgumentException, which is reported like
        // unreadable input.
        var defaults = corners.ToDefaults();
        try
        {
            defaults.Validate();
        }
        catch (ArgumentException)
        {
            return _SetCornerDefaultsStatus(Tr.T("Rect_DefaultsInvalid"), false);
        }
        try
        {
            // The target is checked again immediately before the write, since it may have changed
            // after the first check.
            if (!_CanSaveCornerDefaults())
                return _SetCornerDefaultsStatus(Tr.T("Rect_DefaultsTargetChanged"), false);
            // The preceding check returned true, so the context is non-null here; a blank error
            // text falls back to a generic message.
            if (!_SubscribedContext!.TrySaveLocalSettings("SOLROVIA.RectangleCornerDefaults", defaults, out var error))
            {
                return _SetCornerDefaultsStatus(
                    Tr.F("Rect_DefaultsSaveFailed",
                        string.IsNullOrWhiteSpace(error) ? Tr.T("Core_LocalSettingsSaveUnavailable") : error),
                    false);
            }
            return _SetCornerDefaultsStatus(Tr.T("Rect_DefaultsSaved"), true);
        }
        catch (Exception exception)
        {
            // Any other failure is reported through the innermost exception's message.
            return _SetCornerDefaultsStatus(
                Tr.F("Rect_DefaultsSaveFailed", exception.GetBaseException().Message), false);
        }
    }

    /// <summary>
    /// True only while the selected context is current, its document is the Model captured at
    /// Initialize, and both the shape and its body still belong to that Model and are found by
    /// Guid; a removed or replaced Rectangle fails.
    /// </summary>
    private bool _CanSaveCornerDefaults()
    {
        var shape = Rectangle;
        var body = shape?.Body;
        var owner = _CornerDefaultsOwner;
        return owner is not null && body is not null && _SubscribedContext is not null &&
            CoreContext.Current == _SubscribedContext &&
            _SubscribedContext.Document == owner &&
            shape!.OwnerDocument == owner &&
            body.Model == owner &&
            owner.Contains(body) &&
            owner.FindInstance(body.Guid) == body &&
            owner.FindInstance(shape.Guid) == shape;
    }

    /// <summary>
    /// Returns its success argument so callers can set status and return in one statement.
    /// </summary>
    private bool _SetCornerDefaultsStatus(string text, bool success)
    {
        _CornerDefaultsStatusText = text;
        RaisePropertyChanged(nameof(CornerDefaultsStatusText));
        return success;
    }

    private void _Context_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A new workspace can have a different ruler unit, so the subscription and every
        // unit-dependent display are refreshed.
        if (e.PropertyName == "Workspace")
        {
            _UpdateWorkspaceSubscription();
            _RaiseLengthRelatedPropertiesChanged();
        }
    }

    private void _Workspace_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "RulerUnit")
            _RaiseLengthRelatedPropertiesChanged();
    }

    private void _Rectangle_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // During this page's own apply, the model's radius notifications are ignored, so the draft
        // stays unchanged until the accept callback reloads it.
        if (!_ApplyingRectangle &&
            e.PropertyName is "UnifiedCornerRadius" or "CornerRadius0" or "CornerRadius1"
                or "CornerRadius2" or "CornerRadius3")
        {
            // Non-reset reload: edited corners keep their drafts.
            LoadRectangleCorners(false);
        }
        if (e.PropertyName == "DimensionX")
        {
            RaisePropertyChanged(nameof(DimensionXDisplay));
            return;
        }
        if (e.PropertyName == "DimensionY")
            RaisePropertyChanged(nameof(DimensionYDisplay));
    }

    private void _UpdateWorkspaceSubscription()
    {
        _SetWorkspaceSubscription(_SubscribedContext?.Workspace);
    }

    private void _SetWorkspaceSubscription(Workspace? newWorkspace)
    {
        // The old handler is removed first, so the page never listens to two workspaces at once.
        if (_TargetWorkspace is not null)
            _TargetWorkspace.PropertyChanged -= _Workspace_PropertyChanged;
        _TargetWorkspace = newWorkspace;
        if (_TargetWorkspace is not null)
            _TargetWorkspace.PropertyChanged += _Workspace_PropertyChanged;
    }

    private void _RaiseLengthRelatedPropertiesChanged()
    {
        RaisePropertyChanged(nameof(LengthUnitLabel));
        RaisePropertyChanged(nameof(DimensionXDisplay));
        RaisePropertyChanged(nameof(DimensionYDisplay));
    }

    private double _ToDisplayUnits(double mmValue)
    {
        // Model lengths are millimetres; in inch mode 50.8 mm displays as 2.
        return _TargetWorkspace?.RulerUnit == Workspace.RulerUnits.Inch
            ? mmValue / 25.4
            : mmValue;
    }

    /// <summary>
    /// Tries an apply-all state that needs no edit because nothing is drafted; every input must
    /// still show exactly the model's value.
    /// </summary>
    private PropertyPageApplyAllState CaptureCleanRectangle(Model owner)
    {
        // Locals are captured so the Current closure below compares against this moment's page,
        // shape, body, workspace and unit.
        var lifetime = _ApplyAllLifetime;
        var shape = Rectangle;
        var body = shape?.Body;
        var workspace = _TargetWorkspace;
        if (!PropertyPageApplyAllState.IsDirectOrSelectedChild(shape))
            return PropertyPageApplyAllState.Blocked(
                this, "PropertyApplyAll_UnsupportedProxy");
        var unit = workspace?.RulerUnit;
        bool Current() => lifetime == _ApplyAllLifetime &&
             shape is not null && Rectangle == shape && Instance == shape &&
             shape.Body == body && shape.OwnerDocument == owner &&
             body?.Model == owner && _TargetWorkspace == workspace &&
             workspace?.RulerUnit == unit &&
             PropertyPageApplyAllState.IsDirectOrSelectedChild(shape);
        if (!Current())
            return PropertyPageApplyAllState.Blocked(
                this, "PropertyApplyAll_Stale");
        // The embedded body must be clean too; its block is wrapped so the reason names the child.
        var bodyState = EmbeddedBody.CaptureApplyAllClean(owner);
        if (bodyState.Kind is PropertyPageApplyAllKind.Blocked)
            return PropertyPageApplyAllState.BlockedChild(
                this, bodyState);
        // Tuples of reason label, input control and committed radius, in corner index order.
        var entries = new[]
        {
            ("Corner0", Corner0Input, shape.CornerRadius0),
            ("Corner1", Corner1Input, shape.CornerRadius1),
            ("Corner2", Corner2Input, shape.CornerRadius2),
            ("Corner3", Corner3Input, shape.CornerRadius3)
        };
        var fields = new ApplyAllCleanNumber[entries.Length];
        for (var index = 0; index < entries.Length; index++)
        {
            // Any corner whose text cannot be captured as a clean number blocks, naming that
            // corner.
            if (!ApplyAllCleanNumber
                    .TryCapture(entries[index].Item2,
                        entries[index].Item3, out var captured))
                return PropertyPageApplyAllState.Blocked(
                    this, "PropertyApplyAll_UnsupportedDraft",
                    entries[index].Item1);
            fields[index] = captured;
        }
        var unified = shape.UnifiedCornerRadius;
        // A unified checkbox that differs from the model counts as a draft, so this path blocks.
        if (UnifiedCornerInput.IsChecked != unified)
            return PropertyPageApplyAllState.Blocked(
                this, "PropertyApplyAll_UnsupportedDraft", "Corners");
        // The page plus everything the body state covers, so those pages are not captured again.
        var certificates = new object[] { this }
            .Concat(bodyState.Covered)
            .ToArray();
        return PropertyPageApplyAllState.Clean(
            this, owner, () => Current() && bodyState.IsCurrent &&
                fields.All(number => number.IsCurrent) &&
                shape.UnifiedCornerRadius == unified &&
                UnifiedCornerInput.IsChecked == unified,
            bodyState.Begin, certificates);
    }

    /// <summary>
    /// Builds a fresh array on each access, in cache index order; elements are null before
    /// InitializeComponent.
    /// </summary>
    private ValueEditBox[] CornerInputs =>
        new[] { Corner0Input, Corner1Input, Corner2Input, Corner3Input };

    /// <summary>
    /// Getters read the cache; setters go through SetCornerNumber, which ignores writes during
    /// rendering.
    /// </summary>
    public double Corner0Pending
    {
        get => _CornerNumbers[0];
        set => SetCornerNumber(0, value);
    }

    public double Corner1Pending
    {
        get => _CornerNumbers[1];
        set => SetCornerNumber(1, value);
    }

    public double Corner2Pending
    {
        get => _CornerNumbers[2];
        set => SetCornerNumber(2, value);
    }

    public double Corner3Pending
    {
        get => _CornerNumbers[3];
        set => SetCornerNumber(3, value);
    }

    public bool LinkedCorners
    {
        get => _LinkedCorners;
        set
        {
            // Ignored while rendering, with no Rectangle, or when the value is unchanged, so
            // re-raised notifications never count as a toggle.
            if (_RenderingCorners || Rectangle is null || value == _LinkedCorners)
                return;
            // Linking takes bottom-left as the shared value; unlinking keeps the top-left value
            // that drove the linked display.
            var source = value ? Corner0Input : Corner3Input;
            var text = source.Text;
            var hasValid = source.TryGetPendingValue(out var valid);
            var wasRelinked = _Relinked;
            _LinkedCorners = value;
            _LinkEdited = true;
            // Association is session state, so link/unlink clicks accumulate as
            // one high-water revision.
            _CornerRevision++;
            // The cache is overwritten and all corners marked edited when linking, when undoing
            // this session's relink, or when the top-left value differs from the committed one.
            // Unlinking a model-linked rectangle with an unchanged top-left keeps the cache, e.g.
            // linking with bottom-left 2.5 sets all four to 2.5 and the mask to 15.
            if (value || wasRelinked || (hasValid && !valid.Equals(Rectangle.CornerRadius3)))
            {
                if (hasValid)
                    Array.Fill(_CornerNumbers, valid);
                _EditedCorners = 15;
            }
            _Relinked = value;
            RenderCorners(15, true);
            // Rejected source text stays visible as the top-left draft.
            if (!hasValid)
                Corner3Input.Text = text;
        }
    }

    /// <summary>Caches one pending corner input without resetting other corners.</summary>
    private void SetCornerNumber(int index, double value)
    {
        // Equals also treats NaN as equal to itself, so repeated NaN writes are ignored.
        if (_RenderingCorners || Rectangle is null || _CornerNumbers[index].Equals(value))
            return;
        _CornerNumbers[index] = value;
        // Corner 2 sets bit 4, so the mask becomes for example 0b0100.
        _EditedCorners |= 1 << index;
        _CornerRevision++;
        // While linked, only the top-left drives the others; writes to other indexes only update
        // the cache.
        if (_LinkedCorners && index == 3)
            MirrorTopLeft(value);
    }

    /// <summary>Synchronises the top-left edit to the other three displayed corners.</summary>
    /// <param name="value">Top-left draft value.</param>
    private void MirrorTopLeft(double value)
    {
        // Typing back the committed top-left of a model-linked rectangle restores the committed
        // radii of the other three instead of copying, unless the link was made in this session.
        if (!_Relinked && Rectangle!.UnifiedCornerRadius &&
            value.Equals(Rectangle.CornerRadius3))
        {
            _CornerNumbers[0] = Rectangle.CornerRadius0;
            _CornerNumbers[1] = Rectangle.CornerRadius1;
            _CornerNumbers[2] = Rectangle.CornerRadius2;
        }
        else
        {
            _CornerNumbers[0] = _CornerNumbers[1] = _CornerNumbers[2] = value;
        }
        // Mask 7 re-renders corners 0 to 2 with their text rewritten.
        RenderCorners(7, true);
    }

    /// <summary>Tracks typed corner text as an edit, even while the text is incomplete.</summary>
    private void CornerTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Runs on every keystroke, marking the corner edited even when its text does not parse
        // yet.
        if (_RenderingCorners ||
            Rectangle is null ||
            sender is not ValueEditBox source)
            return;
        var changed = Array.IndexOf(CornerInputs, source);
        // While linked, only top-left typing counts; changes in the other three inputs are
        // ignored.
        if (changed < 0 || (_LinkedCorners && changed != 3))
            return;
        _EditedCorners |= 1 << changed;
        _CornerRevision++;
        // Mirroring waits until the text parses, so incomplete text leaves the other corners as
        // they were.
        if (_LinkedCorners && changed == 3 &&
            source.TryGetPendingValue(out var value))
        {
            MirrorTopLeft(value);
        }
    }

    /// <summary>Loads corner radii from the selected Rectangle.</summary>
    /// <param name="reset">True when the panel shows a newly selected Rectangle.</param>
    private void LoadRectangleCorners(bool reset)
    {
        if (Rectangle is null)
            return;
        // A replacement Rectangle carries persisted topology, not this panel's
        // session association state. Preserve edits and a live unlink gesture.
        var corners = Rectangle.InspectorCorners;
        // A new selection discards all edit marks and link session state before reading the model.
        if (reset)
        {
            _EditedCorners = 0;
            _LinkEdited = _Relinked = false;
        }
        if (!_LinkEdited)
            _LinkedCorners = corners.Linked;
        var all = 0x0F;
        // Only untouched corners reload, e.g. an edited mask of 0b0010 refreshes 0b1101.
        var refresh = all & ~_EditedCorners;
        // While linked, an edited top-left also protects corners 0 to 2, which mirror it: mask
        // 0b1000 leaves refresh 0.
        if (_LinkedCorners && (_EditedCorners & 8) != 0)
            refresh &= ~7;
        if ((refresh & 1) != 0) _CornerNumbers[0] = corners.BottomLeft;
        if ((refresh & 2) != 0) _CornerNumbers[1] = corners.BottomRight;
        if ((refresh & 4) != 0) _CornerNumbers[2] = corners.TopRight;
        if ((refresh & 8) != 0) _CornerNumbers[3] = corners.TopLeft;
        // Model changes can refresh untouched corners even before XAML
        // construction completes.
        if (Corner0Input is not null)
            RenderCorners(refresh, reset);
    }

    /// <summary>Refreshes selected corner UI without becoming a user edit.</summary>
    private void RenderCorners(int mask, bool resetText)
    {
        // The previous flag is restored afterwards, so a render nested inside another keeps the
        // outer guard active.
        var rendering = _RenderingCorners;
        _RenderingCorners = true;
        try
        {
            RaisePropertyChanged(nameof(LinkedCorners));
            var controls = CornerInputs;
            for (var index = 0; index < controls.Length; index++)
            {
                if ((mask & 1 << index) == 0)
                    continue;
                RaisePropertyChanged(CornerProperties[index]);
                if (!resetText || controls[index] is not { } control)
                    continue;
                control.SetCurrentValuePreservingText(_CornerNumbers[index]);
                // A negative precision yields plain "F", which formats with two decimals in the
                // invariant culture; precision 3 turns 1.5 into 1.500.
                var precision = control.Precision < 0
                    ? "" : control.Precision.ToString(CultureInfo.InvariantCulture);
                control.Text = _CornerNumbers[index].ToString(
                    "F" + precision, CultureInfo.InvariantCulture);
            }
        }
        finally { _RenderingCorners = rendering; }
    }

    /// <summary>Reads the draft or committed corner values.</summary>
    private bool TryReadRectangleCorners(out RectangleCorners value)
    {
        value = default;
        if (Rectangle is null || !Corner3Input.TryGetPendingValue(out var corner))
            return false;
        if (_LinkedCorners)
        {
            // Keep the committed corners when the link and the top-left value
            // are unchanged; otherwise all corners take the top-left value.
            var committed = Rectangle.InspectorCorners;
            // Returning the committed corners lets TryPrepareObjectEdit detect no corner change
            // and leave corner geometry untouched.
            value = !_Relinked && committed.Linked &&
                corner.Equals(committed.TopLeft)
                    ? committed
                    : new RectangleCorners(true, corner, corner, corner, corner);
            return true;
        }
        if (!Corner0Input.TryGetPendingValue(out var bottomLeft) ||
            !Corner1Input.TryGetPendingValue(out var bottomRight) ||
            !Corner2Input.TryGetPendingValue(out var topRight))
            return false;
        // Constructor order is linked flag, bottom-left, bottom-right, top-right, top-left.
        value = new RectangleCorners(false, bottomLeft, bottomRight, topRight, corner);
        return true;
    }

    /// <summary>Prepares one Rectangle edit from the page and embedded body drafts.</summary>
    /// <param name="edit">Output prepared Rectangle edit.</param>
    /// <returns>Whether the page and embedded body controls are valid.</returns>
    internal override bool TryPrepareObjectEdit(out PreparedPropertyPageEdit edit)
    {
        edit = null!;
        var source = Rectangle;
        var body = source?.Body;
        var owner = body?.Model;
        var context = _SubscribedContext;
        var workspace = _TargetWorkspace;
        var group = EmbeddedBody?.CurveTransformGroup;
        var lifetime = _ApplyAllLifetime;
        // Unlike the clean capture, this one also requires a subscribed workspace and the same
        // transform group.
        bool Current() => lifetime == _ApplyAllLifetime && source is not null &&
             owner is not null && workspace is not null &&
             Rectangle == source && Instance == source &&
             source.Body == body && body!.Model == owner &&
             source.OwnerDocument == owner &&
             owner.FindInstance(source.Guid) == source &&
             InteractiveContext.Current == context &&
             context?.Document == owner &&
             context?.Workspace == workspace &&
             EmbeddedBody?.CurveTransformGroup == group &&
             PropertyPageApplyAllState.IsDirectOrSelectedChild(source);
        // Rejects preparation during an apply, stale state, a missing group, a locked layer,
        // missing Engrave permission, an uncapturable curve draft or unreadable corners.
        if (_ApplyingRectangle ||
            !Current() || group is null ||
            body!.Layer?.IsLocked == true ||
            !UserAccessRuntime.HasPermission(UserPermission.Engrave) ||
            !group.TryCaptureCurveDraft(out var transform) ||
            !TryReadRectangleCorners(out var corners))
        {
            return false;
        }
        // Text and value of each input are captured so any later typing invalidates the edit.
        var fields = CornerInputs.Select(control =>
            new CapturedCorner(control, control.Text, control.Value)).ToArray();
        var linked = _LinkedCorners;
        var revision = _CornerRevision;
        var unit = workspace!.RulerUnit;
        bool Unchanged() => _CornerRevision == revision &&
            _LinkedCorners == linked &&
            fields.All(capture => capture.Current);
        bool Clean() => Current() &&
            Unchanged() &&
            transform.IsCurrent &&
            workspace!.RulerUnit == unit &&
            body.Layer?.IsLocked != true &&
            UserAccessRuntime.HasPermission(UserPermission.Engrave);
        try
        {
            // Corners are passed as null when they equal the committed ones, so only the transform
            // changes.
            var objectEdit = transform.PrepareParts(
                owner!,
                corners: corners == source!.InspectorCorners ? null : corners);
            // Validity is checked after preparing, so the edit is returned only if nothing
            // captured moved meanwhile.
            if (!Clean())
                return false;
            edit = new PreparedPropertyPageEdit(
                this, owner!, objectEdit, Clean,
                () => new RectangleApplyScope(this, transform),
                () =>
                {
                    // A page cleaned up or re-targeted during the apply leaves the transform draft
                    // unaccepted.
                    if (!Current())
                        return;
                    transform.Accept();
                    // Only an unchanged corner draft reloads from the applied shape.
                    if (Unchanged())
                        LoadRectangleCorners(true);
                });
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Used by apply-all with the target Model; an untouched page first tries the clean state and
    /// otherwise builds a ready state around a prepared edit.
    /// </summary>
    internal PropertyPageApplyAllState CaptureApplyAll(Model owner)
    {
        // Without corner or curve drafts the page first tries the clean path.
        if (!(_EditedCorners != 0 || _LinkEdited) &&
            EmbeddedBody?.CurveTransformGroup?.HasCurveInputDraft != true)
        {
            var clean = CaptureCleanRectangle(owner);
            // A blocked clean capture falls through to the prepared path rather than blocking the
            // page.
            if (clean.Kind is PropertyPageApplyAllKind.Clean)
                return clean;
        }
        var group = EmbeddedBody?.CurveTransformGroup;
        if (group is null || !PropertyPageApplyAllState.IsDirectOrSelectedChild(Rectangle))
            return PropertyPageApplyAllState.Blocked(
                this, "PropertyApplyAll_UnsupportedProxy");
        // The curve draft's remainder must be capturable; its reason is passed on when it is not.
        if (!group.TryCaptureApplyAllCurveRemainder(
                out var remainder, out var reason))
            return PropertyPageApplyAllState.Blocked(
                this, "PropertyApplyAll_UnsupportedDraft", reason);
        // An edit for a different Model than the one being applied blocks the page.
        if (!TryPrepareObjectEdit(out var edit) || !ReferenceEquals(edit.Owner, owner))
            return PropertyPageApplyAllState.Blocked(this, "PropertyApplyAll_Invalid");
        return PropertyPageApplyAllState.Ready(
            edit, () => remainder.IsCurrent, this, EmbeddedBody!, group);
    }

    /// <summary>
    /// Marks the page as applying for the lifetime of one apply, wrapping the transform capture's
    /// own scope.
    /// </summary>
    private sealed class RectangleApplyScope : IDisposable
    {
        private readonly RectanglePropertyPanel _Page;
        private readonly IDisposable _TransformScope;
        internal RectangleApplyScope(
            RectanglePropertyPanel page,
            TransformablePropertyGroup.CurveTransformCapture transform)
        {
            _Page = page;
            // If Begin throws, the flag is never set.
            _TransformScope = transform.Begin();
            page._ApplyingRectangle = true;
        }

        public void Dispose()
        {
            // The flag is cleared even when disposing the transform scope throws.
            try
            {
                _TransformScope.Dispose();
            }
            finally
            {
                _Page._ApplyingRectangle = false;
            }
        }
    }

    /// <summary>
    /// Invoked by the embedded body's apply; prepares and applies a single edit, reporting failures
    /// to the user instead of throwing for the exception types handled below.
    /// </summary>
    private PreparedBodyApplyResult ApplyRectangleDraft()
    {
        // Rejects re-entry from this page's own apply and pages without a Rectangle.
        if (_ApplyingRectangle || Rectangle is null)
            return PreparedBodyApplyResult.Rejected;
        try
        {
            if (!TryPrepareObjectEdit(out var edit))
            {
                Messages.Warning(Tr.T("PropertyApplyAll_Invalid"));
                return PreparedBodyApplyResult.Rejected;
            }
            PreparedPropertyPageEdit.Apply(new[] { edit });
            return PreparedBodyApplyResult.Applied;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rejected without a message.
            return PreparedBodyApplyResult.Rejected;
        }
        catch (TELVIBEX.Core.Auxiliary.SurfaceMappingException exception)
        {
            OperatorErrorText.RecordDiagnostic(exception.ToString());
            Messages.Warning(
                OperatorErrorText.ForDisplay(exception.Message));
        }
        catch (CylinderProjectionValidationException exception)
        {
            OperatorErrorText.RecordDiagnostic(exception.ToString());
            Messages.Warning(exception.UserMessage);
        }
        catch (ArgumentException exception)
        {
            OperatorErrorText.RecordDiagnostic(exception.ToString());
            Messages.Warning(Tr.T("PropertyApplyAll_Invalid"));
        }
        catch (InvalidOperationException exception)
        {
            OperatorErrorText.RecordDiagnostic(exception.ToString());
            Messages.Warning(Tr.T("PropertyApplyAll_Stale"));
        }
        // Every handled failure is recorded as a diagnostic and reaches this rejection; other
        // exception types propagate to the caller.
        return PreparedBodyApplyResult.Rejected;
    }

    PropertyTopologyDraft IPropertyTopologyDraftPage.CaptureTopologyDraft()
    {
        var draft = new PropertyTopologyDraft(
            typeof(RectanglePropertyPanel), Rectangle!, Rectangle?.Engraving);
        // The link token counts as edited only when the user toggled the link.
        draft.Add("RectangleLink",
            new CornerLinkToken(_LinkedCorners, _Relinked), _LinkEdited);
        foreach (var entry in CornerInputs.Select((control, index) => (control, index)))
        {
            var number = TopologyNumber.Read(entry.control);
            // Each corner carries the input's raw number and the cached draft, and counts as
            // edited when its bit is set or the control holds raw text.
            draft.Add(
                "Corner" + entry.index,
                new CornerNumberToken(number, _CornerNumbers[entry.index]),
                (_EditedCorners & (1 << entry.index)) != 0 || number.HasRawText(entry.control));
        }
        EmbeddedBody.CurveTransformGroup.CaptureTopologyTransform(draft);
        return draft;
    }

    void IPropertyTopologyDraftPage.RestoreTopologyDraft(
        PropertyTopologyDraft draft)
    {
        // A draft from another Rectangle is refused, since its corner cache would not fit this
        // shape.
        if (!ReferenceEquals(draft.Source, Rectangle))
            throw new InvalidOperationException(
                "The replacement rectangle page has a different source.");
        // The guard stops the writes below from reaching SetCornerNumber or CornerTextChanged,
        // which would mirror or re-count them.
        _RenderingCorners = true;
        try
        {
            if (draft.Fields.TryGetValue(
                "RectangleLink", out var field))
            {
                var link = (CornerLinkToken)field.Token;
                _LinkedCorners = link.Linked;
                _Relinked = link.Relinked;
                // Marks the link as user-edited, so later model reloads keep the restored link
                // state.
                _LinkEdited = true;
                RaisePropertyChanged(nameof(LinkedCorners));
            }
            var controls = CornerInputs;
            for (var index = 0; index < controls.Length; index++)
            {
                if (!draft.Fields.TryGetValue(
                        "Corner" + index, out var corner))
                {
                    continue;
                }
                var number = (CornerNumberToken)corner.Token;
                _EditedCorners |= 1 << index;
                _CornerNumbers[index] = number.DraftValue;
                RaisePropertyChanged(CornerProperties[index]);
                // The value is set before the text, so the exact restored text, including
                // incomplete input, is what stays visible.
                controls[index].SetCurrentValuePreservingText(
                    number.Number.Value);
                number.Number.RestoreText(controls[index]);
            }
        }
        finally { _RenderingCorners = false; }
        // One bump invalidates any edit prepared before the restore.
        _CornerRevision++;
        // Restore association and corners before the transform draft.
        EmbeddedBody.CurveTransformGroup.RestoreTopologyTransform(draft);
    }
}
