/*
 * Keeps the relief panel's settings and its geometry sources in step with the CAD document, and
 * derives the bounds and layer schedule used when a task is built. Each panel property change is
 * copied onto the target body's settings component, so the edit enters undo history. Source
 * geometry comes from the linked body or, without one, from cached triangles. The stock body found
 * in the document is cached per document. Merging runs in order: selected bodies, then per-body
 * snapshots, then merged triangles plus per-part boxes, then combined bounds and overlap checks.
 * EstimateFinalZOffsetMm replays the layer list from EffectiveLayerIndices through the mechanical
 * Z schedule.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;
using TELVIBEX.Common;
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Laser.Protocol;
using Dispatcher = System.Windows.Threading.Dispatcher;
using TELVIBEX.Exchange;
using TELVIBEX.Occt;
using MessageBox = System.Windows.MessageBox;
using System.Windows.Threading;
using System; 

namespace TELVIBEX.Interaction.Panels.Relief;

/// <summary>
/// Lightweight view-model wired to <see cref="ReliefMarkPanelView"/>.
/// Holds UI-facing parameters; when a task is built it produces an
/// <see cref="IRelief"/> (slicer input) and a <see cref="ReliefMarkRequest"/>.
/// </summary>
public sealed partial class ReliefMarkPanelViewModel : BaseObject
{
    #region 组件双向镜像：面板编辑 → 模型（含 Undo）

    /// <summary>
    /// 面板属性变化后镜像到激光模型 <see cref="ReliefSettingsComponent"/>，使其随
    /// <c>Property</c> 编辑进入 Undo 历史；undo/redo 重新驱动面板时经 <see cref="_restoring"/> 短路，
    /// 避免回环。
    /// </summary>
    private void _MirrorToComponent(object? sender, System.ComponentModel.PropertyChangedEventArgs e) {
         
        if (_restoring || _panelModeIndex == 3) return; // 恢复中 / 截线模式不回写组件

        // Each case looks the component up again through _TargetBody, so a missing target body or
        // component turns the edit into a silent no-op. Property names with no case are never
        // written to the component. A newly mirrored panel property needs its own case here.
        ReliefSettingsComponent? c;
        switch (e.PropertyName)
        {
            case nameof(ProcessModeIndex): c = _TargetBody()?.FindComponent<ReliefSettingsComponent>(); if (c != null) c.ProcessModeIndex = _processModeIndex; break;
            case nameof(LayerHeightMm): c = _TargetBody()?.FindComponent<ReliefSettingsComponent>(); if (c != null) c.LayerHeightMm = _layerHeightMm; break;
            case nameof(PassesPerLayer): c = _TargetBody()?.FindComponent<ReliefSettingsComponent>(); if (c != null) c.PassesPerLayer = _passesPerLayer; break;
            case nameof(MoveEveryNLayers): c = _TargetBody()?.FindComponent<ReliefSettingsComponent>(); if (c != null) c.MoveEveryNLayers = _moveEveryNLayers; break;
            case nameof(MechanicalZStepModeIndex): c = _TargetBody()?.FindComponent<ReliefSettingsComponent>(); if (c != null) c.MechanicalZStepModeIndex = _mechanicalZStepModeIndex; break;
            case nameof(MechanicalZStepMm): c = _TargetBody()?.FindComponent<ReliefSettingsComponent>(); if (c != null) c.MechanicalZStepMm = _mechanicalZStepMm; break;
            // These two cases read the public properties rather than backing fields, so any logic
            // in those getters applies to what is stored.
            case nameof(ContourEnabled): c = _TargetBody()?.FindComponent<ReliefSettingsComponent>(); if (c != null) c.ContourEnabled = ContourEnabled; break;
            case nameof(CleaningContourEnabled): c = _TargetBody()?.FindComponent<ReliefSettingsComponent>(); if (c != null) c.CleaningContourEnabled = CleaningContourEnabled; break;
            case nameof(FillPatternIndex): c = _TargetBody()?.FindComponent<ReliefSettingsComponent>(); if (c != null) c.FillPatternIndex = _fillPatternIndex; break;
            case nameof(HatchMm): c = _TargetBody()?.FindComponent<ReliefSettingsComponent>(); if (c != null) c.HatchMm = _hatchMm; break;
            case nameof(AngleIncDeg): c = _TargetBody()?.FindComponent<ReliefSettingsComponent>(); if (c != null) c.AngleIncDeg = _angleIncDeg; break;
            case nameof(UseAutoConnect): c = _TargetBody()?.FindComponent<ReliefSettingsComponent>(); if (c != null) c.UseAutoConnect = _useAutoConnect; break;
            case nameof(CleaningEnabled): c = _TargetBody()?.FindComponent<ReliefSettingsComponent>(); if (c != null) c.CleaningEnabled = _cleaningEnabled; break;
            case nameof(CleaningAutoSize): c = _TargetBody()?.FindComponent<ReliefSettingsComponent>(); if (c != null) c.CleaningAutoSize = _cleaningAutoSize; break;
            case nameof(CleaningWholeArea): c = _TargetBody()?.FindComponent<ReliefSettingsComponent>(); if (c != null) c.CleaningWholeArea = _cleaningWholeArea; break;
            case nameof(CleaningEveryNLayers): c = _TargetBody()?.FindComponent<ReliefSettingsComponent>(); if (c != null) c.CleaningEveryNLayers = _cleaningEveryNLayers; break;
            case nameof(CleaningPasses): c = _TargetBody()?.FindComponent<ReliefSettingsComponent>(); if (c != null) c.CleaningPasses = _cleaningPasses; break;
            case nameof(CleaningAngleDeg): c = _TargetBody()?.FindComponent<ReliefSettingsComponent>(); if (c != null) c.CleaningAngleDeg = _cleaningAngleDeg; break;
            case nameof(CleaningShapeIndex): c = _TargetBody()?.FindComponent<ReliefSettingsComponent>(); if (c != null) c.CleaningShapeIndex = _cleaningShapeIndex; break;
            case nameof(CleaningRadiusMm): c = _TargetBody()?.FindComponent<ReliefSettingsComponent>(); if (c != null) c.CleaningRadiusMm = _cleaningRadiusMm; break;
            case nameof(CleaningHatchMm): c = _TargetBody()?.FindComponent<ReliefSettingsComponent>(); if (c != null) c.CleaningHatchMm = _cleaningHatchMm; break;
            case nameof(CleaningPenIndex): c = _TargetBody()?.FindComponent<ReliefSettingsComponent>(); if (c != null) c.CleaningPenIndex = _cleaningPenIndex; break;
            case nameof(LayerStartN): c = _TargetBody()?.FindComponent<ReliefSettingsComponent>(); if (c != null) c.LayerStartN = _layerStartN; break;
            case nameof(LayerEndN): c = _TargetBody()?.FindComponent<ReliefSettingsComponent>(); if (c != null) c.LayerEndN = _layerEndN; break;
            case nameof(UseZRange): c = _TargetBody()?.FindComponent<ReliefSettingsComponent>(); if (c != null) c.UseZRange = _useZRange; break;
            case nameof(ZStartMm): c = _TargetBody()?.FindComponent<ReliefSettingsComponent>(); if (c != null) c.ZStartMm = _zStartMm; break;
            case nameof(ZEndMm): c = _TargetBody()?.FindComponent<ReliefSettingsComponent>(); if (c != null) c.ZEndMm = _zEndMm; break;
            case nameof(DotPitchMm): c = _TargetBody()?.FindComponent<ReliefSettingsComponent>(); if (c != null) c.DotPitchMm = _dotPitchMm; break;
            case nameof(DotDurationMs): c = _TargetBody()?.FindComponent<ReliefSettingsComponent>(); if (c != null) c.DotDurationMs = _dotDurationMs; break;
            case nameof(DotSurfaceIndex): c = _TargetBody()?.FindComponent<ReliefSettingsComponent>(); if (c != null) c.DotSurfaceIndex = _dotSurfaceIndex; break;
            case nameof(DotScanContinuous): c = _TargetBody()?.FindComponent<ReliefSettingsComponent>(); if (c != null) c.DotScanContinuous = _dotScanContinuous; break;
            case nameof(DotOrderIndex): c = _TargetBody()?.FindComponent<ReliefSettingsComponent>(); if (c != null) c.DotOrderIndex = _dotOrderIndex; break;
            case nameof(RefractionIndex): c = _TargetBody()?.FindComponent<ReliefSettingsComponent>(); if (c != null) c.RefractionIndex = _refractionIndex; break;
            case nameof(Relief): c = _TargetBody()?.FindComponent<ReliefSettingsComponent>(); if (c != null) c.Relief = _relief; break;
            case nameof(BottomUp): c = _TargetBody()?.FindComponent<ReliefSettingsComponent>(); if (c != null) c.BottomUp = _bottomUp; break;
            case nameof(StockShapeIndex): c = _TargetBody()?.FindComponent<ReliefSettingsComponent>(); if (c != null) c.StockShapeIndex = _stockShapeIndex; break;
            case nameof(StockSizeMm): c = _TargetBody()?.FindComponent<ReliefSettingsComponent>(); if (c != null) c.StockSizeMm = _stockSizeMm; break;
            case nameof(StockXMm): c = _TargetBody()?.FindComponent<ReliefSettingsComponent>(); if (c != null) c.StockXMm = _stockXMm; break;
            case nameof(StockYMm): c = _TargetBody()?.FindComponent<ReliefSettingsComponent>(); if (c != null) c.StockYMm = _stockYMm; break;
            case nameof(StockZMm): c = _TargetBody()?.FindComponent<ReliefSettingsComponent>(); if (c != null) c.StockZMm = _stockZMm; break;
            case nameof(CutStockBottom): c = _TargetBody()?.FindComponent<ReliefSettingsComponent>(); if (c != null) c.CutStockBottom = _cutStockBottom; break;
            case nameof(CrystalSizeXMm): c = _TargetBody()?.FindComponent<ReliefSettingsComponent>(); if (c != null) c.CrystalSizeXMm = _crystalSizeXMm; break;
            case nameof(CrystalSizeYMm): c = _TargetBody()?.FindComponent<ReliefSettingsComponent>(); if (c != null) c.CrystalSizeYMm = _crystalSizeYMm; break;
        }
    }

    #endregion 组件双向镜像

    #region 选中实体取源（live CAD body）

    /// <summary>文档中的工件 box / sphere（在世界坐标系，临时解析避免持有失效引用）。</summary>
    private TELVIBEX.Core.Topology.Body? _StockBodyLive()
    {
        // Resolved through the current interactive context on every call; with no open document
        // there is no stock body.
        var doc = InteractiveContext.Current?.Document;
        if (doc is null) return null;

        // The cached body is reused only while it still belongs to the current document. After a
        // document switch the document is scanned again, so no stale body from a closed document
        // is returned.
        var cached = _stockBody;
        if (cached != null && cached.OwnerDocument == doc)
            return cached;

        // Takes the first body on a workpiece-frame layer whose shape is a Box or Sphere. A null
        // result is cached too, but it fails the check above, so the next call scans again.
        _stockBody = doc.OfType<TELVIBEX.Core.Topology.Body>().FirstOrDefault(b =>
            _IsWorkpieceFrameLayer(b.Layer?.Name) &&
            (b.Shape is TELVIBEX.Core.Shapes.Box || b.Shape is TELVIBEX.Core.Shapes.Sphere));
        return _stockBody;
    }


    /// <summary>世界坐标三角面；提取失败时回退到缓存的三角面。</summary>
    private IReadOnlyList<(Pnt p0, Pnt p1, Pnt p2)>? _WorldTriangles()
    {
        // The snapshot is disposed when the method returns, after extraction has finished. A null
        // snapshot yields null directly, without using the cached fallback.
        using var snapshot = _CaptureWorldGeometrySnapshot();
        try
        {
            return snapshot?.ExtractTriangles();
        }
        catch
        {
            // Only an exception during extraction falls back to a copy of the cached triangles; if
            // none are cached, the result is null.
            return _triangles?.ToArray();
        }
    }

    private ReliefGeometrySnapshot? _CaptureWorldGeometrySnapshot()
    {
        // With no linked body, the cached triangles are wrapped with an identity transform, which
        // treats them as already in world coordinates.
        if (_linkedBody == null)
            return ReliefGeometrySnapshot.CaptureTriangles(_triangles, Trsf.Identity);

        return ReliefGeometrySnapshot.Capture(_linkedBody);
    }

    
    #endregion 选中实体取源（live CAD body） 

    #region 外部模型合并

    /// <summary>从交互上下文中读取当前选中的、非基座工件的实体模型（至少两个）。</summary>
    private static List<Body>? _SelectedMergeBodies()
    {
        // Only bodies that have a shape and do not sit on a workpiece-frame layer count, so the
        // stock box or sphere is never merged.
        var bodies = InteractiveContext.Current?.WorkspaceController?.Selection?.SelectedEntities
            ?.OfType<Body>()
            .Where(b => b.Shape != null && !_IsWorkpieceFrameLayer(b.Layer?.Name))
            .ToList();
        // Fewer than two eligible bodies gives null, so a single selection never starts a merge.
        return bodies is null || bodies.Count < 2 ? null : bodies;
    }

    /// <summary>
    /// Returns the first selected body whose shape is a solid, skipping frame-layer bodies;
    /// surfaces and meshes are ignored.
    /// </summary>
    private static Body? _SelectedSolidBody()
        => InteractiveContext.Current?.WorkspaceController?.Selection?.SelectedEntities
            ?.OfType<Body>()
            .FirstOrDefault(b =>
                b.Shape?.ShapeType == TELVIBEX.Core.Shapes.ShapeType.Solid &&
                !_IsWorkpieceFrameLayer(b.Layer?.Name));

    /// <summary>当前选中的非工件实体；供 Revolve 等基于任意外部模型的特征使用。</summary>
    private Body? _SelectedStandaloneSolidBody()
    {
        var body = _SelectedSolidBody();
        // The currently linked body is excluded, so a feature is only offered for a body other
        // than the loaded source.
        return body == null || ReferenceEquals(body, _linkedBody) ? null : body;
    }

    /// <summary>收集各模型的世界坐标几何快照。</summary>
    private static List<(string, ReliefGeometrySnapshot)> _CollectMergeParts(List<Body> bodies)
    {
        var parts = new List<(string, ReliefGeometrySnapshot)>(bodies.Count);
        foreach (var body in bodies)
        {
            // Bodies whose capture returns null are skipped. The fallback name is numbered by
            // captured parts, not by selection position: if the first body fails and the second is
            // unnamed, the second gets number 1.
            var snapshot = ReliefGeometrySnapshot.Capture(body);
            if (snapshot != null)
                parts.Add((body.Name ?? $"模型{parts.Count + 1}", snapshot));
        }

        return parts;
    }

    /// <summary>从几何快照中提取合并三角形，并计算每个零件的 AABB。</summary>
    private static List<(Pnt, Pnt, Pnt)>? _ExtractMergedTriangles(
        List<(string name, ReliefGeometrySnapshot snap)> parts,
        List<(string name, double[] box)> boxes,
        Action<int, int, string>? progress = null)
    {
        var merged = new List<(Pnt, Pnt, Pnt)>();
        // Progress is reported as (done, total, part name); this first call with zero and an empty
        // name marks the start.
        progress?.Invoke(0, parts.Count, "");
        try
        {
            for (int i = 0; i < parts.Count; i++)
            {
                var (name, snap) = parts[i];
                IReadOnlyList<(Pnt, Pnt, Pnt)>? tris = null;
                try
                {
                    // Extraction errors are swallowed, so a failing part counts as empty rather
                    // than aborting the merge.
                    tris = snap.ExtractTriangles();
                }
                catch
                {
                }

                // Empty parts still advance progress but add no box. The boxes list can therefore
                // be shorter than parts, and its indices do not line up with parts.
                if (tris is null || tris.Count == 0)
                {
                    progress?.Invoke(i + 1, parts.Count, name);
                    continue;
                }

                // Box layout is [minX, maxX, minY, maxY, minZ, maxZ]. _CombinedBounds and
                // _OverlapPairs index it in this order.
                double mnx = 1e30, mxx = -1e30, mny = 1e30, mxy = -1e30, mnz = 1e30, mxz = -1e30;
                foreach (var (a, b, c) in tris)
                foreach (var p in new[] { a, b, c })
                {
                    if (p.X < mnx) mnx = p.X;
                    if (p.X > mxx) mxx = p.X;
                    if (p.Y < mny) mny = p.Y;
                    if (p.Y > mxy) mxy = p.Y;
                    if (p.Z < mnz) mnz = p.Z;
                    if (p.Z > mxz) mxz = p.Z;
                }

                // Appends to the caller's list, so repeated calls accumulate boxes unless the
                // caller clears the list first.
                boxes.Add((name, new[] { mnx, mxx, mny, mxy, mnz, mxz }));
                merged.AddRange(tris);
                progress?.Invoke(i + 1, parts.Count, name);
            }
        }
        finally
        {
            // Every snapshot in parts is disposed, even after an exception, so the caller must not
            // use those snapshots afterwards. Disposal errors are ignored so the remaining
            // snapshots still get released.
            foreach (var part in parts)
            {
                try
                {
                    part.snap?.Dispose();
                }
                catch
                {
                }
            }
        }

        // Never null here; when nothing could be extracted, the result is an empty list.
        return merged;
    }

    /// <summary>所有零件 AABB 的联合。</summary>
    private static double[]? _CombinedBounds(List<(string name, double[] b)> boxes)
    {
        // Boxes that are null or shorter than six values are skipped. If every box is skipped, the
        // sentinels stay inverted and the check at the end returns null.
        if (boxes is null || boxes.Count == 0) return null;
        double mnx = 1e30, mxx = -1e30, mny = 1e30, mxy = -1e30, mnz = 1e30, mxz = -1e30;
        foreach (var (_, bx) in boxes)
        {
            if (bx is null || bx.Length < 6) continue;
            if (bx[0] < mnx) mnx = bx[0];
            if (bx[1] > mxx) mxx = bx[1];
            if (bx[2] < mny) mny = bx[2];
            if (bx[3] > mxy) mxy = bx[3];
            if (bx[4] < mnz) mnz = bx[4];
            if (bx[5] > mxz) mxz = bx[5];
        }
        return mnx <= mxx && mny <= mxy && mnz <= mxz ? new[] { mnx, mxx, mny, mxy, mnz, mxz } : null;
    }

    /// <summary>返回 AABB 相互重叠的零件名对 —— 用于合并前的重叠告警。</summary>
    private static List<string> _OverlapPairs(List<(string name, double[] box)> boxes)
    {
        var pairs = new List<string>();
        for (int i = 0; i < boxes.Count; i++)
        for (int j = i + 1; j < boxes.Count; j++)
        {
            var a = boxes[i].box; var b = boxes[j].box;
            // The overlap on each axis is the smaller max minus the larger min. For example, X
            // ranges [0,10] and [9,20] give 10 − 9 = 1.
            var ox = Math.Min(a[1], b[1]) - Math.Max(a[0], b[0]);
            var oy = Math.Min(a[3], b[3]) - Math.Max(a[2], b[2]);
            var oz = Math.Min(a[5], b[5]) - Math.Max(a[4], b[4]);
            // All three axes must overlap by more than 0.01, so boxes that only touch or barely
            // graze are not reported. The test compares boxes, not surfaces.
            if (ox > 0.01 && oy > 0.01 && oz > 0.01) pairs.Add($"{boxes[i].name} ↔ {boxes[j].name}");
        }
        return pairs;
    }

    #endregion 外部模型合并

    #region 公开访问器（供工作空间 & 背景类使用）

    /// <summary>当前加载的 CAD 实体（用于任务绑定）。</summary>
    public TELVIBEX.Core.Topology.Body? LinkedBody => _linkedBody;

    /// <summary>
    /// 当前源为灰度图源（带图像宽度的网格，或图片文件）。
    /// </summary>
    public bool HasLoadedGrayscaleSource => HasLoadedTriangles &&
        (_linkedBody?.Shape is MeshShape { ImageWidthMm: > 1e-9 } ||
         Path.GetExtension(LoadedModelName ?? "").ToLowerInvariant() is ".png" or ".jpg" or ".jpeg" or ".bmp" or ".tif" or ".tiff");

    /// <summary>已加载三角面且不是灰度图源。</summary>
    public bool HasLoadedModelSource => HasLoadedTriangles && !HasLoadedGrayscaleSource;

    /// <summary>当前实体带有点云组件。</summary>
    public bool HasLoadedPointCloudSource => _linkedBody?.FindComponent<CrystalPointCloudComponent>() is not null;

    /// <summary>无点云源时才支持连续扫描模式。</summary>
    public bool CanUseContinuousScan => !HasLoadedPointCloudSource;

    /// <summary>
    /// Keys are matched exactly and are case-sensitive.
    /// </summary>
    private static bool _IsContinuousScanPreset(string? key) =>
        key == "scan-uv" || key == "scanfast" || key == "scanbalanced" ||
        key == "scandefault" || key == "scanfine" || key == "fastcrystal";

    /// <summary>
    /// Call after the loaded source changes, so bindings re-read the point-cloud flag and whether
    /// continuous scan is allowed.
    /// </summary>
    private void _RaiseModelSourceCapabilities()
    {
        _RefreshOpticalImportSummary();
        RaisePropertyChanged(nameof(HasLoadedPointCloudSource));
        RaisePropertyChanged(nameof(CanUseContinuousScan));
    }

    /// <summary>世界 XY 包围盒中心；顶面为世界 Z 最大值。</summary>
    private static (double worldCx, double worldCy, double worldTopZ)
        _WorldXyCenterZTop(IReadOnlyList<(Pnt, Pnt, Pnt)> tris)
    {
        // The inverted sentinels stay in place for an empty list. The guards below then fall back
        // to (0, 0, 0).
        double mnX = double.MaxValue, mxX = double.MinValue;
        double mnY = double.MaxValue, mxY = double.MinValue;
        double mxZ = double.MinValue;
        foreach (var (a, b, c) in tris)
        foreach (var p in new[] { a, b, c })
        {
            if (p.X < mnX) mnX = p.X;
            if (p.X > mxX) mxX = p.X;
            if (p.Y < mnY) mnY = p.Y;
            if (p.Y > mxY) mxY = p.Y;
            if (p.Z > mxZ) mxZ = p.Z;
        }
        double cx = mxX >= mnX ? (mnX + mxX) * 0.5 : 0;
        double cy = mxY >= mnY ? (mnY + mxY) * 0.5 : 0;
        // The sentinel test uses half of MinValue, so any real maximum Z passes and only the
        // untouched sentinel maps to 0.
        double zTop = mxZ > double.MinValue / 2 ? mxZ : 0;
        return (cx, cy, zTop);
    }

    /// <summary>
    /// Null or empty input returns 0 rather than the sentinel.
    /// </summary>
    private static double _WorldZBottom(IReadOnlyList<(Pnt p0, Pnt p1, Pnt p2)>? tris)
    {
        double min = double.MaxValue;
        if (tris != null)
            foreach (var (a, b, c) in tris)
            foreach (var p in new[] { a, b, c })
                if (p.Z < min) min = p.Z;
        return min < double.MaxValue / 2 ? min : 0;
    }

    internal static IReadOnlyList<int> EffectiveLayerIndices(
        ReliefMarkRequest? req, int fullLayerCount, double zTop, double zBottom)
    {
        // A null request or a non-positive layer count yields an empty list, and callers treat
        // that as no layers to run.
        if (req is null || fullLayerCount <= 0) return Array.Empty<int>();

        // Thickness is clamped to non-negative, layer height to at least 0.0001 mm, and max layers
        // to at least 1. These clamps keep the layout call away from zero or negative inputs.
        double realThickness = Math.Max(0.0, zTop - zBottom);
        double heightMm = Math.Max(0.0001, req.LayerHeightMm);
        var (_, thicknessStep) = TELVIBEX.Core.Relief.ReliefSlicer.HorizontalPlaneLayout(
            realThickness,
            heightMm,
            Math.Max(1, req.MaxLayers),
            req.DotFill);

        // Start is clamped into [0, count−1]. An end of int.MaxValue means through the last layer,
        // and the end is never below the start. With 10 layers, start 12 gives [9]; start −3 and
        // end 4 give 0..4.
        int first = Math.Clamp(req.LayerStart, 0, fullLayerCount - 1);
        int last  = Math.Clamp(req.LayerEnd == int.MaxValue ? fullLayerCount - 1 : req.LayerEnd, first, fullLayerCount - 1);
        var list = new List<int>(Math.Max(0, last - first + 1));
        for (int i = first; i <= last; i++)
        {
            // Each layer's Z is zTop plus its slicer offset. The same layout and offset calls
            // appear in EstimateFinalZOffsetMm, so both see the same layer heights.
            double layerZ = zTop + TELVIBEX.Core.Relief.ReliefSlicer.HorizontalPlaneOffset(
                realThickness,
                thicknessStep,
                i,
                req.DotFill);
            // ZStartMm acts as the upper limit and ZEndMm as the lower limit; NaN disables either
            // one. With start 5 and end 2, a layer at Z 6 or 1 is dropped and one at 3 is kept.
            if (!double.IsNaN(req.ZStartMm) && layerZ > req.ZStartMm) continue;
            if (!double.IsNaN(req.ZEndMm) && layerZ < req.ZEndMm) continue;
            list.Add(i);
        }
        return list;
    }

    /// <summary>扫描结束后 Z 轴停留的机械位置（最后一次执行移动的层 Z）。</summary>
    internal static double EstimateFinalZOffsetMm(ReliefMarkRequest? req, int fullLayerCount, double zTop, double zBottom)
    {
        if (req is null || fullLayerCount <= 0)
            return 0;

        double thicknessMm = Math.Max(0.0, zTop - zBottom);
        double heightMm = Math.Max(0.0001, req.LayerHeightMm);

        // The thickness step is recomputed exactly as in EffectiveLayerIndices, so the offsets
        // below match the filtered indices.
        var (_, thicknessStep) = TELVIBEX.Core.Relief.ReliefSlicer.HorizontalPlaneLayout(
            thicknessMm,
            heightMm,
            Math.Max(1, req.MaxLayers),
            req.DotFill);

        IReadOnlyList<int> indices = EffectiveLayerIndices(req, fullLayerCount, zTop, zBottom);

        // Bottom-up jobs visit the same filtered layers in reverse order; the filter itself does
        // not change.
        IEnumerable<int> order = req.BottomUp ? indices.Reverse() : indices;

        // A refraction index above 1 scales depths by 1/n. For example, n = 1.5 turns an optical
        // offset of −0.3 into −0.2; any other value leaves depths unscaled.
        double n = req.ZRefractionIndex > 1.000000001 ? 1.0 / req.ZRefractionIndex : 1.0;
        // When marking at the current Z, the reference and last position start at 0. The first
        // visited layer then sets the reference to −z, so its command becomes 0. Otherwise the
        // reference is the workpiece height when pre-positioning is on, and 0 when it is off.
        double referenceMm = req.MarkAtCurrentZ
            ? 0
            : req.PrePositionZ ? req.WorkpieceHeightMm : 0;
        double lastExecuted = req.MarkAtCurrentZ
            ? 0
            : referenceMm;
        bool hasExecutedSurface = !req.MarkAtCurrentZ;
        int stride = Math.Max(1, req.MoveEveryNLayers);
        bool isFirst = true;

        foreach (int i in order)
        {
            // zTop cancels out, so z is just the layer's offset from the top, scaled for
            // refraction.
            double z = (zTop + TELVIBEX.Core.Relief.ReliefSlicer.HorizontalPlaneOffset(
                thicknessMm,
                thicknessStep,
                i,
                req.DotFill) - zTop) * n;

            if (!hasExecutedSurface)
            {
                referenceMm = -z;
                hasExecutedSurface = true;
            }

            double commandMm = z + referenceMm;
            // Stride is at least 1, and isFirst is true only on the first visited layer. The
            // schedule compares the new command with the last executed position.
            bool shouldMove = TELVIBEX.Core.Relief.ReliefMechanicalZSchedule.ShouldMove(
                req.MechanicalZStepMode,
                i,
                stride,
                isFirst,
                commandMm,
                lastExecuted,
                req.MechanicalZStepMm);

            isFirst = false;
            if (shouldMove)
            {
                // In surface-adaptive mode, a move within the focus tolerance does not update the
                // position. Every other mode records each move.
                if (req.MechanicalZStepMode != ReliefMechanicalZStepMode.SurfaceAdaptive ||
                    Math.Abs(commandMm - lastExecuted) > SurfaceFocusMatchToleranceMm)
                {
                    lastExecuted = commandMm;
                }
            }
        }

        // With no effective layers, the loop never runs and the starting reference is returned (0
        // when marking at the current Z).
        return lastExecuted;
    }

    /// <summary>XY 包围盒（世界坐标；不含框偏移）。</summary>
    private static (double xmin, double xmax, double ymin, double ymax)? _WorldXyBounds(IReadOnlyList<(Pnt, Pnt, Pnt)>? tris)
    {
        // Null or empty triangles give null, so callers can tell "no geometry" apart from a
        // zero-size box.
        if (tris is null || tris.Count == 0) return null;
        double mnX = double.MaxValue, mxX = double.MinValue, mnY = double.MaxValue, mxY = double.MinValue;
        foreach (var (a, b, c) in tris)
            foreach (var p in new[] { a, b, c })
            {
                if (p.X < mnX) mnX = p.X; if (p.X > mxX) mxX = p.X;
                if (p.Y < mnY) mnY = p.Y; if (p.Y > mxY) mxY = p.Y;
            }
        return mxX >= mnX && mxY >= mnY ? (mnX, mxX, mnY, mxY) : null;
    }

    /// <summary>世界 XY 包围盒，并入工件框与固定半径清洗区域。</summary>
    private static (double MinX, double MaxX, double MinY, double MaxY)? _EffectiveWorldXyBounds(IReadOnlyList<(Pnt, Pnt, Pnt)>? tris, ReliefMarkRequest? req)
    {
        var b = _WorldXyBounds(tris);
        if (b is not { } raw) return null;
        double xmin = raw.xmin, xmax = raw.xmax, ymin = raw.ymin, ymax = raw.ymax;
        // The raw model extents are kept separately, because frame margins and the circle fallback
        // must grow from the model, not from bounds already widened by the frame.
        double modelXMin = xmin, modelXMax = xmax, modelYMin = ymin, modelYMax = ymax;
        double cx = (xmin + xmax) * 0.5, cy = (ymin + ymax) * 0.5;
        var opts = req is null ? null : ReliefRequestMapper.ToSliceOptions(req);

        void Union(double x0, double x1, double y0, double y1)
        {
            // Frame edges that are NaN or infinite are ignored, so a bad frame value cannot poison
            // the box.
            if (double.IsNaN(x0) || double.IsInfinity(x0) ||
                double.IsNaN(x1) || double.IsInfinity(x1) ||
                double.IsNaN(y0) || double.IsInfinity(y0) ||
                double.IsNaN(y1) || double.IsInfinity(y1))
                return;
            xmin = Math.Min(xmin, Math.Min(x0, x1));
            xmax = Math.Max(xmax, Math.Max(x0, x1));
            ymin = Math.Min(ymin, Math.Min(y0, y1));
            ymax = Math.Max(ymax, Math.Max(y0, y1));
        }

        void UnionWorkpieceFrame()
        {
            // A NaN frame center falls back to the model's XY center.
            double frameCx = double.IsNaN(opts!.FrameCenterXMm) ? cx : opts.FrameCenterXMm;
            double frameCy = double.IsNaN(opts.FrameCenterYMm) ? cy : opts.FrameCenterYMm;
            if (opts.FrameShape == ReliefFrameShape.Circle)
            {
                // Without an explicit radius, the circle takes half the diagonal of the model box
                // widened by the margin on both sides. A 30×40 model with a 5 mm margin gives
                // 0.5·√(40²+50²) ≈ 32.0.
                double r = opts.FrameRadiusMm > 0
                    ? opts.FrameRadiusMm
                    : 0.5 * Math.Sqrt(
                        Math.Pow(modelXMax - modelXMin + 2.0 * opts.FrameMarginMm, 2) +
                        Math.Pow(modelYMax - modelYMin + 2.0 * opts.FrameMarginMm, 2));
                Union(frameCx - r, frameCx + r, frameCy - r, frameCy + r);
            }
            else if (opts.FrameShape == ReliefFrameShape.Hexagon && opts.FrameRadiusMm > 0)
            {
                // A hexagon is widened by the bounding square of its radius. A hexagon without a
                // radius falls through to the rectangle and margin branches.
                double r = opts.FrameRadiusMm;
                Union(frameCx - r, frameCx + r, frameCy - r, frameCy + r);
            }
            else if (opts.FrameRectHalfXMm > 1e-9 && opts.FrameRectHalfYMm > 1e-9)
            {
                Union(
                    frameCx - opts.FrameRectHalfXMm,
                    frameCx + opts.FrameRectHalfXMm,
                    frameCy - opts.FrameRectHalfYMm,
                    frameCy + opts.FrameRectHalfYMm);
            }
            else
            {
                // Without usable rectangle half-sizes, the frame is the model box grown by the
                // margin.
                Union(
                    modelXMin - opts.FrameMarginMm,
                    modelXMax + opts.FrameMarginMm,
                    modelYMin - opts.FrameMarginMm,
                    modelYMax + opts.FrameMarginMm);
            }
        }

        // Auto-sized whole-area cleaning covers the frame, so it also needs the frame included
        // when relief is off.
        var autoCleaning = req != null && !req.DotFill &&
                          req.CleaningEveryNLayers > 0 &&
                          req.CleaningAutoSize &&
                          req.CleaningWholeArea;

        // The frame is included only when a frame shape is set and either relief or auto
        // whole-area cleaning is active.
        if (opts != null &&
            opts.FrameShape != ReliefFrameShape.None &&
            (req!.Relief || autoCleaning))
        {
            UnionWorkpieceFrame();
        }

        // 固定半径的清洗区域以模型中心并入包围盒。
        if (req != null && !req.DotFill && req.CleaningEveryNLayers > 0 &&
            !req.CleaningAutoSize && req.CleaningRadiusMm > 1e-9)
        {
            // The square is centered on the model center even when the frame center is offset.
            double r = req.CleaningRadiusMm;
            Union(cx - r, cx + r, cy - r, cy + r);
        }

        // The model's own bounds are always included, so the result is never smaller than the raw
        // triangle box.
        return (xmin, xmax, ymin, ymax);
    }

    /// <summary>判断当前源是否按灰度任务处理；灰度源会临时切换到灰度面板。</summary>
    private bool _ResolveGrayscaleTask()
    {
        // Syncing first makes the panel flags and loaded-source state reflect the current document
        // before the checks below.
        SyncWithDocument();
        // A selected slice outside the photo and dot modes takes priority, and the task is built
        // as a model task.
        if (!IsPhotoPanel && !IsDotMode && HasSelectedSlice)
            return false;
        // Outside the grayscale panel, a selected solid also forces a model task, even when a
        // grayscale source is loaded.
        if (!IsGrayscalePanel && _SelectedSolidBody() is not null)
            return false;
        if (HasLoadedGrayscaleSource)
        {
            // A grayscale source loaded while another panel is active switches the panel only for
            // the duration of this task.
            if (!IsGrayscalePanel && !IsPhotoPanel)
                SetTransientPanelMode(2);
            return true;
        }
        // A loaded model source is never treated as grayscale.
        if (HasLoadedModelSource)
            return false;
        // 其余情况仅在灰度面板下按灰度任务处理。
        return IsGrayscalePanel;
    }

    #endregion 公开访问器
}
