/*
 * Holds the shared panel view model and the helpers that plan crystal surface focus. Property
 * changes to crystal dimensions route to _InvalidateSurfaceFocus with CrystalChanged, and changes
 * to slicing, ordering, cleaning or marking inputs route to _InvalidateSurfaceFocusPlan. A model
 * extent is built either from loaded triangles, which recomputes the machining layers, or from
 * layers that are already sliced plus their world points. _BuildSurfaceFocusPlan combines that
 * extent with the crystal record and the Z-axis limits and passes the result to
 * CrystalSurfaceFocusPlan.Compute. The resulting plan is turned into confirmation or issue text,
 * and the class also supplies crystal-fit settings for import, slice-command availability checks
 * and small holder types.
 */
using OpenCvSharp.WpfExtensions;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Presentation;
using Tr = TELVIBEX.Resources.Localization.Tr;

namespace TELVIBEX.Interaction.Panels.Relief;

public sealed partial class ReliefMarkPanelViewModel : BaseObject
{
    #region 工艺面板共享 VM

    /// <summary>
    /// The initializer runs once when the type's static state is initialized, so every caller of
    /// Shared gets the same CreateShared instance.
    /// </summary>
    public static ReliefMarkPanelViewModel Shared { get; } = CreateShared();

    /// <summary>高 Z（mm，单晶片厚度）。</summary>
    public double CrystalSizeZMm
    {
        get => _crystalSizeZMm;
        // The setter raises only when the value differs. NaN never equals itself, so assigning NaN
        // raises the event on every assignment.
        set { if (_crystalSizeZMm != value) { _crystalSizeZMm = value; this.RaisePropertyChanged(nameof(CrystalSizeZMm)); } }
    }

