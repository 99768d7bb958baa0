/*
 * Declares the QR module settings of EngravingConfig and prepares the engraving settings of a
 * group's children when the group is dissolved. PrepareUngroupProcess clones each child's
 * configuration with CreateUngroupProcessCopy, writes the group's overridden process values into
 * each clone with InstallDetachedProcessOverrides, and returns an action that puts the clones in
 * place later. The backing fields set the starting values of a new configuration, and the static
 * arrays list the editable fields by group. The nested CustomSurfaceEditPreparation takes a
 * snapshot of each source and target in Add. Run builds the mapping work and then checks that
 * nothing has changed, and Install turns the built work into seed geometry on the source's backing
 * model.
 */
namespace TELVIBEX.Core.Shapes;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core;
using TELVIBEX.Core.Laser;

/// <summary>
/// 图形雕刻配置
/// </summary>
public partial class EngravingConfig : Shape
{
    /// <summary>
    /// Each setter here returns early when the new value equals the old one, so no undo step or
    /// change event is raised. SaveUndo runs before the field is assigned, so any state it records
    /// is the old value.
    /// </summary>
    [SerializeMember]
    public double QrModuleSpacing { get => _QrModuleSpacing; set { if (_QrModuleSpacing == value) return; SaveUndo(nameof(QrModuleSpacing)); _QrModuleSpacing = value; RaisePropertyChanged(nameof(QrModuleSpacing)); } }
    [SerializeMember]
    public bool QrModuleInterleaved { get => _QrModuleInterleaved; set { if (_QrModuleInterleaved == value) return; SaveUndo(nameof(QrModuleInterleaved)); _QrModuleInterleaved = value; RaisePropertyChanged(nameof(QrModuleInterleaved)); } }
    /// <summary>
    /// Its backing field starts as true, unlike most of the boolean QR options next to it.
    /// </summary>
    [SerializeMember]
    public bool QrSpiralInward { get => _QrSpiralInward; set { if (_QrSpiralInward == value) return; SaveUndo(nameof(QrSpiralInward)); _QrSpiralInward = value; RaisePropertyChanged(nameof(QrSpiralInward)); } }
    [SerializeMember]
    public bool QrSpiralCounterClockwise { get => _QrSpiralCounterClockwise; set { if (_QrSpiralCounterClockwise == value) return; SaveUndo(nameof(QrSpiralCounterClockwise)); _QrSpiralCounterClockwise = value; RaisePropertyChanged(nameof(QrSpiralCounterClockwise)); } }
    [SerializeMember]
    public bool QrSpiralOuterRing { get => _QrSpiralOuterRing; set { if (_QrSpiralOuterRing == value) return; SaveUndo(nameof(QrSpiralOuterRing)); _QrSpiralOuterRing = value; RaisePropertyChanged(nameof(QrSpiralOuterRing)); } }
    [SerializeMember]
    public double QrLineExtension { get => _QrLineExtension; set { if (_QrLineExtension == value) return; SaveUndo(nameof(QrLineExtension)); _QrLineExtension = value; RaisePropertyChanged(nameof(QrLineExtension)); } }
    [SerializeMember]
    public bool QrLineSkipRows { get => _QrLineSkipRows; set { if (_QrLineSkipRows == value) return; SaveUndo(nameof(QrLineSkipRows)); _QrLineSkipRows = value; RaisePropertyChanged(nameof(QrLineSkipRows)); } }
    [SerializeMember]
    public bool QrLineBidirectional { get => _QrLineBidirectional; set { if (_QrLineBidirectional == value) return; SaveUndo(nameof(QrLineBidirectional)); _QrLineBidirectional = value; RaisePropertyChanged(nameof(QrLineBidirectional)); } }
    /// <summary>
    /// The two speed factors the QR module page writes beside point time. 1 keeps the group
    /// speed.
    /// </summary>
    [SerializeMember]
    public double SecondarySpeedMultiplier { get => _SecondarySpeedMultiplier; set { if (_SecondarySpeedMultiplier == value) return; SaveUndo(nameof(SecondarySpeedMultiplier)); _SecondarySpeedMultiplier = value; RaisePropertyChanged(nameof(SecondarySpeedMultiplier)); } }
    /// <summary>
    /// Starts at 1.0 from _InwardSpeedMultiplier and follows the same undo and notify pattern as
    /// the setters above.
    /// </summary>
    [SerializeMember]
    public double InwardSpeedMultiplier { get => _InwardSpeedMultiplier; set { if (_InwardSpeedMultiplier == value) return; SaveUndo(nameof(InwardSpeedMultiplier)); _InwardSpeedMultiplier = value; RaisePropertyChanged(nameof(InwardSpeedMultiplier)); } }

