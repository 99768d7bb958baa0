/*
 * A WPF property panel for editing how a selected 2D body is repeated: no array, a matrix, a ring,
 * or custom coordinates loaded from a text file. It keeps two records. _Baseline holds what was
 * last read from the body, and _Options holds the user's pending choices. The numeric text boxes
 * hold their own pending text, and the panel is dirty when the options or any active box differ
 * from the baseline. Unapplied work is saved per model and body in a static table, so reopening
 * the panel restores it. Changes on the body or its array shape rebase that work onto fresh
 * values, and applying goes through a prepared edit whose callback adopts the result.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;
using Body = TELVIBEX.Core.Topology.Body;
using DrawingContext = System.Windows.Media.DrawingContext;
using Rect = System.Windows.Rect;
using ValueEditBox = TELVIBEX.Presentation.ValueEditBox;
using Vector = System.Windows.Vector;

namespace TELVIBEX.Interaction.Editors.Shapes;

public partial class ObjectArrayPropertyPanel : PropertyPanel
{
    /// <summary>
    /// Record equality compares both the parsed value and the raw text, so a box whose text changed
    /// counts as changed even when it yields the same number.
    /// </summary>
    sealed record Number(double Value, string Text);
    /// <summary>
    /// Holds the unapplied state of one body: the baseline it was edited against, the option draft,
    /// and the value and text of every input box.
    /// </summary>
    sealed class Draft
    {
        public ObjectArrayValues Baseline = default!;
        public ObjectArrayValues Options = default!;
        public Dictionary<string, Number> Numbers = default!;
    }
    /// <summary>
    /// Keyed by model and then by body, and static, so drafts outlive any one panel instance.
    /// Because it is a ConditionalWeakTable, it does not keep models or bodies alive.
    /// </summary>
    static readonly ConditionalWeakTable<Model, ConditionalWeakTable<Body, Draft>> Drafts = [];
    /// <summary>
    /// Keyed by each control's Name. ActiveInputs and ReadNumber use the same names. The dictionary
    /// is filled in Initialize and emptied in Cleanup, and SaveDraft does nothing while it is
    /// empty.
    /// </summary>
    readonly Dictionary<string, ValueEditBox> _Inputs = [];
    Body? _Body; Shape? _ObservedShape; Model? _Owner; InteractiveContext? _Context;
    ObjectArrayValues? _Baseline, _Options;
    /// <summary>
    /// _Loading mutes dirty tracking while the panel writes to its own boxes. _Applying is held
    /// while a prepared edit runs. _ReadingFile blocks applying and loading while a coordinate file
    /// is read.
    /// </summary>
    bool _Loading, _Applying, _ReadingFile;
    /// <summary>
    /// _Lifetime grows on every Initialize and Cleanup, and deferred callbacks capture it so they
    /// drop themselves once it moves. _SourceRefreshLifetime marks the lifetime for which a
    /// deferred refresh is already queued; -1 means none is queued.
    /// </summary>
    int _Lifetime, _SourceRefreshLifetime = -1;
    string? _Error;

    public int KindIndex
    {
        // Maps None to 0, Ring to 2 and Custom to 3. Matrix, and also missing options, read as 1.
        get => _Options?.Kind == ObjectArrayKind.None ? 0 : _Options?.Kind == ObjectArrayKind.Ring ? 2 : _Options?.Kind == ObjectArrayKind.Custom ? 3 : 1;
        // Values outside 0 to 3 are ignored, as are writes before any options exist.
        set { if (_Options is not null && value is >= 0 and <= 3) SetOptions(_Options with { Kind = value == 0 ? ObjectArrayKind.None : value == 2 ? ObjectArrayKind.Ring : value == 3 ? ObjectArrayKind.Custom : ObjectArrayKind.Matrix }); }
    }
    public bool IsCustom => _Options?.Kind == ObjectArrayKind.Custom;
    public bool HasCopiesMode => _Options?.Kind != ObjectArrayKind.None;
    public string CustomFilePath
    {
        get => _Options?.CustomFilePath ?? "";
        // A new path clears the loaded coordinates. The count then reads as not loaded, and
        // applying in Custom mode fails until a file is read again.
        set { if (_Options is not null && value != _Options.CustomFilePath) SetOptions(_Options with { CustomFilePath = value ?? "", CustomCoordinates = "" }); }
    }
    public bool ReloadCustomFileOnOpen
    {
        get => _Options?.ReloadCustomFileOnOpen ?? false;
        set { if (_Options is not null) SetOptions(_Options with { ReloadCustomFileOnOpen = value }); }
    }
    /// <summary>
    /// Parses the stored coordinates on every read, only to count them.
    /// </summary>
    public string CoordinateCountText => string.IsNullOrEmpty(_Options?.CustomCoordinates) ? ObjectArrayText.T("CoordinatesNotLoaded") : string.Format(ObjectArrayText.T("CoordinateCount"), CustomArrayCoordinates.Parse(_Options!.CustomCoordinates).Length);
    /// <summary>
    /// False while a file read is running, so a second read cannot start.
    /// </summary>
    public bool CanLoadFile => !_ReadingFile && CanEdit;

    public bool IsMatrix
    {
        get => _Options?.Kind == ObjectArrayKind.Matrix;
        // Only true switches the mode. Setting false does nothing, because the radio button that
        // was chosen sets its own property to true.
        set { if (value) SetOptions(_Options! with { Kind = ObjectArrayKind.Matrix }); }
    }
    public bool IsRing
    {
        get => _Options?.Kind == ObjectArrayKind.Ring;
        set { if (value) SetOptions(_Options! with { Kind = ObjectArrayKind.Ring }); }
    }
    public bool UseShapeSpacing { get => _Options?.MatrixUseShapeSpacing == true; set => SetOptions(_Options! with { MatrixUseShapeSpacing = value }); }
    public bool EvenDistribution { get => _Options?.RingEvenDistribution == true; set => SetOptions(_Options! with { RingEvenDistribution = value }); }
    public bool RotateObjects { get => _Options?.RingRotateObjects == true; set => SetOptions(_Options! with { RingRotateObjects = value }); }
    public bool CounterClockwise { get => _Options?.RingCounterClockwise == true; set => SetOptions(_Options! with { RingCounterClockwise = value }); }
    public bool ProtectSerialText
    {
        // In ring mode this edits the ring flag. In every other mode it edits the matrix flag,
        // which Custom mode also uses, as OptionDraft shows.
        get => IsRing ? _Options!.RingProtectSerialText : _Options?.MatrixProtectSerialText == true;
        set => SetOptions(IsRing ? _Options! with { RingProtectSerialText = value } : _Options! with { MatrixProtectSerialText = value });
    }
    public bool IsAngleSpacingEnabled => !EvenDistribution;
    /// <summary>
    /// Builds the localization key from two parts. For example, ColumnsAsFirst with bidirectional
    /// order gives "ColumnSnake", and RowsAsFirst without it gives "RowForward".
    /// </summary>
    public string OrderText => ObjectArrayText.T((_Options?.MatrixCopyOrder == MatrixCopyOrder.ColumnsAsFirst ? "Column" : "Row") + (_Options?.MatrixBidirectionalOrder == true ? "Snake" : "Forward"));
    public ImageSource OrderImage => MakeOrderImage();
    public string? Error { get => _Error; private set { _Error = value; RaisePropertyChanged(nameof(Error)); RaisePropertyChanged(nameof(HasError)); } }
    public bool HasError => !string.IsNullOrEmpty(Error);
    /// <summary>
    /// Requires the body to still be the single current selection, its layer not to be locked, and
    /// the user to have the shape-editing permission.
    /// </summary>
    bool CanEditTarget => HasCurrentTarget() && _Body!.Layer?.IsLocked != true && UserAccessRuntime.HasPermission(UserPermission.EditShapes);
    /// <summary>
    /// Also refuses while a child of a group is selected in the workspace.
    /// </summary>
    public bool CanEdit => CanEditTarget && !_Context!.WorkspaceController.HasSelectedGroupChild();
    /// <summary>
    /// Dirty when an option that matters to the draft's kind differs from the baseline, or when any
    /// box shown for that kind holds a different or unusable value.
    /// </summary>
    public bool IsDirty => _Baseline is not null && (OptionDraft(_Options!, _Baseline) || ActiveInputs().Any(name => NumberHasDraft(name, _Baseline)));
    public bool CanApply => !_Applying && !_ReadingFile && CanEdit && IsDirty;
    /// <summary>
    /// A change of kind is always dirty. Otherwise only the fields the current kind uses are
    /// compared, so toggles left over from other modes do not mark the panel dirty. None with an
    /// unchanged kind is never dirty.
    /// </summary>
    static bool OptionDraft(ObjectArrayValues value, ObjectArrayValues baseline) => value.Kind != baseline.Kind || value.Kind switch
    {
        ObjectArrayKind.Ring => value.RingEvenDistribution != baseline.RingEvenDistribution || value.RingRotateObjects != baseline.RingRotateObjects || value.RingCounterClockwise != baseline.RingCounterClockwise || value.RingProtectSerialText != baseline.RingProtectSerialText,
        ObjectArrayKind.Custom => value.CustomCoordinates != baseline.CustomCoordinates || value.CustomFilePath != baseline.CustomFilePath || value.ReloadCustomFileOnOpen != baseline.ReloadCustomFileOnOpen || value.MatrixProtectSerialText != baseline.MatrixProtectSerialText,
        ObjectArrayKind.None => false,
        _ => value.MatrixCopyOrder != baseline.MatrixCopyOrder || value.MatrixBidirectionalOrder != baseline.MatrixBidirectionalOrder || value.MatrixUseShapeSpacing != baseline.MatrixUseShapeSpacing || value.MatrixProtectSerialText != baseline.MatrixProtectSerialText
    };
    /// <summary>
    /// Relies on record value equality, so writing an equal record raises no events and saves no
    /// draft.
    /// </summary>
    void SetOptions(ObjectArrayValues values) { if (_Options is null || values == _Options) return; _Options = values; RaiseOptions(); RefreshDraftState(); }
    /// <summary>
    /// Raises every derived property at once, because almost any option change can alter several of
    /// them.
    /// </summary>
    void RaiseOptions() { foreach (var p in new[] { nameof(KindIndex), nameof(IsCustom), nameof(HasCopiesMode), nameof(CustomFilePath), nameof(ReloadCustomFileOnOpen), nameof(CoordinateCountText), nameof(CanLoadFile), nameof(IsMatrix), nameof(IsRing), nameof(UseShapeSpacing), nameof(EvenDistribution), nameof(RotateObjects), nameof(CounterClockwise), nameof(ProtectSerialText), nameof(IsAngleSpacingEnabled), nameof(OrderText), nameof(OrderImage) }) RaisePropertyChanged(p); }

    /// <summary>
    /// The steps run in this order. Bump the lifetime, read the baseline, build the controls and
    /// register the boxes. Show the baseline under _Loading, then lay any saved draft over it. Hook
    /// the events. Finally, refresh from the source so a restored draft is rebased onto the body's
    /// current values.
    /// </summary>
    public override void Initialize(BaseObject instance)
    {
        _Lifetime++;
        _Body = instance as Body; _Owner = _Body?.Model; _Context = InteractiveContext.Current;
        _Baseline = _Options = ObjectArrayEditing.ReadValues(_Body);
        InitializeComponent();
        foreach (var input in new[] { ColumnsInput, RowsInput, ColumnSpacingInput, RowSpacingInput, RingCountInput, RadiusInput, StartAngleInput, ObjectAngleInput }) _Inputs.Add(input.Name, input);
        _Loading = true;
        try
        {
            // Baseline values are shown first. A restored draft then overwrites both Value and
            // Text, so text the user typed comes back exactly as it was.
            foreach (var name in _Inputs.Keys) Present(name, ReadNumber(_Baseline, name));
            // The Baseline check skips a Draft that was created but never filled.
            if (_Owner is not null && _Body is not null && Drafts.TryGetValue(_Owner, out var models) && models.TryGetValue(_Body, out var draft) && draft.Baseline is not null)
            {
                _Baseline = draft.Baseline; _Options = draft.Options;
                foreach (var item in draft.Numbers) if (_Inputs.TryGetValue(item.Key, out var input)) { input.Value = item.Value.Value; input.Text = item.Value.Text; }
            }
        }
        finally { _Loading = false; }
        // Catches TextChanged bubbling from every text box inside the panel, not just the
        // registered ones.
        AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(InputChanged));
        if (_Body is not null) _Body.PropertyChanged += SourceChanged;
        ObserveCurrentShape();
        Layer.InteractivityChanged += LayerChanged;
        UserAccessRuntime.Changed += AccessChanged;
        // RefreshUneditedValues compares the boxes with the restored draft's baseline before
        // moving _Baseline to the body's current values.
        RefreshUneditedValues(); RaiseOptions(); RefreshDraftState();
    }
    public override void Cleanup()
    {
        // Saves while the fields are still set, then bumps the lifetime so callbacks that are
        // already queued do nothing.
        SaveDraft(); _Lifetime++;
        if (_Body is not null) _Body.PropertyChanged -= SourceChanged;
        if (_ObservedShape is not null) _ObservedShape.PropertyChanged -= ArraySourceChanged;
        _ObservedShape = null;
        Layer.InteractivityChanged -= LayerChanged; UserAccessRuntime.Changed -= AccessChanged;
        RemoveHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(InputChanged));
        _Inputs.Clear();
        _Body = null; _Owner = null; _Context = null; _Baseline = _Options = null;
    }
    /// <summary>
    /// Empty on purpose: dirty tracking runs through InputChanged and the option setters instead of
    /// binding source updates.
    /// </summary>
    protected override void OnSourceUpdated(object? sender, DataTransferEventArgs e) { }

    /// <summary>
    /// The target counts only if all of these hold. The interactive context, document and workspace
    /// controller are unchanged. The body still belongs to the owner and is found there by its
    /// Guid. Its shape is a Shape2D. It is the one and only selected entity.
    /// </summary>
    bool HasCurrentTarget() => _Owner is not null && _Body is not null && InteractiveContext.Current == _Context && _Context.Document == _Owner && _Context.WorkspaceController == WorkspaceController && _Body.Model == _Owner && _Owner.Contains(_Body) && _Body.Shape is Shape2D && _Owner.FindInstance(_Body.Guid) == _Body && _Context.WorkspaceController.Selection.SelectedEntities.Count == 1 && _Context.WorkspaceController.Selection.SelectedEntities[0] == _Body;
    void InputChanged(object sender, TextChangedEventArgs e) { if (!_Loading) RefreshDraftState(); }
    /// <summary>
    /// Layer and access events may arrive on any thread, so OnUiThread handles them on the
    /// dispatcher.
    /// </summary>
    void LayerChanged(Layer? layer) => OnUiThread(RefreshDraftState);
    void AccessChanged(object? sender, EventArgs e) => OnUiThread(RefreshDraftState);

    /// <summary>
    /// Watches only matrix or ring array shapes. The subscription moves whenever the body's Shape
    /// object is replaced, and it is dropped when the shape is not an array.
    /// </summary>
    void ObserveCurrentShape()
    {
        var shape = _Body?.Shape is MatrixArrayShape or RingArrayShape ? _Body.Shape : null;
        if (ReferenceEquals(shape, _ObservedShape)) return;
        if (_ObservedShape is not null) _ObservedShape.PropertyChanged -= ArraySourceChanged;
        _ObservedShape = shape;
        if (_ObservedShape is not null) _ObservedShape.PropertyChanged += ArraySourceChanged;
    }

    /// <summary>
    /// The shape subscription is checked first, because a property change on the body can mean its
    /// shape was swapped. Refreshes are skipped while applying, because the apply callback reads
    /// the result itself.
    /// </summary>
    void SourceChanged(object? sender, PropertyChangedEventArgs e) => OnUiThread(() =>
    {
        if (!ReferenceEquals(sender, _Body)) return;
        ObserveCurrentShape();
        if (!_Applying) RequestSourceRefresh();
    });

    /// <summary>
    /// Limits shape notifications to the names the panel shows or stores. Any other property, or an
    /// empty name, is ignored. ProtectSerialText is listed for both shape types.
    /// </summary>
    static bool IsArrayParameter(Shape shape, string name) => !string.IsNullOrEmpty(name) && (shape is MatrixArrayShape
        ? name is "Columns" or "Rows" or "ColumnSpacing" or "RowSpacing" or "CopyOrder" or "ArrayMode" or "BidirectionalOrder" or "ColumnSpacingInput" or "UseShapeSpacing" or "RowSpacingInput" or "ProtectSerialText" or "CustomCoordinates" or "CustomFilePath" or "ReloadCustomFileOnOpen"
        : shape is RingArrayShape && name is "Radius" or "TotalCount" or "StartAngle" or "ObjectAngle" or "EvenDistribution" or "CounterClockwise" or "RotateObjects" or "ProtectSerialText");

    void ArraySourceChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Filtering here, off the UI thread, keeps unrelated changes from queuing dispatcher work.
        // The queued check then confirms the shape is still observed and still on the body.
        if (_Applying || sender is not Shape shape || !IsArrayParameter(shape, e.PropertyName ?? "")) return;
        OnUiThread(() => { if (ReferenceEquals(shape, _ObservedShape) && ReferenceEquals(shape, _Body?.Shape) && !_Applying) RequestSourceRefresh(); });
    }
    /// <summary>
    /// Outside _Loading the refresh runs at once. A request that arrives while the panel is writing
    /// its own values is deferred instead. Only one deferred refresh is queued per lifetime, and it
    /// is skipped if the lifetime moved before it ran.
    /// </summary>
    void RequestSourceRefresh()
    {
        if (!_Loading) { RefreshUneditedValues(); return; }
        var lifetime = _Lifetime;
        if (_SourceRefreshLifetime == lifetime) return;
        _SourceRefreshLifetime = lifetime;
        Dispatcher.BeginInvoke(() => { if (_SourceRefreshLifetime == lifetime) _SourceRefreshLifetime = -1; if (lifetime == _Lifetime) RefreshUneditedValues(); });
    }
    /// <summary>
    /// Does nothing after Cleanup has cleared the body. On the UI thread the action runs inline;
    /// otherwise it is queued and dropped if the lifetime changes first.
    /// </summary>
    void OnUiThread(Action action)
    {
        if (_Body is null) return;
        if (Dispatcher.CheckAccess()) { action(); return; }
        var lifetime = _Lifetime;
        _ = Dispatcher.BeginInvoke(() => { if (lifetime == _Lifetime) action(); });
    }

    /// <summary>
    /// Skipped during _Loading, so half-written states are neither announced nor saved as drafts.
    /// </summary>
    void RefreshDraftState() { if (_Loading) return; RaisePropertyChanged(nameof(IsDirty)); RaisePropertyChanged(nameof(CanEdit)); RaisePropertyChanged(nameof(CanApply)); RaisePropertyChanged(nameof(CanLoadFile)); SaveDraft(); }
    void SaveDraft()
    {
        // Skips the save until Initialize has registered the boxes and read a baseline.
        if (_Owner is null || _Body is null || _Inputs.Count == 0 || _Baseline is null) return;
        var bodies = Drafts.GetValue(_Owner, _ => []);
        var draft = bodies.GetValue(_Body, _ => new Draft());
        draft.Baseline = _Baseline; draft.Options = _Options!; draft.Numbers = Snapshot();
    }
    Dictionary<string, Number> Snapshot() => _Inputs.ToDictionary(pair => pair.Key, pair => new Number(pair.Value.Value, pair.Value.Text));
    IEnumerable<string> ActiveInputs() => ActiveInputs(_Options!);
    /// <summary>
    /// Custom and None have no numeric boxes. Matrix uses four. Ring uses three under even
    /// distribution, which computes the object angle, and four otherwise.
    /// </summary>
    static IEnumerable<string> ActiveInputs(ObjectArrayValues options) => options.Kind is ObjectArrayKind.Custom or ObjectArrayKind.None ? [] : options.Kind == ObjectArrayKind.Matrix ? ["ColumnsInput", "RowsInput", "ColumnSpacingInput", "RowSpacingInput"] : options.RingEvenDistribution ? ["RingCountInput", "RadiusInput", "StartAngleInput"] : ["RingCountInput", "RadiusInput", "StartAngleInput", "ObjectAngleInput"];
    /// <summary>
    /// When shape spacing is on, the spacing boxes show the stored input values rather than the
    /// absolute spacings. An unknown name throws.
    /// </summary>
    static double ReadNumber(ObjectArrayValues value, string name) => name switch
    {
        "ColumnsInput" => value.MatrixColumns,
        "RowsInput" => value.MatrixRows,
        "ColumnSpacingInput" => value.MatrixUseShapeSpacing ? value.MatrixColumnSpacingInput : value.MatrixColumnSpacing,
        "RowSpacingInput" => value.MatrixUseShapeSpacing ? value.MatrixRowSpacingInput : value.MatrixRowSpacing,
        "RingCountInput" => value.RingTotalCount,
        "RadiusInput" => value.RingRadius,
        "StartAngleInput" => value.RingStartAngle,
        "ObjectAngleInput" => value.RingObjectAngle,
        _ => throw new ArgumentOutOfRangeException(nameof(name))
    };
    /// <summary>
    /// A box counts as edited when its pending text yields no value, or a value that differs from
    /// the baseline. For example, with a baseline of 3 columns, the text "3" is not edited but "4"
    /// is.
    /// </summary>
    bool NumberHasDraft(string name, ObjectArrayValues baseline) => !_Inputs[name].TryGetPendingValue(out var value) || !value.Equals(ReadNumber(baseline, name));
    /// <summary>
    /// Clearing EvaluationError may rewrite the box. If it does, the box is left alone. If the
    /// value already matches, only the text is reformatted with the box's precision in invariant
    /// culture, so precision 2 and value 5 give "5.00". SetCurrentValue changes the value without
    /// replacing any binding.
    /// </summary>
    void Present(string name, double value)
    {
        var input = _Inputs[name]; var old = new Number(input.Value, input.Text);
        input.EvaluationError = false;
        if (new Number(input.Value, input.Text) != old) return;
        if (input.Value.Equals(value)) input.Text = value.ToString("F" + input.Precision, CultureInfo.InvariantCulture);
        else input.SetCurrentValue(ValueEditBox.ValueProperty, value);
    }
    /// <summary>
    /// A three-way merge for each option. A field the user left equal to the old baseline takes the
    /// current source value, and a field the user changed keeps the change. For example, with old
    /// Matrix, current Ring and draft Matrix, the result is Ring, but a draft of Custom stays
    /// Custom. Fields not listed, such as counts and spacings, keep the draft's values.
    /// </summary>
    static ObjectArrayValues RebaseOptions(ObjectArrayValues draft, ObjectArrayValues old, ObjectArrayValues current) => draft with
    {
        Kind = draft.Kind == old.Kind ? current.Kind : draft.Kind,
        CustomCoordinates = draft.CustomCoordinates == old.CustomCoordinates ? current.CustomCoordinates : draft.CustomCoordinates,
        CustomFilePath = draft.CustomFilePath == old.CustomFilePath ? current.CustomFilePath : draft.CustomFilePath,
        ReloadCustomFileOnOpen = draft.ReloadCustomFileOnOpen == old.ReloadCustomFileOnOpen ? current.ReloadCustomFileOnOpen : draft.ReloadCustomFileOnOpen,
        MatrixCopyOrder = draft.MatrixCopyOrder == old.MatrixCopyOrder ? current.MatrixCopyOrder : draft.MatrixCopyOrder,
        MatrixBidirectionalOrder = draft.MatrixBidirectionalOrder == old.MatrixBidirectionalOrder ? current.MatrixBidirectionalOrder : draft.MatrixBidirectionalOrder,
        MatrixUseShapeSpacing = draft.MatrixUseShapeSpacing == old.MatrixUseShapeSpacing ? current.MatrixUseShapeSpacing : draft.MatrixUseShapeSpacing,
        MatrixProtectSerialText = draft.MatrixProtectSerialText == old.MatrixProtectSerialText ? current.MatrixProtectSerialText : draft.MatrixProtectSerialText,
        RingEvenDistribution = draft.RingEvenDistribution == old.RingEvenDistribution ? current.RingEvenDistribution : draft.RingEvenDistribution,
        RingRotateObjects = draft.RingRotateObjects == old.RingRotateObjects ? current.RingRotateObjects : draft.RingRotateObjects,
        RingCounterClockwise = draft.RingCounterClockwise == old.RingCounterClockwise ? current.RingCounterClockwise : draft.RingCounterClockwise,
        RingProtectSerialText = draft.RingProtectSerialText == old.RingProtectSerialText ? current.RingProtectSerialText : draft.RingProtectSerialText
    };
    /// <summary>
    /// Rebases against the values that were just applied. Settings of modes the applied kind does
    /// not use are then restored from the draft, so the user's choices for other modes survive
    /// reading the body back.
    /// </summary>
    static ObjectArrayValues AcknowledgeOptions(ObjectArrayValues draft, ObjectArrayValues applied, ObjectArrayValues current)
    {
        var result = RebaseOptions(draft, applied, current);
        if (applied.Kind != ObjectArrayKind.Ring) result = result with { RingEvenDistribution = draft.RingEvenDistribution, RingRotateObjects = draft.RingRotateObjects, RingCounterClockwise = draft.RingCounterClockwise, RingProtectSerialText = draft.RingProtectSerialText };
        if (applied.Kind != ObjectArrayKind.Matrix) result = result with { MatrixCopyOrder = draft.MatrixCopyOrder, MatrixBidirectionalOrder = draft.MatrixBidirectionalOrder, MatrixUseShapeSpacing = draft.MatrixUseShapeSpacing };
        if (applied.Kind is ObjectArrayKind.Ring or ObjectArrayKind.None) result = result with { MatrixProtectSerialText = draft.MatrixProtectSerialText };
        if (applied.Kind != ObjectArrayKind.Custom) result = result with { CustomCoordinates = draft.CustomCoordinates, CustomFilePath = draft.CustomFilePath, ReloadCustomFileOnOpen = draft.ReloadCustomFileOnOpen };
        return result;
    }
    /// <summary>
    /// Takes in source changes without losing typing. Only boxes that match the baseline, hold no
    /// raw text, and are unchanged during the refresh get the new numbers. The loop stops if the
    /// body, shape, owner, target or lifetime changes while it runs, since Present can raise events
    /// synchronously.
    /// </summary>
    void RefreshUneditedValues()
    {
        if (_Loading || _Applying || _Baseline is null || !HasCurrentTarget()) return;
        var body = _Body!; var owner = _Owner!; var shape = body.Shape; var lifetime = _Lifetime;
        var current = ObjectArrayEditing.ReadValues(_Body); var old = Snapshot();
        // A box that TopologyNumber reports as holding raw text is treated as edited, even when
        // its value equals the baseline.
        var unedited = _Inputs.Keys.Where(name => !NumberHasDraft(name, _Baseline) && !TopologyNumber.Read(_Inputs[name]).HasRawText(_Inputs[name])).ToArray();
        var baselineBefore = _Baseline;
        _Loading = true;
        try
        {
            _Baseline = current; _Options = RebaseOptions(_Options!, baselineBefore, current);
            foreach (var name in unedited)
            {
                if (lifetime != _Lifetime || !ReferenceEquals(_Body, body) || !ReferenceEquals(_Owner, owner) || !ReferenceEquals(body.Shape, shape) || !HasCurrentTarget()) return;
                var input = _Inputs[name];
                // Compares the box with the snapshot taken before the loop, so a box changed by a
                // handler during the loop keeps that change.
                if (new Number(input.Value, input.Text) == old[name]) Present(name, ReadNumber(current, name));
            }
            if (lifetime != _Lifetime || !ReferenceEquals(_Body, body) || !ReferenceEquals(_Owner, owner) || !ReferenceEquals(body.Shape, shape) || !HasCurrentTarget()) return;
            RaiseOptions();
        }
        finally { _Loading = false; }
        RefreshDraftState();
    }
    /// <summary>
    /// Checks the active boxes and builds the values to apply from the draft options and the typed
    /// numbers. On failure it sets Error and returns false, and the out value stays the baseline.
    /// </summary>
    internal bool TryPrepareValues(out ObjectArrayValues values)
    {
        values = _Baseline!;
        if (!CanEdit) { Error = ObjectArrayText.T("TargetChanged"); return false; }
        var numbers = new Dictionary<string, double>();
        foreach (var name in ActiveInputs())
        {
            var input = _Inputs[name];
            // && binds tighter than ||, so a box fails when its text yields no value, or when it
            // is a count box holding a fraction, such as 2.5 columns.
            if (!input.TryGetPendingValue(out var value) || name is "ColumnsInput" or "RowsInput" or "RingCountInput" && value != Math.Truncate(value)) { input.EvaluationError = true; Error = ObjectArrayText.T("Invalid"); return false; }
            numbers.Add(name, value);
        }
        if (IsMatrix)
        {
            // For example, 100 columns by 101 rows gives 10100 copies, which is over the 10000
            // limit.
            if (numbers["ColumnsInput"] * numbers["RowsInput"] > 10000) { Error = ObjectArrayText.T("TooMany"); return false; }
            var column = numbers["ColumnSpacingInput"]; var row = numbers["RowSpacingInput"];
            // A pending numeric draft must survive a mode toggle, even when the retained spacing value is identical.
            var columnEdited = NumberHasDraft("ColumnSpacingInput", _Baseline!) || UseShapeSpacing != _Baseline!.MatrixUseShapeSpacing;
            var rowEdited = NumberHasDraft("RowSpacingInput", _Baseline!) || UseShapeSpacing != _Baseline!.MatrixUseShapeSpacing;
            // With shape spacing on, the absolute spacings keep the baseline and the input fields
            // take the typed numbers. With it off, the absolute spacings take the typed numbers,
            // and each input field changes only if its box was edited or the mode was toggled.
            values = _Options! with
            {
                MatrixColumns = (int)numbers["ColumnsInput"],
                MatrixRows = (int)numbers["RowsInput"],
                MatrixColumnSpacing = UseShapeSpacing ? _Baseline.MatrixColumnSpacing : column,
                MatrixRowSpacing = UseShapeSpacing ? _Baseline.MatrixRowSpacing : row,
                MatrixColumnSpacingInput = UseShapeSpacing || columnEdited ? column : _Baseline.MatrixColumnSpacingInput,
                MatrixRowSpacingInput = UseShapeSpacing || rowEdited ? row : _Baseline.MatrixRowSpacingInput
            };
        }
        else if (IsCustom)
        {
            if (string.IsNullOrEmpty(_Options!.CustomCoordinates)) { Error = ObjectArrayText.T("CoordinatesNotLoaded"); return false; }
            values = _Options;
        }
        else if (_Options!.Kind == ObjectArrayKind.None)
        {
            values = _Options;
        }
        else
        {
            // Under even distribution the object-angle box is inactive, so the baseline's angle is
            // carried over.
            values = _Options! with { RingTotalCount = (int)numbers["RingCountInput"], RingRadius = numbers["RadiusInput"], RingStartAngle = numbers["StartAngleInput"], RingObjectAngle = EvenDistribution ? _Baseline!.RingObjectAngle : numbers["ObjectAngleInput"] };
        }
        Error = null; return true;
    }
    /// <summary>
    /// Builds an edit that a caller runs later. When nothing is dirty and the body is not an array,
    /// the edit is passive: it has no parts and only guards _Applying. Prepared rechecks everything
    /// captured here: identity, selection revision, shape object, baseline and options records, and
    /// every box's value and text. Any change invalidates the edit.
    /// </summary>
    internal override bool TryPrepareObjectEdit(out PreparedPropertyPageEdit? edit)
    {
        edit = null;
        if (_Applying || _ReadingFile) return false;
        if (!CanEditTarget) { Error = ObjectArrayText.T("TargetChanged"); return false; }
        var passive = !IsDirty && !ObjectArrayEditing.IsArray(_Body!.Shape);
        if (!passive && !CanEdit) { Error = ObjectArrayText.T("TargetChanged"); return false; }
        var owner = _Owner!; var body = _Body!; var shape = body.Shape; var context = _Context!; var lifetime = _Lifetime; var selection = context.WorkspaceController.Selection.SelectionRevision;
        var inputBefore = Snapshot(); var optionsBefore = _Options!; var baselineBefore = _Baseline!;
        var consumed = ActiveInputs(optionsBefore).ToHashSet();
        // Current checks only identity and selection, and the completion callback uses it.
        // Prepared also demands an unchanged draft.
        bool Current() => lifetime == _Lifetime && ReferenceEquals(_Body, body) && ReferenceEquals(_Owner, owner) && HasCurrentTarget() && context.WorkspaceController.Selection.SelectionRevision == selection;
        bool Prepared() => Current() && CanEditTarget && (passive || CanEdit) && ReferenceEquals(body.Shape, shape) && _Baseline == baselineBefore && _Options == optionsBefore
            && inputBefore.All(pair => _Inputs.TryGetValue(pair.Key, out var input) && pair.Value == new Number(input.Value, input.Text));
        IDisposable Entry() => PreparedPropertyPageEdit.Enter(() => _Applying, value => { if (lifetime == _Lifetime) _Applying = value; });
        // Exit also refreshes the dirty state once _Applying drops back to false. Both setters are
        // ignored once the lifetime has moved.
        IDisposable Exit() => PreparedPropertyPageEdit.Enter(() => _Applying, value => { if (lifetime != _Lifetime) return; _Applying = value; if (!value) RefreshDraftState(); });
        if (passive) { edit = new PreparedPropertyPageEdit(this, owner, [], Prepared, Entry, () => { }); return true; }
        if (!TryPrepareValues(out var values) || !Prepared()) return false;
        try
        {
            var part = ObjectArrayEditing.PrepareObjectArrayEdit(owner, body, values);
            // The source call has not run yet; every observable argument must remain current.
            if (!Prepared()) return false;
            // The callback adopts the result after the edit runs: the body's values become the new
            // baseline and the options are acknowledged. Only boxes that were used in the edit and
            // were not touched since it was prepared are rewritten, so text typed during the apply
            // is kept.
            edit = new PreparedPropertyPageEdit(this, owner, [part], Prepared, Exit, () =>
            {
                // Nothing is adopted when the panel's target has moved on or the part reports that
                // its result is no longer current.
                if (!Current() || !part.IsResultCurrent) return;
                var current = Snapshot(); var options = _Options; var currentOptions = ObjectArrayEditing.ReadValues(body);
                _Loading = true;
                try
                {
                    _Baseline = currentOptions; _Options = AcknowledgeOptions(options!, optionsBefore, currentOptions);
                    foreach (var name in _Inputs.Keys)
                    {
                        if (!Current()) return;
                        var input = _Inputs[name];
                        if (consumed.Contains(name) && current[name] == inputBefore[name] && new Number(input.Value, input.Text) == current[name]) Present(name, ReadNumber(currentOptions, name));
                    }
                    if (!Current()) return;
                    RaiseOptions(); Error = null;
                }
                finally { _Loading = false; }
                if (Current()) SaveDraft();
            });
            return true;
        }
        catch (Exception ex) { Error = OperatorErrorText.Format(ex, null); return false; }
    }
    /// <summary>
    /// A single-page apply goes through the same prepared path that applying several pages at once
    /// uses.
    /// </summary>
    void Apply_Click(object sender, RoutedEventArgs e)
    {
        if (!TryPrepareObjectEdit(out var edit)) return;
        try { PreparedPropertyPageEdit.Apply([edit!], null, null); }
        catch (Exception ex) { Error = OperatorErrorText.Format(ex, null); }
    }
    void Reset_Click(object sender, RoutedEventArgs e)
    {
        if (_Applying || !HasCurrentTarget()) return;
        _Loading = true;
        // Discards every unapplied change by rereading the body, rewriting all boxes and clearing
        // the error. RefreshDraftState then stores the clean state as the draft.
        try { _Baseline = _Options = ObjectArrayEditing.ReadValues(_Body); foreach (var name in _Inputs.Keys) Present(name, ReadNumber(_Baseline, name)); RaiseOptions(); Error = null; }
        finally { _Loading = false; }
        RefreshDraftState();
    }
    void Order_Click(object sender, RoutedEventArgs e)
    {
        if (!CanEdit) return;
        // Four states: column-major forward, column-major snake, row-major forward, row-major snake.
        // The horizontal toggle exhausts direction within a major order before moving to the next order.
        SetOptions(_Options!.MatrixBidirectionalOrder
            ? _Options with { MatrixBidirectionalOrder = false, MatrixCopyOrder = _Options.MatrixCopyOrder == MatrixCopyOrder.ColumnsAsFirst ? MatrixCopyOrder.RowsAsFirst : MatrixCopyOrder.ColumnsAsFirst }
            : _Options with { MatrixBidirectionalOrder = true });
    }
    /// <summary>
    /// Draws a 3 by 2 grid of 4-unit squares spaced 10 across and 13 down, then a line through
    /// their centers in copy order with an arrowhead at the end. Row snake, for example, visits
    /// (4,5), (14,5), (24,5), (24,18), (14,18), (4,18). The arrowhead uses the last segment's unit
    /// direction d and its normal n: two strokes back 4 units and 2 units to each side.
    /// </summary>
    ImageSource MakeOrderImage()
    {
        var group = new DrawingGroup();
        using (DrawingContext context = group.Open())
        {
            var brush = TryFindResource("TELVIBEX.Brushes.Text") as Brush ?? Brushes.DimGray;
            var pen = new Pen(brush.CloneCurrentValue(), 1);
            for (var row = 0; row < 2; row++) for (var column = 0; column < 3; column++) context.DrawRectangle(Brushes.Transparent, pen, new Rect(2 + column * 10, 3 + row * 13, 4, 4));
            var byColumn = _Options?.MatrixCopyOrder == MatrixCopyOrder.ColumnsAsFirst;
            var nodes = new List<System.Windows.Point>();
            if (byColumn)
                for (var x = 0; x < 3; x++) for (var y = 0; y < 2; y++) nodes.Add(new(4 + 10 * x, 5 + 13 * (_Options?.MatrixBidirectionalOrder == true && x % 2 != 0 ? 1 - y : y)));
            else
                for (var y = 0; y < 2; y++) for (var x = 0; x < 3; x++) nodes.Add(new(4 + 10 * (_Options?.MatrixBidirectionalOrder == true && y % 2 != 0 ? 2 - x : x), 5 + 13 * y));
            for (var i = 1; i < nodes.Count; i++) context.DrawLine(pen, nodes[i - 1], nodes[i]);
            if (nodes.Count > 1) { var tip = nodes[^1]; var d = tip - nodes[^2]; d.Normalize(); var n = new Vector(-d.Y, d.X); context.DrawLine(pen, tip, tip - d * 4 + n * 2); context.DrawLine(pen, tip, tip - d * 4 - n * 2); }
        }
        // Frozen so the image needs no further change tracking. OrderImage builds a new one on
        // every read.
        group.Freeze(); return new DrawingImage(group);
    }
    /// <summary>
    /// After the dialog closes, the panel is checked again, and the choice is dropped if the panel
    /// was reinitialized, cleaned up or lost edit rights meanwhile.
    /// </summary>
    async void LoadFile_Click(object sender, RoutedEventArgs e)
    {
        if (!CanLoadFile) return;
        var lifetime = _Lifetime; var body = _Body;
        var dialog = new OpenFileDialog { Filter = "TXT (*.txt)|*.txt|All files (*.*)|*.*", FileName = CustomFilePath, CheckFileExists = true };
        if (dialog.ShowDialog() != true || lifetime != _Lifetime || !ReferenceEquals(body, _Body) || !CanEdit) return;
        await LoadCoordinateFileAsync(dialog.FileName);
    }
    /// <summary>
    /// Resolves the path against the document's file path and reads the file on the thread pool.
    /// Back on the UI context, the result is discarded if the panel, target or options changed
    /// during the read; otherwise the panel switches to Custom and stores the resolved path and the
    /// coordinates. Only I/O, access, format and argument errors are shown as Error; other
    /// exceptions propagate.
    /// </summary>
    internal async Task<bool> LoadCoordinateFileAsync(string path)
    {
        if (!CanLoadFile) return false;
        var owner = _Owner!; var body = _Body!; var options = _Options!; var lifetime = _Lifetime;
        // Raising the state here disables Apply and Load while the read is running.
        _ReadingFile = true; RefreshDraftState();
        try
        {
            try
            {
                var resolved = CustomArrayCoordinates.ResolvePath(path, owner.FilePath);
                var radians = await Task.Run(() => CustomArrayCoordinates.ReadFile(resolved));
                // Any option edit made during the read wins over the file's result.
                if (lifetime != _Lifetime || !ReferenceEquals(body, _Body) || !ReferenceEquals(owner, _Owner) || _Options != options || !HasCurrentTarget()) return false;
                SetOptions(_Options with { Kind = ObjectArrayKind.Custom, CustomFilePath = resolved, CustomCoordinates = radians });
                Error = null; return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or ArgumentException)
            {
                if (lifetime == _Lifetime && ReferenceEquals(body, _Body)) Error = ex.Message;
                return false;
            }
        }
        finally
        {
            // Cleared even when the result is stale, but the state is refreshed only if the panel
            // still shows the same body.
            _ReadingFile = false;
            if (lifetime == _Lifetime && ReferenceEquals(body, _Body)) RefreshDraftState();
        }
    }
}
