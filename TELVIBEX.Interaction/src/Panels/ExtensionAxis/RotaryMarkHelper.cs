using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using TELVIBEX.Core;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Topology;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Laser;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis;

/// <summary>
/// 旋轉相關的統一處理小工具。
/// 收斂旋轉入口共用的刻印要求；SOLROVIA 硬體經由 <see cref="RotaryCc3dOutputHost"/> 完成輸出，
/// 其他硬體直接使用 <see cref="ILaserHardwareService"/> 的多群組 / 分段刻印方法。
/// </summary>
public static partial class RotaryMarkHelper
{
#if false // repeat of PrepareAngleMarkWorkpieceAsync (RotaryMarkHelper.AngleAndLayerPreparation.cs), the copy kept
    internal static async Task<IRotAngleMarkWorkpiece?> PrepareAngleWorkpieceAsync(
        IReadOnlyList<Body> bodies,
        bool byGraphic,
        RotaryWorkArea? area,
        ExtensionAxisConfig config,
        CancellationToken ct)
    {
        // ConfigureAwait(false) means the rest of this method and its callers may continue off the
        // UI thread.
        var rotaryWorkpieces = await RotaryWorkpieceFactory.FromBodiesAsync(
            bodies, byGraphic, area, config, progress: null, ct).ConfigureAwait(false);
        // Only the first prepared workpiece is used. An empty result gives null, not an exception.
        return rotaryWorkpieces.Count > 0 ? rotaryWorkpieces[0] : null;
    }
#endif

    /// <summary>
    /// 統一的多群組刻印執行入口。
    /// 所有旋轉相關的執行路徑（圓柱圖表刻劃、功率尺刻劃）都只能透過此方法呼叫
    /// 開發介面的刻劃方法。SOLROVIA 透過 CC3D 主機完成 Start/Commit/Wait；
    /// 傳統 XD 路徑仍保留在其原本的封裝層中。
    /// </summary>
    internal static async Task<bool> MarkGroupsAsync(
        ILaserHardwareService service,
        List<TELVIBEXPenGroup> groups,
        TELVIBEXMarkingConfig config,
        CancellationToken ct,
        AutoTextMarkingState? autoTextState = null,
        Action<MarkOutputAttribution>? completedOutput = null)
    {
        // This is checked before any filtering, so an already-cancelled token never reaches the
        // hardware.
        ct.ThrowIfCancellationRequested();

        // Layer output policy is applied first, then object participation. If nothing is left, the
        // method returns false and the hardware service is never called.
        var executable = ObjectMarkingParticipation.FilterGroups(LayerOutputPolicy.FilterGroups(groups));
        groups = executable?.ToList();
        if (groups == null || groups.Count == 0) return false;

        // SOLROVIA output goes through the CC3D host. A failure there is recorded in the production
        // log first and then rethrown unchanged, so callers still see the exception.
        if (service is TELVIBEX.Laser.Protocol.SOLROVIA.SOLROVIALaserHardwareService)
        {
            try
            {
                // If no completion callback is passed, a non-segmented ruler output attribution is
                // started so the SOLROVIA output is still logged.
                return await RotaryCc3dOutputHost.MarkAsync(
                    groups, ct, autoTextState,
                    completedOutput ?? RotaryProductionLogRun.BeginWorkpiece().Complete,
                    null,
                    true,
                    null,
                    null);
            }
            catch (System.Exception ex) { RotaryProductionLogRun.ObserveFailure(ex); throw; }
        }

        return await service.StartProcessingMultiGroupAsync(groups, null, config, 3000, false);
    }

    /// <summary>
    /// 統一的旋轉分段刻印執行入口。
    /// 圓柱/功率尺的 ExtensionGroup 建立與 CC3D segmented frame 編碼都不在 UI；
    /// Interaction 僅負責把已排程 segment、現行 TELVIBEX config 與使用者中止
    /// 轉交到硬體 Service 邊界。
    /// </summary>
    private static async Task<bool> MarkSegmentsAsync(
        ILaserHardwareService service,
        List<SegmentedRotaryMarkSegment> segments,
        TELVIBEXMarkingConfig config,
        ExtensionAxisConfig rotaryConfig,
        CancellationToken ct,
        Action<double>? onMoveCommitted)
    {
        ct.ThrowIfCancellationRequested();

        if (service is TELVIBEX.Laser.Protocol.SOLROVIA.SOLROVIALaserHardwareService)
        {
            try
            {
                // Segmented SOLROVIA output always starts a segmented ruler attribution. Failures are
                // logged and rethrown the same way as in MarkGroupsAsync.
                return await RotaryCc3dOutputHost.MarkSegmentsAsync(
                    segments, rotaryConfig, onMoveCommitted, ct,
                    false, null,
                    RotaryProductionLogRun.BeginWorkpiece().Complete);
            }
            catch (System.Exception ex) { RotaryProductionLogRun.ObserveFailure(ex); throw; }
        }

        return await service.StartSegmentedRotaryProcessingAsync(
            segments,
            null,
            config,
            rotaryConfig,
            3000,
            ct,
            onMoveCommitted);
    }

    /// <summary>
    /// 呼叫端自己持有 body 的真實刻印實作：過濾輸出圖層、依 pen 建立群組後送出刻印。
    /// </summary>
    /// <param name="bodyProvider">提供要刻印的圖形（Body 列表）。</param>
    /// <param name="onAfterMark">刻印嘗試結束後執行的清除動作；取消時也會執行。</param>
    public static System.Func<TopoDS_Shape, CancellationToken, System.Threading.Tasks.Task<bool>> CreateRealMark(
        System.Func<System.Collections.Generic.IReadOnlyList<Core.Topology.Body>?> bodyProvider,
        System.Action? onAfterMark = null)
    {
        // The shape argument is ignored. The bodies to mark always come from bodyProvider at call
        // time.
        return async (_, ct) =>
        {
            try
            {
                var svc = LaserHardwareServiceFactory.Instance;
                // A missing service or an empty filtered body list returns false before any
                // cleanup. onAfterMark is not invoked on these paths.
                if (svc == null) return false;

                var bodies = LayerOutputPolicy.Filter(bodyProvider?.Invoke());
                if (bodies == null || bodies.Count == 0) return false;

                var groups = BuildPenGroups(bodies, out var autoTextState, out var autoRotateHatchState);
                // The state from BuildPenGroups is disposed when this block exits, including the
                // early return on no groups. Anything that commits auto-text state has to finish
                // inside this block.
                using (autoTextState)
                {
                    if (groups.Count == 0) return false;

                    bool vectorPointMode = AnyVectorPointMode(bodies);
                    var cfg = new TELVIBEXMarkingConfig { VectorPointMode = vectorPointMode };
                    // On SOLROVIA the completion callback advances auto-text and hatch state. The
                    // block below is skipped for SOLROVIA, so a successful job advances the state
                    // once, not twice.
                    var production = RotaryProductionLogRun.BeginWorkpiece();
                    bool done = await MarkGroupsAsync(
                        svc, groups, cfg, ct, autoTextState,
                        output =>
                        {
                            production.Complete(output);
                            AdvanceDynamicStateAfterSuccessfulMark(
                                autoTextState, autoRotateHatchState, true, output);
                        });
                    // Other hardware has no completion callback. The state advances here from the
                    // returned result, and only when it is true.
                    if (svc is not TELVIBEX.Laser.Protocol.SOLROVIA.SOLROVIALaserHardwareService)
                    {
                        AdvanceDynamicStateAfterSuccessfulMark(
                            autoTextState, autoRotateHatchState, done);
                    }
                    // A failing cleanup is swallowed so it cannot change the reported result.
                    try { onAfterMark?.Invoke(); } catch { }
                    // Cancellation/precision-cancel still means the SOLROVIA stop-and-drain evidence was not proven.
                    // Keep the robust stop/clear cleanup, but do not return the success gate that would advance autotext.
                    // HistoryPreflightException is deliberately rethrown: invalid Jetson history is a pre-output fault,
                    // not the normal user-cancel path that must restore the rotary workflow.
                    if (ct.IsCancellationRequested) return false;
                    return done;
                }
            }
            catch (OperationCanceledException)
            {
                // 精準取消另外由接線程式停止送出與清除；這裡不宣告本次刻印成功。
                try { onAfterMark?.Invoke(); } catch { }
                // Cancellation thrown from inside the job also runs cleanup. It is always reported
                // as false so no dynamic state moves forward.
                return false;
            }
            catch (RotaryCc3dOutputHost.HistoryPreflightException)
            {
                // This has to stay above the catch-all. The catch-all would turn the failure into
                // false and hide it from the caller.
                throw;
            }
            catch
            {
                // 傳入 void 的 Action 會把 exception 放到 returned Task，但本工作流的停止與清除仍必須完成。
                // 硬體 Service 已完成自己的取消 / 失敗 stop-drain；這裡明確返回 false 讓畫面回到旋轉相關模式。
                // 不重拋，讓旋轉工作流在 faulted Task 中保留系統回事件後的就緒狀態。
                try { onAfterMark?.Invoke(); } catch { }
                return false;
            }
        };
    }