    /// <summary>
    /// Turns a detached configuration into a plain source for outlines or fills on one pen. It
    /// switches off processing overrides, input-port gating, 3D and 2.5D, jitter, vector-point mode
    /// and the Enabled flag. It keeps the outline only when outline is true and sends the hatch and
    /// both extra fill slots to targetPen.
    /// </summary>
    public void ClearReplacementSourceExecution(bool outline, int targetPen)
    {
        // The guard runs before any change, so a configuration that is still in a document, or
        // whose body is, is left exactly as it was when the exception is thrown.
        if (OwnerDocument is not null || Body?.OwnerDocument is not null)
            throw new InvalidOperationException("Replacement source preparation requires detached geometry.");
        ClearFill();
        // These resets go through the property setters, so each one that changes a value records
        // undo and raises a change event.
        ObjectProcessOverrides = ObjectProcessField.None;
        // The chained assignment sets both the mask and the expected value to 0.
        InputPortMask = InputPortExpectedValue = 0;
        Enable3D = Enable25D = false;
        // Written to the backing field rather than the Model3D property, so this step records no
        // undo and raises no change event.
        _Model3D = null;
        // Enabled is cleared together with the two modes, so the configuration itself is switched
        // off.
        JitterEnabled = VectorPointMode = Enabled = false;
        IsOutlineEnabled = outline;
        // One pen number is used for the hatch and both extra slots. For example, targetPen 3
        // leaves HatchPenNumber, Slot2PenNumber and Slot3PenNumber all equal to 3.
        HatchPenNumber = Slot2PenNumber = Slot3PenNumber = targetPen;
    }
    /// <summary>
    /// Does the checking and cloning now and returns the install step as a delegate. No child is
    /// changed until the returned action runs, and calling that action again writes the same clone
    /// objects again.
    /// </summary>
    public static Action PrepareUngroupProcess(Group2D parent,
        ICollection<Shape>? preparedConfigurations = null)
    {
        // Only the parent is checked. A null preparedConfigurations just means the clones are not
        // reported.
        ArgumentNullException.ThrowIfNull(parent);
        EngravingConfig? outer = parent.Engraving;
        // With no group configuration, or with no overridden fields, there is nothing to pass
        // down, so a no-op action is returned and no child is cloned.
        if (outer is null || outer.ObjectProcessOverrides == ObjectProcessField.None)
            return () => { };
        // The group's values are read once, so every child receives the same snapshot even if the
        // group changes before the action runs.
        ObjectEngravingValues values = ObjectEngravingValues.Read(outer);
        List<(Shape Shape, PropertyInfo Property, EngravingConfig Config)> replacements = new();
        // Null entries, null shapes and shapes with no engraving configuration are skipped without
        // error.
        foreach (Group2D.ChildEntry child in parent.Children)
        {
            IEngravable? engravable = child?.Shape as IEngravable;
            if (engravable?.Engraving is null) continue;
            // The lookup uses the runtime type, so each concrete shape class must expose Engraving
            // as a public property of exactly type EngravingConfig that has a setter.
            PropertyInfo? property = child!.Shape!.GetType().GetProperty(nameof(IEngravable.Engraving));
            // A child that does not meet this rule aborts the whole preparation. Clones made for
            // earlier children may already be in preparedConfigurations, but no child has been
            // changed yet.
            if (property?.CanWrite != true || property.PropertyType != typeof(EngravingConfig))
                throw new InvalidOperationException(
                    "Ungroup process source: " + child.Shape.GetType().Name +
                    " has no writable engraving configuration.");
            // The child's own configuration is copied rather than edited, so until the action runs
            // the child keeps its old settings and the clone has no link to them.
            EngravingConfig clone = engravable.Engraving.CreateUngroupProcessCopy();
            clone.InstallDetachedProcessOverrides(values);
            // Lets the caller see each clone before it is installed.
            preparedConfigurations?.Add(clone);
            replacements.Add(((Shape)child.Shape, property, clone));
        }
        // Install runs in the same order as the children and uses reflection on the property found
        // above. Each r.Config object is installed as is, not copied again.
        return () => { foreach (var r in replacements) r.Property.SetValue(r.Shape, r.Config); };
    }

