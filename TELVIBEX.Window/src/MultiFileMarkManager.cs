/*
 * Drives the multi-document marking mode from the UI side: arming a GPIO input trigger, turning
 * input edges into launches on the UI thread, running manual single-item or matching runs through
 * a controller bound to the active hardware service, and sending the deferred mark-end output only
 * if the armed state still holds when a run ends. Arming validates and saves the manifest,
 * preloads its documents, subscribes to input changes, starts port monitoring and freezes
 * signatures of the manifest and port settings. Health polls, edges, UI dispatch and completion
 * checks compare against that snapshot and disarm on any difference. Triggers pass from the
 * monitor thread through a launch latch counter and an operation lease posted to the dispatcher; a
 * trigger that arrives while a completion handoff is open is latched and started with the lease
 * transferred from the finished run. When locks nest, _armingGate is taken first, with
 * _inputSubscriptionGate or _completionHandoffGate inside it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TELVIBEX.Common;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Laser;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Resources.Localization;
using SOLROVIA.CalibrationBench;

namespace TELVIBEX.Window
{
    /// <summary>
    /// UI-level facade for the multi-file marking mode. GPIO callbacks are queued to the UI thread; all hardware work stays behind
    /// MultiFileMarkController.
    /// </summary>
    public static class MultiFileMarkManager
    {
        /// <summary>
        /// Guards _controller and _controllerService as a pair, so GetController's reuse-or-replace
        /// decision, IsRunning and Stop all see the controller that belongs to the bound service.
        /// </summary>
        private static readonly object _controllerGate = new();
        /// <summary>
        /// Outer lock for the armed flag, the armed snapshot fields, the persistence fault and
        /// every disarm path. Code that also needs _inputSubscriptionGate or _completionHandoffGate
        /// takes those inside this one.
        /// </summary>
        private static readonly object _armingGate = new();
        /// <summary>
        /// Guards the subscribed backend, its handler delegate and the board manager whose events
        /// are hooked. Edge and disarm paths compare a callback's service against _inputService
        /// under this lock, so notifications from a replaced backend are dropped.
        /// </summary>
        private static readonly object _inputSubscriptionGate = new();
        /// <summary>
        /// Guards _completionHandoff and the mutable members of the state it points to (Pending,
        /// Invalid, Failure and PulseSucceeded).
        /// </summary>
        private static readonly object _completionHandoffGate = new();
        /// <summary>
        /// Created lazily by GetController for _controllerService. A request for a different
        /// service replaces it unless it is still running.
        /// </summary>
        private static MultiFileMarkController? _controller;
        private static ILaserHardwareService? _controllerService;
        private static ILaserHardwareService? _inputService;
        /// <summary>
        /// The exact delegate added to DigitalInputStateChanged is kept so that
        /// DetachInputSubscriptionLocked can remove that same instance. An equivalent new lambda
        /// would not unsubscribe it.
        /// </summary>
        private static Action<ushort, ushort>? _inputHandler;
        private static LaserBoardManager? _subscribedBoardManager;
        private static MultiFileMarkDocument? _document;
        /// <summary>
        /// Snapshot taken at successful arming: the manifest instance, its trigger signature and,
        /// below, the port-configuration signature. Later checks compare current values against
        /// these three and disarm on any difference; DetachInputSubscriptionLocked clears all of
        /// them.
        /// </summary>
        private static MultiFileMarkDocument? _armedDocument;
        private static string? _armedDocumentSignature;
        private static string? _armedPortConfigurationSignature;
        private static bool _isArmed;
        private static bool _isContinuous;
        /// <summary>
        /// Set by ApplyPersistenceSafety when a run result cannot continue automatically. While it
        /// is set, Preflight refuses every run and TryHandleExternalStartMark consumes the global
        /// start. Only an attempt to arm clears it.
        /// </summary>
        private static bool _persistenceFaulted;
        private static string? _persistenceFaultMessage;
        private static string? _lastArmError;
        /// <summary>
        /// Launch latch counter, where zero means no triggered launch is pending.
        /// QueueTriggeredStart and SuppressAmbiguousTrigger move it from 0 to 1 with a
        /// compare-exchange, ScheduleTransferredTrigger increments it unconditionally, and
        /// ReleaseTriggerLaunchPending decrements it but never below zero.
        /// </summary>
        private static int _triggerLaunchPending;
        private static System.Threading.Timer? _inputHealthTimer;
        /// <summary>
        /// Counts consecutive health polls that saw stale input telemetry while the device was
        /// idle. ShouldAutoDisarmInputHealth advances and resets it, and
        /// DetachInputSubscriptionLocked zeroes it.
        /// </summary>
        private static int _staleInputHealthPolls;
        /// <summary>
        /// At most one completion handoff is open at a time: BeginCompletionHandoff refuses to open
        /// another while this is non-null, and FinalizeCompletionHandoff or AbortCompletionHandoff
        /// clear it. The generation counter only grows and tags log entries.
        /// </summary>
        private static CompletionHandoffState? _completionHandoff;
        private static long _completionHandoffGeneration;
        /// <summary>
        /// With a 10 ms poll and a grace of 100 polls, stale telemetry must last about one second
        /// with the device idle before the health timer disarms.
        /// </summary>
        private const int InputHealthPollMs = 10;
        internal const int InputHealthStaleGracePolls = 100;
        /// <summary>
        /// Matched in IsStaleInputTelemetryReason together with the text Tr.T returns for the
        /// stale-telemetry key, so either form counts as the recoverable stale case.
        /// </summary>
        private const string StaleInputTelemetryReason = "GPIO 输入遥测已过期";

        /// <summary>
        /// Bounds the blocking wait for a first input sample after StartPortMonitoring, and for a
        /// fresh sample after a deferred mark cycle.
        /// </summary>
        private const int PortMonitorBaselineTimeoutMs = 2000;
        public const string Cc3dIoUnavailable = "当前多文档 IO 触发尚未接通。输入映射可以保存，手动加工请使用底部 F1/F2。";
        private const string UnexpectedFailureCode = "TELVIBEX-2001";
        private const string MonitorStartFailureCode = "TELVIBEX-2002";

        /// <summary>
        /// Writes swap the manifest atomically. When the trigger is armed, a write disarms if
        /// either the instance or its trigger signature differs from the armed one; an unarmed swap
        /// only replaces the reference.
        /// </summary>
        public static MultiFileMarkDocument? Document
        {
            get => Volatile.Read(ref _document);
            set
            {
                bool disarmed = false;
                lock (_armingGate)
                {
                    // Compare instances and the trigger signature so an armed trigger cannot survive
                    // a swap to a structurally different manifest.
                    bool documentChanged = !ReferenceEquals(Interlocked.Exchange(ref _document, value), value)
                        || (_isArmed && !string.Equals(
                            BuildDocumentTriggerSignature(value),
                            _armedDocumentSignature,
                            StringComparison.Ordinal));
                    if (_isArmed && documentChanged)
                    {
                        _isArmed = false;
                        InvalidateCompletionHandoffLocked("多文档清单已更改，本次完成信号已取消。");
                        DetachInputSubscriptionLocked();
                        HardwareRuntimeLog.Write("MultiFileIoDisarmedDocumentChanged");
                        disarmed = true;
                    }
                }

                // The status event is raised after the lock is released, so subscribers never run
                // while _armingGate is held.
                if (disarmed)
                {
                    PublishStatus("多文档清单已更换，IO 触发已自动关闭，请检查映射后重新启用。");
                }
            }
        }

        /// <summary>
        /// Setting false disarms and clears the last arm error. Setting true runs the full arm
        /// sequence and, if any step fails, leaves the flag false with LastArmError filled. Setting
        /// the current value again does nothing, so enabling an already armed trigger does not
        /// re-run the checks.
        /// </summary>
        public static bool IsArmed
        {
            get => Volatile.Read(ref _isArmed);
            set
            {
                lock (_armingGate)
                {
                    if (_isArmed == value)
                    {
                        return;
                    }

                    if (!value)
                    {
                        _isArmed = false;
                        _lastArmError = null;
                        InvalidateCompletionHandoffLocked("IO 触发已关闭，本次完成信号已取消。");
                        DetachInputSubscriptionLocked();
                        HardwareRuntimeLog.Write("MultiFileIoDisarmed");
                        return;
                    }

                    // Any arm attempt clears the persistence fault first, even one that then
                    // fails. Enabling the trigger is therefore the only way the fault set by a
                    // failed run is cleared.
                    _persistenceFaulted = false;
                    _persistenceFaultMessage = null;
                    _lastArmError = null;
                    // The whole arm sequence, including a baseline wait of up to
                    // PortMonitorBaselineTimeoutMs, runs while _armingGate is held. Health polls,
                    // edges and completion checks that need the lock wait for it meanwhile.
                    if (!TryArmInputTriggerLocked(out ILaserHardwareService? target, out ConfigParametersSettings? config, out string? error))
                    {
                        _isArmed = false;
                        _lastArmError = error;
                        DetachInputSubscriptionLocked();
                        PublishStatus(Tr.F("MultiFile_Status_ArmFailed", error));
                        return;
                    }

                    _isArmed = true;
                    _lastArmError = null;
                    // The health timer starts only after arming succeeded; the failure branch
                    // above detaches instead.
                    StartInputHealthTimerLocked();
                    // On success TryArmInputTriggerLocked has assigned both target and config, and
                    // the log entry below relies on that.
                    BoardIoMap map = BoardIoMap.ForBoardCode(target?.BoardModelCode ?? LaserDeviceState.BoardModelCode);
                    HardwareRuntimeLog.Write(
                        "MultiFileIoArmed",
                        data: new Dictionary<string, object?>
                        {
                            ["boardSn"] = target?.BoardSerialNumber,
                            ["boardCode"] = target?.BoardModelCode,
                            ["boardSeries"] = map.Series,
                            ["filterMs"] = config!.FilterTimeMs,
                            ["itemCount"] = Document?.Items.Count ?? 0
                        });
                }
            }
        }

        public static string? LastArmError => Volatile.Read(ref _lastArmError);

        /// <summary>
        /// A plain field read and written without a lock; ApplyPersistenceSafety clears it together
        /// with the armed flag when a result cannot continue automatically.
        /// </summary>
        public static bool IsContinuous
        {
            get => _isContinuous;
            set => _isContinuous = value;
        }

        /// <summary>
        /// True when the active multi-document panel reports an operation or the bound controller
        /// is running. The panel check takes no lock, while the controller read takes
        /// _controllerGate.
        /// </summary>
        public static bool IsRunning
        {
            get
            {
                MultiFileMarkPanel? activePanel = AppCommands.ActiveMultiFileMarkPanel;
                if (activePanel?.HasActiveOperation == true)
                {
                    return true;
                }

                lock (_controllerGate)
                {
                    return _controller?.IsRunning == true;
                }
            }
        }

        public static event Action<string>? StatusChanged;

        /// <summary>
        /// Decides whether this mode takes over the global start command. Returning true tells the
        /// caller the command was handled, with feedback published here. False lets the normal
        /// start proceed, which happens only when the multi-document panel is inactive, no
        /// persistence fault is set and the trigger is not armed.
        /// </summary>
        public static bool TryHandleExternalStartMark(System.Windows.Window owner)
        {
            if (AppCommands.IsMultiFileMarkActive)
            {
                MarkingOperationFeedback.Publish(Cc3dIoUnavailable, true);
                return true;
            }

            // A pending persistence fault consumes the start even when the trigger is disarmed, so
            // the global start cannot proceed until the fault has been cleared by arming.
            if (_persistenceFaulted)
            {
                MarkingOperationFeedback.Publish(_persistenceFaultMessage ?? "多文档上一轮未安全完成，请排除故障后重新启用 IO 触发。", true);
                return true;
            }

            if (!IsArmed)
            {
                return false;
            }

            PublishStatus("多文档 IO 触发已启用：已忽略 全局“开始标刻”，请使用各文档绑定的输入口。");
            return true;
        }

        /// <summary>
        /// With no service or the SOLROVIALaserHardwareService backend, returns a failed result at once
        /// without taking the launch gate.
        /// </summary>
        public static Task<MultiFileMarkRunResult> StartOnceAsync(System.Windows.Window owner)
        {
            ILaserHardwareService? service = LaserHardwareServiceFactory.InstanceOrNull;
            if (service is null || service is TELVIBEX.Laser.Protocol.SOLROVIA.SOLROVIALaserHardwareService)
            {
                MarkingOperationFeedback.Publish(Cc3dIoUnavailable, true);
                return Task.FromResult(new MultiFileMarkRunResult((ushort)0, null, 0, false, Cc3dIoUnavailable));
            }

            return StartMatchingCoreAsync(owner);
        }

        /// <summary>
        /// Runs one chosen item manually. The manifest is read before the service lookup, and that
        /// instance is bound for the whole run. For the specially handled backend the call is
        /// routed to the active panel instead.
        /// </summary>
        public static Task<MultiFileMarkRunResult> StartItemOnceAsync(System.Windows.Window owner, MultiFileMarkItem item)
        {
            MultiFileMarkDocument? document = Document;
            ILaserHardwareService service;
            try
            {
                service = LaserHardwareServiceFactory.Instance;
            }
            catch (Exception ex)
            {
                string message = ReportUnexpectedFailure("MultiFile.ManualServiceLookupFailed", Tr.T("MultiFile_Error_NoBoardService"), UnexpectedFailureCode, ex);
                return Task.FromResult(new MultiFileMarkRunResult((ushort)0, item, 0, false, message));
            }

            // For the SOLROVIALaserHardwareService backend the item is run by the multi-document
            // panel, and only when that panel shows this same manifest.
            if (service is TELVIBEX.Laser.Protocol.SOLROVIA.SOLROVIALaserHardwareService)
            {
                MultiFileMarkPanel? activePanel = AppCommands.ActiveMultiFileMarkPanel;
                if (activePanel is not null
                    && AppCommands.IsMultiFileMarkActive
                    && ReferenceEquals(document, activePanel.Manifest))
                {
                    return activePanel.StartItemOnceAsync(item);
                }

                MarkingOperationFeedback.Publish("请在多文档加工面板选择该文档，再使用底部 F1/F2。", true);
                return Task.FromResult(new MultiFileMarkRunResult((ushort)0, item, 0, false, "请在多文档加工面板选择该文档，再使用底部 F1/F2。"));
            }

            // Stays 0 when telemetry is invalid or the read throws. The value is passed on to the
            // run and to any failure result.
            ushort inputValue = 0;
            try
            {
                if (service.IsDigitalInputStateValid)
                {
                    inputValue = service.ReadDigitalInputState();
                }
            }
            catch
            {
                // A failed diagnostic GPIO read does not block a manual start.
            }

            return StartItemCoreAsync(owner, document, item, inputValue, service);
        }

        /// <summary>
        /// Asks the active panel first; the bound controller is stopped only when the panel does
        /// not take the request. The controller reference is copied under _controllerGate, and Stop
        /// is called outside it.
        /// </summary>
        public static void Stop()
        {
            if (AppCommands.ActiveMultiFileMarkPanel?.RequestStop() == true)
            {
                return;
            }

            MultiFileMarkController? controller;
            lock (_controllerGate)
            {
                controller = _controller;
            }

            controller?.Stop();
        }

        /// <summary>
        /// Called after hardware or port settings are applied. An armed trigger is dropped so that
        /// the operator must re-arm against the new settings; nothing happens when the trigger is
        /// not armed.
        /// </summary>
        internal static void NotifyHardwareConfigurationApplied()
        {
            bool disarmed = false;
            lock (_armingGate)
            {
                if (!_isArmed)
                {
                    return;
                }

                _isArmed = false;
                InvalidateCompletionHandoffLocked("硬件/端口设置已应用，本次完成信号已取消。");
                DetachInputSubscriptionLocked();
                HardwareRuntimeLog.Write("MultiFileIoDisarmedHardwareConfigChanged");
                disarmed = true;
            }

            if (disarmed)
            {
                PublishStatus("硬件/端口设置已应用，多文档 IO 触发已自动关闭；请复核映射后重新启用。");
            }
        }

        /// <summary>
        /// Static checks for arming that do not touch the monitor: backend type, diagnostic mode,
        /// permission, a saved manifest with enabled items, a known board, valid port settings, and
        /// per-item input, role, file and uniqueness rules. Returns at the first failure with its
        /// message. A null document is rejected here, and message is null on success.
        /// </summary>
        public static bool TryValidateConfiguration(MultiFileMarkDocument document, out string message)
        {
            ILaserHardwareService? service = LaserHardwareServiceFactory.InstanceOrNull;
            if (service is null || service is TELVIBEX.Laser.Protocol.SOLROVIA.SOLROVIALaserHardwareService)
            {
                message = Cc3dIoUnavailable;
                return false;
            }

            if (MarkPipelineTimingLog.IsHardwareDarkRun || MarkPipelineTimingLog.IsPreflightOnly)
            {
                message = "安全诊断模式正在运行，暂时无法启用多文档 IO 触发。";
                return false;
            }

            if (!UserAccessRuntime.HasPermission(UserPermission.OperateDevice))
            {
                message = Tr.T("MultiFile_Error_NoPermission");
                return false;
            }

            if (document is null || document.Items.Count == 0)
            {
                message = Tr.T("MultiFile_Error_AddDocumentFirst");
                return false;
            }

            if (string.IsNullOrWhiteSpace(document.FileName))
            {
                message = "请先保存多文档加工清单，再启用 IO 自动触发。";
                return false;
            }

            // Null items are skipped here but still counted by the Items.Count test above, so a
            // manifest holding only null entries fails with the no-enabled-document message.
            List<MultiFileMarkItem> enabledItems = document.Items.FindAll(item => item?.Enabled == true);
            if (enabledItems.Count == 0)
            {
                message = Tr.T("MultiFile_Error_NoEnabledDocument");
                return false;
            }

            // Uses the live service's board code when one exists, otherwise the last code recorded
            // in device state. A negative code gets the unknown-board message, and any other
            // unknown code is named in the message.
            int boardCode = LaserHardwareServiceFactory.InstanceOrNull?.BoardModelCode
                ?? LaserDeviceState.BoardModelCode;
            if (!BoardModelInfo.IsKnown(boardCode))
            {
                message = boardCode < 0
                    ? Tr.T("MultiFile_Error_BoardUnknown")
                    : Tr.F("MultiFile_Error_BoardCodeUnknown", boardCode);
                return false;
            }

            BoardIoMap map = BoardIoMap.ForBoardCode(boardCode);
            ConfigParametersSettings config = LoadConfig();
            if (!PortParametersView.TryValidateSettings(config, out List<string> portIssues, boardMap: map))
            {
                message = Tr.F("MultiFile_Error_PortConfig", string.Join("；", portIssues));
                return false;
            }

            // Builds the mask of inputs this board exposes. For a board whose inputs sit on bits
            // 0, 1 and 3, the mask is 0x000B.
            ushort availableInputMask = 0;
            foreach (BoardIoMap.Port port in map.Inputs)
            {
                availableInputMask |= (ushort)(1 << port.Bit);
            }

            Dictionary<(ushort Mask, ushort Expected), string> conditions = new();
            Dictionary<int, string> triggerOwners = new();
            var reservedRoles = BuildReservedInputRoles(config);
            foreach (MultiFileMarkItem item in enabledItems)
            {
                string title = string.IsNullOrWhiteSpace(item.FileName)
                    ? Tr.T("MultiFile_UnnamedItem")
                    : Path.GetFileName(item.FileName);
                if (item.IoMask == 0)
                {
                    message = Tr.F("MultiFile_Error_NoTriggerPort", title);
                    return false;
                }

                // These are the bits the item needs that the board lacks. With IoMask 0x0014 and
                // available 0x000B, 0x0014 & ~0x000B = 0x0014, so bits 2 and 4 are both reported.
                ushort invalidMask = (ushort)(item.IoMask & ~availableInputMask);
                if (invalidMask != 0)
                {
                    message = Tr.F("MultiFile_Error_InputUnavailable", title, map.Series, invalidMask);
                    return false;
                }

                // An item may not listen on any input already bound to a port role. The single
                // stop entry covers the high and low stop masks at once.
                foreach (var reserved in reservedRoles)
                {
                    if ((item.IoMask & reserved.Mask) != 0)
                    {
                        message = Tr.F("MultiFile_Error_InputReserved", title, reserved.Name);
                        return false;
                    }
                }

                // Only items with an explicit trigger port take part in this duplicate check.
                // Items without one are compared only through the condition test below.
                if (item.TriggerPortIndex.HasValue)
                {
                    int triggerPort = item.TriggerPortIndex.Value;
                    if (triggerOwners.TryGetValue(triggerPort, out string? triggerOwner))
                    {
                        message = Tr.F("MultiFile_Error_DuplicateInput", title, triggerOwner);
                        return false;
                    }
                    triggerOwners[triggerPort] = title;
                }

                string fullPath;
                try
                {
                    // ResolveFileName resolves the item path against the manifest's file name. Any
                    // exception it throws is folded into the operator message rather than
                    // propagated.
                    fullPath = item.ResolveFileName(document.FileName);
                }
                catch (Exception ex)
                {
                    message = Tr.F("MultiFile_Error_InvalidPath", title, ex.Message);
                    return false;
                }

                if (string.IsNullOrWhiteSpace(fullPath) || !File.Exists(fullPath))
                {
                    message = Tr.F("MultiFile_Error_ItemFileMissing", title);
                    return false;
                }

                // Only .xd and .ezd files are accepted, compared without regard to case.
                string extension = Path.GetExtension(fullPath);
                if (!string.Equals(extension, ".xd", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(extension, ".ezd", StringComparison.OrdinalIgnoreCase))
                {
                    message = Tr.F("MultiFile_Error_ItemType", title);
                    return false;
                }

                (ushort mask, ushort expected) condition = (item.IoMask, (ushort)(item.IoExpectedValue & item.IoMask));
                // Two enabled items with the same mask and masked expected value would describe
                // the same input condition, so the second one fails validation.
                if (conditions.TryGetValue(condition, out string? otherTitle))
                {
                    message = Tr.F("MultiFile_Error_DuplicateCondition", title, otherTitle);
                    return false;
                }
                conditions[condition] = title;
            }

            message = null;
            return true;
        }

        /// <summary>
        /// Arms against the current manifest and backend, and must be called with _armingGate held.
        /// Success leaves a live subscription, a running port monitor and filled snapshot fields.
        /// Every failure after subscribing detaches again, so the caller only has to act on the
        /// returned flag and error.
        /// </summary>
        private static bool TryArmInputTriggerLocked(out ILaserHardwareService? target, out ConfigParametersSettings? config, out string? error)
        {
            target = null;
            config = null;
            error = null;
            // Starting from a detached state means a failed attempt never leaves an earlier
            // subscription or health timer behind.
            DetachInputSubscriptionLocked();

            MultiFileMarkDocument? document = Document;
            // A null manifest is passed through here because TryValidateConfiguration rejects it
            // with its own message.
            if (!TryValidateConfiguration(document!, out error))
            {
                return false;
            }

            string armedDocumentSignature;
            try
            {
                // The manifest is saved before the signature is taken, so the armed snapshot
                // matches the saved state. A save or snapshot failure aborts arming before any
                // monitor change.
                document!.Save(document.FileName!);
                armedDocumentSignature = BuildDocumentTriggerSignature(document!)
                    ?? throw new InvalidOperationException("The multi-file trigger mapping could not be snapshotted.");
            }
            catch (Exception ex)
            {
                error = "多文档清单保存失败，未启用 IO 触发。";
                HardwareRuntimeLog.Write("MultiFileIoManifestSaveFailed", error, exception: ex);
                return false;
            }

            LaserBoardManager? boardManager = null;
            try
            {
                target = LaserHardwareServiceFactory.InstanceOrNull;
                boardManager = LaserHardwareServiceFactory.BoardManager;
            }
            catch
            {
                // Absence/incomplete authentication below provides the user-facing diagnostic.
            }

            // Lookup exceptions above leave target null and end here with the no-board message.
            if (target is null)
            {
                error = Tr.T("MultiFile_Error_NoAvailableBoard");
                return false;
            }

            if (!LaserHardwareServiceFactory.IsServiceReadyForMarking(target))
            {
                error = Tr.T("MultiFile_Error_BoardNotAuthenticated");
                return false;
            }

            if (!BoardModelInfo.IsKnown(target.BoardModelCode))
            {
                error = target.BoardModelCode < 0
                    ? Tr.T("MultiFile_Error_BoardUnknown")
                    : Tr.F("MultiFile_Error_BoardCodeUnknown", target.BoardModelCode);
                return false;
            }

            if (!target.IsDigitalInputStateValid)
            {
                error = Tr.T("MultiFile_Error_GpioNotReady");
                return false;
            }

            try
            {
                // Use the same controller instance that will later run, so preflight and execution
                // validate and execute the same manifest.
                MultiFileMarkController controller = GetController(target);
                // Preloading on the same controller instance that runs later lets the post-start
                // check call TryValidatePreloadedDocuments on that cache.
                if (!controller.TryPreloadDocuments(document!, out error))
                {
                    return false;
                }

                config = LoadConfig();
                // The port configuration passed to StartPortMonitoring is the one whose signature
                // is frozen. Later comparisons therefore measure drift from exactly what the
                // monitor was started with.
                PortMonitorConfig armedPortConfig = config.ToPortMonitorConfig();
                string? armedPortConfigurationSignature = BuildPortConfigurationSignature(armedPortConfig);
                if (armedPortConfigurationSignature == null)
                {
                    error = "无法冻结当前 端口设置，未启用 IO 触发。";
                    return false;
                }

                BoardIoMap map = BoardIoMap.ForBoardCode(target.BoardModelCode);
                // Port settings are validated again against the map of the board actually
                // targeted, which may differ from the board code TryValidateConfiguration looked
                // up.
                if (!PortParametersView.TryValidateSettings(config, out List<string> portIssues, boardMap: map))
                {
                    error = Tr.F("MultiFile_Error_PortConfig", string.Join("；", portIssues));
                    return false;
                }

                // Any monitoring already running is stopped before subscribing and restarting with
                // the frozen configuration.
                target!.StopPortMonitoring();

                // Subscribe before monitoring starts so the initial notification establishes the baseline;
                // any detected edge is handled by the callback below.
                lock (_inputSubscriptionGate)
                {
                    ILaserHardwareService subscribedTarget = target;
                    _inputService = subscribedTarget;
                    // The handler captures the subscribed backend so each edge is checked against
                    // it. Exceptions from edge handling are logged and never reach the monitor
                    // thread.
                    _inputHandler = (state, changed) =>
                    {
                        try
                        {
                            OnDigitalInputStateChanged(subscribedTarget, state, changed);
                        }
                        catch (Exception ex)
                        {
                            HardwareRuntimeLog.Write(
                                "MultiFile.TriggerCallbackException",
                                "Unhandled exception in the GPIO edge callback.",
                                BuildTriggerData(subscribedTarget, null, state, "gpio-callback-exception"),
                                ex);
                        }
                    };
                    target.DigitalInputStateChanged += _inputHandler;
                    // Active-board changes and board-list changes both land in
                    // OnActiveBoardChanged, which disarms.
                    _subscribedBoardManager = boardManager;
                    if (_subscribedBoardManager is not null)
                    {
                        _subscribedBoardManager.ActiveBoardChanged += OnActiveBoardChanged;
                        _subscribedBoardManager.BoardsChanged += OnActiveBoardChanged;
                    }
                }

                target.StartPortMonitoring(armedPortConfig);
                // Waits up to PortMonitorBaselineTimeoutMs for a first input sample while
                // _armingGate is held. Without that sample no edge could be evaluated, so arming
                // fails and the subscription is removed.
                if (!target.WaitForPortMonitorBaseline(PortMonitorBaselineTimeoutMs))
                {
                    DetachInputSubscriptionLocked();
                    error = "无法读取实时 IO 输入状态，请检查板卡连接后重试。";
                    return false;
                }

                // Reconfirm every precondition that could have changed while monitor startup was underway.
                ConfigParametersSettings currentConfig = LoadConfig();
                string? currentDocumentSignature = BuildDocumentTriggerSignature(Document);
                string? currentPortConfigurationSignature = BuildPortConfigurationSignature(currentConfig.ToPortMonitorConfig());
                bool preloadedValid = controller.TryValidatePreloadedDocuments(document!, out string? preloadedValidationError);
                // WaitForPortMonitorBaseline(0) only checks that a baseline is still present,
                // without waiting. A mismatch in manifest instance, backend, readiness, telemetry,
                // preloaded files or either signature aborts arming.
                if (!ReferenceEquals(document, Document)
                    || !ReferenceEquals(target, LaserHardwareServiceFactory.InstanceOrNull)
                    || !LaserHardwareServiceFactory.IsServiceReadyForMarking(target)
                    || !target.IsDigitalInputStateValid
                    || !target.WaitForPortMonitorBaseline(0)
                    || !preloadedValid
                    || !string.Equals(
                        armedDocumentSignature,
                        currentDocumentSignature,
                        StringComparison.Ordinal)
                    || !string.Equals(
                        armedPortConfigurationSignature,
                        currentPortConfigurationSignature,
                        StringComparison.Ordinal))
                {
                    DetachInputSubscriptionLocked();
                    // When the preloaded documents failed, their own message is reported;
                    // otherwise a generic check-failure message is used.
                    error = preloadedValid ? "IO 触发检查未通过，未启用。" : preloadedValidationError;
                    return false;
                }

                // The snapshot fields are written only after every check has passed. Until this
                // point they stay null from the initial detach.
                _armedDocument = document;
                _armedDocumentSignature = armedDocumentSignature;
                _armedPortConfigurationSignature = armedPortConfigurationSignature;

                HardwareRuntimeLog.Write(
                    "MultiFileIoMonitorStarted",
                    data: new Dictionary<string, object?>
                    {
                        ["boardSn"] = target.BoardSerialNumber,
                        ["boardCode"] = target.BoardModelCode,
                        ["boardSeries"] = map.Series,
                        ["filterMs"] = config.FilterTimeMs,
                        ["cachedXdDocumentCount"] = controller.CachedXdDocumentCount
                    });
                return true;
            }
            catch (Exception ex)
            {
                DetachInputSubscriptionLocked();
                error = Tr.F("MultiFile_Error_MonitorStart", Environment.NewLine, MonitorStartFailureCode);
                HardwareRuntimeLog.Write("MultiFileIoMonitorStartFailed", error, exception: ex);
                return false;
            }
        }

        /// <summary>
        /// Replaces any previous timer. The callback first fires after InputHealthPollMs and then
        /// every InputHealthPollMs on a pool thread, and each run serialises on _armingGate.
        /// </summary>
        private static void StartInputHealthTimerLocked()
        {
            _inputHealthTimer?.Dispose();
            _inputHealthTimer = new System.Threading.Timer(_ => CheckArmedInputHealth(),
                null, InputHealthPollMs, InputHealthPollMs);
        }

        /// <summary>
        /// Returns null when the live manifest instance and its trigger signature still equal the
        /// armed snapshot, and a reason string otherwise; a signature that cannot be built counts
        /// as a change. With includePortConfiguration, the settings are reloaded and their
        /// signature compared too, and a reload failure also counts as a change.
        /// </summary>
        private static string? GetArmedConfigurationChangeReasonLocked(
            ILaserHardwareService? service, bool includePortConfiguration)
        {
            MultiFileMarkDocument? document = Document;
            if (!ReferenceEquals(document, _armedDocument))
            {
                return "多文档清单实例已更换";
            }

            string? documentSignature = BuildDocumentTriggerSignature(document);
            if (documentSignature == null || !string.Equals(documentSignature, _armedDocumentSignature, StringComparison.Ordinal))
            {
                return "多文档触发映射已更改";
            }

            if (!includePortConfiguration)
            {
                return null;
            }

            try
            {
                string? currentPortSignature = BuildPortConfigurationSignature(LoadConfig().ToPortMonitorConfig());
                if (currentPortSignature == null
                    || !string.Equals(currentPortSignature, _armedPortConfigurationSignature, StringComparison.Ordinal))
                {
                    return "端口设置已更改";
                }
            }
            catch
            {
                return "无法复核 端口设置";
            }

            return null;
        }

        /// <summary>
        /// Periodic health check of an armed trigger. It checks configuration drift without
        /// reloading port settings, then any input block reason. Stale telemetry gets a grace
        /// period, while any other reason disarms on the first poll that sees it.
        /// </summary>
        private static void CheckArmedInputHealth()
        {
            string? reason = null;
            lock (_armingGate)
            {
                if (!_isArmed)
                {
                    return;
                }

                ILaserHardwareService? subscribedService;
                lock (_inputSubscriptionGate)
                {
                    subscribedService = _inputService;
                }

                // Configuration drift is checked first, so it wins over an input block reason when
                // both apply.
                reason = GetArmedConfigurationChangeReasonLocked(subscribedService, includePortConfiguration: false)
                    ?? GetInputTriggerBlockReason(subscribedService, requireIdle: false);
                // The counter value from before this poll lets the code below log only the
                // transitions: grace started and recovered.
                int previousStalePolls = _staleInputHealthPolls;
                if (!ShouldAutoDisarmInputHealth(
                        reason,
                        subscribedService?.IsProcessing == true,
                        subscribedService?.MarkLoopBusy == true,
                        ref _staleInputHealthPolls))
                {
                    // Logs once, on the poll where the stale count goes from 0 to 1. While the
                    // device is busy the count stays 0, so the grace start is logged only for an
                    // idle device.
                    if (IsStaleInputTelemetryReason(reason)
                        && previousStalePolls == 0
                        && _staleInputHealthPolls == 1)
                    {
                        HardwareRuntimeLog.Write(
                            "MultiFileIoHealthGraceStarted",
                            "GPIO telemetry is temporarily stale; armed state is being held during the recovery grace period.",
                            new Dictionary<string, object?>
                            {
                                ["boardSn"] = subscribedService?.BoardSerialNumber,
                                ["boardCode"] = subscribedService?.BoardModelCode,
                                ["processing"] = subscribedService?.IsProcessing == true,
                                ["markLoopBusy"] = subscribedService?.MarkLoopBusy == true,
                                ["gracePolls"] = InputHealthStaleGracePolls,
                                ["pollMs"] = InputHealthPollMs
                            });
                    }
                    else if (reason is null && previousStalePolls > 0)
                    {
                        HardwareRuntimeLog.Write(
                            "MultiFileIoHealthRecovered",
                            "GPIO telemetry recovered before the armed-state grace period expired.",
                            new Dictionary<string, object?>
                            {
                                ["boardSn"] = subscribedService?.BoardSerialNumber,
                                ["boardCode"] = subscribedService?.BoardModelCode,
                                ["stalePolls"] = previousStalePolls
                            });
                    }
                    return;
                }
                // Reached only when ShouldAutoDisarmInputHealth returned true. The status below is
                // published after the lock is released, and every earlier return skips it.
                _isArmed = false;
                InvalidateCompletionHandoffLocked("IO 输入状态失效：" + reason);
                DetachInputSubscriptionLocked();
                HardwareRuntimeLog.Write(
                    "MultiFileIoAutoDisarmed",
                    reason,
                    new Dictionary<string, object?>
                    {
                        ["boardSn"] = subscribedService?.BoardSerialNumber,
                        ["boardCode"] = subscribedService?.BoardModelCode
                    });
            }

            PublishStatus("IO 输入状态不可用，多文档 IO 触发已自动关闭：" + reason);
        }

        /// <summary>
        /// Returns to the unarmed resource state: it stops the health timer, zeroes the stale
        /// counter, clears the armed snapshot and removes both event subscriptions. Repeated calls
        /// are harmless because each step checks for null. Every caller holds _armingGate.
        /// </summary>
        private static void DetachInputSubscriptionLocked()
        {
            _inputHealthTimer?.Dispose();
            _inputHealthTimer = null;
            _staleInputHealthPolls = 0;
            _armedDocument = null;
            _armedDocumentSignature = null;
            _armedPortConfigurationSignature = null;
            lock (_inputSubscriptionGate)
            {
                if (_inputService is not null && _inputHandler is not null)
                {
                    _inputService.DigitalInputStateChanged -= _inputHandler;
                }
                _inputService = null;
                _inputHandler = null;
                if (_subscribedBoardManager is not null)
                {
                    _subscribedBoardManager.ActiveBoardChanged -= OnActiveBoardChanged;
                    _subscribedBoardManager.BoardsChanged -= OnActiveBoardChanged;
                }
                _subscribedBoardManager = null;
            }
        }

        /// <summary>
        /// Goes through the IsArmed setter, which disarms and invalidates any open handoff. The
        /// status is published even when the trigger was already off.
        /// </summary>
        private static void OnActiveBoardChanged()
        {
            IsArmed = false;
            PublishStatus("板卡已切换、重连或端口映射已刷新，IO 触发已自动关闭，请复核端口映射后重新启用。");
        }

        /// <summary>
        /// Runs for each input-state notification from the subscribed backend's monitor. It
        /// rechecks the armed snapshot and input health, ignores notifications from a replaced
        /// backend, finds the items activated by this sample, and queues a start only when exactly
        /// one item was activated.
        /// </summary>
        private static void OnDigitalInputStateChanged(ILaserHardwareService service, ushort currentInputValue, ushort changedMask)
        {
            // The complete match set is evaluated before any running-state gate; a valid-but-busy
            // match is rejected by the later start gates.
            string? configChange;
            lock (_armingGate)
            {
                // A notification with no changed bits carries no edge and is ignored.
                if (!_isArmed || changedMask == 0)
                {
                    return;
                }

                // Evaluate the exact document/port snapshot armed by the user.
                configChange = GetArmedConfigurationChangeReasonLocked(service, includePortConfiguration: true);
            }

            // The disarm runs after the lock is released. AutoDisarmForInputFailure takes
            // _armingGate itself and ignores a backend that is no longer subscribed.
            if (configChange is not null)
            {
                AutoDisarmForInputFailure(service, configChange);
                return;
            }

            string? triggerBlock = GetInputTriggerBlockReason(service, requireIdle: false);
            if (triggerBlock is not null)
            {
                AutoDisarmForInputFailure(service, triggerBlock);
                return;
            }

            // UI configuration can replace the subscribed backend between these two checks.
            // Do not let a stale edge consume the next generation's one-shot handoff or launch latch.
            lock (_inputSubscriptionGate)
            {
                if (!ReferenceEquals(service, _inputService))
                {
                    return;
                }
            }

            MultiFileMarkDocument? document = Document;
            if (document is null || document.Items.Count == 0)
            {
                return;
            }

            // The previous sample is rebuilt by flipping the changed bits. For example, current
            // 0x0005 with changed 0x0004 gives previous 0x0001, so bit 2 rose.
            ushort previousInputValue = (ushort)(currentInputValue ^ changedMask);
            var activatedItems = document.FindActivatedItems(previousInputValue, currentInputValue);
            HardwareRuntimeLog.Write(
                "MultiFileIoEdge",
                data: new Dictionary<string, object?>
                {
                    ["boardSn"] = service.BoardSerialNumber,
                    ["boardCode"] = service.BoardModelCode,
                    ["previous"] = $"0x{previousInputValue:X4}",
                    ["current"] = $"0x{currentInputValue:X4}",
                    ["changed"] = $"0x{changedMask:X4}",
                    ["matchedItems"] = activatedItems.Count,
                    ["matchedFiles"] = string.Join(",", activatedItems.ConvertAll(item => Path.GetFileName(item.FileName))),
                    ["launchPending"] = Volatile.Read(ref _triggerLaunchPending),
                    ["processing"] = service.IsProcessing,
                    ["markLoopBusy"] = service.MarkLoopBusy,
                    ["managerRunning"] = IsRunning
                });
            if (activatedItems.Count == 0)
            {
                return;
            }

            // Several items activated by one sample are never started. If an armed completion
            // handoff is open, it is invalidated and the trigger disarmed; otherwise the launch
            // latch suppresses this sample.
            if (activatedItems.Count > 1)
            {
                string duplicateTitles = string.Join(
                    ", ",
                    activatedItems.ConvertAll(item => Path.GetFileName(item.FileName)));
                string duplicateMessage = $"检测到多个文档在同一 IO 采样中同时触发（{duplicateTitles}），本次已忽略；请一次只触发一个输入。";
                if (InvalidateAmbiguousCompletionHandoff(duplicateMessage))
                {
                    PublishStatus($"{duplicateMessage} 本次完成信号已取消，IO 触发已关闭，请检查 PLC 接线和脉冲时序。");
                }
                else
                {
                    // Hold the launch latch for one dispatcher turn so the ambiguous sample cannot start a run.
                    SuppressAmbiguousTrigger(duplicateMessage);
                }
                return;
            }

            MultiFileMarkItem item = activatedItems[0];
            BoardIoMap map = BoardIoMap.ForBoardCode(service.BoardModelCode);
            // Each bit of the chosen item is checked against the board map again at edge time. The
            // first unavailable bit drops the trigger with a status message.
            foreach (int bit in EnumerateBits(item.IoMask))
            {
                if (!map.AllowsInput(bit))
                {
                    PublishStatus(Tr.F("MultiFile_Status_IgnoredUnavailableInput", Path.GetFileName(item.FileName), bit, map.Series));
                    return;
                }
            }

            // No owner window is passed here; RunTriggeredItemOnUiThread falls back to the
            // application's main window.
            bool queued = QueueTriggeredStart(service, document, item, currentInputValue, null);
            HardwareRuntimeLog.Write(
                queued ? "MultiFile.TriggerQueued" : "MultiFile.TriggerRejected",
                queued ? "GPIO trigger was accepted for deferred UI processing." : "GPIO trigger was not accepted for processing.",
                BuildTriggerData(service, item, currentInputValue, queued ? "monitor-thread-queued" : "monitor-thread-rejected"));
        }

        /// <summary>
        /// Decrements the launch latch with a compare-exchange loop that stops at zero, so extra
        /// releases from abort, failure and finally paths cannot drive it negative: 2 becomes 1, 1
        /// becomes 0, and 0 stays 0.
        /// </summary>
        private static void ReleaseTriggerLaunchPending()
        {
            int observed;
            do
            {
                observed = Volatile.Read(ref _triggerLaunchPending);
                if (observed <= 0)
                {
                    return;
                }
            }
            while (Interlocked.CompareExchange(ref _triggerLaunchPending, observed - 1, observed) != observed);
        }

        /// <summary>
        /// Posts a triggered launch with a reservation that settles once. Either the posted
        /// delegate claims the lease and runs launch, or an abort disposes the lease, releases the
        /// latch and runs onAborted. Returns true when the delegate was queued, not when the launch
        /// finished.
        /// </summary>
        private static bool TryPostTriggeredLaunch(
            System.Windows.Threading.Dispatcher? dispatcher,
            System.Windows.Threading.DispatcherPriority priority,
            IDisposable? operationLease,
            Action<IDisposable> launch,
            Action onAborted)
        {
            DispatcherLaunchReservation reservation = new(operationLease, onAborted);
            // Missing inputs abort at once, so the lease and the latch are still released.
            if (dispatcher is null || operationLease is null || launch is null)
            {
                reservation.Abort();
                return false;
            }

            System.Windows.Threading.DispatcherOperation operation;
            try
            {
                operation = dispatcher.BeginInvoke(priority, new Action(() =>
                {
                    // Claiming fails if an abort already won, and in that case the delegate does
                    // nothing.
                    if (!reservation.TryClaim(out IDisposable? claimedLease))
                    {
                        return;
                    }

                    try
                    {
                        launch(claimedLease!);
                    }
                    catch (Exception ex)
                    {
                        // A launch that throws synchronously is settled through FailClaimed, which
                        // disposes the claimed lease, releases the latch and runs onAborted.
                        reservation.FailClaimed(claimedLease);
                        HardwareRuntimeLog.Write(
                            "MultiFile.DispatchLaunchFailed",
                            message: "IO 触发的 UI 调度执行失败，错误代码：TELVIBEX-2105。",
                            exception: ex);
                    }
                }));
            }
            catch
            {
                reservation.Abort();
                return false;
            }

            // The Aborted handler is attached after BeginInvoke, so the status check below covers
            // an abort that happened before the handler existed. The reservation ignores a second
            // abort, and any abort that comes after the delegate has claimed.
            operation.Aborted += (_, _) => reservation.Abort();
            if (operation.Status == System.Windows.Threading.DispatcherOperationStatus.Aborted)
            {
                reservation.Abort();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Posts a latch release to the dispatcher. The released flag makes the release run once
        /// even if the delegate, the Aborted event and the status check all fire. Without a
        /// dispatcher, or when posting fails or is aborted, the release runs immediately and false
        /// is returned.
        /// </summary>
        private static bool TryPostPendingRelease(System.Windows.Threading.Dispatcher? dispatcher, System.Windows.Threading.DispatcherPriority priority)
        {
            int released = 0;
            Action release = () =>
            {
                if (Interlocked.Exchange(ref released, 1) == 0)
                {
                    ReleaseTriggerLaunchPending();
                }
            };
            if (dispatcher is null)
            {
                release();
                return false;
            }

            System.Windows.Threading.DispatcherOperation operation;
            try
            {
                operation = dispatcher.BeginInvoke(priority, release);
            }
            catch
            {
                release();
                return false;
            }

            operation.Aborted += (_, _) => release();
            if (operation.Status == System.Windows.Threading.DispatcherOperationStatus.Aborted)
            {
                release();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Monitor-thread admission for one activated item. Acceptance either latches the trigger
        /// into an open completion handoff, or takes the launch latch and an operation lease and
        /// posts the launch to the UI thread. Returns true only when one of those two happened.
        /// Rejections are logged, and some also publish a status message or disarm.
        /// </summary>
        private static bool QueueTriggeredStart(ILaserHardwareService service, MultiFileMarkDocument document, MultiFileMarkItem item, ushort inputValue, System.Windows.Window? owner)
        {
            // Capture the calibration generation before the UI thread can start a new manual session.
            long calibrationGeneration = ManualCalibrationSessionScope.Generation;
            // An active manual calibration rejects the trigger without a log entry or status
            // message.
            if (ManualCalibrationSessionScope.IsActive)
            {
                return false;
            }

            // IsArmed is read without the lock here; the UI-thread stage rechecks it under
            // _armingGate.
            if (!IsArmed || service is null || item is not { Enabled: true })
            {
                HardwareRuntimeLog.Write(
                    "MultiFile.TriggerRejected",
                    "GPIO trigger failed the initial armed/item guard.",
                    BuildTriggerData(service, item, inputValue, "initial-guard"));
                return false;
            }

            string? triggerBlock = GetInputTriggerBlockReason(service, requireIdle: false);
            if (triggerBlock is not null)
            {
                HardwareRuntimeLog.Write(
                    "MultiFile.TriggerRejected",
                    triggerBlock,
                    BuildTriggerData(service, item, inputValue, "input-health"));
                AutoDisarmForInputFailure(service, triggerBlock);
                return false;
            }

            // A trigger that arrives while the previous run is still completing is latched once and started
            // after its completion signal; a second one cancels the handoff.
            CompletionCaptureResult handoffResult = TryCaptureCompletionHandoff(service, document, item, inputValue, owner);
            // InvalidConsumed and DuplicateRejected both return false. Only the duplicate case
            // disarms and explains; the other drops the trigger because the open handoff is
            // already invalid.
            if (handoffResult != CompletionCaptureResult.NotApplicable)
            {
                if (handoffResult == CompletionCaptureResult.Captured)
                {
                    PublishStatus($"已收到 {Path.GetFileName(item.FileName)} 的下一次 IO 触发；将在当前加工的完成信号发送后启动。");
                    return true;
                }

                if (handoffResult == CompletionCaptureResult.DuplicateRejected)
                {
                    IsArmed = false;
                    PublishStatus("同时收到多个有效触发，本次完成信号已取消，IO 触发已关闭；请检查 PLC 脉冲和输入去抖。");
                }
                return false;
            }

            string? startBlock = GetStartBlockReason(service);
            if (startBlock is not null)
            {
                HardwareRuntimeLog.Write(
                    "MultiFile.TriggerRejected",
                    startBlock,
                    BuildTriggerData(service, item, inputValue, "start-gate"));
                PublishStatus(Tr.F("MultiFile_Status_IgnoredReason", Path.GetFileName(item.FileName), startBlock));
                return false;
            }

            // A busy device or controller rejects the trigger; it is not kept for later.
            if (service.IsProcessing || IsRunning)
            {
                HardwareRuntimeLog.Write(
                    "MultiFile.TriggerRejected",
                    "The device or multi-file controller is busy.",
                    BuildTriggerData(service, item, inputValue, "busy"));
                PublishStatus(Tr.F("MultiFile_Status_IgnoredBusy", Path.GetFileName(item.FileName)));
                return false;
            }

            // The latch moves from 0 to 1 here for one caller only. A further trigger arriving
            // before that launch finishes is dropped.
            if (Interlocked.CompareExchange(ref _triggerLaunchPending, 1, 0) != 0)
            {
                HardwareRuntimeLog.Write(
                    "MultiFile.TriggerRejected",
                    "Another GPIO trigger is already queued.",
                    BuildTriggerData(service, item, inputValue, "launch-pending"));
                return false;
            }

            // Another laser operation may have won after this monitor thread saw a safe snapshot.
            // Acquire the only automation admission point before queuing work.
            if (!LaserOperationLaunchGate.TryAcquire(
                Tr.F("MultiFile_Operation_Io", Path.GetFileName(item.FileName)), out IDisposable? operationLease))
            {
                // The latch taken above is given back when the operation gate refuses.
                ReleaseTriggerLaunchPending();
                HardwareRuntimeLog.Write(
                    "MultiFile.TriggerRejected",
                    LaserOperationLaunchGate.CurrentOperation ?? "Another laser operation holds the launch gate.",
                    BuildTriggerData(service, item, inputValue, "operation-gate"));
                PublishStatus(Tr.F("MultiFile_Status_IgnoredOtherOperation", Path.GetFileName(item.FileName), LaserOperationLaunchGate.CurrentOperation ?? Tr.T("MultiFile_Operation_Other")));
                return false;
            }

            // From here the reservation holds the lease. RunTriggeredItemOnUiThread receives the
            // lease when it claims, and onAborted disarms if the posted launch never runs.
            bool queuedToUi = TryPostTriggeredLaunch(
                System.Windows.Application.Current?.Dispatcher,
                System.Windows.Threading.DispatcherPriority.Normal,
                operationLease!,
                claimedLease => RunTriggeredItemOnUiThread(service, document, item, inputValue, owner, operationLease: claimedLease, calibrationGeneration),
                () =>
                {
                    IsArmed = false;
                    PublishStatus("IO 触发启动请求已被取消，IO 触发已关闭。错误代码：TELVIBEX-2105。");
                });
            if (!queuedToUi)
            {
                HardwareRuntimeLog.Write(
                    "MultiFile.TriggerDispatchFailed",
                    "Failed to queue the GPIO trigger to the UI dispatcher.",
                    BuildTriggerData(service, item, inputValue, "dispatcher-queue-failed"));
            }
            return queuedToUi;
        }

        /// <summary>
        /// Builds the callback handed to the controller as completeDeferredMarkCycle. It opens a
        /// completion handoff and, for an armed start, waits for a fresh input baseline. It then
        /// rechecks armed state, backend, manifest, telemetry and configuration under _armingGate,
        /// and starts the mark-end pulse only if all of them hold. Returns true only when the pulse
        /// was confirmed and the handoff was not invalidated meanwhile.
        /// </summary>
        private static Func<Task<bool>> CreateDeferredCompletionCallback(
            ILaserHardwareService service,
            MultiFileMarkDocument document,
            bool wasArmedAtStart,
            Action<CompletionHandoffState?> stateCreated)
        {
            return async () =>
            {
                CompletionHandoffState? state = BeginCompletionHandoff(service, document, wasArmedAtStart);
                // The caller records the state even when later steps fail, so its
                // FinalizeCompletionHandoff and AbortCompletionHandoff act on this handoff. A null
                // state means another handoff was already open, and no pulse is sent.
                stateCreated?.Invoke(state);
                if (state == null)
                {
                    return false;
                }

                bool pulseSucceeded;
                Task<bool>? pulse = null;
                bool canSendSignal;
                IReadOnlyDictionary<string, object?> safetyData;
                try
                {
                    // For an unarmed start both flags start true and no baseline wait happens;
                    // initialInputValid only feeds the log entry.
                    bool initialInputValid = !state.WasArmed || service?.IsDigitalInputStateValid == true;
                    bool baselineReady = !state.WasArmed;
                    Exception? baselineException = null;
                    Stopwatch baselineWait = Stopwatch.StartNew();
                    if (state.WasArmed && service is not null)
                    {
                        // The blocking baseline wait runs on a pool thread, so the awaiting
                        // caller's thread is not held for up to PortMonitorBaselineTimeoutMs. An
                        // exception is kept for the log and counts as no baseline.
                        baselineReady = await Task.Run(() =>
                        {
                            try
                            {
                                return service.WaitForPortMonitorBaseline(PortMonitorBaselineTimeoutMs);
                            }
                            catch (Exception ex)
                            {
                                baselineException = ex;
                                return false;
                            }
                        });
                    }
                    baselineWait.Stop();
                    if (state.WasArmed)
                    {
                        HardwareRuntimeLog.Write(
                            baselineReady ? "MultiFile.CompletionBaselineRecovered" : "MultiFile.CompletionBaselineTimeout",
                            baselineReady
                                ? "A fresh GPIO baseline is available after marking and galvo park."
                                : "No fresh GPIO baseline was available after marking and galvo park.",
                            data: new Dictionary<string, object?>
                            {
                                ["generation"] = state.Generation,
                                ["boardSn"] = service?.BoardSerialNumber,
                                ["boardCode"] = service?.BoardModelCode,
                                ["initialInputValid"] = initialInputValid,
                                ["currentInputValid"] = service?.IsDigitalInputStateValid == true,
                                ["waitMs"] = baselineWait.ElapsedMilliseconds,
                                ["timeoutMs"] = PortMonitorBaselineTimeoutMs
                            },
                            exception: baselineException);
                    }

                    lock (_armingGate)
                    {
                        bool armed = true;
                        bool activeServiceMatches = true;
                        bool subscribedServiceMatches = true;
                        bool documentMatches = true;
                        bool inputValid = true;
                        string? configChange = null;
                        // For an unarmed start these flags keep their true defaults, so only the
                        // handoff identity, its invalid flag and the baseline decide.
                        if (state.WasArmed)
                        {
                            ILaserHardwareService? subscribed;
                            lock (_inputSubscriptionGate)
                            {
                                subscribed = _inputService;
                            }

                            ILaserHardwareService? activeService = null;
                            try { activeService = LaserHardwareServiceFactory.InstanceOrNull; } catch { }
                            armed = _isArmed;
                            activeServiceMatches = ReferenceEquals(state.Service, activeService);
                            subscribedServiceMatches = ReferenceEquals(state.Service, subscribed);
                            documentMatches = ReferenceEquals(state.Document, Document);
                            inputValid = state.Service?.IsDigitalInputStateValid == true;
                            configChange = GetArmedConfigurationChangeReasonLocked(state.Service, includePortConfiguration: true);
                        }

                        bool sameHandoff;
                        bool handoffWasInvalid;
                        lock (_completionHandoffGate)
                        {
                            sameHandoff = ReferenceEquals(state, _completionHandoff);
                            handoffWasInvalid = state.Invalid;
                            canSendSignal = sameHandoff
                                && !handoffWasInvalid
                                && baselineReady
                                && armed
                                && activeServiceMatches
                                && subscribedServiceMatches
                                && documentMatches
                                && inputValid
                                && configChange is null;
                            // Any failed condition invalidates the handoff and drops a latched
                            // trigger, so FinalizeCompletionHandoff will report the failure and
                            // disarm.
                            if (!canSendSignal)
                            {
                                state.Invalid = true;
                                state.Pending = null;
                                state.Failure = !baselineReady
                                    ? "端口状态未恢复，未发送完成信号。请检查设备连接，错误代码：TELVIBEX-2103。"
                                    : "IO 触发已关闭，未发送完成信号，错误代码：TELVIBEX-2103。";
                            }
                        }

                        safetyData = new Dictionary<string, object?>
                        {
                            ["generation"] = state.Generation,
                            ["baselineReady"] = baselineReady,
                            ["armed"] = armed,
                            ["activeServiceMatches"] = activeServiceMatches,
                            ["subscribedServiceMatches"] = subscribedServiceMatches,
                            ["documentMatches"] = documentMatches,
                            ["inputValid"] = inputValid,
                            ["configurationReason"] = configChange ?? string.Empty,
                            ["handoffMatches"] = sameHandoff,
                            ["handoffWasInvalid"] = handoffWasInvalid
                        };
                        // The pulse is requested while _armingGate is still held, so no disarm can
                        // land between the final check and the start of the output. The pulse is
                        // awaited after the lock is released.
                        pulse = canSendSignal ? service!.PulseDeferredMarkEndOutputAsync() : null;
                    }

                    HardwareRuntimeLog.Write(
                        canSendSignal ? "MultiFile.CompletionSafetyPassed" : "MultiFile.CompletionSafetyFailed",
                        canSendSignal ? "Deferred completion output passed the IO-trigger safety check." : state.Failure,
                        safetyData);
                    if (!canSendSignal)
                    {
                        return false;
                    }

                    pulseSucceeded = await pulse!;
                }
                catch (Exception ex)
                {
                    pulseSucceeded = false;
                    HardwareRuntimeLog.Write(
                        "MultiFile.CompletionPulseException",
                        "标刻完成输出未确认，错误代码：TELVIBEX-2103。",
                        exception: ex);
                }

                // If the handoff was cleared or replaced while the pulse ran, the result is
                // discarded and false is returned. Otherwise the pulse outcome is stored, and a
                // failed pulse invalidates the handoff. A handoff invalidated during the pulse
                // also yields false.
                lock (_completionHandoffGate)
                {
                    if (!ReferenceEquals(state, _completionHandoff))
                    {
                        return false;
                    }

                    state.PulseSucceeded = pulseSucceeded;
                    if (!pulseSucceeded)
                    {
                        state.Invalid = true;
                        state.Pending = null;
                        state.Failure = "标刻完成输出未确认，错误代码：TELVIBEX-2103。";
                    }
                    return pulseSucceeded && !state.Invalid;
                }
            };
        }

        /// <summary>
        /// Polls a baseline wait until it succeeds or timeoutMs is used up. Each poll waits at most
        /// InputHealthStaleGracePolls milliseconds, then sleeps retryDelayMs (at least 1), capped
        /// to the remaining time. With timeoutMs 250 and retryDelayMs 50, polls of up to 100 ms
        /// alternate with 50 ms sleeps, ending with one zero-wait poll once nothing remains. A
        /// negative timeout gives one zero-wait poll.
        /// </summary>
        internal static bool WaitForCompletionInputBaseline(
            Func<int, bool> waitForBaseline,
            int timeoutMs,
            int retryDelayMs)
        {
            if (waitForBaseline is null)
            {
                return false;
            }

            int desiredTimeoutMs = Math.Max(0, timeoutMs);
            int delayMs = Math.Max(1, retryDelayMs);
            Stopwatch wait = Stopwatch.StartNew();
            while (true)
            {
                int elapsedMs = (int)Math.Min(int.MaxValue, wait.ElapsedMilliseconds);
                int remainingMs = Math.Max(0, desiredTimeoutMs - elapsedMs);
                int pollGraceMs = Math.Min(InputHealthStaleGracePolls, remainingMs);
                if (waitForBaseline(pollGraceMs))
                {
                    return true;
                }
                if (remainingMs == 0)
                {
                    return false;
                }

                Thread.Sleep(Math.Min(delayMs, remainingMs));
            }
        }

        /// <summary>
        /// Opens the single completion handoff, or returns null if one is already open. The new
        /// state records the service, the manifest and whether the run started armed, and it
        /// becomes the current _completionHandoff.
        /// </summary>
        private static CompletionHandoffState? BeginCompletionHandoff(
            ILaserHardwareService? service,
            MultiFileMarkDocument? document,
            bool wasArmedAtStart)
        {
            lock (_completionHandoffGate)
            {
                if (_completionHandoff is not null)
                {
                    return null;
                }

                long generation = Interlocked.Increment(ref _completionHandoffGeneration);
                CompletionHandoffState state = new()
                {
                    Generation = generation,
                    Service = service,
                    Document = document,
                    WasArmed = wasArmedAtStart
                };
                _completionHandoff = state;
                HardwareRuntimeLog.Write(
                    "MultiFile.CompletionHandoffOpened",
                    data: new Dictionary<string, object?>
                    {
                        ["generation"] = generation,
                        ["boardSn"] = service?.BoardSerialNumber,
                        ["boardCode"] = service?.BoardModelCode,
                        ["armed"] = wasArmedAtStart
                    });
                return state;
            }
        }

        /// <summary>
        /// Latches a trigger that arrives while an armed completion handoff for the same backend
        /// and manifest is open. The first such trigger is stored as Pending and started later by
        /// FinalizeCompletionHandoff, while a second one invalidates the handoff. Triggers with no
        /// matching armed handoff return NotApplicable and go through the normal start gates.
        /// </summary>
        private static CompletionCaptureResult TryCaptureCompletionHandoff(
            ILaserHardwareService? service,
            MultiFileMarkDocument? document,
            MultiFileMarkItem item,
            ushort inputValue,
            System.Windows.Window? owner)
        {
            if (!IsArmed)
            {
                return CompletionCaptureResult.NotApplicable;
            }

            lock (_completionHandoffGate)
            {
                CompletionHandoffState? state = _completionHandoff;
                if (state is null || !state.WasArmed || !ReferenceEquals(state.Service, service) || !ReferenceEquals(state.Document, document))
                {
                    return CompletionCaptureResult.NotApplicable;
                }
                // An already invalid handoff swallows the trigger without starting it.
                if (state.Invalid)
                {
                    return CompletionCaptureResult.InvalidConsumed;
                }

                if (state.Pending is not null)
                {
                    state.Invalid = true;
                    state.Pending = null;
                    state.Failure = "同时收到多个 IO 触发，未发送完成信号，错误代码：TELVIBEX-2104。";
                    HardwareRuntimeLog.Write(
                        "MultiFile.CompletionHandoffDuplicateTrigger",
                        state.Failure,
                        new Dictionary<string, object?>
                        {
                            ["generation"] = state.Generation,
                            ["file"] = item?.FileName,
                            ["input"] = $"0x{inputValue:X4}"
                        });
                    return CompletionCaptureResult.DuplicateRejected;
                }

                state.Pending = new PendingCompletionTrigger
                {
                    Service = service,
                    Document = document,
                    Item = item,
                    InputValue = inputValue,
                    Owner = owner
                };
                HardwareRuntimeLog.Write(
                    "MultiFile.CompletionHandoffTriggerLatched",
                    data: new Dictionary<string, object?>
                    {
                        ["generation"] = state.Generation,
                        ["file"] = item?.FileName,
                        ["input"] = $"0x{inputValue:X4}"
                    });
                return CompletionCaptureResult.Captured;
            }
        }

        /// <summary>
        /// Settles the handoff after a run. A null state means no deferred completion was requested
        /// and succeeds without touching the lease. On success with a latched trigger the lease is
        /// transferred to the next launch; on failure the trigger is disarmed and the lease
        /// disposed. The handoff is cleared in every case, so the caller's later
        /// AbortCompletionHandoff only disposes the lease.
        /// </summary>
        private static bool FinalizeCompletionHandoff(CompletionHandoffState? state, IDisposable? currentLease, out string? failure)
        {
            failure = null;
            if (state is null)
            {
                return true;
            }

            PendingCompletionTrigger? triggerToStart = null;
            IDisposable? nextLease = null;
            bool completed;

            // Keep the armed-state transition and the transfer/discard decision in one critical section.
            lock (_armingGate)
            {
                lock (_completionHandoffGate)
                {
                    // Completion requires this to be the open handoff, with a confirmed pulse, no
                    // invalidation, and the same backend and manifest as now. For an armed start
                    // it also requires a still-armed trigger and an unchanged snapshot.
                    completed = ReferenceEquals(state, _completionHandoff)
                        && state.PulseSucceeded
                        && !state.Invalid
                        && (!state.WasArmed || _isArmed)
                        && ReferenceEquals(state.Service, LaserHardwareServiceFactory.InstanceOrNull)
                        && ReferenceEquals(state.Document, Document)
                        && (!state.WasArmed || GetArmedConfigurationChangeReasonLocked(state.Service, includePortConfiguration: true) is null);

                    if (completed && state.Pending is not null)
                    {
                        string operation = "多文档 IO：" + Path.GetFileName(state.Pending.Item?.FileName);
                        // TryTransfer fills nextLease for the latched trigger's operation. If it
                        // refuses, the whole handoff counts as failed.
                        if (LaserOperationLaunchGate.TryTransfer(currentLease, operation, ref nextLease))
                        {
                            triggerToStart = state.Pending;
                        }
                        else
                        {
                            completed = false;
                            state.Failure = "无法启动下一项 IO 加工，错误代码：TELVIBEX-2105。";
                        }
                    }

                    if (!completed)
                    {
                        failure = state.Failure ?? "未能发送完成信号，IO 触发已关闭，错误代码：TELVIBEX-2105。";
                        _isArmed = false;
                        DetachInputSubscriptionLocked();
                        currentLease?.Dispose();
                    }
                    else if (triggerToStart is null)
                    {
                        // Completed with nothing latched, so the run's lease is disposed here.
                        currentLease?.Dispose();
                    }
                    _completionHandoff = null;
                }
            }

            if (!completed)
            {
                nextLease?.Dispose();
                HardwareRuntimeLog.Write("MultiFile.CompletionHandoffFailed", failure);
                return false;
            }

            // Scheduling happens after both locks are released. If the launch cannot be posted,
            // the trigger is disarmed through the setter.
            if (triggerToStart is not null && !ScheduleTransferredTrigger(triggerToStart, nextLease))
            {
                IsArmed = false;
                failure = "无法启动下一项 IO 加工，IO 触发已关闭，错误代码：TELVIBEX-2105。";
                HardwareRuntimeLog.Write("MultiFile.CompletionHandoffDispatchFailed", failure);
                return false;
            }

            HardwareRuntimeLog.Write(
                "MultiFile.CompletionHandoffCompleted",
                data: new Dictionary<string, object?>
                {
                    ["generation"] = state.Generation,
                    ["latchedNext"] = triggerToStart is not null
                });
            return true;
        }

        /// <summary>
        /// Posts the latched trigger with the transferred lease. The latch is incremented rather
        /// than compare-exchanged because a finished triggered run still holds its own latch while
        /// it finalizes. The launch's finally block, or the reservation's abort, gives this
        /// increment back.
        /// </summary>
        private static bool ScheduleTransferredTrigger(PendingCompletionTrigger pending, IDisposable? transferredLease)
        {
            System.Windows.Threading.Dispatcher? dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (pending is null || transferredLease is null)
            {
                transferredLease?.Dispose();
                return false;
            }

            // Hold the launch latch until the transferred launch finishes or aborts.
            long calibrationGeneration = SOLROVIA.CalibrationBench.ManualCalibrationSessionScope.Generation;
            Interlocked.Increment(ref _triggerLaunchPending);
            return TryPostTriggeredLaunch(
                dispatcher,
                System.Windows.Threading.DispatcherPriority.Normal,
                transferredLease,
                claimedLease =>
                    RunTriggeredItemOnUiThread(
                        pending.Service,
                        pending.Document,
                        pending.Item,
                        pending.InputValue,
                        pending.Owner,
                        claimedLease,
                        calibrationGeneration),
                () =>
                {
                    IsArmed = false;
                    PublishStatus("下一项 IO 加工启动请求已被取消，IO 触发已关闭。错误代码：TELVIBEX-2105。");
                });
        }

        /// <summary>
        /// Marks the open handoff invalid and drops its latched trigger, but leaves it open. The
        /// run's FinalizeCompletionHandoff later sees Invalid, reports this reason as the failure
        /// and disarms. Callers hold _armingGate.
        /// </summary>
        private static void InvalidateCompletionHandoffLocked(string reason)
        {
            lock (_completionHandoffGate)
            {
                if (_completionHandoff is not null)
                {
                    _completionHandoff.Invalid = true;
                    _completionHandoff.Pending = null;
                    _completionHandoff.Failure = reason;
                }
            }
        }

        /// <summary>
        /// Cleanup for a run's finally path. If the state is still the open handoff, it is
        /// invalidated, closed and, for an armed start, the trigger is disarmed; an existing
        /// Failure message is kept. A handoff already cleared by FinalizeCompletionHandoff is left
        /// alone. The lease is disposed in every case.
        /// </summary>
        private static void AbortCompletionHandoff(CompletionHandoffState? state, IDisposable? currentLease, string reason)
        {
            bool changedArmed = false;
            if (state is not null)
            {
                // Use the same lock order as IsArmed/FinalizeCompletionHandoff before disarming
                // or discarding a later-matching handoff.
                lock (_armingGate)
                {
                    lock (_completionHandoffGate)
                    {
                        if (ReferenceEquals(state, _completionHandoff))
                        {
                            state.Invalid = true;
                            state.Pending = null;
                            state.Failure ??= string.IsNullOrWhiteSpace(reason)
                                ? "本次 IO 加工未正常完成，IO 触发已关闭，错误代码：TELVIBEX-2105。"
                                : reason;
                            _completionHandoff = null;
                            changedArmed = true;
                        }
                    }

                    if (changedArmed && state.WasArmed)
                    {
                        _isArmed = false;
                        DetachInputSubscriptionLocked();
                    }
                }
            }

            currentLease?.Dispose();
            if (changedArmed)
            {
                HardwareRuntimeLog.Write(
                    "MultiFile.CompletionHandoffAborted",
                    state!.Failure,
                    data: new Dictionary<string, object?>
                    {
                        ["generation"] = state.Generation,
                        ["armed"] = state.WasArmed
                    });
            }
        }

        /// <summary>
        /// Used when one sample activates several items. Only an open handoff that started armed is
        /// affected: it is invalidated with the ambiguity reason, the trigger is disarmed, and true
        /// is returned. With no such handoff nothing changes and false is returned.
        /// </summary>
        private static bool InvalidateAmbiguousCompletionHandoff(string reason)
        {
            bool invalidated;
            // Disarm under the UI/armed -> handoff lock order so a trigger can never obtain the new
            // operation lease and run without the already-planned completion signal.
            lock (_armingGate)
            {
                invalidated = false;
                lock (_completionHandoffGate)
                {
                    if (_completionHandoff?.WasArmed == true)
                    {
                        _completionHandoff.Invalid = true;
                        _completionHandoff.Pending = null;
                        _completionHandoff.Failure = reason + " 错误代码：TELVIBEX-2104。";
                        invalidated = true;
                    }
                }
                if (!invalidated)
                {
                    return false;
                }

                _isArmed = false;
                DetachInputSubscriptionLocked();
                HardwareRuntimeLog.Write("MultiFile.CompletionHandoffAmbiguous", reason);
                return true;
            }
        }

        /// <summary>
        /// Takes the launch latch so that no queued trigger can start, publishes the message, and
        /// posts the release at ContextIdle priority. If the latch is already held, the sample is
        /// dropped with no status.
        /// </summary>
        private static void SuppressAmbiguousTrigger(string message)
        {
            if (Interlocked.CompareExchange(ref _triggerLaunchPending, 1, 0) != 0)
            {
                return;
            }
            PublishStatus(message);
            // Release the latch on a later dispatcher turn so work already queued observes the suppression.
            TryPostPendingRelease(
                System.Windows.Application.Current?.Dispatcher,
                System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Async void launch on the UI thread for a queued trigger. It rechecks calibration, armed
        /// state, manifest and item, backend identity, snapshot, input health and start gates, and
        /// any failure logs and returns. Every exception is caught here because nothing awaits this
        /// method. The finally block disposes an unused lease and releases the launch latch.
        /// </summary>
        private static async void RunTriggeredItemOnUiThread(
            ILaserHardwareService service,
            MultiFileMarkDocument document,
            MultiFileMarkItem item,
            ushort inputValue,
            System.Windows.Window? owner,
            IDisposable operationLease,
            long calibrationGeneration)
        {
            try
            {
                // AllowsDocumentStart decides against the generation captured when the trigger was
                // queued; a refusal returns without a log entry.
                if (!ManualCalibrationSessionScope.AllowsDocumentStart(calibrationGeneration))
                {
                    return;
                }
                HardwareRuntimeLog.Write(
                    "MultiFile.TriggerDispatchStarted",
                    "Queued GPIO trigger entered the UI thread.",
                    BuildTriggerData(service, item, inputValue, "ui-dispatch-started"));
                // The item must still be enabled and belong to the same manifest instance that was
                // current when the trigger was queued.
                if (!IsArmed || !ReferenceEquals(document, Document) || item is not { Enabled: true } || !document.Items.Contains(item))
                {
                    HardwareRuntimeLog.Write(
                        "MultiFile.TriggerRejected",
                        "Armed document or item state changed before UI dispatch.",
                        BuildTriggerData(service, item, inputValue, "ui-state-changed"));
                    return;
                }

                ILaserHardwareService activeService;
                try
                {
                    activeService = LaserHardwareServiceFactory.Instance;
                }
                catch (Exception ex)
                {
                    HardwareRuntimeLog.Write(
                        "MultiFile.TriggerRejected",
                        "Unable to resolve the active hardware service on the UI thread.",
                        BuildTriggerData(service, item, inputValue, "ui-service-lookup"),
                        ex);
                    return;
                }

                if (!ReferenceEquals(service, activeService))
                {
                    HardwareRuntimeLog.Write(
                        "MultiFile.TriggerRejected",
                        "The active hardware service changed before UI dispatch.",
                        BuildTriggerData(service, item, inputValue, "ui-service-changed"));
                    return;
                }

                string? configChange;
                lock (_armingGate)
                {
                    if (!_isArmed)
                    {
                        return;
                    }

                    configChange = GetArmedConfigurationChangeReasonLocked(service, includePortConfiguration: true);
                }

                if (configChange is not null)
                {
                    HardwareRuntimeLog.Write(
                        "MultiFile.TriggerRejected",
                        configChange,
                        BuildTriggerData(service, item, inputValue, "ui-configuration-changed"));
                    AutoDisarmForInputFailure(service, configChange);
                    return;
                }

                string? inputBlock = GetInputTriggerBlockReason(service, requireIdle: false);
                if (inputBlock is not null)
                {
                    HardwareRuntimeLog.Write(
                        "MultiFile.TriggerRejected",
                        inputBlock,
                        BuildTriggerData(service, item, inputValue, "ui-input-health"));
                    AutoDisarmForInputFailure(service, inputBlock);
                    return;
                }

                string? startBlock = GetStartBlockReason(service);
                if (startBlock is not null)
                {
                    HardwareRuntimeLog.Write(
                        "MultiFile.TriggerRejected",
                        startBlock,
                        BuildTriggerData(service, item, inputValue, "ui-start-gate"));
                    PublishStatus(Tr.F("MultiFile_Status_IgnoredReason", Path.GetFileName(item.FileName), startBlock!));
                    return;
                }

                // The status names the trigger port by its board input name, or bitN when the map
                // has none. Items without a trigger port are described by their mask.
                string triggerName = item.TriggerPortIndex is int triggerPort
                    ? BoardIoMap.ForBoardCode(service.BoardModelCode).InputNameForBit(triggerPort) ?? $"bit{triggerPort}"
                    : Tr.F("MultiFile_Trigger_Combination", item.IoMask);
                PublishStatus(Tr.F("MultiFile_Status_Triggered", triggerName, Path.GetFileName(item.FileName)));
                owner ??= System.Windows.Application.Current?.MainWindow;
                // Hand the queued launch lease to the operation task; this method no longer disposes it.
                IDisposable operationLeaseForRun = operationLease;
                // Clearing the local stops the finally block from disposing the lease;
                // StartItemCoreAsync's own finally disposes it.
                operationLease = null!;
                await StartItemCoreAsync(
                    owner,
                    document,
                    item,
                    inputValue,
                    service,
                    operationLeaseForRun,
                    isIoTriggered: true).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                HardwareRuntimeLog.Write(
                    "MultiFile.TriggerDispatchException",
                    "Unexpected exception while launching a queued GPIO trigger.",
                    BuildTriggerData(service, item, inputValue, "ui-dispatch-exception"),
                    ex);
                PublishStatus(Tr.T("MultiFile_Status_TriggerException"));
            }
            finally
            {
                operationLease?.Dispose();
                // Because the run is awaited above, the latch stays held for the whole triggered
                // run, not only for the dispatch.
                ReleaseTriggerLaunchPending();
                HardwareRuntimeLog.Write(
                    "MultiFile.TriggerDispatchFinished",
                    "GPIO trigger UI dispatch finished.",
                    BuildTriggerData(service, item, inputValue, "ui-dispatch-finished"));
            }
        }

        /// <summary>
        /// Manual run of every matching item through the controller. The launch-gate lease is held
        /// for the whole run. The completion callback may open a handoff that
        /// FinalizeCompletionHandoff settles, and the finally block aborts any handoff still open
        /// and disposes the lease.
        /// </summary>
        private static async Task<MultiFileMarkRunResult> StartMatchingCoreAsync(System.Windows.Window owner)
        {
            // Bind the active selection for the whole asynchronous run.
            MultiFileMarkDocument? document = Document;
            if (!LaserOperationLaunchGate.TryAcquire(Tr.T("MultiFile_Operation_ManualMatch"), out IDisposable? operationLease))
            {
                string holder = LaserOperationLaunchGate.CurrentOperation ?? Tr.T("MultiFile_Operation_Other");
                string busyMessage = Tr.F("MultiFile_Error_OtherOperation", holder);
                MarkingOperationFeedback.Publish(busyMessage, true);
                return new MultiFileMarkRunResult((ushort)0, null, 0, false, busyMessage);
            }

            CompletionHandoffState? completionHandoff = null;
            try
            {
                MultiFileMarkRunResult? preflight = Preflight(owner, document, out ILaserHardwareService? service, out MultiFileMarkController? controller);
                if (preflight is not null)
                {
                    HandleResult(preflight, owner);
                    return preflight;
                }

                ConfigParametersSettings config = LoadConfig();
                // The armed state at start decides whether the completion callback performs the
                // armed checks and whether preloaded documents are required.
                bool armedAtStart = IsArmed;
                Func<Task<bool>> completionSignalCallback = CreateDeferredCompletionCallback(
                    service!,
                    document!,
                    armedAtStart,
                    state => completionHandoff = state);
                MultiFileMarkRunResult result = await controller!.RunMatchingAsync(
                    document!,
                    config,
                    completeDeferredMarkCycle: completionSignalCallback,
                    requirePreloadedDocument: armedAtStart);
                // A failed handoff keeps the run result but marks the completion signal as failed
                // and replaces its message.
                if (!FinalizeCompletionHandoff(completionHandoff, operationLease, out string? signalFailure))
                {
                    result = result with
                    {
                        CompletionSignalSucceeded = false,
                        Message = signalFailure ?? "未能发送完成信号，IO 触发已关闭，错误代码：TELVIBEX-2105。"
                    };
                }

                HandleResult(result, owner);
                return result;
            }
            catch (MultiFileDocumentException ex)
            {
                // Document failures log their own error code and show their message to the
                // operator; other exceptions get the generic code below.
                HardwareRuntimeLog.Write(
                    "MultiFile.StartMatchingDocumentFailed",
                    ex.Message,
                    data: new Dictionary<string, object?>
                    {
                        ["errorCode"] = ex.ErrorCode
                    },
                    exception: ex);
                var failed = new MultiFileMarkRunResult((ushort)0, null, 0, false, ex.Message);
                HandleResult(failed, owner);
                return failed;
            }
            catch (Exception ex)
            {
                string operatorMessage = ReportUnexpectedFailure("MultiFile.StartMatchingFailed", Tr.T("MultiFile_Error_StartFailed"), UnexpectedFailureCode, ex);
                var failed = new MultiFileMarkRunResult((ushort)0, null, 0, false, operatorMessage);
                HandleResult(failed, owner);
                return failed;
            }
            finally
            {
                AbortCompletionHandoff(completionHandoff, operationLease, "多文档手动匹配加工异常中止，错误代码：TELVIBEX-2105。");
                operationLease.Dispose();
            }
        }

        /// <summary>
        /// Runs one item, either manually or from an IO trigger. A trigger passes its lease in,
        /// while a manual call acquires one here. Preflight, a backend identity check and an armed
        /// recheck come before the run, and completion is settled as in StartMatchingCoreAsync.
        /// </summary>
        private static async Task<MultiFileMarkRunResult> StartItemCoreAsync(
            System.Windows.Window owner,
            MultiFileMarkDocument? document,
            MultiFileMarkItem? item,
            ushort inputValue,
            ILaserHardwareService? service,
            IDisposable? operationLease = null,
            bool isIoTriggered = false)
        {
            if (operationLease == null
                && !LaserOperationLaunchGate.TryAcquire(Tr.F("MultiFile_Operation_Item", Path.GetFileName(item?.FileName)), out operationLease))
            {
                string holder = LaserOperationLaunchGate.CurrentOperation ?? Tr.T("MultiFile_Operation_Other");
                string busyMessage = Tr.F("MultiFile_Error_OtherOperation", holder);
                MarkingOperationFeedback.Publish(busyMessage, true);
                return new MultiFileMarkRunResult(inputValue, item, 0, false, busyMessage);
            }

            CompletionHandoffState? completionHandoff = null;
            try
            {
            // A triggered run is cancelled if the trigger was disarmed after dispatch.
            if (isIoTriggered && !IsArmed)
            {
                PublishStatus("IO 触发已关闭，本次加工已取消。");
                return new MultiFileMarkRunResult(inputValue, item, 0, false, "IO 触发已关闭，本次加工已取消。");
            }

            MultiFileMarkRunResult? preflight = Preflight(owner, document!, out ILaserHardwareService? activeService, out MultiFileMarkController? controller);
            if (preflight is not null)
            {
                HandleResult(preflight, owner);
                return preflight;
            }

            // A trigger bound to one backend must not run on another; a null service skips this
            // check.
            if (service is not null && !ReferenceEquals(service, activeService))
            {
                string message = Tr.T("MultiFile_Error_BoardChangedAfterTrigger");
                PublishStatus(message);
                var failed = new MultiFileMarkRunResult(inputValue, item, 0, false, message);
                HandleResult(failed, owner);
                return failed;
            }

            ConfigParametersSettings config = LoadConfig();
            // Read again after Preflight because other threads can disarm at any time. The value
            // read here drives the completion callback and the preload requirement.
            bool armedAtStart = IsArmed;
            if (isIoTriggered && !armedAtStart)
            {
                string message = "IO 触发状态已变化，本次加工已取消。";
                PublishStatus(message);
                return new MultiFileMarkRunResult(inputValue, item, 0, false, message);
            }

            Func<Task<bool>> completionSignalCallback = CreateDeferredCompletionCallback(
                activeService!,
                document!,
                armedAtStart,
                state => completionHandoff = state);
            MultiFileMarkRunResult result = await controller!.RunItemAsync(
                document!,
                item!,
                inputValue,
                config,
                completeDeferredMarkCycle: completionSignalCallback,
                requirePreloadedDocument: isIoTriggered || armedAtStart);
            if (!FinalizeCompletionHandoff(completionHandoff, operationLease, out string? signalFailure))
            {
                result = result with
                {
                    CompletionSignalSucceeded = false,
                    Message = signalFailure ?? "未能发送完成信号，IO 触发已关闭，错误代码：TELVIBEX-2105。"
                };
            }
            HandleResult(result, owner);
            return result;
            }
            catch (MultiFileDocumentException ex)
            {
                HardwareRuntimeLog.Write(
                    "MultiFile.StartItemDocumentFailed",
                    ex.Message,
                    data: new Dictionary<string, object?>
                    {
                        ["errorCode"] = ex.ErrorCode,
                        ["item"] = item?.FileName
                    },
                    exception: ex);
                var failed = new MultiFileMarkRunResult(inputValue, item, 0, false, ex.Message);
                HandleResult(failed, owner);
                return failed;
            }
            catch (Exception ex)
            {
                string operatorMessage = ReportUnexpectedFailure("MultiFile.StartItemFailed", Tr.T("MultiFile_Error_StartFailed"), UnexpectedFailureCode, ex);
                var failed = new MultiFileMarkRunResult(inputValue, item, 0, false, operatorMessage);
                HandleResult(failed, owner);
                return failed;
            }
            finally
            {
                AbortCompletionHandoff(completionHandoff, operationLease, "多文档 IO 加工异常中止，错误代码：TELVIBEX-2105。");
                operationLease?.Dispose();
            }
        }

        /// <summary>
        /// Common start checks, in order. Returns a failure result, usually after publishing
        /// feedback, or null with service and controller set. On early failures service is left
        /// null.
        /// </summary>
        private static MultiFileMarkRunResult? Preflight(
            System.Windows.Window owner,
            MultiFileMarkDocument document,
            out ILaserHardwareService? service,
            out MultiFileMarkController? controller)
        {
            service = null;
            controller = null;

            if (_persistenceFaulted)
            {
                string message = _persistenceFaultMessage ?? "多文档上一轮未安全完成，请排除故障后重新启用 IO 触发。";
                MarkingOperationFeedback.Publish(message, true);
                return new MultiFileMarkRunResult((ushort)0, null, 0, false, message) { PersistenceSucceeded = false };
            }

            if (document is null || document.Items.Count == 0)
            {
                string message = Tr.T("MultiFile_Error_LoadListFirst");
                MarkingOperationFeedback.Publish(message, true);
                return new MultiFileMarkRunResult((ushort)0, null, 0, false, message);
            }

            // An armed trigger is revalidated before any run; a failure disarms and reports why.
            if (IsArmed && !TryValidateConfiguration(document!, out string configurationMessage))
            {
                IsArmed = false;
                string message = "多文档 IO 配置已变化，IO 触发已关闭：" + configurationMessage;
                MarkingOperationFeedback.Publish(message, true);
                return new MultiFileMarkRunResult((ushort)0, null, 0, false, message);
            }

            // If Instance throws, the caller's catch reports it as a generic start failure.
            service = LaserHardwareServiceFactory.Instance;
            if (GetStartBlockReason(service) is { } blockReason)
            {
                MarkingOperationFeedback.Publish(blockReason, true);
                return new MultiFileMarkRunResult((ushort)0, null, 0, false, blockReason);
            }

            if (!LaserHardwareServiceFactory.IsServiceReadyForMarking(service))
            {
                string message = Tr.T("MultiFile_Error_BoardNotReady");
                MarkingOperationFeedback.Publish(message, true);
                return new MultiFileMarkRunResult((ushort)0, null, 0, false, message);
            }

            controller = GetController(service);
            // A running controller refuses the start without publishing feedback here.
            if (controller.IsRunning)
            {
                string message = Tr.T("MultiFile_Error_AlreadyRunning");
                return new MultiFileMarkRunResult((ushort)0, null, 0, false, message);
            }

            return null;
        }

        /// <summary>
        /// Returns the controller bound to service, creating and subscribing a new one when the
        /// service differs. Switching while the current controller runs throws. The old
        /// controller's status subscription is removed before it is replaced.
        /// </summary>
        private static MultiFileMarkController GetController(ILaserHardwareService service)
        {
            lock (_controllerGate)
            {
                if (ReferenceEquals(_controllerService, service) && _controller != null)
                {
                    return _controller;
                }

                if (_controller?.IsRunning == true)
                {
                    throw new InvalidOperationException(Tr.T("MultiFile_Error_CannotSwitchBoard"));
                }

                if (_controller != null)
                {
                    _controller.StatusChanged -= OnControllerStatusChanged;
                }

                _controllerService = service;
                _controller = new MultiFileMarkController(service);
                _controller.StatusChanged += OnControllerStatusChanged;
                return _controller;
            }
        }

        /// <summary>Snapshot every property that can influence armed GPIO action selection without re-reading XD files.</summary>
        private static string? BuildDocumentTriggerSignature(MultiFileMarkDocument? document)
        {
            // Length-prefixed tokens keep the string unambiguous: names a| and b give 2:a||1:b|,
            // while a and |b give 1:a|2:|b|. Null items are marked, and any exception yields null,
            // which callers treat as a change.
            if (document == null)
            {
                return null;
            }

            try
            {
                System.Text.StringBuilder signature = new();
                AppendSignatureToken(signature, document.FileName);
                signature.Append(document.Items.Count).Append('|');
                foreach (MultiFileMarkItem item in document.Items)
                {
                    if (item == null)
                    {
                        signature.Append("<null>|");
                        continue;
                    }

                    AppendSignatureToken(signature, item.FileName);
                    signature.Append(item.IoMask).Append('|')
                        .Append(item.IoExpectedValue).Append('|')
                        .Append(item.Enabled ? '1' : '0').Append('|');
                }
                return signature.ToString();
            }
            catch (Exception ex)
            {
                HardwareRuntimeLog.Write("MultiFile.TriggerSignatureFailed", "无法稳定读取多文档触发映射。", exception: ex);
                return null;
            }
        }

        /// <summary>Snapshot the single effective board-side configuration used by GPIO arming.</summary>
        private static string? BuildPortConfigurationSignature(PortMonitorConfig? config)
        {
            // Serialises the port-monitor settings in a fixed order, including stop masks, stop
            // messages and alarm entries. A null config or an exception yields null, which fails
            // arming or counts as drift later.
            if (config == null)
            {
                return null;
            }

            try
            {
                System.Text.StringBuilder signature = new();
                AppendPortSignature(signature, config.DoorInput);
                AppendPortSignature(signature, config.PauseSignalInput);
                signature.Append(config.EnablePauseMode ? '1' : '0').Append('|');
                AppendPortSignature(signature, config.StartMarkInput);
                signature.Append(config.StartMarkPulseMode ? '1' : '0').Append('|');
                AppendPortSignature(signature, config.RedLightInput);
                AppendPortSignature(signature, config.RedLightOutput);
                AppendPortSignature(signature, config.LaserReadyInput);
                AppendPortSignature(signature, config.LaserReadyOutput);
                AppendPortSignature(signature, config.MarkingOutput);
                AppendPortSignature(signature, config.MarkEndOutput);
                signature.Append(config.MarkEndPulseWidthMs).Append('|');
                AppendPortSignature(signature, config.StopAckOutput);
                signature.Append(config.StopAckPulseWidthMs).Append('|')
                    .Append(config.StopIoHighMask).Append('|')
                    .Append(config.StopIoLowMask).Append('|')
                    .Append(config.FilterTimeMs).Append('|');

                string[] messages = config.StopIoMessages ?? [];
                signature.Append(messages.Length).Append('|');
                foreach (string message in messages)
                {
                    AppendSignatureToken(signature, message);
                }

                List<PortMonitorAlarmConfig>? alarms = config.LaserAlarms;
                signature.Append(alarms?.Count ?? 0).Append('|');
                if (alarms != null)
                {
                    foreach (PortMonitorAlarmConfig? alarm in alarms)
                    {
                        if (alarm == null)
                        {
                            signature.Append("<null>|");
                            continue;
                        }

                        signature.Append(alarm.Enabled ? '1' : '0').Append('|');
                        AppendSignatureToken(signature, alarm.Name);
                        signature.Append(alarm.Status11 ? '1' : '0').Append('|')
                            .Append(alarm.Status12 ? '1' : '0').Append('|')
                            .Append(alarm.Status16 ? '1' : '0').Append('|')
                            .Append(alarm.Status21 ? '1' : '0').Append('|')
                            .Append(alarm.ActionMode).Append('|');
                        AppendPortSignature(signature, alarm.Output);
                    }
                }

                return signature.ToString();
            }
            catch (Exception ex)
            {
                HardwareRuntimeLog.Write("MultiFile.PortSignatureFailed", "无法稳定读取端口配置。", exception: ex);
                return null;
            }
        }

        private static void AppendPortSignature(System.Text.StringBuilder builder, PortMonitorPortConfig? port)
        {
            // A port with index 3 and active-high becomes 3:1|, a port with no index and
            // active-low becomes -:0|, and a null port becomes <null>|.
            if (port == null)
            {
                builder.Append("<null>|");
                return;
            }

            builder.Append(port.PortIndex?.ToString() ?? "-")
                .Append(':')
                .Append(port.ActiveHigh ? '1' : '0')
                .Append('|');
        }

        private static void AppendSignatureToken(System.Text.StringBuilder builder, string? value)
        {
            // A value abc is written as 3:abc|, and null is written like an empty value.
            value ??= string.Empty;
            builder.Append(value.Length).Append(':').Append(value).Append('|');
        }

        private static ConfigParametersSettings LoadConfig()
        {
            // Reads the saved ConfigParametersSettings and falls back to defaults when there is no
            // context or no saved value, then resolves them to runtime settings. It is called
            // fresh for each check, so every comparison sees the latest saved settings.
            return (AppContext.Current?.LoadLocalSettings<ConfigParametersSettings>("ConfigParametersSettings")
                    ?? new ConfigParametersSettings())
                .ResolveRuntimeSettings();
        }

        /// <summary>
        /// Lists inputs already bound to port roles, one entry per role with its bit mask. Port
        /// indices outside 0–15 are ignored, and the pause input counts only when pause mode is on.
        /// The stop high and low masks are merged into one entry, for example 0x0010 | 0x0020 =
        /// 0x0030.
        /// </summary>
        private static List<(ushort Mask, string Name)> BuildReservedInputRoles(ConfigParametersSettings? config)
        {
            var result = new List<(ushort, string)>();
            static void Add(PortRole? role, string name, List<(ushort, string)> target)
            {
                if (role?.PortIndex is int port && port is >= 0 and <= 15)
                {
                    target.Add(((ushort)(1 << port), name));
                }
            }

            Add(config?.DoorInput, Tr.T("MultiFile_Role_DoorInput"), result);
            if (config?.EnablePauseMode == true)
            {
                Add(config.PauseSignalInput, Tr.T("MultiFile_Role_PauseInput"), result);
            }
            Add(config?.LaserReadyInput, Tr.T("MultiFile_Role_LaserReadyInput"), result);
            Add(config?.RedLightInput, Tr.T("MultiFile_Role_RedLightInput"), result);
            Add(config?.StartMarkInput, Tr.T("MultiFile_Role_GlobalStartInput"), result);
            ushort stopMask = (ushort)((config?.StopIoHighMask ?? 0) | (config?.StopIoLowMask ?? 0));
            if (stopMask != 0)
            {
                result.Add((stopMask, Tr.T("MultiFile_Role_StopInput")));
            }
            return result;
        }

        /// <summary>
        /// Returns the first reason triggers cannot be taken from this backend, or null if there is
        /// none. The reasons are a missing service, a service that is no longer the active one or
        /// cannot be confirmed, a service not ready for marking, an unknown board, or stale
        /// telemetry. requireIdle adds the start gates, though every call here passes false.
        /// </summary>
        private static string? GetInputTriggerBlockReason(ILaserHardwareService? service, bool requireIdle)
        {
            if (service == null)
            {
                return Tr.T("MultiFile_Reason_BoardServiceUnavailable");
            }

            ILaserHardwareService? active;
            try { active = LaserHardwareServiceFactory.InstanceOrNull; }
            catch { return Tr.T("MultiFile_Reason_CannotConfirmBoard"); }

            if (!ReferenceEquals(service, active))
            {
                return Tr.T("MultiFile_Reason_BoardChanged");
            }

            if (!LaserHardwareServiceFactory.IsServiceReadyForMarking(service))
            {
                return Tr.T("MultiFile_Reason_BoardAuthInvalid");
            }

            if (!BoardModelInfo.IsKnown(service.BoardModelCode))
            {
                return Tr.T("MultiFile_Reason_BoardMappingInvalid");
            }

            if (!service.IsDigitalInputStateValid)
            {
                return Tr.T("MultiFile_Reason_StaleTelemetry");
            }

            return requireIdle ? GetStartBlockReason(service) : null;
        }

        /// <summary>
        /// Decides per health poll whether to disarm. No reason resets the counter, and any
        /// non-stale reason disarms immediately. Stale telemetry is counted only while idle and
        /// resets while busy, so 100 consecutive idle polls (about 1 s at 10 ms) disarm on the
        /// 100th, and one busy poll starts the count over.
        /// </summary>
        internal static bool ShouldAutoDisarmInputHealth(
            string? reason, bool isProcessing, bool markLoopBusy, ref int staleTelemetryPolls)
        {
            if (reason is null)
            {
                staleTelemetryPolls = 0;
                return false;
            }

            // Any reason other than stale telemetry disarms immediately.
            if (!IsStaleInputTelemetryReason(reason))
            {
                staleTelemetryPolls = 0;
                return true;
            }

            bool busy = isProcessing || markLoopBusy;
            staleTelemetryPolls = busy ? 0 : staleTelemetryPolls + 1;
            return !busy && staleTelemetryPolls >= InputHealthStaleGracePolls;
        }

        private static bool IsStaleInputTelemetryReason(string? reason)
        {
            // The stale reason may arrive as the constant or as the Tr.T text that
            // GetInputTriggerBlockReason returns.
            return string.Equals(reason, StaleInputTelemetryReason, StringComparison.Ordinal)
                || string.Equals(reason, Tr.T("MultiFile_Reason_StaleTelemetry"), StringComparison.Ordinal);
        }

        /// <summary>
        /// Builds the log payload for trigger decisions. Manager-side fields are filled first.
        /// Service properties are read inside a try, so a throwing property still yields an entry
        /// carrying the error message.
        /// </summary>
        private static IReadOnlyDictionary<string, object?> BuildTriggerData(
            ILaserHardwareService? service,
            MultiFileMarkItem? item,
            ushort inputValue,
            string reason)
        {
            var data = new Dictionary<string, object?>
            {
                ["reason"] = reason ?? string.Empty,
                ["file"] = Path.GetFileName(item?.FileName ?? string.Empty),
                ["input"] = $"0x{inputValue:X4}",
                ["itemEnabled"] = item?.Enabled,
                ["itemMask"] = item is null ? "<null>" : $"0x{item.IoMask:X4}",
                ["itemExpected"] = item is null ? "<null>" : $"0x{item.IoExpectedValue:X4}",
                ["armed"] = IsArmed,
                ["launchPending"] = Volatile.Read(ref _triggerLaunchPending),
                ["managerRunning"] = IsRunning,
                ["operationGate"] = LaserOperationLaunchGate.CurrentOperation ?? "<free>",
                ["serviceClass"] = service?.GetType().FullName ?? "<null>"
            };
            try
            {
                data["boardSn"] = service?.BoardSerialNumber;
                data["boardCode"] = service?.BoardModelCode;
                data["processing"] = service?.IsProcessing ?? false;
                data["markLoopBusy"] = service?.MarkLoopBusy ?? false;
                data["inputValid"] = service?.IsDigitalInputStateValid ?? false;
                data["connectedLive"] = service?.IsConnectedLive ?? false;
                data["authenticated"] = service?.IsAuthenticated ?? false;
            }
            catch (Exception ex)
            {
                data["serviceStateReadError"] = ex.Message;
            }
            return data;
        }

        /// <summary>
        /// Disarms for a failed input check coming from an edge, queue or UI path. It is ignored
        /// when the trigger is already disarmed or when service is no longer the subscribed
        /// backend, so an old backend cannot disarm a newer arming. The status is published after
        /// the lock is released.
        /// </summary>
        private static void AutoDisarmForInputFailure(ILaserHardwareService service, string reason)
        {
            bool disarmed = false;
            lock (_armingGate)
            {
                if (!_isArmed)
                {
                    return;
                }

                lock (_inputSubscriptionGate)
                {
                    // UI may re-arm a different backend from another thread while this monitor-thread health event runs.
                    // Ignore stale notifications from the old backend instead of disarming the newly armed generation.
                    if (!ReferenceEquals(service, _inputService))
                    {
                        return;
                    }
                }

                _isArmed = false;
                InvalidateCompletionHandoffLocked("IO 输入状态失效：" + reason);
                DetachInputSubscriptionLocked();
                disarmed = true;
                HardwareRuntimeLog.Write(
                    "MultiFileIoAutoDisarmed",
                    reason,
                    new Dictionary<string, object?>
                    {
                        ["boardSn"] = service?.BoardSerialNumber,
                        ["boardCode"] = service?.BoardModelCode
                    });
            }

            if (disarmed)
            {
                PublishStatus("IO 输入状态不可用，多文档 IO 触发已自动关闭：" + reason);
            }
        }

        /// <summary>
        /// Start gates are checked in order and the first match wins: calibration session,
        /// diagnostic modes, permission, a normal mark transition in the UI, missing service,
        /// device busy, red light, then test laser.
        /// </summary>
        private static string? GetStartBlockReason(ILaserHardwareService? service)
        {
            if (ManualCalibrationSessionScope.IsActive)
            {
                return "正在手动校正，请先完成或关闭校正窗口。";
            }

            if (MarkPipelineTimingLog.IsHardwareDarkRun || MarkPipelineTimingLog.IsPreflightOnly)
            {
                return Tr.T("MultiFile_Reason_DiagnosticExclusive");
            }

            if (!UserAccessRuntime.HasPermission(UserPermission.OperateDevice))
            {
                return Tr.T("MultiFile_Reason_NoPermission");
            }

            if (MainWindowProcessingParameterBar.IsUiLaserOperationBusy)
            {
                return Tr.T("MultiFile_Reason_NormalMarkTransition");
            }

            if (service == null)
            {
                return Tr.T("MultiFile_Reason_BoardServiceUnavailable");
            }

            if (service.MarkLoopBusy || service.IsProcessing)
            {
                return Tr.T("MultiFile_Reason_DeviceBusy");
            }

            if (service.IsRedLightRunning)
            {
                return Tr.T("MultiFile_Reason_RedLightBusy");
            }

            if (service.IsTestLaserRunning)
            {
                return Tr.T("MultiFile_Reason_TestLaserBusy");
            }

            return null;
        }

        private static void HandleResult(MultiFileMarkRunResult result, System.Windows.Window owner)
        {
            // Feedback is published only when the result cannot continue automatically; the
            // persistence state is updated in every case.
            if (!result.CanContinueAutomatically)
            {
                MarkingOperationFeedback.Publish(result.Message, true);
            }
            ApplyPersistenceSafety(result);
        }

        private static void ApplyPersistenceSafety(MultiFileMarkRunResult result)
        {
            // Applies ResolveSafetyAfterResult under _armingGate. A faulted result stores its
            // message. Whenever the trigger ends up unarmed, any open handoff is invalidated and
            // the subscription detached.
            lock (_armingGate)
            {
                MultiFileMarkSafetyState updated = ResolveSafetyAfterResult(
                    _isArmed,
                    _isContinuous,
                    _persistenceFaulted,
                    result);
                _isArmed = updated.Armed;
                _isContinuous = updated.Continuous;
                _persistenceFaulted = updated.PersistenceFaulted;
                if (updated.PersistenceFaulted)
                {
                    _persistenceFaultMessage = result?.Message;
                }
                if (!_isArmed)
                {
                    InvalidateCompletionHandoffLocked(result?.Message ?? "多文档上一轮未安全完成。");
                    DetachInputSubscriptionLocked();
                }
            }
        }

        internal static MultiFileMarkSafetyState ResolveSafetyAfterResult(
            bool armed,
            bool continuous,
            bool persistenceFaulted,
            MultiFileMarkRunResult? result)
        {
            // A result that cannot continue automatically forces unarmed, non-continuous and
            // faulted; any other result, or null, leaves all three as they were. For example,
            // armed true, continuous true and not faulted, with CanContinueAutomatically false,
            // gives (false, false, true).
            return result is { CanContinueAutomatically: false }
                ? new MultiFileMarkSafetyState(false, false, true)
                : new MultiFileMarkSafetyState(armed, continuous, persistenceFaulted);
        }

        internal static bool ShouldConsumeExternalStart(bool armed, bool persistenceFaulted)
        {
            // Same rule as the persistence and armed checks in TryHandleExternalStartMark: a fault
            // or an armed trigger consumes the global start.
            return persistenceFaulted || armed;
        }

        /// <summary>
        /// Outcome of TryCaptureCompletionHandoff: no open armed handoff for this backend and
        /// manifest, trigger latched, second trigger invalidated the handoff, or handoff already
        /// invalid.
        /// </summary>
        private enum CompletionCaptureResult
        {
            NotApplicable,
            Captured,
            DuplicateRejected,
            InvalidConsumed
        }

        /// <summary>
        /// One-shot settlement for a posted launch. The state goes from 0 to 1 when the dispatcher
        /// delegate claims, from 0 to 2 on abort, and from 1 to 2 on a failed claimed launch. Each
        /// transition is a compare-exchange, so these paths dispose the lease and release the latch
        /// at most once.
        /// </summary>
        private sealed class DispatcherLaunchReservation
        {
            private readonly Action? _onAborted;
            private IDisposable? _lease;
            private int _state; // 0 pending, 1 claimed, 2 aborted/completed

            public DispatcherLaunchReservation(IDisposable? lease, Action? onAborted)
            {
                _lease = lease;
                _onAborted = onAborted;
            }

            /// <summary>
            /// Succeeds only from the pending state and hands the lease over, clearing it so that a
            /// later Abort has nothing to dispose.
            /// </summary>
            public bool TryClaim(out IDisposable? lease)
            {
                lease = null;
                if (Interlocked.CompareExchange(ref _state, 1, 0) != 0)
                {
                    return false;
                }

                lease = Interlocked.Exchange(ref _lease, null);
                return lease != null;
            }

            /// <summary>
            /// Takes effect only while pending; a claimed or already settled reservation ignores
            /// it.
            /// </summary>
            public void Abort()
            {
                if (Interlocked.CompareExchange(ref _state, 2, 0) != 0)
                {
                    return;
                }

                Interlocked.Exchange(ref _lease, null)?.Dispose();
                ReleaseTriggerLaunchPending();
                try
                {
                    _onAborted?.Invoke();
                }
                catch
                {
                    // Preserve cleanup/lease release even if a presentation callback is unavailable during shutdown.
                }
            }

            /// <summary>
            /// Takes effect only after a claim, and disposes the lease that the claim handed out.
            /// </summary>
            public void FailClaimed(IDisposable? claimedLease)
            {
                if (Interlocked.CompareExchange(ref _state, 2, 1) != 1)
                {
                    return;
                }

                claimedLease?.Dispose();
                ReleaseTriggerLaunchPending();
                try
                {
                    _onAborted?.Invoke();
                }
                catch
                {
                    // Preserve lease cleanup during shutdown if a presentation callback is unavailable.
                }
            }
        }

        /// <summary>
        /// Holds the arguments of a trigger latched during a completion handoff;
        /// ScheduleTransferredTrigger replays them.
        /// </summary>
        private sealed class PendingCompletionTrigger
        {
            public ILaserHardwareService? Service { get; init; }
            public MultiFileMarkDocument? Document { get; init; }
            public MultiFileMarkItem? Item { get; init; }
            public ushort InputValue { get; init; }
            public System.Windows.Window? Owner { get; init; }
        }

        /// <summary>
        /// Shared by the completion callback, the trigger capture and the finalize and abort paths.
        /// The init-only members describe the run, and the settable members change under
        /// _completionHandoffGate.
        /// </summary>
        private sealed class CompletionHandoffState
        {
            public long Generation { get; init; }
            public ILaserHardwareService? Service { get; init; }
            public MultiFileMarkDocument? Document { get; init; }
            public bool WasArmed { get; init; }
            public PendingCompletionTrigger? Pending { get; set; }
            public bool PulseSucceeded { get; set; }
            public bool Invalid { get; set; }
            public string? Failure { get; set; }
        }

        private static IEnumerable<int> EnumerateBits(ushort mask)
        {
            // Yields set bit positions from low to high; 0x0005 gives 0 and then 2.
            for (int bit = 0; bit < 16; bit++)
            {
                if ((mask & (ushort)(1 << bit)) != 0)
                {
                    yield return bit;
                }
            }
        }

        private static void OnControllerStatusChanged(string message)
        {
            PublishStatus(message);
        }

        private static string ReportUnexpectedFailure(string eventName, string operatorMessage, string errorCode, Exception exception)
        {
            // Logs the exception with the operator message, then returns that message with the
            // error code appended for display.
            HardwareRuntimeLog.Write(eventName, operatorMessage, exception: exception);
            return Tr.F("MultiFile_Error_WithCode", operatorMessage, Environment.NewLine, errorCode);
        }

        private static void PublishStatus(string message)
        {
            // Every status message is logged first, so it is recorded even if a subscriber throws;
            // a null message becomes empty.
            HardwareRuntimeLog.Write("MultiFileIoStatus", message ?? string.Empty);
            try
            {
                StatusChanged?.Invoke(message ?? string.Empty);
            }
            catch
            {
                // Status subscribers must never turn a completed hardware operation into a second failure.
            }
        }
    }
}