    /// <summary>
    /// 逐條刻印路徑（item）：每次只刻一條路徑，讓 native player 只在單次導出的高階段分界處進入
    /// Pause（N+1 prepared 好後才 Pause 等 OK）。
    ///
    /// 這是 EB 刻完 S1 不能立刻切 S2 的正確 director 模式：不要把同一個 item 內的所有線收到同一個
    /// ExtensionGroup。Jetson fixture 證實 `IPG_AfterEvent = Waiting` 在 ExtensionGroup 邊界無效，
    /// 一旦 native player 收到包含 item-1 + item-2 的連續 IPG program 就會直接一起刻下去。
    /// </summary>
    /// <param name="onAfterMark">整份刻印結束後執行的清除動作；呼叫端（如 MainViewModel）可在此重置 director 狀態。</param>
    public static System.Func<RotAngleMarkItem, CancellationToken, System.Threading.Tasks.Task<bool>> CreateRealMarkForItem(
        System.Action? onAfterMark = null)
    {
#if false // repeat of ExecuteItemMarkAsLegacyAsync (RotaryMarkHelper.LegacyMarking.cs), the copy built
        void FinishAndClear()
        {
            try { onAfterMark?.Invoke(); } catch { }
        }

        return async (item, ct) =>
        {
            try
            {
                // A null item, or one with no tracks, returns false without running onAfterMark.
                if (item == null || item.Tracks == null || item.Tracks.Count == 0) return false;
                var svc = LaserHardwareServiceFactory.Instance;
                if (svc == null) return false;

                // Per-item 對照旋轉版刻劃方式「一條 item 一個 ExtensionGroup」，
                // 每個 item 必須包成獨立 direct-play segment。
                // 同一個 ExtensionGroup.Guid 自動串接（shortest path across GroupsStitchTo）會把
                // 所有線黏成一大 group，Ruby 端 `script_multigroup[0]["program"]` 只取第一條線——
                // 只刻出第一個 R1U1 路徑，整圈名稱除了第一條全部消失。
                // 切成 per-segment directory 後 `script_multigroup[i]["program"]` 各有各自的 routing —
                // Pen N 路徑均可獨立映射到對應 physical hardware layer。
                var topItem = item as IRotAngleMarkTopItem;
                // Prepared segments take priority. Only items without them fall back to marking
                // item.Group as one group.
                if (topItem?.PreparedSegments is { Count: > 0 } preparedSegments)
                {
                    bool preparedDone = await MarkSegmentsAsync(
                        svc,
                        preparedSegments.Select((segment, index) => new SegmentedRotaryMarkSegment
                        {
                            SourceIndex = segment.SourceIndex,
                            Group = segment.Group,
                            BodyIndex = index,
                            PenNumber = segment.PenNumber,
                            MarkedBandIndex = segment.MarkedBandIndex,
                            GroupedLaserOnDelayUs = MarkJobBuilder.OverrideShouldProvideLaserOnDelay(segment.PenNumber)
                                ? 0
                                : segment.GroupedLaserOnDelayUs,
                            LaserOnLagUs = MarkJobBuilder.OverrideShouldProvideLaserOnDelay(segment.PenNumber)
                                ? 0
                                : segment.LaserOnLagUs
                        }).ToList(),
                        new TELVIBEXMarkingConfig(),
                        topItem.Config,
                        ct,
                        delta => topItem.NotifyMoveCommitted(topItem.Bottom + delta));
                    try { onAfterMark?.Invoke(); } catch { }
                    return preparedDone;
                }

                bool done = await MarkGroupsAsync(svc, new List<TELVIBEXPenGroup> { item.Group }, new TELVIBEXMarkingConfig(), ct);
                try { onAfterMark?.Invoke(); } catch { }
                return done;
            }
            catch
            {
                // Any exception, including cancellation, runs cleanup and reports false. Nothing
                // is rethrown to the caller.
                FinishAndClear();
                return false;
            }
        };
#else
        return (item, ct) => ExecuteItemMarkAsLegacyAsync(null!, item, ct, onAfterMark);
#endif
    }