    /// <summary>
    /// Builds a separate copy from the public serialized properties. _creatingSnapshot is set while
    /// the values are copied in and is cleared in the finally block, even when a copy step throws.
    /// </summary>
    private EngravingConfig CreateUngroupProcessCopy()
    {
        EngravingConfig clone = new() { _creatingSnapshot = true };
        try
        {
            foreach (PropertyInfo property in typeof(EngravingConfig).GetProperties())
            {
                // Properties that cannot be read or written, that have no SerializeMember
                // attribute, or that carry SerializeReferenceId are skipped. Those skipped values
                // keep the clone's field defaults.
                if (!property.CanRead || !property.CanWrite ||
                    property.GetCustomAttributes(typeof(SerializeMemberAttribute), true).Length == 0 ||
                    property.GetCustomAttributes(typeof(SerializeReferenceIdAttribute), true).Length != 0)
                    continue;
                // The 3D model is deep-copied by serializing it and reading it back, so clone and
                // original never share the model object. A null model stays null.
                if (property.Name == nameof(Model3D))
                    clone._Model3D = _Model3D is null ? null :
                        Serializer.Deserialize<BackingModel>(new Reader(
                            Serializer.Serialize(_Model3D, new SerializationContext()),
                            ReadOptions.ForLegacyCallerTrust));
                else if (property.Name == nameof(CustomShapeTracks))
                    clone._CustomShapeTracks = _CustomShapeTracks?
                        .Select(track => track?.DeepClone()).ToList();
                else property.SetValue(clone, property.GetValue(this));
            }
        }
        finally { clone._creatingSnapshot = false; }
        // Custom shape tracks are copied one by one with DeepClone, where null tracks and a null
        // list stay null. All other values are passed through the setter as they are, so any
        // reference-type values are shared with the source.
        return clone;
    }

    /// <summary>
    /// Copies only the process values that the group marks as overridden into the backing fields,
    /// so no undo step or change event is raised. For example, if outer.Overrides is Speed | Passes
    /// and the clone had None, the clone takes the group's speed and pass count, keeps its own
    /// power and the other values, and its overrides become Speed | Passes.
    /// </summary>
    internal void InstallDetachedProcessOverrides(ObjectEngravingValues outer)
    {
        // The mask limits value copying to these thirteen process fields. Flags outside the mask
        // have no value copied.
        ObjectProcessField fields = outer.Overrides & (
            ObjectProcessField.Speed | ObjectProcessField.Power |
            ObjectProcessField.Frequency | ObjectProcessField.PulseWidth |
            ObjectProcessField.Passes | ObjectProcessField.CarvingsPasses |
            ObjectProcessField.PointTime | ObjectProcessField.StartDelay |
            ObjectProcessField.EndDelay | ObjectProcessField.HatchDelay |
            ObjectProcessField.JumpSpeed | ObjectProcessField.JumpDelay |
            ObjectProcessField.PolyDelay);
        // Tests against the masked set, so a flag the group sets outside this list never causes a
        // value copy.
        bool Has(ObjectProcessField field) => (fields & field) != 0;
        if (Has(ObjectProcessField.Speed)) _Speed = outer.Speed;
        if (Has(ObjectProcessField.Power)) _Power = outer.Power;
        if (Has(ObjectProcessField.Frequency)) _Frequency = outer.Frequency;
        if (Has(ObjectProcessField.PulseWidth)) _PulseWidth = outer.PulseWidth;
        if (Has(ObjectProcessField.Passes)) _Passes = outer.Passes;
        if (Has(ObjectProcessField.CarvingsPasses)) _CarvingsPasses = outer.CarvingsPasses;
        if (Has(ObjectProcessField.PointTime)) _PointTime = outer.PointTime;
        if (Has(ObjectProcessField.StartDelay)) _StartDelay = outer.StartDelay;
        if (Has(ObjectProcessField.EndDelay)) _EndDelay = outer.EndDelay;
        if (Has(ObjectProcessField.HatchDelay)) _HatchDelay = outer.HatchDelay;
        if (Has(ObjectProcessField.JumpSpeed)) _JumpSpeed = outer.JumpSpeed;
        if (Has(ObjectProcessField.JumpDelay)) _JumpDelay = outer.JumpDelay;
        if (Has(ObjectProcessField.PolyDelay)) _PolyDelay = outer.PolyDelay;
        // Every flag from the group is merged in, including flags outside the mask, and flags the
        // clone already had are kept.
        _ObjectProcessOverrides |= outer.Overrides;
    }
    /// <summary>
    /// These are the values a new EngravingConfig starts with. The clone made in
    /// CreateUngroupProcessCopy also starts from them before the copied values overwrite them.
    /// </summary>
    private int _Passes = 1;
    private double _Speed = 800;
    private double _Power = 20;
    private double _Frequency = 20;
    private int _PulseWidth = 10;
    private double _SpotSize = 0.05;
    private double _JumpDistanceDelay = 100;
    private double _MaxJumpDelay = 30000;
    private int _PointPulseCount = 1;
    private double _MarkStepMm = 0.01;
    private double _JitterDiameter = 1.0;
    private double _JitterSpacing = 0.5;
    private bool _IsOutlineEnabled = true;
    private bool _FillBeforeOutline = true;
    private int _DisplayFillSlot = -1;

