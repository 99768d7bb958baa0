/*
 * Prepares one manifest item of a multi-file document for CC3D output, and records variable-text
 * output history for compiled runs. PrepareMultiFileCc3dRunAsync checks permissions, the
 * workspace, the board and the settings, then loads the selected .xd or .ezd file and builds pen
 * groups from it. It either compiles a single execution request or sets up ordered execution, and
 * returns a MultiFileCc3dPreparedRun. That prepared run holds local functions which share the
 * captured board, service, connection epoch, fingerprints and the counted, sourceSavePending,
 * copyObserver and originFailure locals. The two history methods compile a history plan and then
 * prepare the output history on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Exchange.Ezd;
using TELVIBEX.Interaction;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Laser.Protocol.SOLROVIA;
using SOLROVIA.CalibrationBench;
using OccPoint = TELVIBEX.Occt.Pnt;
using LaserTrack = TELVIBEX.Core.Laser.LaserTrack;
using _MarkJobBuilder = TELVIBEX.Core.Laser.MarkJobBuilder;
using Path = System.IO.Path;

namespace TELVIBEX.Window
{
    public partial class MainWindow
    {
        /// <summary>
        /// Compiles one auto-text history plan per batch that has geometry, using repeat 0 of each
        /// batch. The final source position of each plan becomes the start position of the next, so
        /// positions carry across the run in item order. The collected attributions are then
        /// prepared off the caller's thread.
        /// </summary>
        private async Task CommitLayerRunAutoTextHistoryAsync(PreparedLayerRun run, NormalThreeDCompilationContext context, LaserPhysicalType laserType, AutoTextMarkingState state, OccPoint initialPosition, bool initialPositionTransformed, CancellationToken ct)
        {
            AdditionalOutputHistoryPreparation history = new AdditionalOutputHistoryPreparation();
            history.state = state;
            history.ct = ct;
            // A null state gives a null HasOutputHistory, which is not true, so nothing is
            // compiled.
            if (history.state?.HasOutputHistory != true)
                return;
            history.plans = new List<MarkOutputAttribution>();
            OccPoint position = initialPosition;
            bool positionTransformed = initialPositionTransformed;
            foreach (PreparedLayerBatch current in run.Items)
            {
                history.ct.ThrowIfCancellationRequested();
                // Batches without geometry add no plan and leave the chained position unchanged.
                if (!current.Geometry)
                    continue;
                ObjectEngravingStageOccurrence occurrence = current.Batch.Occurrence;
                // An iteration context is built only when the occurrence repeats a positive number
                // of times; otherwise the compiler gets null.
                ObjectEngravingStageIteration iterationContext = occurrence?.RepeatCount > 0 ? new ObjectEngravingStageIteration(occurrence, 0, 0) : null;
                CC3DProtocolTraceDocument plan = await CompileAutoTextHistoryPlanAsync(WithoutHostIo(current.Batch.CreateGroupsForRepeat(0, history.ct)), context, laserType, history.ct, iterationContext, new OccPoint?(position), positionTransformed, null).ConfigureAwait(false);
                history.plans.Add(plan.RuntimeOutputAttribution);
                OccPoint? finalPosition = plan.RuntimeFinalSourcePositionMm;
                // Reading Value requires the plan to report a final position; a plan without one
                // ends the walk with InvalidOperationException.
                position = finalPosition.Value;
                // From the second batch on, the start position always comes from a compiled plan,
                // so it is passed as already transformed.
                positionTransformed = true;
            }
            // If the token is already cancelled, Task.Run does not start Prepare and the returned
            // task is cancelled.
            await Task.Run(new Action(history.Prepare), history.ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs every gate before anything is sent to the board, builds the output for the selected
        /// item, and returns it with the callbacks the run uses later. The same gates are checked
        /// again after the source has loaded.
        /// </summary>
        internal async Task<MultiFileCc3dPreparedRun> PrepareMultiFileCc3dRunAsync(MultiFileMarkDocument manifest, MultiFileMarkItem item, CC3DExecutionMode mode, Func<bool> selectionStillActive, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ManualCalibrationSessionScope.ThrowIfActive();
            // Diagnostic dark runs and preflight-only runs block preparation entirely.
            if (MarkPipelineTimingLog.IsHardwareDarkRun || MarkPipelineTimingLog.IsPreflightOnly)
                throw new InvalidOperationException("安全诊断模式正在运行，暂时无法启动多文档加工。");
            if (!UserAccessRuntime.HasPermission(UserPermission.Laser))
                throw new InvalidOperationException("当前用户没有加工权限。");
            RequireMultiFileWorkspace(selectionStillActive);
            InteractiveContext interactiveContext = InteractiveContext.Current;
            bool hasUnsavedChanges;
            // A missing context or a missing document counts as having no unsaved changes.
            if (interactiveContext == null)
            {
                hasUnsavedChanges = false;
            }
            else
            {
                bool? unsavedChanges = interactiveContext.Document?.HasUnsavedChanges;
                hasUnsavedChanges = unsavedChanges.GetValueOrDefault();
            }
            if (hasUnsavedChanges)
                throw new InvalidOperationException("当前文档有未保存的修改，请先保存后准备多文档作业。");
            MultiFileCc3dSelection selection = new MultiFileCc3dSelection(manifest, item);
            // The count is captured before any commit can increment it.
            long initialCount = item.Count;
            CoreContext coreContext = CoreContext.Current;
            LaserBoardManager manager = LaserHardwareServiceFactory.BoardManager;
            LaserBoardConnection board = manager.ActiveBoard;
            SOLROVIALaserHardwareService service;
            // The active board must exist, use the SOLROVIA service, have a device path and be
            // ready for marking; any single miss gives the same error.
            if (board == null
                || (service = board.Service as SOLROVIALaserHardwareService) == null
                || string.IsNullOrWhiteSpace(board.DevicePath)
                || !LaserHardwareServiceFactory.IsServiceReadyForMarking(service))
                throw new InvalidOperationException("请连接并选择一块已认证的控制卡。");
            IReadOnlyList<LaserBoardConnection> markTargets = manager.GetMarkTargets();
            // With exactly one checked target, it must be the active board. With none, the active
            // board is used. With two or more, preparation is refused.
            if (markTargets.Count == 1 && !ReferenceEquals(markTargets[0], board))
                throw new InvalidOperationException("请将已勾选的控制卡设为当前板卡后，再准备多文档作业。");
            if (markTargets.Count > 1)
                throw new InvalidOperationException("多文档加工每次只使用当前一块控制卡，请取消其他板卡的勾选。");
            string path = board.DevicePath;
            string stableId = board.StableId;
            (long Generation, bool Valid) epoch = service.CaptureConnectionEpoch();
            // Default settings are used when there is no app context or no stored settings.
            ConfigParametersSettings configParametersSettings = AppContext.Current?.LoadLocalSettings<ConfigParametersSettings>("ConfigParametersSettings") ?? new ConfigParametersSettings();
            ConfigParametersSettings settings = ConfigParametersDialog.CloneSettingsDraft(configParametersSettings.ResolveRuntimeSettings());
            // Each delay must be finite, zero or more, and no more than int.MaxValue, so the
            // checked casts below cannot overflow.
            if (!double.IsFinite(settings.StartMarkDelayMs) || !double.IsFinite(settings.EndMarkDelayMs) || settings.StartMarkDelayMs < 0 || settings.EndMarkDelayMs < 0 || settings.StartMarkDelayMs > 2147483647 || settings.EndMarkDelayMs > 2147483647)
                throw new InvalidOperationException("加工开始或结束延时无效，请先修正参数。");
            // Math.Round rounds halves to even, so 12.5 ms becomes 12 and 13.5 ms becomes 14.
            int startDelay = checked((int)Math.Round(settings.StartMarkDelayMs));
            int endDelay = checked((int)Math.Round(settings.EndMarkDelayMs));
            bool preserveExternalOrder = _MarkJobBuilder.PreserveBodyOrderForExternalMarkingEntries();
            LaserPhysicalType laserType = ResolveMultiHeadLaserType(settings);
            double currentThreeDFieldSize = _CurrentThreeDFieldSize;
            NormalThreeDCompilationContext compilationContext = _CreateNormalThreeDCompilationContext(currentThreeDFieldSize, settings);
            // Production calibration is validated against the field size read just above, before
            // port monitoring starts.
            ValidateNormalThreeDProductionCalibration(currentThreeDFieldSize, compilationContext.CorGrid, compilationContext.PlaneFocusReady, compilationContext.IsXyOnly, compilationContext.FixedFocusS);
            PortMonitorConfig interlocks = settings.ToPortMonitorConfig();
            service.StartPortMonitoring(interlocks);
            ValidateOwner();
            // The safety state is read only after monitoring has started and ownership has been
            // confirmed. A non-empty reason aborts preparation.
            string operationalFailure = ReadSafetyFailure();
            if (!string.IsNullOrWhiteSpace(operationalFailure))
                throw new NormalThreeDCc3dSafetyException(operationalFailure, null, false);
            // The extension comparison ignores case, so .XD and .Ezd are accepted.
            bool sourceIsXd = string.Equals(Path.GetExtension(selection.Source.FullPath), ".xd", StringComparison.OrdinalIgnoreCase);
            Model model;
            if (sourceIsXd)
            {
                SerializationContext serializationContext = new SerializationContext(default(SerializationScope));
                model = TELVIBEX.Core.Topology.Model.CreateFromFile(selection.Source.FullPath, serializationContext);
                // Any serialization error rejects the model, even when a model object was
                // returned.
                if (model == null || serializationContext.HasErrors)
                    throw new InvalidDataException("选中的 XD 文件无法完整读取，请检查文件格式和版本。");
            }
            else if (string.Equals(Path.GetExtension(selection.Source.FullPath), ".ezd", StringComparison.OrdinalIgnoreCase))
            {
                // No ConfigureAwait here, so the checks that follow resume on the captured
                // context.
                model = await McfImporter.ImportDetachedAsync(selection.Source.FullPath, cancellationToken);
            }
            else
                throw new InvalidDataException("多文档加工仅支持 .xd 和 .ezd 文件。");

            // The load can take time, so the source file, the manifest selection, the workspace
            // and the editor state are checked again before the model is used.
            cancellationToken.ThrowIfCancellationRequested();
            selection.Source.RequireUnchanged();
            selection.RequireCurrent();
            RequireMultiFileWorkspace(selectionStillActive);
            InteractiveContext interactiveContextAfterLoad = InteractiveContext.Current;
            bool hasUnsavedChangesAfterLoad;
            if (interactiveContextAfterLoad == null)
            {
                hasUnsavedChangesAfterLoad = false;
            }
            else
            {
                bool? unsavedChangesAfterLoad = interactiveContextAfterLoad.Document?.HasUnsavedChanges;
                hasUnsavedChangesAfterLoad = unsavedChangesAfterLoad.GetValueOrDefault();
            }
            if (hasUnsavedChangesAfterLoad)
                throw new InvalidOperationException("当前文档有未保存的修改，请先保存后准备多文档作业。");
            // Only non-null, visible bodies whose shape is engravable take part in both preview
            // and marking.
            List<Body> bodies = model.OfType<Body>().Where(delegate (Body b)
            {
                return b != null && b.IsVisible && b.Shape is IEngravable;
            }).ToList<Body>();
            if (bodies.Count == 0)
                throw new InvalidOperationException("选中文档没有可加工对象。");
            AutoTextMarkingState autoTextMarkingState = new AutoTextMarkingState();
            AutoRotateHatchMarkingState autoHatch = new AutoRotateHatchMarkingState();
            Exception originFailure = null;
            Action<long> copyObserver = null;
            CC3DExecutionRequest request = null;
            MultiFileSourceFingerprint sourceFingerprint = null;
            MultiFileSourceFingerprint manifestFingerprint = null;
            bool counted = false;
            bool sourceSavePending = false;
            try
            {
                List<TELVIBEXPenGroup> source;
                if (mode == CC3DExecutionMode.RedLightPreview)
                {
                    // Preview builds outline tracks from the bodies, without the pens or marking
                    // parameters used for marking.
                    List<LaserTrack> outlineTracks = RedLightPreviewHelper.BuildNormalThreeDOutlineTracks(settings.RedLightStyle, bodies, 0.0, 0.0, 1.0, 1.0);
                    // Fewer than two points in total across all tracks cannot trace an outline, so
                    // preview is refused.
                    if (outlineTracks.Sum(delegate (LaserTrack track)
                    {
                        return track.Points?.Count ?? 0;
                    }) < 2)
                        throw new InvalidOperationException("选中文档没有可用于红光预览的轮廓。");
                    // The single preview group runs at zero power with zero delays.
                    source = new List<TELVIBEXPenGroup>
                    {
                        new TELVIBEXPenGroup
                        {
                             Label = "选中文档红光轮廓",
                             PowerPercent = 0.0,
                             FrequencyHz = 20000.0,
                             PulseWidthUs = 1.0,
                             ContinuousWave = false,
                             LaserOnDelayUs = 0,
                             EndWaitUs = 0,
                             Tracks = outlineTracks
                        }
                    };
                    ApplyMultiFilePointer(source, settings);
                }
                else
                {
                    // Building the pen groups also fills autoTextMarkingState and autoHatch, which
                    // travel with the prepared run.
                    source = _MarkJobBuilder.BuildPenGroups(bodies, model.Pens, laserType, settings.MaxSpeedMmPerS, settings.MinSpeedMmPerS, preserveExternalOrder, false, autoTextMarkingState, true, autoHatch, true);
                    if (source.Count == 0)
                        throw new InvalidOperationException("选中文档没有已启用的加工轨迹。");
                    // Variable text is written back to the source after a mark, so only XD sources
                    // are accepted, and only when no editor has the same file open.
                    if (!autoTextMarkingState.IsEmpty)
                    {
                        if (!sourceIsXd)
                            throw new InvalidOperationException("EZD 变量文字不能安全回写，请先转换并保存为 XD 文件后加工。");
                        InteractiveContext editorContext = InteractiveContext.Current;
                        bool sourceOpenInEditor;
                        if (editorContext == null)
                        {
                            sourceOpenInEditor = false;
                        }
                        else
                        {
                            bool? openInEditor = editorContext.DocumentController?.GetOpenModels().Any(IsSelectedSource);
                            sourceOpenInEditor = openInEditor.GetValueOrDefault();
                        }
                        if (sourceOpenInEditor)
                            throw new InvalidOperationException("选中文档含变量文字且仍在编辑器中打开，请先保存并关闭该文档再加工，避免覆盖编辑状态。");
                    }
                }
                // Ordered execution applies only to real marking, and only when the groups require
                // it.
                bool ordered = mode == CC3DExecutionMode.Mark && RequiresOrderedNormalProcessing(source);
                CC3DAnalogPowerOutput analogPowerOutput = LoadCc3dAnalogPowerOutput(mode, laserType);
                Func<INormalThreeDCc3dExecutor, IDisposable, CancellationToken, MultiFileCc3dOutputObserver, Task<bool>> executeOrderedAsync = null;
                if (ordered)
                {
                    // The ordered path builds no request here, so Request stays null and
                    // RecheckBeforeOutputAsync is null as well.
                    executeOrderedAsync = PrepareMultiFileOrderedExecution(board, source, compilationContext, laserType, analogPowerOutput, autoTextMarkingState, CanReturnOrigin, RecordOriginFailure, coreContext, cancellationToken);
                }
                else
                {
                    // Preview keeps the bodies' order. Marking passes normal mode to both the
                    // compiler and the request.
                    bool preserveBodyOrder = mode == CC3DExecutionMode.RedLightPreview;
                    bool normalMode = mode == CC3DExecutionMode.Mark;
                    LaserPhysicalType? optionalLaserType = laserType;
                    if (!_TryCompileNormalThreeDProtocol(out CC3DProtocolTraceDocument protocolTrace, out _, preserveBodyOrder, source, compilationContext, null, normalMode, true, optionalLaserType, true, false, true, null, 500000, cancellationToken, false, true, true, null, null, null, false, null, null, null, false, normalMode))
                        throw new InvalidOperationException("选中文档没有可下发的 XYZ 加工轨迹。");
                    // The copy callback reads copyObserver when it is invoked. An observer bound
                    // later through BindCopyCompleted is therefore seen, and after
                    // DisposePreparation the notifications go nowhere.
                    if (!TryCreateNormalThreeDExecutionRequest(path, protocolTrace, mode, laserType, out request, 1000000u, 0, null, copies => copyObserver?.Invoke(copies), selectionStillActive, CanReturnOrigin, RecordOriginFailure, normalMode, false, true, analogPowerOutput, false, settings.BuiltinRedLightMode, false, null))
                        throw new InvalidOperationException("当前激光类型尚未通过当前控制卡的加工验证。");
                    // Inputs are judged against the interlock configuration that monitoring was
                    // started with, and against the current mode.
                    request.InputSafetyCheck = inputs => Cc3dMultiHeadSession.IsInputSafe(inputs, interlocks, mode);
                    service.AttachExecutionObservations(request);
                }
                // This is the last check before returning. The fingerprints taken here are the
                // ones the commit later requires to be unchanged.
                selection.Source.RequireUnchanged();
                selection.RequireCurrent();
                cancellationToken.ThrowIfCancellationRequested();
                sourceFingerprint = selection.Source;
                manifestFingerprint = selection.ManifestFingerprint;
                sourceSavePending = false;
                // Start and end delays and the commit callback apply only in Mark mode; preview
                // gets zero delays and no commit.
                return new MultiFileCc3dPreparedRun
                {
                    Request = request,
                    ExecuteOrderedAsync = executeOrderedAsync,
                    ReadSafetyFailure = ReadSafetyFailure,
                    RecheckBeforeOutputAsync = ((request != null) ? (lease, token) => PrepareOutputCorrectionAsync(service, request, token, lease) : null),
                    ValidateOwner = ValidateOwner,
                    InitialCount = initialCount,
                    BindCopyCompleted = observer => copyObserver = observer,
                    ReadOriginFailure = () => Volatile.Read(ref originFailure),
                    CommitSuccessfulMarkAsync = ((mode == CC3DExecutionMode.Mark) ? CommitSuccessfulMarkAsync : null),
                    DisposePreparation = () => copyObserver = null,
                    AutoText = autoTextMarkingState,
                    AutoHatch = autoHatch,
                    StartDelayMilliseconds = ((mode == CC3DExecutionMode.Mark) ? startDelay : 0),
                    EndDelayMilliseconds = ((mode == CC3DExecutionMode.Mark) ? endDelay : 0)
                };
            }
            catch
            {
                // On any failure the auto-text state is disposed here. On success it passes to the
                // prepared run through AutoText.
                autoTextMarkingState.Dispose();
                throw;
            }

            // The checks below also run on the run's polling thread, so they read no window
            // state: only the panel's selection delegate and the board as captured above.
            void ValidateOwner()
            {
                // A null delegate counts the same as an inactive selection.
                if (selectionStillActive == null || !selectionStillActive())
                    throw new InvalidOperationException("多文档加工工作区已变化，请重新打开清单并选择作业。");
                if (!ReferenceEquals(manager.ActiveBoard, board)
                    || !string.Equals(board.DevicePath, path, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(board.StableId, stableId, StringComparison.OrdinalIgnoreCase)
                    || !CanReturnOrigin())
                    throw new InvalidOperationException("控制卡连接已变化，请重新准备多文档作业。");
            }

            // The board may still be driven (also back to its origin) only over the connection
            // the job was prepared on.
            bool CanReturnOrigin() => epoch.Valid && ReferenceEquals(board.Service, service) && service.CaptureConnectionEpoch() == epoch;

            // Each call captures the service's safety state afresh, so the reason reflects the
            // moment of the call.
            string ReadSafetyFailure() => NormalThreeDCc3dSafetyState.Capture(service).GetFailureReason(mode, true, false);

            // Paths are compared in full form and ignoring case; models without a file path never
            // match.
            bool IsSelectedSource(Model open) => !string.IsNullOrWhiteSpace(open?.FilePath)
                && string.Equals(Path.GetFullPath(open.FilePath), selection.Source.FullPath, StringComparison.OrdinalIgnoreCase);

            // The first origin-return failure is kept; the run reads it once output has finished.
            void RecordOriginFailure(Exception error) => Interlocked.CompareExchange(ref originFailure, error, null);

            // The confirmed mark is committed as MultiFileMarkController does after a triggered
            // run: the count, the variable text written back to the XD source, then the manifest.
            // A failure here becomes a persistence failure whose retry runs this again, so each
            // step that already succeeded is not repeated.
            Task CommitSuccessfulMarkAsync() => Task.Run(() =>
            {
                // counted makes sure the count is increased only once, even when a later step
                // fails and the commit is retried.
                if (!counted)
                {
                    // Neither file may be overwritten if it changed after preparation.
                    sourceFingerprint.RequireUnchanged();
                    // The manifest fingerprint is optional; the source fingerprint is always
                    // required.
                    manifestFingerprint?.RequireUnchanged();
                    item.Count++;
                    manifest.LastFileName = item.FileName;
                    counted = true;
                    // A source save is queued only when the mark used variable text.
                    sourceSavePending = !autoTextMarkingState.IsEmpty;
                }
                if (sourceSavePending)
                {
                    sourceFingerprint.RequireUnchanged();
                    // If the save fails, sourceSavePending stays true, so the retry saves the
                    // source again.
                    if (!model.SaveToFile(sourceFingerprint.FullPath))
                        throw new IOException("变量文字状态写回失败，错误代码：TELVIBEX-2101。");
                    sourceSavePending = false;
                }
                // An unsaved manifest cannot hold the new count. The in-memory count stays
                // incremented, so a retry only attempts to save.
                if (string.IsNullOrWhiteSpace(manifest.FileName))
                    throw new InvalidOperationException("多文档清单尚未保存，完成计数无法安全写回，错误代码：TELVIBEX-2101。");
                manifest.Save(manifest.FileName);
            });
        }

        /// <summary>
        /// Compiles one history plan for the given groups, with no iteration context and no start
        /// position, and passes noFieldContent to the compiler. The resulting attribution is then
        /// prepared on the thread pool. Nothing happens when the state has no output history.
        /// </summary>
        private async Task CommitAutoTextHistoryAsync(IReadOnlyList<TELVIBEXPenGroup> groups, NormalThreeDCompilationContext context, LaserPhysicalType laserType, AutoTextMarkingState state, Action noFieldContent, CancellationToken cancellationToken)
        {
            if (state?.HasOutputHistory != true)
                return;
            CC3DProtocolTraceDocument plan = await CompileAutoTextHistoryPlanAsync(groups, context, laserType, cancellationToken, null, null, false, noFieldContent).ConfigureAwait(false);
            await Task.Run(() => state.PrepareOutputHistory(plan.RuntimeOutputAttribution, cancellationToken), cancellationToken).ConfigureAwait(false);
        }
    }
}