    /// <summary>
    /// 供功率尺 / PULSE 分段刻盤使用的直接段回呼。
    /// - item 必須攜帶 <see cref="SupRulerSegmentBatchItem.Segments"/>；
    /// - EB fixed-energy 與 Eagle exposure-tuple 都 fail-closed，保留外部 PLT5 執行責任；
    /// - 只有 SOLROVIA 經由 CC3D 直接段方法完成 Start/Commit/Wait。
    /// </summary>
    public static System.Func<IReadOnlyList<SupRulerSegmentBatchItem>, CancellationToken, Task<bool>>
        CreateRealMarkSegmentBatchForPowerRuler(
            Func<Body?>? paramBodyProvider,
            ExtensionAxisConfig rotaryConfig,
            Action? onAfterMark = null,
            Action<double>? onMoveCommitted = null,
            Func<bool>? cylindricalProjectionEnabled = null)
    {
#if false // repeat of MarkSegmentBatchAsLegacyAsync (RotaryMarkHelper.LegacyMarking.cs), the copy built
        return async (items, ct) =>
        {
            try
            {
                var svc = LaserHardwareServiceFactory.Instance;
                if (svc == null) return false;

                TELVIBEX.Core.Topology.Model? docModel = TELVIBEX.Core.CoreContext.Current?.Document;
                PenConfigCollection? pens = docModel?.Pens;
                Body? firstParamBody = paramBodyProvider?.Invoke();
                // FPK 吐出的 segs item 自己已組好同 pen 同設定的 PushCut body；
                // 與一般刻號碼的 MarkJobBuilder 各 body 一致，直接合併成單一 ExtensionGroup。
                // 刻印參數一律來自該 PushCut body（由來源圓/線啟發式還原的
                // pen/功率/速度/頻率/脈寬），一條 segs item 一個 pen/參數組合。
                var multiSegs = items.Where(i => i.Segments is { Count: > 0 }).ToList();

                // Only items that carry segments take this branch. Items without segments
                // contribute nothing here.
                if (multiSegs.Count > 0)
                {
                    var penGroups = new List<TELVIBEXPenGroup>();
                    foreach (var item in multiSegs)
                    {
                        var sharedSegs = item.Segments!;

                        // 取 body：直接用 item 已儲存的 body；讀不到（舊 item / 無法解析）
                        // 才退回用 FPK BondLabel 從文件找 body（不依符號類型盲列舉），
                        // 最後才退顯式 paramBody。
                        var priB = item.PrimaryBody;
                        // The secondary body is only considered together with a primary one. The
                        // FPK lookup by bond label runs only when there is no primary body.
                        var secB = priB != null ? item.SecondaryBody : null;
                        var fpkBody = priB != null ? null : ResolveFpkBody(item.FpkBondLabel, docModel);
                        // Mark parameters come from this body, in the order FPK, primary, then the
                        // provider's body. The synthetic body built below only decides whether a
                        // group is made and which pen it falls back to.
                        var bodyForPen = fpkBody ?? priB ?? firstParamBody;
                        Body? syntheticBody = null;

                        if (priB != null)
                        {
                            // The primary body is cloned or combined into a new body, so clearing
                            // HasFilledArea does not change the body stored on the item.
                            syntheticBody = secB == null
                                ? priB.Clone()
                                : MarkJobBuilder.CombineBodiesOnOneLayer(priB, secB);
                            syntheticBody.HasFilledArea = false;
                        }
                        else if (fpkBody != null)
                        {
                            syntheticBody = fpkBody.Clone();
                            syntheticBody.HasFilledArea = false;
                        }
                        // 取不到 body 的 slot 若不合併進刻印群組會變「白刻」——
                        // 其 VectorWeld / IPG quiet / cavity 新命令容量會變得行為超出 EB 文檔；
                        // 因此不自行合成功能驗證刻印 (blank 與 cavity 皆已守衛)。
                        // 與媒材二值化工作流共用「同座標多符號 → 最深一個（帽緣)」代表色 body。
                        if (syntheticBody == null
                            && SurroundingCutElementBodyBuilder.TryBuildFromSharedPoints(sharedSegs, out var sharedCutBody)
                            && sharedCutBody != null)
                        {
                            syntheticBody = sharedCutBody;
                        }
                        if (syntheticBody != null)
                        {
                            syntheticBody.HasFilledArea = false;
                            // Pen choice order: an explicit pen number above 0; otherwise the
                            // dominant pen across the shared segments, then the synthetic body's
                            // pen, then pen 1. With no document pens, pen stays null.
                            var pen = item.PenNumber > 0
                                ? pens?.GetPen(item.PenNumber)
                                : SurroundingCutElementBodyBuilder.SelectDominantFairMarkPenNumberAcrossSharedSegments(sharedSegs, pens)
                                  ?? pens?.GetPen(syntheticBody.PenNumber)
                                  ?? pens?.GetPen(1);

                            // 每條 FPK/shared-seg 必須走獨立 NO_MARK segment（新候補路徑）；
                            // 保留舊 item.Segments 合併 path 以確保過渡期 safe。
                            var single = new TELVIBEXPenGroup
                            {
                                Guid = Guid.NewGuid(),
                                Parameters = RotaryMarkParameterResolver.Resolve(bodyForPen, pen),
                                Attributes = RotaryMarkParameterResolver.ResolveAttributes(
                                    bodyForPen, pen, LaserDeviceState.CurrentType),
                                Tracks = RotaryMarkParameterResolver.GenerateTracks(bodyForPen, pen),
                            };
                            penGroups.Add(single);
                            continue;
                        }

                        // An item for which no body could be built adds no group and is skipped
                        // silently.
                        continue; // No-mark segment with no building body—skip (safe).
                    }

                    // If no item produced a group, cleanup runs and false is returned without
                    // contacting the hardware.
                    if (penGroups.Count == 0)
                    {
                        try { onAfterMark?.Invoke(); } catch { }
                        return false;
                    }

                    var multiCfg = new TELVIBEXMarkingConfig()
                    {
                        VectorPointMode = items.Any(i => i.VectorPointMode)
                    };
                    var multiSeg = new List<SegmentedRotaryMarkSegment>();
                    // BodyIndex is the index in the full items list, so items without segments
                    // leave gaps. For example, items [no segments, segments] give the second one
                    // BodyIndex 1.
                    for (int i = 0; i < items.Count; i++)
                    {
                        var item = items[i];
                        double segDelta = 0d;
                        if (item.Segments is { Count: > 0 })
                        {
                            multiSeg.Add(new SegmentedRotaryMarkSegment
                            {
                                BodyIndex = i,
                                PenNumber = item.PenNumber,
                                Segments = item.Segments,
                                OnMoveCommitted = delta => segDelta = delta
                            });
                        }
                    }
                    // EB 定輸出/定能量 fixed-laser-power 參數族不能由 TELVIBEX emitter
                    // 直接假設 Jetson V3 dyn24 開/關語意；亦不放行 Eagle level-5。
                    // 缺足夠驗證就完全 fail-closed，由 PLT5 外部路徑執行。
                    if (multiSeg.Count > 0 && !MarkJobBuilder.ValidateRawRotaryModeledParameters(
                            multiSeg.Select(s => new TELVIBEX.Laser.Protocol.SOLROVIA.LaserMarkGroup(
                                    s.Segments ?? new List<TELVIBEX.Laser.Protocol.SOLROVIA.SOLROVIATrack>(),
                                    Array.Empty<TELVIBEX.Laser.Protocol.SOLROVIA.LaserJogPoint>(),
                                    s.Parameters,
                                    s.Attributes)
                                { RotaryMoveAfterMaterialMarks = s.RotaryMoveAfterMaterialMarks }).ToList(),
                            FindRuler: false).success)
                    {
                        // If validation fails, nothing is sent to the hardware. Cleanup still runs
                        // and the result is false.
                        try { onAfterMark?.Invoke(); } catch { }
                        return false;
                    }

                    // Both multiSeg and multiSegs are built with the same "has segments" filter,
                    // so inside this branch multiSeg is never empty and the segmented call is the
                    // one made.
                    bool multiOk = multiSeg.Count > 0
                        ? await MarkSegmentsAsync(svc, multiSeg, multiCfg, rotaryConfig, ct, onMoveCommitted)
                        : await MarkGroupsAsync(svc, penGroups, multiCfg, ct);
                    try { onAfterMark?.Invoke(); } catch { }
                    return multiOk;
                }

                {
                // 單一舊 item 路徑；續用 default body（向後兼容 PLT5/RULTMP）。
                var firstBody = firstParamBody;
                // This is the first item's PenIndex, or 0 when the batch is empty. Pen 0 falls
                // back to the parameter body's pen number.
                int penNum = items.Select(i => i.PenIndex).ToList().Count > 0 ? items[0].PenIndex : 0;
                var pen = penNum > 0
                    ? pens?.GetPen(penNum)
                    : (firstBody != null ? pens?.GetPen(firstBody.PenNumber) : null);

                var segs = items.Where(i => i.Segments != null && i.Segments.Count > 0).ToList();
                if (segs.Count > 0)
                {
                    // body-init 路徑也要用 ResolvePenIndex（FPK pen/state/text 或 device 預設），
                    // 不能用 hard-coded item.PenIndex。
                    int fillPen = segs.Count > 0
                        ? ResolvePenIndex(segs[0])
                        : (firstBody?.PenNumber ?? 1);
                    var fillBody = firstBody ?? new Body
                    {
                        PenNumber = fillPen,
                        HasFilledArea = false,
                    };
                    var penGroup = new TELVIBEXPenGroup
                    {
                        Guid = Guid.NewGuid(),
                        Parameters = RotaryMarkParameterResolver.Resolve(fillBody, pen),
                        Attributes = RotaryMarkParameterResolver.ResolveAttributes(
                            fillBody, pen, LaserDeviceState.CurrentType),
                    };
                    int segDelta = 0;
                    // body-init 分段路徑的冷卻 settle 須與 ring 取線/投影幾何一致。
                    segs[0].Geometry ??= new RotaryWorkGeometry
                    {
                        Bottom = segs[0].Bottom,
                        WorkDiameter = rotaryConfig.WorkDiameter,
                        UnitLengthPerPulse = rotaryConfig.UnitLengthPerPulse,
                        UnitAnglePerPulse = rotaryConfig.UnitAnglePerPulse,
                        GeometryModelVersion = BaselineDocumentFormat.CurrentRotaryGeometryRelation
                    };
                    RotaryWorkAreaDirtyDelayHandoff? bodyParamDirty = null;
                    var axisCfgBody = new RotaryMarkGeometry.RotaryAxisConfig
                    {
                        WorkDiameter = rotaryConfig.WorkDiameter,
                        UnitLengthPerPulse = rotaryConfig.UnitLengthPerPulse,
                        UnitAnglePerPulse = rotaryConfig.UnitAnglePerPulse,
                        Bottom = segs[0].Bottom,
                        ObjectCenter = Core.ExtensionAxis.RotaryRingTrackGeometry.ObjectCenterFor(
                            rotaryConfig, pen, parameterBody: null, supplementalBody: null),
                        WorkArea = firstBody,
                    };
                    foreach (var item in segs)
                    {
                        if (item.Segments is not { Count: > 0 } preparedSegments) continue;
                        var projectedSegments = new List<Core.Topology.Edge>(preparedSegments.Count);
                        foreach (var segment in preparedSegments)
                        {
                            if (RotaryMarkSegmentGeometry.TryProjectSegment(
                                    axisCfgBody, pen?.Power,
                                    pen?.PenNumber ?? 0,
                                    segment.MarkedBandIndex,
                                    out var projected,
                                    batchIndex: 0,
                                    sourceIndex: segment.SourceIndex) &&
                                projected != null)
                            {
                                projectedSegments.Add(RotaryWorkGeometry.ApplyProjectedMarkToKeepoutWidth(
                                    projected.Clone(),
                                    segment,
                                    item.KeepoutOuterWidth));
                            }
                        }
                        var projectedTracks = new List<List<Core.Geometry.Pnt>>();
                        foreach (var projectedSegment in projectedSegments)
                        {
                            var points = RotaryMarkGeometry.EdgeToPoints(projectedSegment);
                            if (points.Count >= 2) projectedTracks.Add(points);
                        }
                        double cappedSettle;
                        // A keepout width of 1e-9 or less counts as unset, so the value from the
                        // item's geometry is used, then 0.
                        double effectiveKeepout = item.KeepoutOuterWidth > 1e-9
                            ? item.KeepoutOuterWidth
                            : item.Geometry?.EffectiveKeepoutOuterWidthMm() ?? 0d;
                        // Diameter and bottom come from the item's own geometry when it has one,
                        // otherwise from the rotary config and axis config.
                        double effectiveDiameter = item.Geometry?.WorkDiameter ?? rotaryConfig.WorkDiameter;
                        double effectiveBottom = item.Geometry?.Bottom ?? axisCfgBody.Bottom;
                        if (TryProjectedRingSettleSec(
                            item.FincDeger, item.PrimaryBody,
                            effectiveDiameter, effectiveKeepout,
                            rotaryConfig.UnitLengthPerPulse, penNum,
                            out cappedSettle) && cappedSettle > 0d &&
                            Core.ExtensionAxis.RotaryRingTrackGeometry.TryComputeTextObjectSpan( 
                                projectedTracks, effectiveDiameter, effectiveKeepout,
                                ringCenter: effectiveBottom + effectiveDiameter / 2,
                                out var projectedSpan))
                        {
                            segDelta = Core.ExtensionAxis.RotaryRingTrackGeometry
                                .RotatePulseBeforeLead(
                                    projectedSpan.RotatePulseSpan, projectedSpan.SettleLeadPulse,
                                    effectiveDiameter, rotaryConfig.UnitLengthPerPulse,
                                    effectiveBottom - rotaryConfig.AxisCenterY,
                                    cappedSettle).DeltaPulse;
                            axisCfgBody = axisCfgBody with { ObjectCenter = projectedSpan.ObjectCenter };
                            // EB 的這個訊號是等待物台完成、不是拖延推移物台。
                            // Metal keepout cannot be compressed/resolidified by the coordinate transform;
                            // once its gap is projected into the change-head segment list above, the
                            // keepout side keeps its canonical SOLROVIA dot-hopping dwell.
                            double effectiveWorkArea = item.Geometry?.WorkArea
                                ?? item.Geometry?.WorkAreaDiameterMm() ?? 0d;
                            PenParameters keepoutPen = penGroup.Parameters with
                            {
                                SpeedMmPerS = effectiveWorkArea,
                                LaserOnLagUs = (int)System.Math.Round(effectiveWorkArea),
                                GroupedLaserOnDelayUs = 0
                            };
                            foreach (var projectedSegment in projectedSegments)
                            {
                                foreach (var point in RotaryMarkGeometry.EdgeToPoints(projectedSegment))
                                {
                                    penGroup.Tracks.Add(new LaserTrack(new[]
                                    {
                                        new Pnt(point.X, point.Y, point.Z),
                                        new Pnt(point.X, point.Y, point.Z)
                                    }, keepoutPen));
                                }
                            }
                            // EB 的 90° metadata 與 keepout 都已映射到 SOLROVIA 全局 T RING 域；徑向常數在
                            // PrepareRotaryJobStartAsync 讀取 MainWindow 的同一個 z[0]。此處仍由 SOLROVIA 包裝
                            // 構建唯一且正確的 ObjectCenter，但不把它誤宣示為第二個 center race 權威。
                        }
                        else if (effectiveKeepout > 1e-9)
                        {
                            RotaryMarkGeometry.AppendKeepoutDotHoppingPenOutsidePlacedGeometry(
                                penGroup.Tracks,
                                preparedSegments,
                                keepoutPen: null,
                                axisCfgBody,
                                pen?.Power,
                                pen?.PenNumber ?? 0,
                                0d,
                                false,
                                effectiveKeepout);
                        }
                        // Body-init / !WriteFirstRange 是最後一次借位分支，
                        // 只能消耗 ring 主線；已獨立加入整環能量的 keepout 不能三重累加。
                        foreach (var fillTrack in FillAreaTrackGenerator.Generate(
                            item.FincDeger,
                            item.PrimaryBody,
                            item.DoAreaFilling,
                            effectiveBottom,
                            effectiveDiameter,
                            cylindricalStyleCommandProbe: true,
                            borrowFromExistingRingTracks: true,
                            existingRingTracks: projectedTracks,
                            keepoutOuterWidth: 0d,
                            unitLengthPerPulse: rotaryConfig.DivisionCount > 1
                                ? rotaryConfig.UnitLengthPerPulse : 0d))
                        {
                            penGroup.Tracks.Add(new LaserTrack(new[]
                                {
                                    new Pnt(fillTrack.X, fillTrack.Y, fillTrack.Z),
                                    new Pnt(fillTrack.X, fillTrack.Y, fillTrack.Z)
                                }, penGroup.Parameters));
                        }
                        if (bodyParamDirty == null
                            && Core.ExtensionAxis.RotaryRingTrackGeometry
                                .TryCreateSettleDirtyDelayHandoff(
                                    item.FincDeger,
                                    effectiveDiameter, rotaryConfig.UnitLengthPerPulse,
                                    item.KeepoutOuterWidth,
                                    effectiveBottom,
                                    Core.ExtensionAxis.RotaryRingTrackGeometry.ObjectCenterFor(
                                        rotaryConfig, pen, item.PrimaryBody, item.SecondaryBody),
                                    penNum, IndexedEngravingCommandCompilers.SinglePulseTimeBase.AutoDetect,
                                    out bodyParamDirty))
                        {
                            // settle 已由 rotaryConfig 的圓彎投影幾何導出，與分段刻劃同一啟發式。
                        }

                        // SOLROVIA body-init 也由統一的硬體宿主編碼，不在 UI 端重新呼叫
                        // 舊的跳過閱讀器 / 單群組推移組譯器。
                        // withRotaryMove 會重新佈局舊式命令；partner MainViewModel 的 body-init
                        // 呼叫端原本只能 defensively 處理 StartMarking 例外。SOLROVIA 的此兩個入口現在使用
                        // 同一個封裝好的多群組組譯器而不丟失推移；一般 body-init 執行完全相同，
                        // 無需 XDTool 端額外 fallback 或碼 46。
                            bool _stripOk = await MarkGroupsAsync(svc, new List<TELVIBEXPenGroup> { penGroup },
                                new TELVIBEXMarkingConfig(), ct);
                        try
                        {
                            if (onMoveCommitted != null && Math.Abs(segDelta) > 1e-9)
                                onMoveCommitted(item.Bottom + segDelta);
                        }
                        catch { }
                        AdvanceDynamicStateAfterSuccessfulMark(
                            item.AutoTextState, item.AutoRotateHatchState, _stripOk);
                        try { onAfterMark?.Invoke(); } catch { }
                        return _stripOk;
                    }
                }
                }

                // Reached when the batch has no items with segments. The result is false and
                // onAfterMark is not run.
                return false;
            }
            catch
            {
                // Any exception, including cancellation, runs cleanup and reports false.
                try { onAfterMark?.Invoke(); } catch { }
                return false;
            }
        };
#else
        return (items, ct) => MarkSegmentBatchAsLegacyAsync(
            paramBodyProvider, rotaryConfig, cylindricalProjectionEnabled, onMoveCommitted, items, ct, onAfterMark);
#endif
    }