    /// <summary>
    /// The hatch and both extra slots start at pen -1. ClearReplacementSourceExecution sets all
    /// three to the same target pen.
    /// </summary>
    private int _HatchPenNumber = -1;
    private HatchStyle _Slot2Style = HatchStyle.ParallelNoConnect;
    private double _Slot2StartAngle = 45;
    private double _Slot2HatchSpacing = 1.0;
    private double _Slot2OptimizedSnakeConnectionToleranceRatio = DefaultOptimizedSnakeConnectionToleranceRatio;
    private TELVIBEX.Common.Color _Slot2HatchColor = new TELVIBEX.Common.Color(0f, 0.5f, 0f);
    private double _Slot2LoopSpacing = 0.08;
    private int _Slot2PenNumber = -1;
    private HatchStyle _Slot3Style = HatchStyle.ParallelNoConnect;
    private double _Slot3StartAngle = 90;
    private double _Slot3HatchSpacing = 1.0;
    private double _Slot3OptimizedSnakeConnectionToleranceRatio = DefaultOptimizedSnakeConnectionToleranceRatio;
    private TELVIBEX.Common.Color _Slot3HatchColor = new TELVIBEX.Common.Color(0f, 0f, 0.7f);
    private double _Slot3LoopSpacing = 0.08;
    private int _Slot3PenNumber = -1;
    private bool _CalculateAsWhole = true;
    private int _CarvingsPasses = 1;
    private double _PointTime = 0.1;

    private double _SwingWidth = 0.1;
    private double _OverlapRate = 50.0;
    private double _SwingSpeed = 20.0;
    private double _ProcessHeight = 0.1;
    private double _ProcessDepth = 0.1;
    private int _ProcessTimes = 1;
    private double _AdvancedCarvingTime = 0.1;
    private bool _EnableHighSpeedTurnCompensation = true;
    private double _HighSpeedTurnResponsePercent = 25;
    private double _JumpSpeed = 3000.0;
    private double _JumpDelay = 0.2;

    private TELVIBEX.Common.Color _OutlineColor = new TELVIBEX.Common.Color(0f, 0f, 0f);
    private TELVIBEX.Common.Color _HatchColor = new TELVIBEX.Common.Color(0f, 0f, 0f);
    private double _HatchSpacing = 0.03;
    private double _OptimizedSnakeConnectionToleranceRatio = DefaultOptimizedSnakeConnectionToleranceRatio;
    private double _LoopSpacing = 0.08;
    private int _HatchCount = 1;
    private int _MatrixColumns = 1;
    private int _MatrixRows = 1;
    private bool _MatrixBidirectionalOrder = true;
    private double _MatrixColumnSpacingInput = 10.0;
    private double _MatrixRowSpacingInput = 10.0;
    private double _PointSpacing = 0.1;
    private int _FillCount = 1;
    private double _LineDensity = 0.1;
    /// <summary>
    /// Starts as an empty list, not null. A copy keeps null only when the source's list is null.
    /// </summary>
    private List<TELVIBEX.Core.Laser.LaserTrack> _CustomShapeTracks = [];
    private HatchStyle _BarCodeLineFillMode = HatchStyle.Bow;
    private double _BarCodeLineSpacing = 0.02;
    private int _RingTotalCount = 1;
    private bool _RingCounterClockwise = true;
    private double _TotalDepth = 1.0;
    private double _LayerHeight = 0.02;
    private double _ProgressiveAngle = 15.0;
    private double _HatchInterval = 0.05;
    /// <summary>
    /// Each instance gets its own CylinderModel. ClearReplacementSourceExecution sets the field to
    /// null, and the ungroup copy replaces it with a model rebuilt by serialization.
    /// </summary>
    private BackingModel _Model3D = new CylinderModel();
    private ObjectEngravingProgram _OrderedProgram = ObjectEngravingProgram.Legacy;
    private double _QrModuleSpacing = 0.1;
    private double _SecondarySpeedMultiplier = 1.0;
    private double _InwardSpeedMultiplier = 1.0;
    private bool _QrSpiralInward = true;
    private bool _QrLineBidirectional = true;