    /// <summary>
    /// Crystal dimensions and margin take the CrystalChanged path, and the listed model, layer,
    /// dot, fill and cleaning inputs only drop the plan. Any property not listed falls through with
    /// no effect, so a new input that affects focus must be added here.
    /// </summary>
    private void _InvalidateSurfaceFocusOnInputChange(object sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(CrystalSizeXMm):
            case nameof(CrystalSizeYMm):
            case nameof(CrystalSizeZMm):
            case nameof(CrystalMarginMm):
                _InvalidateSurfaceFocus(CrystalSurfaceFocusInvalidation.CrystalChanged);
                break;
            case nameof(HasLoadedTriangles):
            case nameof(HasLoadedPointCloudSource):
            case nameof(ModelHeightMm):
            case nameof(ModelSizeText):
            case nameof(LoadedModelName):
            case nameof(UseZRange):
            case nameof(ZStartMm):
            case nameof(ZEndMm):
            case nameof(LayerStartN):
            case nameof(LayerEndN):
            case nameof(LayerHeightMm):
            case nameof(ProcessModeIndex):
            case nameof(RefractionIndex):
            case nameof(DotSurfaceIndex):
            case nameof(DotOrderIndex):
            case nameof(DotPitchMm):
            case nameof(SpotSizeMm):
            case nameof(DotScanContinuous):
            case nameof(FillPatternIndex):
            case nameof(HatchMm):
            case nameof(AngleIncDeg):
            case nameof(CleaningAutoSize):
            case nameof(CleaningWholeArea):
            case nameof(CleaningEveryNLayers):
            case nameof(CleaningAngleDeg):
            case nameof(CleaningShapeIndex):
            case nameof(CleaningRadiusMm):
            case nameof(CleaningHatchMm):
            case nameof(BottomUp):
            case nameof(MoveEveryNLayers):
            case nameof(MarkAtCurrentZ):
                _InvalidateSurfaceFocusPlan();
                break;
        }
    }

    /// <summary>
    /// Picks the anchor plane through SelectAnchorPlane using MoveEveryNLayers and takes deepest
    /// and shallowest as the minimum and maximum plane Z. For planes at Z -0.3, -0.1 and -0.5,
    /// deepest is -0.5 and shallowest is -0.1. With no planes, the first-layer, deepest and
    /// shallowest values all reach Compute as NaN.
    /// </summary>
    private CrystalSurfaceFocusPlan _BuildSurfaceFocusPlan(
        ReliefMarkRequest request,
        CrystalSurfaceFocusModelExtent? extent,
        CrystalSurfaceFocusRecord record,
        IReliefSurfaceFocusZAxis? axis,
        out CrystalSurfaceFocusLayerPlane? anchor)
    {
        // A null extent or a null PointCloudPlanes becomes an empty array, so the loop and
        // SelectAnchorPlane never receive null.
        var planes = extent?.PointCloudPlanes ?? Array.Empty<CrystalSurfaceFocusLayerPlane>();
        anchor = CrystalSurfaceFocusPlan.SelectAnchorPlane(planes, request.MoveEveryNLayers);
        double deepest = double.NaN, shallowest = double.NaN;
        foreach (var plane in planes)
        {
            // NaN is the "not set yet" seed, so the first plane initializes both bounds.
            if (double.IsNaN(deepest) || plane.ZMm < deepest) deepest = plane.ZMm;
            if (double.IsNaN(shallowest) || plane.ZMm > shallowest) shallowest = plane.ZMm;
        }
        // ZAxisAvailable is true only when an axis exists and CanConvert is true. Without an axis,
        // ZMinMm and ZMaxMm stay null.
        var input = new CrystalSurfaceFocusInput
        {
            Crystal = CrystalSurfaceFocusBox.ForCrystal(record.CrystalSizeXMm, record.CrystalSizeYMm, record.CrystalSizeZMm),
            Model = extent?.Bounds,
            FirstLayerZMm = anchor?.ZMm ?? double.NaN,
            DeepestLayerZMm = deepest,
            ShallowestLayerZMm = shallowest,
            BottomUp = request.BottomUp,
            RefractionIndex = request.ZRefractionIndex,
            ZAxisAvailable = axis is { CanConvert: true },
            SurfaceZMm = record.SurfaceZMm,
            ZMinMm = axis?.MinPositionMm,
            ZMaxMm = axis?.MaxPositionMm
        };
        return CrystalSurfaceFocusPlan.Compute(input);
    }

    /// <summary>从已加载的三角形数组 + 层 Z 计算出 extent。</summary>
    private static CrystalSurfaceFocusModelExtent? _SurfaceFocusExtentFromTriangles(
        IReadOnlyList<(Pnt p1, Pnt p2, Pnt p3)> tris, ReliefMarkRequest? request = null, CancellationToken ct = default)
    {
        // Returning null instead of a box avoids handing back infinite bounds built from zero
        // points.
        if (tris is null || tris.Count == 0) return null;
        double xmin = double.PositiveInfinity, xmax = double.NegativeInfinity;
        double ymin = double.PositiveInfinity, ymax = double.NegativeInfinity;
        double zmin = double.PositiveInfinity, zmax = double.NegativeInfinity;
        foreach (var tri in tris)
        {
            ct.ThrowIfCancellationRequested();
            _expand(tri.p1);
            _expand(tri.p2);
            _expand(tri.p3);
        }
        IReadOnlyList<CrystalSurfaceFocusLayerPlane>? planes = null;
        if (request is not null)
        {
            // The progress callback rethrows on cancellation, so slicing inside GetMachiningLayers
            // can abort between its progress reports and not only between yielded layers.
            var opts = ReliefRequestMapper.ToSliceOptions(request);
            opts.Progress = (_, _) => ct.ThrowIfCancellationRequested();
            var layerList = new List<CrystalSurfaceFocusLayerPlane>();
            // Layer ZMm values are offsets from baseZ. In relief mode with a valid StockTopZMm the
            // stock top is used, otherwise the model top. For example, with zmax 10 and a layer
            // ZMm of -0.2, the plane is at 9.8.
            double baseZ = request.Relief && !double.IsNaN(request.StockTopZMm) ? request.StockTopZMm : zmax;
            foreach (var layer in ReliefMarkController.GetMachiningLayers(tris, opts, request.DotCloud, ct))
            {
                ct.ThrowIfCancellationRequested();
                layerList.Add(new CrystalSurfaceFocusLayerPlane(layer.Index, baseZ + layer.ZMm));
            }
            // When no request is given, planes stays null, so the extent carries bounds only.
            planes = layerList;
        }
        return new CrystalSurfaceFocusModelExtent
        {
            Bounds = new CrystalSurfaceFocusBox(xmin, xmax, ymin, ymax, zmin, zmax),
            PointCloudPlanes = planes
        };

        // The local function captures the six bounds through the closure and updates them in place
        // for each triangle vertex.
        void _expand(Pnt v)
        {
            if (v.X < xmin) xmin = v.X; if (v.X > xmax) xmax = v.X;
            if (v.Y < ymin) ymin = v.Y; if (v.Y > ymax) ymax = v.Y;
            if (v.Z < zmin) zmin = v.Z; if (v.Z > zmax) zmax = v.Z;
        }
    }

    /// <summary>从层 + 世界点构建 extent。
    /// 不重新切片：直接用 layers 给出实际层 PlaneZ，用 worldPoints 算 XY/Z bbox。</summary>
    private static CrystalSurfaceFocusModelExtent? _SurfaceFocusExtentFromPointLayers(
        IReadOnlyList<Pnt> worldPoints,
        IReadOnlyList<ReliefLayer> layers,
        double zTop)
    {
        // Null points, empty points or null layers give null. Layers that are present but empty
        // still give bounds with an empty plane list.
        if (worldPoints is null || worldPoints.Count == 0 || layers is null) return null;
        var planes = new List<CrystalSurfaceFocusLayerPlane>(layers.Count);
        foreach (var layer in layers)
        {
            // Layers without machining points are skipped, so plane indices can have gaps while
            // keeping each layer's own Index.
            if (!ReliefMarkController.HasMachiningPoints(layer)) continue;
            planes.Add(new CrystalSurfaceFocusLayerPlane(layer.Index, zTop + layer.ZMm));
        }
        return new CrystalSurfaceFocusModelExtent
        {
            Bounds = _SurfaceFocusBounds(worldPoints),
            PointCloudPlanes = planes
        };
    }

    /// <summary>世界坐标点集的轴对齐包围盒。</summary>
    private static CrystalSurfaceFocusBox? _SurfaceFocusBounds(IReadOnlyList<Pnt> points)
    {
        // With no points, the box keeps +∞ minimums and -∞ maximums. The shown caller rejects
        // empty input before calling this.
        double xmin = double.PositiveInfinity, xmax = double.NegativeInfinity;
        double ymin = double.PositiveInfinity, ymax = double.NegativeInfinity;
        double zmin = double.PositiveInfinity, zmax = double.NegativeInfinity;
        foreach (var p in points)
        {
            if (p.X < xmin) xmin = p.X; if (p.X > xmax) xmax = p.X;
            if (p.Y < ymin) ymin = p.Y; if (p.Y > ymax) ymax = p.Y;
            if (p.Z < zmin) zmin = p.Z; if (p.Z > zmax) zmax = p.Z;
        }
        return new CrystalSurfaceFocusBox(xmin, xmax, ymin, ymax, zmin, zmax);
    }

    /// <summary>「下 / 上」确认文案。</summary>
    private static string _FormatSurfaceFocusConfirmation(CrystalSurfaceFocusPlan plan, double currentZ, double delta) =>
        string.Format(Tr.T("ReliefVm_SurfaceFocus_Confirm_Body"),
            plan.OpticalDepthMm, plan.CrystalTopZMm, plan.FirstLayerZMm, plan.RefractionIndex,
            -plan.MechanicalTravelMm, currentZ, currentZ + delta, delta < 0 ? "Z ↓" : "Z ↑", Math.Abs(delta));

    /// <summary>计划不可执行的原因列表（用于错误对话框）。</summary>
    private static string _DescribeSurfaceFocusIssues(CrystalSurfaceFocusPlan plan)
    {
        // Adds one localized message per issue, with numeric context where the text needs it. An
        // issue value not handled here falls back to its enum name. A null job limit is shown as
        // NaN.
        var parts = new List<string>();
        foreach (var issue in plan.Issues)
        {
            parts.Add(issue switch
            {
                CrystalSurfaceFocusIssue.InvalidRefractionIndex => string.Format(Tr.T("CrystalSurfaceFocus_Issue_InvalidRefraction"), plan.RefractionIndex),
                CrystalSurfaceFocusIssue.InvalidCrystal => Tr.T("CrystalSurfaceFocus_Issue_InvalidCrystal"),
                CrystalSurfaceFocusIssue.InvalidFirstLayer => Tr.T("CrystalSurfaceFocus_Issue_NoFirstLayer"),
                CrystalSurfaceFocusIssue.ModelOutsideCrystal => Tr.T("CrystalSurfaceFocus_Issue_ModelOutsideCrystal"),
                CrystalSurfaceFocusIssue.DepthNotPositive => string.Format(Tr.T("CrystalSurfaceFocus_Issue_DepthNotPositive"), plan.OpticalDepthMm),
                CrystalSurfaceFocusIssue.DepthBeyondCrystal => string.Format(Tr.T("CrystalSurfaceFocus_Issue_DepthBeyondCrystal"), plan.OpticalDepthMm, plan.CrystalTopZMm),
                CrystalSurfaceFocusIssue.ZAxisUnavailable => Tr.T("CrystalSurfaceFocus_Issue_ZAxisUnavailable"),
                CrystalSurfaceFocusIssue.TravelBeyondLimits => string.Format(Tr.T("CrystalSurfaceFocus_Issue_TravelBeyondLimits"), plan.JobZMinMm ?? double.NaN, plan.JobZMaxMm ?? double.NaN),
                _ => issue.ToString()
            });
        }
        // An empty issue list still yields the no-first-layer text, so the error dialog never
        // shows a blank reason. Messages are joined with a full-width semicolon.
        return parts.Count == 0 ? Tr.T("CrystalSurfaceFocus_Issue_NoFirstLayer") : string.Join("；", parts);
    }

    public double CrystalMarginMm
    {
        get => _crystalMarginMm;
        set { if (_crystalMarginMm != value) { _crystalMarginMm = value; this.RaisePropertyChanged(nameof(CrystalMarginMm)); } }
    }

    /// <summary>
    /// Changing this flag also raises changes for three dependent optical-fit properties and
    /// refreshes the import range hint. Bindings to those properties depend on this.
    /// </summary>
    public bool AutoFitCrystal
    {
        get => _autoFitCrystal;
        set
        {
            if (_autoFitCrystal != value)
            {
                _autoFitCrystal = value;
                this.RaisePropertyChanged(nameof(AutoFitCrystal));
                this.RaisePropertyChanged(nameof(AutoFitOpticalHeight));
                this.RaisePropertyChanged(nameof(KeepOpticalModelSize));
                this.RaisePropertyChanged(nameof(UseAutoOpticalModelFit));
                _RaiseOpticalImportRangeHint();
            }
        }
    }

    /// <summary>
    /// AutoFit and AutoFitOpticalHeight are read from the backing fields, while the sizes come
    /// through the properties.
    /// </summary>
    public CrystalFitSettings GetCrystalFitSettings() => new()
    {
        SizeX = CrystalSizeXMm,
        SizeY = CrystalSizeYMm,
        SizeZ = CrystalSizeZMm,
        Margin = CrystalMarginMm,
        AutoFit = _autoFitCrystal,
        AutoFitOpticalHeight = _autoFitOpticalHeight
    };

    /// <summary>
    /// Returns null unless the crystal workspace or dot panel is active or fitToWorkpiece is true.
    /// When fitToWorkpiece has a value it overrides AutoFit; null keeps the panel setting. For
    /// example, false inside the crystal workspace returns settings with AutoFit off.
    /// </summary>
    public TELVIBEX.Core.Relief.CrystalFitSettings? GetModelImportFit(bool? fitToWorkpiece)
    {
        if (!IsCrystalWorkspaceActive && !IsDotPanel && !fitToWorkpiece.GetValueOrDefault())
            return null;
        var fit = GetCrystalFitSettings();
        if (fitToWorkpiece.HasValue)
            fit.AutoFit = fitToWorkpiece.Value;
        return fit;
    }

    /// <summary>
    /// Slicing is offered only for an editable target whose shape is a mesh. A null shape yields
    /// false.
    /// </summary>
    private bool CanSliceTargetMesh()
    {
        if (!SliceCanEdit) return false;
        var target = QuerySliceCommandTarget();
        if (target is null) return false;
        return target.Shape?.ShapeType == ShapeType.Mesh;
    }

    /// <summary>
    /// Accepts a ReliefSliceShape or a mesh. The body's own ReliefSettingsComponent Relief wins,
    /// and only when that component is absent does the panel's Relief apply.
    /// </summary>
    private bool IsSliceTargetRelief()
    {
        if (!SliceCanEdit) return false;
        var target = QuerySliceCommandTarget();
        if (target is null) return false;
        if (target.Shape is not ReliefSliceShape && target.Shape?.ShapeType != ShapeType.Mesh) return false;
        return target.FindComponent<ReliefSettingsComponent>(false)?.Relief ?? Relief;
    }

    /// <summary>
    /// DisplayLayer runs from 1 to PreviewLayerCount, so stepping back needs DisplayLayer greater
    /// than 1 and stepping forward needs it below the count.
    /// </summary>
    private bool CanShowPreviousSliceLayer() =>
        SliceCanEdit && SelectedSliceBody?.Shape is ReliefSliceShape slice && slice.DisplayLayer > 1;

    private bool CanShowNextSliceLayer() =>
        SliceCanEdit && SelectedSliceBody?.Shape is ReliefSliceShape slice && slice.DisplayLayer < slice.PreviewLayerCount;

    public sealed class CleaningPenOption
    {
        public int Index { get; init; }
        public string Label { get; init; }
    }

    /// <summary>
    /// Pairs a dynamic-focus output with its completion task and the generation it was created for.
    /// HandoffOwned is the only mutable field.
    /// </summary>
    private sealed class WorkspacePreviewFeedback
    {
        internal readonly IReliefDynamicFocusOutput Output;
        internal readonly Task Completion;
        internal readonly int Generation;
        internal int HandoffOwned;

        internal WorkspacePreviewFeedback(IReliefDynamicFocusOutput output, Task completion, int generation)
        {
            Output = output;
            Completion = completion;
            Generation = generation;
        }
    }

    private sealed class ResumeContext
    {
        internal readonly bool BottomUp;
        internal readonly int RangeStart;
        internal readonly int RangeEnd;
        internal readonly bool UsesModelWorldCoordinates;
        internal readonly bool OrderedOutput;

        /// <summary>
        /// Defaults orderedOutput to false.
        /// </summary>
        internal ResumeContext(ReliefMarkRequest request, int rangeStart, int rangeEnd)
            : this(request, rangeStart, rangeEnd, false)
        {
        }

        internal ResumeContext(ReliefMarkRequest request, int rangeStart, int rangeEnd, bool orderedOutput)
        {
            OrderedOutput = orderedOutput;
            BottomUp = request.BottomUp;
            RangeStart = rangeStart;
            RangeEnd = rangeEnd;
            // True only for an optical focus drive with model-world height mode and no dot fill.
            UsesModelWorldCoordinates = request.FocusDrive == ReliefFocusDrive.Optical
                && request.OpticalHeightMode == ReliefOpticalHeightMode.ModelWorld
                && !request.DotFill;
        }
    }

    [SerializeType]
    internal sealed class ReliefFocusDrivePreference
    {
        [SerializeMember]
        public bool UseExternalZ { get; set; }
    }

    private sealed record OpticalModelRestore(Body Body, MeshShape Mesh, object Triangles, CrystalSurfaceFocusBox Before, CrystalSurfaceFocusBox After);

    internal sealed record StoredPreview(IReadOnlyList<ReliefLayer> Layers, int Total, bool Sampled);

    private sealed partial class SliceAction : ICommand
    {
        private readonly Action _action;
        private readonly Func<bool> _available;

        public SliceAction(Action action, Func<bool> available)
        {
            _action = action;
            _available = available;
        }

        public event EventHandler? CanExecuteChanged;

        /// <summary>
        /// The predicate is re-evaluated on every call.
        /// </summary>
        public bool CanExecute(object? parameter) => _available();
    }

    #endregion
}