    /// <summary>
    /// 功率尺逐路徑（item）刻印回呼。
    /// 功率尺/PULSE 的非圓柱旋轉尺刻劃由 SOLROVIA 硬體包裝編碼 path 段。
    /// </summary>
    /// <param name="onAfterMark">整份刻印結束後執行的清除動作（同 <see cref="CreateRealMark"/>）。</param>
    public static System.Func<RotAngleMarkItem, CancellationToken, System.Threading.Tasks.Task<bool>>
        CreateRealMarkForItemTracks(Action? onAfterMark = null, ExtensionAxisConfig? cylindricalConfig = null)
    {
#if false // repeat of ExecuteItemMarkAsLegacyAsync (RotaryMarkHelper.LegacyMarking.cs), the copy built
        return async (item, ct) =>
        {
            // Without a stem info provider the history id is -1. The plan path then ends in
            // ".h-1.all"; history 7 gives "frame.hex.no_mark_list_v2.h7.all".
            int cyMarkHistoryId = RotaryStemInfoProvider.Current?.CurrentMarkHistoryId ?? -1;
            string cyPlanPath = $"frame.hex.no_mark_list_v2.h{cyMarkHistoryId}.all";
            try
            {
                // Early failures are still reported through WithPlanBoundary with the same plan
                // path, so every exit goes through it.
                if (item.Tracks == null || item.Tracks.Count == 0)
                    return WithPlanBoundary(false, cyPlanPath, 0, item.Source, item.OriginalSource);
                var svc = LaserHardwareServiceFactory.Instance;
                if (svc == null)
                    return WithPlanBoundary(false, cyPlanPath, 0, item.Source, item.OriginalSource);

                // Each call sends one new extension group with a fresh Guid. It reuses the item's
                // group parameters and attributes but takes the tracks from item.Tracks.
                var svcGroups = new List<TELVIBEXPenGroup>
                {
                    new TELVIBEXPenGroup
                    {
                        Guid = Guid.NewGuid(),
                        Parameters = item.Group.Parameters,
                        Attributes = item.Group.Attributes,
                        Tracks = item.Tracks,
                        IsExtension = true
                    }
                };

                bool done = await MarkGroupsAsync(svc, svcGroups, new TELVIBEXMarkingConfig(), ct);
                try { onAfterMark?.Invoke(); } catch { }
                return WithPlanBoundary(done, cyPlanPath, 0, item.Source, item.OriginalSource);
            }
            catch
            {
                try { onAfterMark?.Invoke(); } catch { }
            }
            // An exception runs cleanup and reports false through WithPlanBoundary.
            return WithPlanBoundary(false, cyPlanPath, 0, item?.Source, item?.OriginalSource);
        };
#else
        return (item, ct) => ExecuteItemMarkAsLegacyAsync(cylindricalConfig!, item, ct, onAfterMark);
#endif
    }