    /// <summary>
    /// Turns the fill setting names into reflection handles when the type is first used. The names
    /// match FillEditFields one for one and in the same order. nameof checks that each member
    /// exists, but GetProperty finds only public properties, so each listed member must stay public
    /// to avoid a null entry.
    /// </summary>
    static readonly PropertyInfo[] FillSettingProperties =
    [
        .. new[]
        {
            nameof(Style), nameof(HatchSpacing), nameof(StartAngle), nameof(IncrementAngle),
            nameof(HatchOffset), nameof(HatchEndOffset), nameof(LineShorten), nameof(HatchCount),
            nameof(AutoRotateHatchAngle), nameof(DistributeEvenly), nameof(OutlineMargin),
            nameof(OptimizedSnakeConnectionToleranceRatio), nameof(IsOutlineEnabled), nameof(FillEdgeOnce),
            nameof(CrossFill), nameof(CalculateAsWhole), nameof(OffsetStrategy), nameof(ReverseFillDirection),
            nameof(LoopCount), nameof(LoopSpacing), nameof(HatchCalculationAccuracy),
            nameof(HatchSourceAttribute), nameof(UseSourceCurvesAsHatch), nameof(HatchPenNumber),
            nameof(HatchColor), nameof(FillBeforeOutline),
            nameof(Slot2Style), nameof(Slot2StartAngle), nameof(Slot2HatchSpacing),
            nameof(Slot2OutlineMargin), nameof(Slot2OptimizedSnakeConnectionToleranceRatio),
            nameof(Slot2HatchOffset), nameof(Slot2HatchEndOffset), nameof(Slot2IncrementAngle),
            nameof(Slot2AutoRotateHatchAngle), nameof(Slot2LineShorten), nameof(Slot2LoopSpacing),
            nameof(Slot2LoopCount), nameof(Slot2FillEdgeOnce), nameof(Slot2CrossFill),
            nameof(Slot2DistributeEvenly), nameof(Slot2CalculationAccuracy),
            nameof(Slot2SourceAttribute), nameof(Slot2PenNumber), nameof(Slot2HatchColor),
            nameof(Slot3Style), nameof(Slot3StartAngle), nameof(Slot3HatchSpacing),
            nameof(Slot3OutlineMargin), nameof(Slot3OptimizedSnakeConnectionToleranceRatio),
            nameof(Slot3HatchOffset), nameof(Slot3HatchEndOffset), nameof(Slot3IncrementAngle),
            nameof(Slot3AutoRotateHatchAngle), nameof(Slot3LineShorten), nameof(Slot3LoopSpacing),
            nameof(Slot3LoopCount), nameof(Slot3FillEdgeOnce), nameof(Slot3CrossFill),
            nameof(Slot3DistributeEvenly), nameof(Slot3CalculationAccuracy),
            nameof(Slot3SourceAttribute), nameof(Slot3PenNumber), nameof(Slot3HatchColor),
            nameof(ActiveFillSlot), nameof(DisplayFillSlot), nameof(Slot2Enabled), nameof(Slot3Enabled),
            nameof(IsFillEnabled)
        }.Select(name => typeof(EngravingConfig).GetProperty(name)!),
    ];

