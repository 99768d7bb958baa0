/*
 * Edits a Body in a WPF property panel and holds the changes until Apply is pressed. Initialize
 * binds the body, listens for changes to its shape and picks a transform target: a group-child
 * proxy when one can be created, otherwise the body itself. It also subscribes to each group along
 * the chain of selected children so that a new selection rebinds the target, and Cleanup undoes
 * all of this. Apply commits the transform group first, then applies pending edits on sibling
 * panels bound to the same body, shape or selected child, and commits the model's undo step.
 * Matrix-copy and input-port dialogs write straight to the shape.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using TELVIBEX.Common;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Dialogs;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Interaction.Utilities;

namespace TELVIBEX.Interaction.Editors.Topology;

/// <summary>
/// 刚体属性面板，修改图形后不反应到图形是正常的，需要 Apply
/// </summary>
public partial class BodyPropertyPanel : PropertyPanel, IPropertyTopologyDraftPage
{
    /// <summary>
    /// Defaults to true, so the transform details start expanded.
    /// </summary>
    public static readonly DependencyProperty IsTransformDetailsExpandedProperty =
        DependencyProperty.Register(nameof(IsTransformDetailsExpanded),
            typeof(bool), typeof(BodyPropertyPanel), new PropertyMetadata(true));

    /// <summary>
    /// Groups whose PropertyChanged currently calls _GroupSelectionChanged; it is cleared before
    /// resubscribing so that no group gets the handler twice.
    /// </summary>
    private readonly List<Group2D> _GroupSelectionSubscriptions = [];
    /// <summary>
    /// Bumped by Initialize and Cleanup, so a snapshot taken before a rebind no longer matches its
    /// captured lifetime.
    /// </summary>
    private int _ApplyAllLifetime;

    #region Properties

    /// <summary>
    /// Also raises CanShowInputPortCondition, because that value depends on the bound body's shape.
    /// </summary>
    public Body? Body
    {
        get => _Body;
        set
        {
            if (_Body != value)
            {
                _Body = value;
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(CanShowInputPortCondition));
            }
        }
    }
    private Body? _Body;

    public ITransformable? TransformTarget
    {
        get => _TransformTarget;
        private set
        {
            if (_TransformTarget != value)
            {
                _TransformTarget = value;
                RaisePropertyChanged();
            }
        }
    }
    private ITransformable? _TransformTarget;
    /// <summary>
    /// Non-null only when GroupChildTransformProxy.TryCreate succeeded; while set, matrix copy is
    /// disabled.
    /// </summary>
    private GroupChildTransformProxy? _GroupChildTransform;
    private Shape2D? _BoundGroupChild;

    /// <summary>
    /// A proxied group child's shape wins over the body's own shape, so the input-port and
    /// apply-all checks look at the selected child.
    /// </summary>
    private Shape? PropertyTargetShape =>
        _GroupChildTransform?.Shape ?? Body?.Shape;

    public bool CanShowInputPortCondition => _TryGetInputPortConditionTarget(out _, out _);

    /// <summary>
    /// Captures the current body, shape, target, context, proxy and group selection path, and
    /// rechecks all of them later through IdentityStillCurrent. For example, if the selection
    /// changes from child index 1 to 2 after capture, the selected-index sequence no longer matches
    /// and the clean state stops being current.
    /// </summary>
    internal PropertyPageApplyAllState CaptureApplyAllClean(Model? owner)
    {
        var lifetime = _ApplyAllLifetime;
        var body = Body;
        var shape = PropertyTargetShape;
        var target = TransformTarget;
        var context = InteractiveContext.Current;
        var proxy = _GroupChildTransform;
        var groups = _GroupSelectionSubscriptions.ToArray();
        var selected = groups.Select(static group => group.SelectedChildIndex).ToArray();
        bool IdentityStillCurrent() =>
            lifetime == _ApplyAllLifetime
            && body is not null
            && shape is not null
            && target is not null
            && ReferenceEquals(Body, body)
            && ReferenceEquals(body.Model, owner)
            && ReferenceEquals(PropertyTargetShape, shape)
            && ReferenceEquals(TransformTarget, target)
            && PropertyPageApplyAllState.IsDirectOrSelectedChild(shape)
            && ReferenceEquals(_GroupChildTransform, proxy)
            && ReferenceEquals(InteractiveContext.Current, context)
            && ReferenceEquals(context?.Document, owner)
            && _GroupSelectionSubscriptions.SequenceEqual(groups)
            && groups.Select(static group => group.SelectedChildIndex).SequenceEqual(selected);
        // A panel with no body, shape or target, or one whose document differs from owner, is
        // blocked as stale at once.
        if (!IdentityStillCurrent())
            return PropertyPageApplyAllState.Blocked(this, "PropertyApplyAll_Stale");
        // A transform draft that cannot be captured blocks apply-all, and the reason for skipping
        // the replay is passed along.
        if (!TransformGroup.TryCaptureApplyAllClean(out var transform, out var replaySkipReason))
            return PropertyPageApplyAllState.Blocked(this, "PropertyApplyAll_UnsupportedDraft", replaySkipReason);
        // The returned state stays valid only while both the panel identity and the captured
        // transform are still current.
        return PropertyPageApplyAllState.Clean(
            this,
            owner,
            () => IdentityStillCurrent() && transform.IsCurrent,
            transform.Begin,
            this, TransformGroup);
    }

    PropertyTopologyDraft IPropertyTopologyDraftPage.CaptureTopologyDraft()
    {
        // Body must be bound here; the engraving is null when the shape is not IEngravable.
        var draft = new PropertyTopologyDraft(typeof(BodyPropertyPanel), Body!.Shape,
            (Body.Shape as IEngravable)?.Engraving);
        TransformGroup.CaptureTopologyTransform(draft);
        return draft;
    }

    void IPropertyTopologyDraftPage.RestoreTopologyDraft(PropertyTopologyDraft draft)
    {
        TransformGroup.RestoreTopologyTransform(draft);
    }

    public bool IsTransformDetailsExpanded
    {
        get => (bool)GetValue(IsTransformDetailsExpandedProperty);
        set => SetValue(IsTransformDetailsExpandedProperty, value);
    }

    public event EventHandler? ApplyRequested;
    internal Func<PreparedBodyApplyResult>? PreparedApply { get; set; }
    internal TransformablePropertyGroup CurveTransformGroup => TransformGroup;

    internal void ApplyFromHost()
    {
        ApplyButton_Click(this, new RoutedEventArgs());
    }

    #endregion Properties

    #region Constructors

    public BodyPropertyPanel()
    {
    }

    #endregion Constructors

    #region Methods

    /// <summary>
    /// The lifetime is bumped before rebinding so that older snapshots go stale.
    /// _UpdateTransformTarget runs before InitializeComponent, so its button updates are skipped by
    /// their null checks and are repeated once the controls exist.
    /// </summary>
    public override void Initialize(BaseObject instance)
    {
        _ApplyAllLifetime++;
        Body = instance as Body;
        if (Body != null)
        {
            Body.PropertyChanged += Body_PropertyChanged;
        }
        _UpdateTransformTarget();
        InitializeComponent();
        _UpdateInputPortButtonState();
        _UpdateMatrixCopyButtonState();
    }

    /// <summary>
    /// Disables the curve draft and drops the group subscriptions and the proxy before unhooking
    /// the body, leaving no handler attached to the old shapes.
    /// </summary>
    public override void Cleanup()
    {
        _ApplyAllLifetime++;
        PreparedApply = null;
        TransformGroup?.DisableCurveDraft();
        _ClearGroupSelectionSubscriptions();
        _GroupChildTransform?.Dispose();
        _GroupChildTransform = null;
        _BoundGroupChild = null;
        TransformTarget = null;
        if (Body != null)
        {
            Body.PropertyChanged -= Body_PropertyChanged;
        }
        Body = null;
    }

    public void RefreshTransformValues()
    {
        TransformGroup?.RefreshFromModel();
    }

    /// <summary>
    /// Steps run in a fixed order: fill validation, prepared apply, transform commit, then sibling
    /// panels. A failure in any of the first three stops without applying anything more.
    /// </summary>
    private void ApplyButton_Click(object sender, RoutedEventArgs e)
    {
        if (Body is null || TransformTarget is null)
            return;
        // Any sibling fill panel with an invalid pending fill cancels the whole apply.
        if (_SiblingPanels().OfType<Editors.Shapes.FillPropertyPanel>().Any(panel => !panel.ValidatePendingFill()))
            return;
        var preparedApply = PreparedApply?.Invoke();
        // A missing PreparedApply delegate gives null, which goes on like an accepted result.
        if (preparedApply is PreparedBodyApplyResult.Rejected or PreparedBodyApplyResult.Invalid)
            return;
        var capturedBody = Body;
        var capturedShape = PropertyTargetShape;
        var capturedTransform = TransformTarget;
        var capturedOwner = capturedBody?.Model;
        var capturedContext = InteractiveContext.Current;
        // Compares against the captured references, so an apply that rebinds the panel or switches
        // the document is noticed.
        bool SameTarget() =>
            ReferenceEquals(Body, capturedBody)
            && ReferenceEquals(TransformTarget, capturedTransform)
            && ReferenceEquals(PropertyTargetShape, capturedShape)
            && ReferenceEquals(capturedBody?.Model, capturedOwner)
            && ReferenceEquals(InteractiveContext.Current, capturedContext)
            && ReferenceEquals(capturedContext?.Document, capturedOwner);
        // Model inputs are committed before pending changes; if either fails, undo is not
        // committed.
        if (!TransformGroup.TryCommitModelInputs())
            return;
        if (!TransformGroup.TryApplyPendingChanges())
            return;
        if (SameTarget())
        {
            // The check is repeated before each sibling, because applying one panel can change the
            // body's shape and rebind this panel.
            foreach (var panel in _SiblingPanels())
            {
                if (!SameTarget())
                    break;
                panel.ApplyPendingChanges();
            }
            if (SameTarget())
                ApplyRequested?.Invoke(this, EventArgs.Empty);
        }
        // Uses the captured owner, so the undo step closes on the original model even if the
        // target changed during apply.
        capturedOwner?.UndoHandler.Commit();
    }

    /// <summary>
    /// Edits from curve-draft inputs stay inside the transform group and do not reach the base
    /// handler.
    /// </summary>
    protected override void OnSourceUpdated(object sender, DataTransferEventArgs e)
    {
        if (Body is null || TransformTarget is null)
            return;
        if (TransformGroup?.OwnsCurveDraftInput(e.TargetObject) == true)
            return;
        base.OnSourceUpdated(sender, e);
    }

    #endregion Methods

    #region MatrixArray

    private void MatrixCopyButton_Click(object sender, RoutedEventArgs e)
    {
        // Matrix copy works on a body's own shape only, never through a group-child proxy.
        if (Body is null || Body.Shape is null || _GroupChildTransform is not null)
            return;

        // Defaults are 2 columns by 1 row at 10 spacing, rows first and bidirectional; they are
        // replaced by the settings of an existing array built for this body.
        int initialColumns = 2;
        int initialRows = 1;
        double initialXSpacing = 10;
        double initialYSpacing = 10;
        MatrixCopyOrder initialOrder = MatrixCopyOrder.RowsAsFirst;
        bool initialBidirectional = true;
        if (ShapeMatrixCopier.FindMatrixArrayForSource(Body)?.Shape is MatrixArrayShape existing)
        {
            initialColumns = existing.Columns;
            initialRows = existing.Rows;
            initialXSpacing = existing.ColumnSpacing;
            initialYSpacing = existing.RowSpacing;
            initialOrder = existing.CopyOrder;
            initialBidirectional = existing.BidirectionalOrder;
        }

        var dialog = new MatrixArrayDialog(initialColumns, initialRows, initialXSpacing, initialYSpacing, initialOrder, initialBidirectional)
        {
            Owner = Window.GetWindow(this)
        };
        if (dialog.ShowDialog() == true)
        {
            // Spacing is written both as the value and as the input, with shape-based spacing
            // turned off, so the dialog's numbers are used as they are.
            var config = new EngravingConfig
            {
                MatrixColumns = dialog.XCount,
                MatrixRows = dialog.YCount,
                MatrixColumnSpacing = dialog.XSpacing,
                MatrixRowSpacing = dialog.YSpacing,
                MatrixCopyOrder = dialog.CopyOrder,
                MatrixBidirectionalOrder = dialog.BidirectionalOrder,
                MatrixUseShapeSpacing = false,
                MatrixColumnSpacingInput = dialog.XSpacing,
                MatrixRowSpacingInput = dialog.YSpacing
            };
            ShapeMatrixCopier.CreateOrUpdateMatrixArray(Body, config);
        }
    }

    private void InputPortButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_TryGetInputPortConditionTarget(out var currentMask, out var currentExpectedValue))
            return;

        // Without a workspace, 0xFFFF allows all 16 input bits before the board map narrows them.
        var allowedMask = InteractiveContext.Current?.WorkspaceController?.Workspace?.AllowedInputMask ?? 0xFFFF;
        var enabledMask = InputPort.ComputeEnabledMask(BoardIoMap.Current, allowedMask);
        var dialog = new InputPortConditionDialog(currentMask, currentExpectedValue, enabledMask)
        {
            Owner = Window.GetWindow(this)
        };
        if (dialog.ShowDialog() == true)
        {
            // Writes to an InputPort directly, or else to the engraving of an engravable 2D shape,
            // then commits the change.
            if (PropertyTargetShape is InputPort inputPort)
            {
                inputPort.Mask = dialog.ResultMask;
                inputPort.ExpectedValue = dialog.ResultExpectedValue;
            }
            else if (PropertyTargetShape is Shape2D s && s is IEngravable engravable)
            {
                engravable.Engraving.InputPortMask = dialog.ResultMask;
                engravable.Engraving.InputPortExpectedValue = dialog.ResultExpectedValue;
            }
            CommitChange();
        }
    }

    #endregion MatrixArray

    #region Private methods

    /// <summary>
    /// Skips while a topology handoff is deferring for this body; only a Shape change rebuilds the
    /// target and the button states.
    /// </summary>
    private void Body_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (PropertyTopologyHandoff.IsDeferring(Body))
            return;
        if (e.PropertyName == nameof(Body.Shape))
        {
            _UpdateTransformTarget();
            RaisePropertyChanged(nameof(CanShowInputPortCondition));
            _UpdateInputPortButtonState();
            _UpdateMatrixCopyButtonState();
        }
    }

    private void _UpdateInputPortButtonState()
    {
        if (InputPortButton != null)
        {
            InputPortButton.IsEnabled = CanShowInputPortCondition;
        }
    }

    private void _UpdateMatrixCopyButtonState()
    {
        if (MatrixCopyButton != null)
        {
            MatrixCopyButton.IsEnabled = CanMatrixCopy;
        }
    }

    /// <summary>
    /// Also false for ring-array shapes.
    /// </summary>
    private bool CanMatrixCopy => Body is not null && Body.Shape is not null && _GroupChildTransform is null
        && Body.Shape is not RingArrayShape;

    private void _UpdateTransformTarget()
    {
        // When the proxy still matches the bound child, only the subscriptions are rebuilt, so the
        // proxy and its draft state survive changes elsewhere in the group.
        if (_BoundGroupChild is not null && _GroupChildTransform?.MatchesPreparedChild(Body, _BoundGroupChild) == true)
        {
            _ClearGroupSelectionSubscriptions();
            _SubscribeGroupSelectionPath();
            return;
        }

        _BoundGroupChild = null;
        _ClearGroupSelectionSubscriptions();
        _GroupChildTransform?.Dispose();
        _GroupChildTransform = null;
        // A new proxy targets the selected group child; otherwise the body itself is the transform
        // target.
        if (GroupChildTransformProxy.TryCreate(Body, out var proxy))
        {
            _GroupChildTransform = proxy;
            _BoundGroupChild = proxy.Shape as Shape2D;
            TransformTarget = proxy;
        }
        else
        {
            TransformTarget = Body;
        }
        _SubscribeGroupSelectionPath();
        RaisePropertyChanged(nameof(CanShowInputPortCondition));
        _UpdateInputPortButtonState();
        _UpdateMatrixCopyButtonState();
    }

    private void _GroupSelectionChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (PropertyTopologyHandoff.IsDeferring(Body))
            return;
        // Only a change of selection or children can change the selected path.
        if (e.PropertyName is nameof(Group2D.SelectedChildIndex) or nameof(Group2D.Children))
        {
            _UpdateTransformTarget();
        }
    }

    private void _SubscribeGroupSelectionPath()
    {
        // Walks down the selected children, subscribing to each nested group. The visited set
        // stops at a repeated group, and an out-of-range index, such as -1 when nothing is
        // selected, ends the walk after that group is subscribed.
        var visited = new HashSet<Group2D>();
        var group = Body?.Shape as Group2D;
        while (group is not null && visited.Add(group))
        {
            group.PropertyChanged += _GroupSelectionChanged;
            _GroupSelectionSubscriptions.Add(group);
            int selectedIndex = group.SelectedChildIndex;
            if (selectedIndex < 0 || selectedIndex >= group.Children.Count)
                break;
            group = group.Children[selectedIndex]?.Shape as Group2D;
        }
    }

    private void _ClearGroupSelectionSubscriptions()
    {
        foreach (var group in _GroupSelectionSubscriptions)
            group.PropertyChanged -= _GroupSelectionChanged;
        _GroupSelectionSubscriptions.Clear();
    }

    private IReadOnlyList<PropertyPanel> _SiblingPanels()
    {
        // Returns an empty list when the panel manager is not a PropertiesPanelModel or no body is
        // bound.
        if (PanelManager is not PropertiesPanelModel model || Body is null)
            return Array.Empty<PropertyPanel>();
        Shape? selectedGroupChild = null;
        if (Body.Shape is Group2D bodyGroup && bodyGroup.TryGetSelectedChild(out _, out var selectedChild))
            selectedGroupChild = selectedChild.Shape;
        // Keeps initialized panels other than this one whose instance is the body, its shape or
        // the selected group child; Distinct drops panels listed more than once.
        return model.PropertyPanels.Select(item => item.Panel)
            .Where(panel => panel != null
                && !panel.IsInitializationDeferred
                && !ReferenceEquals(panel, this)
                && (ReferenceEquals(panel.Instance, Body)
                    || ReferenceEquals(panel.Instance, Body.Shape)
                    || (selectedGroupChild != null && ReferenceEquals(panel.Instance, selectedGroupChild))))
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Both outputs stay 0 whenever it returns false, including for an engravable shape that has no
    /// engraving.
    /// </summary>
    private bool _TryGetInputPortConditionTarget(out ushort mask, out ushort expectedValue)
    {
        mask = 0;
        expectedValue = 0;
        var target = PropertyTargetShape;
        if (target is InputPort ip)
        {
            mask = ip.Mask;
            expectedValue = ip.ExpectedValue;
            return true;
        }
        else if (target is Shape2D s && s is IEngravable engravable)
        {
            if (engravable.Engraving is null)
                return false;
            mask = engravable.Engraving.InputPortMask;
            expectedValue = engravable.Engraving.InputPortExpectedValue;
            return true;
        }
        return false;
    }

    #endregion Private methods
}