    /// <summary>
    /// 功率尺 / PULSE 批次刻印回呼：取得全部 item，依 pen 分組後每條 item 一個 ExtensionGroup 一次送出。
    /// </summary>
    public static System.Func<TopoDS_Shape, CancellationToken, System.Threading.Tasks.Task<bool>>
        CreateRealMarkForItemTrackBatch(
            Func<IReadOnlyList<RotAngleMarkItem>>? itemProvider,
            Action? onAfterMark = null,
            ExtensionAxisConfig? cylindricalConfig = null)
    {
#if false // repeat of ExecuteDiscreteRotaryMarkAsLegacyAsync (RotaryMarkHelper.LegacyMarking.cs), the copy built
        return async (_, ct) =>
        {
            try
            {
                // The provider is read once and copied, so later changes to its list do not affect
                // this batch.
                List<RotAngleMarkItem>? allItems = itemProvider?.Invoke()?.ToList();
                if (allItems == null || allItems.Count == 0)
                {
                    try { onAfterMark?.Invoke(); } catch { }
                    return false;
                }
                var svc = LaserHardwareServiceFactory.Instance;
                if (svc == null)
                {
                    try { onAfterMark?.Invoke(); } catch { }
                    return false;
                }

                // 1) 為同 pen 的所有 item 分組。
                var grouped = new System.Collections.Generic.Dictionary<int, List<RotAngleMarkItem>>();
                foreach (var it in allItems)
                {
                    // An item with no positive pen index is filed under its first track's pen
                    // number. If that is also missing, it is filed under its own index value,
                    // which is 0 or negative.
                    int pen = it.PenIndex;
                    System.Collections.Generic.List<TELVIBEX.Core.Laser.LaserTrack>? tr = it.Tracks;
                    if (pen <= 0 && tr != null && tr.Count > 0 && tr[0].LaserPenConfig != null)
                    {
                        // 直接用 item 已存的 PenNumber（BuildPenGroupsSegmented 已寫入）。
                        pen = tr[0].LaserPenConfig!.PenNumber;
                    }
                    if (!grouped.TryGetValue(pen, out var list))
                    {
                        list = new List<RotAngleMarkItem>();
                        grouped[pen] = list;
                    }
                    list.Add(it);
                }

                // 2) 每條 item 一個 ExtensionGroup，整批一次送出。
                var svcGroups = new List<TELVIBEXPenGroup>();
                // Groups go out in Dictionary enumeration order across pens. Within one pen, items
                // keep their input order.
                foreach (var grp in grouped)
                {
                    foreach (var it in grp.Value)
                    {
                        var tracks = it.Tracks;
                        // Items with no tracks are dropped. If every item is dropped, cleanup runs
                        // and false is returned.
                        if (tracks == null || tracks.Count == 0) continue;
                        svcGroups.Add(new TELVIBEXPenGroup
                        {
                            Guid = Guid.NewGuid(),
                            Parameters = it.Group.Parameters,
                            Attributes = it.Group.Attributes,
                            Tracks = tracks,
                            IsExtension = true
                        });
                    }
                }

                if (svcGroups.Count == 0)
                {
                    try { onAfterMark?.Invoke(); } catch { }
                    return false;
                }

                // Every item's group goes out in one call, so the job succeeds or fails as a
                // whole.
                bool done = await MarkGroupsAsync(svc, svcGroups, new TELVIBEXMarkingConfig(), ct);
                try { onAfterMark?.Invoke(); } catch { }
                return done;
            }
            catch
            {
                try { onAfterMark?.Invoke(); } catch { }
            }
            return false;
        };
#else
        return (_, ct) => ExecuteDiscreteRotaryMarkAsLegacyAsync(cylindricalConfig!, itemProvider, ct, onAfterMark);
#endif
    }