    /// <summary>
    /// Lazy is required here. Static field initializers run in source order, and this field comes
    /// before GeneralEditFields and FillEditFields, so building the array at once would read null
    /// arrays. Distinct keeps the first occurrence, so IsOutlineEnabled, IsFillEnabled and
    /// FillBeforeOutline, which are in both lists, appear once, leaving 84 fields out of 87.
    /// </summary>
    static readonly Lazy<ObjectEditField[]> MaterialFieldDefinitions = new(() =>
        GeneralEditFields.Concat(FillEditFields).Concat(
        [
            ObjectEditField.StartDelay, ObjectEditField.EndDelay, ObjectEditField.HatchDelay,
            ObjectEditField.JumpSpeed, ObjectEditField.JumpDelay, ObjectEditField.PolyDelay,
            ObjectEditField.ObjectDelayOverrides
        ]).Distinct().ToArray());
    /// <summary>
    /// Process and on/off fields shared by every object kind.
    /// </summary>
    static readonly ObjectEditField[] GeneralEditFields =
    [
        ObjectEditField.Speed, ObjectEditField.Power, ObjectEditField.Frequency,
        ObjectEditField.PulseWidth, ObjectEditField.Passes, ObjectEditField.CarvingsPasses,
        ObjectEditField.PointTime, ObjectEditField.IsOutlineEnabled, ObjectEditField.IsFillEnabled,
        ObjectEditField.FillBeforeOutline,
        ObjectEditField.ObjectProcessOverrides
    ];
    /// <summary>
    /// Fill fields for the main slot, then slot 2, then slot 3, then the slot selectors and the
    /// fill switch.
    /// </summary>
    static readonly ObjectEditField[] FillEditFields =
    [
        ObjectEditField.Style, ObjectEditField.HatchSpacing, ObjectEditField.StartAngle,
        ObjectEditField.IncrementAngle, ObjectEditField.HatchOffset, ObjectEditField.HatchEndOffset,
        ObjectEditField.LineShorten, ObjectEditField.HatchCount, ObjectEditField.AutoRotateHatchAngle,
        ObjectEditField.DistributeEvenly, ObjectEditField.OutlineMargin,
        ObjectEditField.OptimizedSnakeConnectionToleranceRatio, ObjectEditField.IsOutlineEnabled,
        ObjectEditField.FillEdgeOnce, ObjectEditField.CrossFill, ObjectEditField.CalculateAsWhole,
        ObjectEditField.OffsetStrategy, ObjectEditField.ReverseFillDirection,
        ObjectEditField.LoopCount, ObjectEditField.LoopSpacing,
        ObjectEditField.HatchCalculationAccuracy, ObjectEditField.HatchSourceAttribute,
        ObjectEditField.UseSourceCurvesAsHatch, ObjectEditField.HatchPenNumber,
        ObjectEditField.HatchColor, ObjectEditField.FillBeforeOutline,
        ObjectEditField.Slot2Style, ObjectEditField.Slot2StartAngle, ObjectEditField.Slot2HatchSpacing,
        ObjectEditField.Slot2OutlineMargin, ObjectEditField.Slot2OptimizedSnakeConnectionToleranceRatio,
        ObjectEditField.Slot2HatchOffset, ObjectEditField.Slot2HatchEndOffset, ObjectEditField.Slot2IncrementAngle,
        ObjectEditField.Slot2AutoRotateHatchAngle, ObjectEditField.Slot2LineShorten, ObjectEditField.Slot2LoopSpacing,
        ObjectEditField.Slot2LoopCount, ObjectEditField.Slot2FillEdgeOnce, ObjectEditField.Slot2CrossFill,
        ObjectEditField.Slot2DistributeEvenly, ObjectEditField.Slot2CalculationAccuracy,
        ObjectEditField.Slot2SourceAttribute, ObjectEditField.Slot2PenNumber, ObjectEditField.Slot2HatchColor,
        ObjectEditField.Slot3Style, ObjectEditField.Slot3StartAngle, ObjectEditField.Slot3HatchSpacing,
        ObjectEditField.Slot3OutlineMargin, ObjectEditField.Slot3OptimizedSnakeConnectionToleranceRatio,
        ObjectEditField.Slot3HatchOffset, ObjectEditField.Slot3HatchEndOffset, ObjectEditField.Slot3IncrementAngle,
        ObjectEditField.Slot3AutoRotateHatchAngle, ObjectEditField.Slot3LineShorten, ObjectEditField.Slot3LoopSpacing,
        ObjectEditField.Slot3LoopCount, ObjectEditField.Slot3FillEdgeOnce, ObjectEditField.Slot3CrossFill,
        ObjectEditField.Slot3DistributeEvenly, ObjectEditField.Slot3CalculationAccuracy,
        ObjectEditField.Slot3SourceAttribute, ObjectEditField.Slot3PenNumber, ObjectEditField.Slot3HatchColor,
        ObjectEditField.ActiveFillSlot, ObjectEditField.DisplayFillSlot, ObjectEditField.Slot2Enabled,
        ObjectEditField.Slot3Enabled, ObjectEditField.IsFillEnabled
    ];
    /// <summary>
    /// StartAngle is also in FillEditFields. The lists are separate arrays, so a field may belong
    /// to more than one group.
    /// </summary>
    internal static readonly ObjectEditField[] QrModuleEditFields =
    [
        ObjectEditField.UseQrModuleEngraving, ObjectEditField.EngravingStyle,
        ObjectEditField.QrModuleMargin, ObjectEditField.QrModuleSpacing, ObjectEditField.QrModuleInterleaved,
        ObjectEditField.QrSpiralInward, ObjectEditField.QrSpiralCounterClockwise,
        ObjectEditField.QrSpiralOuterRing, ObjectEditField.QrLineExtension, ObjectEditField.QrLineSkipRows,
        ObjectEditField.QrLineBidirectional, ObjectEditField.FillStyle, ObjectEditField.FillCount,
        ObjectEditField.ProgressAngle, ObjectEditField.EnableLineConnect, ObjectEditField.StartAngle,
        ObjectEditField.CustomShapeTracks
    ];