    /// <summary>
    /// 圖形輪廓按旋轉刻印的回呼：刻印時取圖形的軌跡作為一段送出，參數取自參數 body 的筆。
    /// </summary>
    public static System.Func<TopoDS_Shape, CancellationToken, Task<bool>> CreateRealMarkForShape(
        Func<Body?>? paramBodyProvider,
        Action? onAfterMark,
        ExtensionAxisConfig config,
        Func<bool>? cylindricalProjectionEnabled)
        => (shape, ct) => ExecuteRotaryShapeMarkAsLegacyAsync(
            config, paramBodyProvider, cylindricalProjectionEnabled, shape, ct, onAfterMark);

    private static void ApplyCylindricalProjectionIfConfigured(
        IReadOnlyList<LaserTrack> tracks,
        ExtensionAxisConfig? config,
        bool enabled = true)
    {
        // Projection is skipped when it is disabled, when there is no config, or when the config
        // is not a rotary axis.
        if (!enabled || config == null || !config.IsRotaryAxis) return;
        RotaryCylindricalProjection.ApplyInPlace(tracks, config.WorkDiameter, 0.002);
    }

    /// <summary>
    /// Marks prepared tracks one group per track. When a cylindrical configuration is given, the
    /// tracks are projected onto the cylinder first and each group rotates after its material marks.
    /// On success, each marked segment is recorded for the production log.
    /// </summary>
    public static
    System.Func<IReadOnlyList<LaserTrack>, CancellationToken, Task<bool>>
        CreateRealMarkForTracks(Func<Body?>? paramBodyProvider, Action? onAfterMark = null,
            ExtensionAxisConfig? cylindricalConfig = null, Func<bool>? cylindricalProjectionEnabled = null)
    {
#if false // the same run written against the old track and pen-group model (per-track pen configs and attributes, rotary move pulses, ruler output log); the copy built is ExecuteRotaryTrackMarkAsLegacyAsync (RotaryMarkHelper.LegacyMarking.cs)
        return async (tracks, ct) =>
        {
            try
            {
                var svc = LaserHardwareServiceFactory.Instance;
                if (svc == null) return false;

                TELVIBEX.Core.Topology.Model? docModel = TELVIBEX.Core.CoreContext.Current?.Document;
                PenConfigCollection? pens = docModel?.Pens;
                Body? firstParamBody = paramBodyProvider?.Invoke();
                int mainMoveDeltaPulse = 0;

                // A null enabled predicate means projection is on whenever a rotary config is
                // given.
                ApplyCylindricalProjectionIfConfigured(tracks, cylindricalConfig,
                    cylindricalProjectionEnabled is null || cylindricalProjectionEnabled());

                var penGroups = new List<TELVIBEXPenGroup>();
                foreach (var track in tracks)
                {
                    // Tracks with fewer than two points cannot form a path and get no group.
                    if (track?.Points == null || track.Points.Count < 2) continue;

                    // Each track gets its own group with a fresh Guid. Parameters come from the
                    // track's pen config, falling back to the parameter body's pen config.
                    var group = new TELVIBEXPenGroup
                    {
                        Guid = Guid.NewGuid(),
                        Parameters = track.LaserPenConfig?.ToPenParameters() ?? firstParamBody?.PenConfig?.ToPenParameters(),
                        // 旋轉/圓柱折射投影不得落到一般刻字 / pause 等路徑：
                        // 每條 track 各自取 body：track 屬於 letter tuple A（primary） → 用 primary，
                        // 屬於 tuple B（supplemental） → 用 secondary；同層重疊補刻 (item.SecondaryBody)
                        // 與 primary 不同色/不同 A.I. 值時才有意義，否則會變成「primary 顏色覆蓋 supplemental
                        // 區域」的假象。
                        Attributes = (track.AttributeLabel == ExtensionLaserAttributes.NoMark
                                      || track.AttributeLabel == ExtensionLaserAttributes.NoMarkBelowCutEdge)
                            ? RotaryMarkParameterResolver.ResolveAttributes(track.MarkingSourceBody ?? firstParamBody!,
                                track.LaserPenConfig ?? (track.MarkingSourceBody ?? firstParamBody).PenConfig!, LaserDeviceState.CurrentType, track.RotaryAttributeInterval)
                            : null,
                        Tracks = new List<LaserTrack> { track }
                    };

                    penGroups.Add(group);

                }

                if (penGroups.Count > 0)
                {
                    // Simulation mode, or no config, gives zero tracked revolutions to the pitch
                    // calculation.
                    double rulerTrackedRevolutions = cylindricalConfig is { SimulationMode: false }
                        ? cylindricalConfig.TrackedRevolutions
                        : 0d;
                    foreach (var g in penGroups)
                    {
                        // Every group gets the same move pulses from the config, or from a default
                        // config when none is given. Each group rotates only after its material
                        // marks.
                        g.RotaryMovePulses = DivisionPitchMath.Resolve(cylindricalConfig ?? new ExtensionAxisConfig()).ExactMovePulses(rulerTrackedRevolutions);
                        g.RotaryMoveAfterMaterialMarks = true;
                    }
                }

                if (penGroups.Count == 0)
                {
                    try { onAfterMark?.Invoke(); } catch { }
                    return false;
                }

                // This path always marks in vector point mode, whatever the pens say.
                var cfg = new TELVIBEXMarkingConfig() { VectorPointMode = true };
                bool multiOk = await MarkGroupsAsync(svc, penGroups, cfg, ct);
                try
                {
                    if (multiOk)
                    {
                        RotaryProductionLogRun.RecordSuccessfulMainMove(
                            typeof(SupRulerTrack), mainMoveDeltaPulse);
                        // The recorded source is the list entry at WorkPieceCommandId when that
                        // index is inside the shape's segment list; otherwise it is the whole
                        // shape. Tracks with no source are not logged.
                        var records = penGroups
                            .SelectMany((group, penOrdinal) => group.Tracks.Select(track => new
                            {
                                Track = track,
                                Source = track.WorkPieceCommandId is int id
                                    && track.MarkingSourceBody?.Shape is ShapeSegList list && id >= 0 && id < list.Count
                                    ? list[id]
                                    : track.MarkingSourceBody?.Shape,
                                track.RemainingMaterialMarkPulseDelta,
                                track.MarkedBandIndex,
                                PenLabel = track.AttributeLabel,
                                PenNumber = group.Parameters?.PenNo ??
                                    track.LaserPenConfig?.PenNumber ?? track.MarkingSourceBody?.PenNumber ?? 0
                            }))
                            .Where(record => record.Source != null)
                            .Select(record => new SupRulerPerSegmentResult(
                                record.PenLabel,
                                record.PenNumber,
                                record.Source!.Guid,
                                record.RemainingMaterialMarkPulseDelta ?? 0,
                                record.MarkedBandIndex))
                            .ToArray();
                        // The attribution carries the number of groups sent, and its Results are
                        // replaced with the per-segment records collected above.
                        RotaryProductionLogRun.BeginRulerOutput(onFinished: attribution =>
                            RotaryProductionLogRun.RecordAttribution(attribution with { Results = records }))?.Invoke(
                                new MarkOutputAttribution(svcGroups: penGroups.Count));
                    }
                    else
                    {
                        // On failure the log session is closed without recording results.
                        RotaryProductionLogRun.CloseSession();
                    }
                }
                catch { }
                try { onAfterMark?.Invoke(); } catch { }
                return multiOk;
            }
            catch
            {
                try { RotaryProductionLogRun.CloseSession(); } catch { }
                try { onAfterMark?.Invoke(); } catch { }
            }
            return false;
        };
#else
        return (tracks, ct) => ExecuteRotaryTrackMarkAsLegacyAsync(
            cylindricalConfig!, paramBodyProvider, cylindricalProjectionEnabled, tracks, ct, onAfterMark);
#endif
    }

    private static List<TELVIBEXPenGroup> BuildPenGroups(
        IReadOnlyList<Body> bodies,
        out AutoTextMarkingState autoTextState,
        out AutoRotateHatchMarkingState autoRotateHatchState)
    {
        var docModel = TELVIBEX.Core.CoreContext.Current?.Document;
        var pens = docModel?.Pens;
        autoTextState = new AutoTextMarkingState();
        autoRotateHatchState = new AutoRotateHatchMarkingState();
        // The builder takes ownership of the new state only when it returns; if it throws, the
        // state is disposed here and the exception is rethrown. On success the caller owns it and
        // disposes it.
        AutoTextMarkingState? ownedAutoTextState = autoTextState;
        try
        {
            return MarkJobBuilder.BuildPenGroups(bodies, pens, LaserDeviceState.CurrentType,
                double.PositiveInfinity, 0d, MarkJobBuilder.PreserveBodyOrderForExternalMarkingEntries(), false,
                autoTextState,
                // Rotary preparation is the single automatic-style owner for text and diagonal strokes.
                true,
                autoRotateHatchState, true);
        }
        catch
        {
            ownedAutoTextState.Dispose();
            throw;
        }
    }

    private static void AdvanceDynamicStateAfterSuccessfulMark(
        AutoTextMarkingState autoTextState,
        AutoRotateHatchMarkingState autoRotateHatchState,
        bool ok,
        MarkOutputAttribution? output = null)
    {
        // Nothing is committed on failure, so auto-text and hatch previews stay at their current
        // values for the next attempt.
        if (!ok) return;
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        Action finishAttempt = () =>
        {
            // The production log records the output where the workpiece is completed (the caller's
            // completion callback); here only the auto-text and hatch state advance.
            if (output != null)
            {
                autoTextState.AdvanceAfterSuccessfulMark(output);
                autoRotateHatchState.AdvanceAfterSuccessfulMark(output);
            }
            else
            {
                autoTextState.AdvanceAfterSuccessfulMark();
                autoRotateHatchState.AdvanceAfterSuccessfulMark();
            }
        };
        // The commit runs on the UI thread. Invoke blocks, so the commit has finished before this
        // method returns. With no WPF application (dispatcher is null) or when already on that
        // thread, it runs inline.
        if (dispatcher == null || dispatcher.CheckAccess()) finishAttempt();
        else dispatcher.Invoke(finishAttempt);
    }

    /// <summary>
    /// 提取刻印參數 tuple（功率% / 速度mm/s / 頻率Hz / 脈寬μs）— 統一旋轉工作流共用。
    /// pen 非 null → 套該 pen 的參數；否則退 body 圖形的雕刻設定，再退預設值；
    /// 物件個別覆寫的欄位最後套用。
    /// </summary>
    private static (double powerPercent, double speed, double frequencyHz, double? pulseWidthUs) ExtractParams(
        Body firstBody, PenConfig? pen)
        => ExtractParams(firstBody?.Shape, pen);