    internal sealed partial class CustomSurfaceEditPreparation : IDisposable
    {
        /// <summary>
        /// Set only by Commit and never cleared here.
        /// </summary>
        bool _committed;
        internal int Count => _entries.Count;

        /// <summary>
        /// Takes a snapshot of everything that ValidateBeforeInstall and Install later compare
        /// against: references to the source's body, document and configuration, the display
        /// signatures and poses of both shapes, and the 3D model both as a reference and as a
        /// cloned value. The cast to IEngravable throws for a source that does not implement it.
        /// </summary>
        internal void Add(Shape source, TELVIBEX.Core.Topology.Body target, CustomBackingModel settings,
            TELVIBEX.Core.Auxiliary.SurfaceMappingPreparation work,
            bool prepareTargetPreview = true)
        {
            var owner = ((IEngravable)source).Engraving;
            // True when the source already has 3D turned on with a model equal to these settings.
            // In that case no target preview is queued.
            bool enabled = owner.Enable3D && ThreeDModelsEqual(owner.Model3D, settings);
            // Queues at most one preview per solid, and none for a solid that already has a
            // prepared display or projection preview.
            if (prepareTargetPreview && !enabled &&
                target.Shape is Solid target_solid &&
                !target_solid.HasPreparedDisplayPreview &&
                !target_solid.HasPreparedProjectionPreview &&
                !_previews.ContainsKey(target_solid))
                _previews.Add(target_solid,
                    new TELVIBEX.Core.Auxiliary.SurfaceWorkpiecePreviewPreparation(target_solid));
            // Original keeps the model reference and OriginalValue keeps a cloned value, so a
            // later check can detect both a replaced model and an edited one.
            _entries.Add(new Entry
            {
                Source = source,
                SourceBody = source.Body,
                Owner = (TELVIBEX.Core.Topology.Model)source.OwnerDocument,
                SourceRevision = source.DisplaySignature,
                SourcePose = source.GetTransformation(),
                Target = target,
                TargetShape = target.Shape,
                TargetRevision = target.Shape.DisplaySignature,
                TargetPose = target.GetTransformation(),
                Settings = settings, Work = work, Configuration = owner, Enabled = owner.Enable3D,
                Original = owner.Model3D,
                OriginalValue = owner.Model3D?.Clone()
            });
        }

        /// <summary>
        /// Builds all queued work and previews in a single preparation run, then revalidates the
        /// snapshots. Nothing is installed here.
        /// </summary>
        internal void Run()
        {
            // With no entries, nothing is built and no validation runs.
            if (_entries.Count == 0) return;
            // The coat workspace is opened only when at least one entry maps in Coat mode. The
            // using declaration disposes it when Run ends, after validation.
            using var coat = _entries.Any(entry =>
                entry.Settings.Mapping?.Mode == TELVIBEX.Core.Auxiliary.SurfaceMappingMode.Coat)
                ? TELVIBEX.Core.Auxiliary.SurfaceCoatWorkspace.Begin() : null;
            try
            {
                TELVIBEX.Core.Auxiliary.SurfaceMappingPreparation.Run("",
                    (token, progress) =>
                    {
                        // Entries are built in order of Add, with a cancellation check before each
                        // one. Previews are built only after every entry.
                        foreach (Entry entry in _entries)
                        {
                            token.ThrowIfCancellationRequested();
                            entry.Work.Build(token, progress);
                        }
                        foreach (var preview in _previews.Values)
                            preview.Build(token, progress);
                        TELVIBEX.Core.Auxiliary.SurfaceCoatWorkspace
                            .EnsureTemporary(0);
                    });
            }
            catch (TELVIBEX.Core.Auxiliary.SurfaceMappingException) { throw; }
            catch (Exception exception) when
                (exception is InvalidOperationException or
                 TELVIBEX.Core.SurfaceMapping.CoatMapException)
            {
                // The original exception is written to the trace and to the surface memory record
                // before it is replaced by a message for the user.
                Trace.TraceWarning("Custom surface preparation: {0}", exception);
                Auxiliary.SurfaceMemoryTrace.Failure("mapping.geometry.failed",
                    exception);
                // A boundary coat failure reports that there is no surface under the pattern to
                // wrap. Any other coat failure reports that coating did not finish and the
                // original pattern was kept. An InvalidOperationException passes its own message
                // through. Other exception types escape without being wrapped.
                throw new Auxiliary.SurfaceMappingException(
                    exception is
                    TELVIBEX.Core.SurfaceMapping.CoatMapException { IsBoundary: true }
                        ? "图案下方没有可包裹的曲面。"
                        : exception is TELVIBEX.Core.SurfaceMapping.CoatMapException
                        ? "包覆未完成，已保留原图案。请调整位置或所选面。"
                        : exception.Message);
            }
            // Validation runs after the build, so changes made to the document during a long build
            // are also caught.
            ValidateBeforeInstall();
        }