    private static (double powerPercent, double speed, double frequencyHz, double? pulseWidthUs) ExtractParams(
        TELVIBEX.Core.Shapes.Shape? sourceShape, PenConfig? pen)
    {
        var eng = (sourceShape as IEngravable)?.Engraving;
        // Defaults are power 50, speed 2000 and frequency 20. Frequency is multiplied by 1000, so
        // 20 becomes 20000 Hz. Pulse width stays null when neither the pen nor the engraving sets
        // it.
        var parameters = (pen?.Power ?? eng?.Power ?? 50,
                          pen?.Speed ?? eng?.Speed ?? 2000,
                          (pen?.Frequency ?? eng?.Frequency ?? 20) * 1000.0,
                          (double?)(pen?.PulseWidth ?? eng?.PulseWidth));
        var overrides = ObjectProcessParameterResolver.GetOverrides(sourceShape);
        // With no per-object overrides, the pen or engraving values are returned unchanged.
        if (overrides == ObjectProcessField.None) return parameters;
        var resolved = ObjectProcessParameterResolver.Resolve(
            sourceShape, pen, TELVIBEX.Core.Laser.LaserDeviceState.CurrentType, true);
        // Each override flag replaces only its own field. Fields without a flag keep the pen or
        // engraving value.
        return ((overrides & ObjectProcessField.Power) != 0 ? resolved.PowerPercent : parameters.Item1,
                (overrides & ObjectProcessField.Speed) != 0 ? resolved.Speed : parameters.Item2,
                (overrides & ObjectProcessField.Frequency) != 0 ? resolved.FrequencyHz : parameters.Item3,
                (overrides & ObjectProcessField.PulseWidth) != 0 ? resolved.GroupPulseWidthUs : parameters.Item4);
    }

    private static int ResolvePenIndex(RotAngleMarkItem item)
    {
        // A null item gives 0. A pen index of 0 or less is resolved from a source Body when there
        // is one; otherwise it is returned as is.
        if (item == null) return 0;
        // item.PenIndex == 0 表示 caller 沒明確給號碼（例如逐圖形 Execute 路徑）；
        // 試試從來源 Body 的 PenNumber 推出來。
        if (item.PenIndex <= 0 && item.Source is Body srcBody)
            return srcBody.PenNumber;
        return item.PenIndex;
    }

    private static int CountTrackPoints(IReadOnlyList<LaserTrack>? tracks)
    {
        if (tracks == null) return 0;
        int n = 0;
        // Null tracks or null point lists count as zero points.
        foreach (var t in tracks) n += t?.Points?.Count ?? 0;
        return n;
    }

    /// <summary>
    /// 計算群組的雷射 ON 提前量（mm）= max(0, (delayOn - lag) × 雕刻速度 / 1e6)
    /// - delayOn 取 group.LaserOnDelayUs；null 則退回第一條 track 的 LaserOnDelay。
    /// - lag 取 group.LaserOnLagUs；null 退回 0。
    /// - 雕刻速度取 group.SpeedMmPerS；0 或非正則退回 track 的 MarkSpeed。
    /// - VectorPointMode 群組跳過。
    /// </summary>
    private static double ComputeLaserOnLeadInMm(TELVIBEXPenGroup? group, Body? body, PenConfig? pen)
    {
        if (group == null) return 0d;
        // A pen always decides, even when its VectorPointMode is false. The body's engraving is
        // consulted only when no pen is given.
        bool vectorPointMode = pen?.VectorPointMode ??
                               (body?.Shape as IEngravable)?.Engraving?.VectorPointMode == true;
        if (vectorPointMode) return 0d;

        // Worked example: delay 200 µs, lag 50 µs, speed 1000 mm/s gives (200 − 50) × 1000 / 1e6 =
        // 0.15 mm. A lag equal to or above the delay gives 0.
        double delayOn = group.LaserOnDelayUs ?? group.Tracks?.Select(t => t.LaserOnDelay).FirstOrDefault() ?? 0d;
        double lag     = group.LaserOnLagUs ?? 0d;
        double effective = Math.Max(0d, delayOn - lag);
        if (effective <= 1e-9) return 0d;

        // Group speed is used when positive; otherwise the first track's MarkSpeed. A result of
        // zero gives no lead-in.
        double speed = group.SpeedMmPerS > 0 ? group.SpeedMmPerS :
                       group.Tracks?.Select(t => t.MarkSpeed).FirstOrDefault() ?? 0d;
        if (speed <= 1e-9) return 0d;

        // speed mm/s × (effective µs / 1e6 µs/s) = mm
        return (effective * speed) / 1e6;
    }

    /// <summary>
    /// 在每條 polyline 起點之前補一個 lead-in 點，長度 = leadInMm。
    /// 方向沿 Points[0]→Points[1] 的反向外推；點雲、點模式或速度為 0 的 track 跳過。
    /// 回傳實際加入的點數。
    /// </summary>
    private static int PrependLaserOffLeadIn(IReadOnlyList<LaserTrack>? tracks, double leadInMm)
    {
        if (tracks == null || leadInMm <= 1e-9) return 0;
        int added = 0;
        foreach (var t in tracks)
        {
            if (t?.Points == null || t.Points.Count < 2) continue;
            // Dot-mode and point-cloud tracks, and tracks with no positive speed, get no lead-in
            // point.
            if (t.MarkSpeed <= 0 || t.IsDotMode || t.IsPointCloud) continue;

            var head = t.Points[0];
            var next = t.Points[1];
            double dx = next.X - head.X, dy = next.Y - head.Y, dz = next.Z - head.Z;
            double segLen = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // A zero-length first segment has no direction, so that track is left unchanged.
            if (segLen <= 1e-9) continue;

            // Example: head (0,0,0), next (3,4,0) gives a length of 5. A 1 mm lead-in puts the new
            // point at (-0.6,-0.8,0).
            var leadPt = new Pnt(
                head.X - dx / segLen * leadInMm,
                head.Y - dy / segLen * leadInMm,
                head.Z - dz / segLen * leadInMm);
            // The point is inserted into the track's own list, so calling this twice on the same
            // tracks adds two lead-in points.
            t.Points.Insert(0, leadPt);
            added++;
        }
        return added;
    }

    private static bool AnyVectorPointMode(IReadOnlyList<Body> bodies)
    {
        // BuildPenGroups 會依 pen 合併多個 body 成單一群組，這裡需對應：
        // 只要有屬於 VectorPointMode pen 的 body 就把整份刻印視為 VPM。
        var docModel = TELVIBEX.Core.CoreContext.Current?.Document;
        var pens = docModel?.Pens;
        // When a pen is found, its flag decides for all of that pen's bodies. Only when no pen
        // exists does any body's engraving flag count.
        return bodies.GroupBy(b => b.PenNumber).Any(g =>
        {
            var pen = pens?.GetPen(g.Key);
            if (pen != null) return pen.VectorPointMode;
            return g.Any(b =>
            {
                var eng = (b.Shape as IEngravable)?.Engraving;
                return eng?.VectorPointMode == true;
            });
        });
    }

}