        /// <summary>
        /// Throws, with a message asking the user to apply the wrap again, when anything captured
        /// by Add has changed. That includes the configuration object, owner document, document
        /// lookup by Guid, body, display signature, exact pose, 3D flag, model reference or value,
        /// target lookup, target shape, and the target's signature or pose.
        /// </summary>
        internal void ValidateBeforeInstall()
        {
            // If Owner is null, the null-conditional lookup makes the condition true and the throw
            // happens before Owner.FindInstance is reached further down.
            foreach (Entry entry in _entries)
                if (((IEngravable)entry.Source).Engraving is not { } configuration ||
                    !ReferenceEquals(configuration, entry.Configuration) ||
                    !ReferenceEquals(entry.Source.OwnerDocument, entry.Owner) ||
                    !ReferenceEquals(entry.Owner?.FindInstance(entry.Source.Guid),
                        entry.Source) ||
                    !ReferenceEquals(entry.Source.Body, entry.SourceBody) ||
                    entry.Source.DisplaySignature != entry.SourceRevision ||
                    !Same(entry.Source.GetTransformation(), entry.SourcePose) ||
                    configuration.Enable3D != entry.Enabled ||
                    !ReferenceEquals(configuration.Model3D, entry.Original) ||
                    !ThreeDModelsEqual(configuration.Model3D, entry.OriginalValue) ||
                    !ReferenceEquals(entry.Owner.FindInstance(entry.Target.Guid),
                        entry.Target) ||
                    !ReferenceEquals(entry.Target.Shape, entry.TargetShape) ||
                    entry.TargetShape.DisplaySignature != entry.TargetRevision ||
                    !Same(entry.Target.GetTransformation(), entry.TargetPose))
                    throw new Auxiliary.SurfaceMappingException(
                        "图案或工件已改变，请重新应用包裹。");
        }

        /// <summary>
        /// Requires that the source's Model3D already be a CustomBackingModel equal to the prepared
        /// settings. Each entry's seed is built against the current signature plus
        /// sourceRevisionOffset. For example, signature 41 with offset 1 builds the seed for 42.
        /// Entries are handled in order, so a throw part way through leaves earlier entries'
        /// geometry already set.
        /// </summary>
        internal void Install(int sourceRevisionOffset = 0)
        {
            foreach (Entry entry in _entries)
            {
                if (((IEngravable)entry.Source).Engraving.Model3D is not CustomBackingModel origin ||
                    !ThreeDModelsEqual(origin, entry.Settings))
                    throw new InvalidOperationException(
                        "Prepared mapping settings changed during installation.");
                // The source is looked up again by Guid. It must still have the recorded body and
                // configuration objects.
                if (entry.Owner.FindInstance(entry.Source.Guid) is not Shape current ||
                    !ReferenceEquals(current.Body, entry.SourceBody) ||
                    (current as IEngravable)?.Engraving is not { } currentConfiguration ||
                    !ReferenceEquals(currentConfiguration, entry.Configuration))
                    throw new InvalidOperationException(
                        "Prepared mapping source changed during installation.");
                var geometry = entry.Work.CreateSeed(current, entry.Target,
                        entry.Settings,
                        current.DisplaySignature + sourceRevisionOffset);
                // The installed source, model and seed are recorded on the entry.
                entry.InstalledSource = current;
                origin.SetPreparedGeometry(geometry);
                entry.Installed = origin;
                entry.Seed = geometry;
            }
        }

        /// <summary>
        /// Only sets the flag. It does not validate or install anything.
        /// </summary>
        internal void Commit() => _committed = true;

        internal void PublishPreparedPreviews()
        {
            // Each preview's Publish method is passed to ObjectEditTransaction.Notify instead of
            // being called here.
            foreach (var preview in _previews.Values)
                ObjectEditTransaction.Notify(preview.Publish);
        }

        /// <summary>
        /// Compares the 3 by 4 matrix of both transforms, twelve values in all, using one-based row
        /// and column indices. Equality is exact, so any rounding difference counts as a moved
        /// shape.
        /// </summary>
        static bool Same(TELVIBEX.Occt.Trsf a, TELVIBEX.Occt.Trsf b)
        {
            for (int row = 1; row <= 3; row++)
                for (int column = 1; column <= 4; column++)
                    if (a.Value(row, column) != b.Value(row, column)) return false;
            return true;
        }
    }
}
