/*
 * Runs one marking job from a multi-file list, picked either by matching the current digital input
 * word or by an item the caller passes in. Preloaded .xd models are cached by full path.
 * TryPreloadDocuments fills that cache and TryValidatePreloadedDocuments checks it against the
 * files on disk. RunItemAsync activates the item's model through EnsureDocumentLoaded, builds pen
 * groups and submits them to the hardware service, then writes back counters and variable-text
 * state, parks the galvo and may fire a deferred completion callback. IsRunning and the service's
 * MarkLoopBusy flag are set for the whole run and cleared in its finally block, and each stage
 * writes a HardwareRuntimeLog event.
 */
using System.Diagnostics;
using System.IO;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Topology;
using TELVIBEX.Exchange.Ezd;
using TELVIBEX.Interaction;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

/// <summary>
/// Per-instance state is the current run's cancellation source, the signature of the last .ezd
/// import and the .xd cache, all bound to the single hardware service given to the constructor.
/// </summary>
public sealed class MultiFileMarkController
{
    /// <summary>
    /// Never null after construction; the constructor rejects a null service.
    /// </summary>
    private readonly ILaserHardwareService _service;
    /// <summary>
    /// Linked to the caller's token for the current run so that both that token and Stop can cancel
    /// it; disposed and set back to null in RunItemAsync's finally block, so it is null while idle.
    /// </summary>
    private CancellationTokenSource? _runCts;
    /// <summary>
    /// Together with the next two fields this is the signature of the last .ezd import;
    /// EnsureDocumentLoaded reimports when the path, the file's write time or the active document
    /// differs from it.
    /// </summary>
    private string? _lastImportedFilePath;
    private DateTime _lastImportedWriteUtc;
    /// <summary>
    /// The Model that was the active document right after the last import; if the user opens
    /// another document, the active document no longer equals this reference and the next .ezd
    /// trigger reimports.
    /// </summary>
    private Model? _lastImportedModel;
    /// <summary>
    /// Keys are full paths compared case-insensitively, so "C:\Jobs\a.XD" and "c:\jobs\a.xd" share
    /// one entry; each value keeps the loaded model with the file length and write time it was
    /// checked against.
    /// </summary>
    private readonly Dictionary<string, CachedXdDocument> _xdDocumentCache = new(StringComparer.OrdinalIgnoreCase);

    public MultiFileMarkController(ILaserHardwareService service)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
    }

    public bool IsRunning { get; private set; }
    public int CachedXdDocumentCount => _xdDocumentCache.Count;
    /// <summary>
    /// Carries user-facing progress and warning text; handlers run synchronously inside
    /// PublishStatus.
    /// </summary>
    public event Action<string>? StatusChanged;

    /// <summary>
    /// Both calls swallow every exception, so Stop can be called when no run is active, when
    /// _runCts is null or when it has just been disposed by a finishing run.
    /// </summary>
    public void Stop()
    {
        try
        {
            // Cancelling the run token interrupts the start delay and the explicit cancellation
            // check in RunItemAsync, which then returns a stopped result.
            _runCts?.Cancel();
        }
        catch
        {
        }

        try
        {
            // Called unconditionally, so it also asks the service to stop processing that this
            // controller did not start.
            _service.StopProcessing();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Unlike RunItemAsync, an invalid input state or a missing match is reported as an
    /// unsuccessful result instead of an exception; only a null document or an active run throws
    /// here.
    /// </summary>
    public async Task<MultiFileMarkRunResult> RunMatchingAsync(
        MultiFileMarkDocument document,
        ConfigParametersSettings config,
        CancellationToken cancellationToken = default,
        Func<Task<bool>>? completeDeferredMarkCycle = null,
        bool requirePreloadedDocument = false)
    {
        if (document is null)
            throw new ArgumentNullException(nameof(document));
        if (IsRunning)
            throw new InvalidOperationException(Tr.T("MultiFile_Error_AlreadyRunning"));
        if (!_service.IsDigitalInputStateValid)
            return new MultiFileMarkRunResult(0, null, 0, false, Tr.T("MultiFile_Error_InvalidInputState"));

        // The same word that selects the item is passed on, so the result and every log entry
        // report the value that triggered this run.
        ushort inputValue = _service.ReadDigitalInputState();
        MultiFileMarkItem? item = document.FindMatch(inputValue);
        if (item is null)
            return new MultiFileMarkRunResult(inputValue, null, 0, false, Tr.T("MultiFile_Error_NoInputMatch"));

        // Resumes on the captured context after the run finishes.
        return await RunItemAsync(
            document,
            item,
            inputValue,
            config,
            cancellationToken,
            completeDeferredMarkCycle,
            requirePreloadedDocument).ConfigureAwait(true);
    }

    /// <summary>
    /// Every precondition below throws InvalidOperationException with localized text, checked in a
    /// fixed order; when several hold at once, for example the device is busy and the door is open,
    /// the first one in this order decides the message.
    /// </summary>
    public async Task<MultiFileMarkRunResult> RunItemAsync(
        MultiFileMarkDocument document,
        MultiFileMarkItem item,
        ushort inputValue,
        ConfigParametersSettings config,
        CancellationToken cancellationToken = default,
        Func<Task<bool>>? completeDeferredMarkCycle = null,
        bool requirePreloadedDocument = false)
    {
        if (document is null)
            throw new ArgumentNullException(nameof(document));
        // The item has to be an entry of this document's Items list, so an item from another
        // manifest is rejected.
        if (item is null || !document.Items.Contains(item))
            throw new InvalidOperationException(Tr.T("MultiFile_Error_ItemNotInList"));
        // A zero IoMask counts as disabled even when Enabled is true.
        if (!item.Enabled || item.IoMask == 0)
            throw new InvalidOperationException(Tr.T("MultiFile_Error_ItemDisabled"));
        if (IsRunning)
            throw new InvalidOperationException(Tr.T("MultiFile_Error_AlreadyRunning"));
        if (_service.IsProcessing || _service.MarkLoopBusy)
            throw new InvalidOperationException(Tr.T("MultiFile_Error_DeviceBusy"));
        if (_service.IsRedLightRunning)
            throw new InvalidOperationException(Tr.T("MultiFile_Error_RedLightRunning"));
        if (_service.IsTestLaserRunning)
            throw new InvalidOperationException(Tr.T("MultiFile_Error_TestLaserRunning"));
        if (_service.IsDoorOpen)
            throw new InvalidOperationException(Tr.T("MultiFile_Error_DoorOpen"));
        if (!_service.IsLaserReadyInputOk)
            throw new InvalidOperationException(Tr.T("MultiFile_Error_LaserNotReady"));

        // Normally already null because the previous run's finally block disposes and clears it;
        // disposing again here covers any source still left over.
        _runCts?.Dispose();
        _runCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        CancellationToken ct = _runCts.Token;
        // Both busy flags are raised before the try block, and its finally block lowers them on
        // every exit path, including early returns and rethrown exceptions.
        IsRunning = true;
        _service.MarkLoopBusy = true;

        // didAnyMark and completed feed the result and the final log entry; completed is 0 or 1,
        // since one run submits one document.
        bool didAnyMark = false;
        // Set just before the normal park attempt so that the finally block does not park a second
        // time.
        bool parkAttempted = false;
        int completed = 0;
        // The "N" format gives 32 hex digits without hyphens; this id ties all log events of one
        // run together.
        string runId = Guid.NewGuid().ToString("N");
        string? resolvedFile = null;
        HardwareRuntimeLog.Write(
            "MultiFile.RunAccepted",
            "Multi-file item passed the controller start guards.",
            BuildRunData(runId, item, inputValue));

        try
        {
            resolvedFile = item.ResolveFileName(document.FileName);
            HardwareRuntimeLog.Write(
                "MultiFile.FileResolved",
                "Resolved the triggered multi-file item.",
                BuildRunData(runId, item, inputValue, resolvedFile));

            // Only selects the status prefix: the cache wording is shown when an .xd file must
            // come from the preloaded cache, and the preparing wording otherwise.
            bool cachedXd = string.Equals(Path.GetExtension(resolvedFile), ".xd", StringComparison.OrdinalIgnoreCase);
            PublishStatus((cachedXd && requirePreloadedDocument
                ? "使用缓存: "
                : "准备文件: ") + Path.GetFileName(resolvedFile));
            // Can throw MultiFileDocumentException for a missing, changed, unreadable or
            // unsupported file; that lands in the general catch below, is logged and rethrown.
            Model? activeModel = EnsureDocumentLoaded(resolvedFile, requirePreloadedDocument);

            // An empty list here returns before any hardware call, so didAnyMark stays false and
            // the finally block does not park.
            List<Body> bodies = GetMarkableBodies(activeModel);
            if (bodies.Count == 0)
            {
                HardwareRuntimeLog.Write(
                    "MultiFile.NoMarkableBodies",
                    "The triggered document contains no markable bodies.",
                    BuildRunData(runId, item, inputValue, resolvedFile));
                return new MultiFileMarkRunResult(inputValue, item, 0, false, Tr.T("MultiFile_Error_NoMarkableObjects"));
            }

            Dictionary<string, object?> bodyData = BuildRunData(runId, item, inputValue, resolvedFile);
            bodyData["bodyCount"] = bodies.Count;
            bodyData["bodyNames"] = string.Join(",", bodies.Select(body => body?.Name ?? "<null>"));
            HardwareRuntimeLog.Write(
                "MultiFile.DocumentLoaded",
                "Triggered document was loaded into the active model.",
                bodyData);

            // The null-forgiving operator holds because GetMarkableBodies returns an empty list
            // for a null model, and an empty list has already returned above.
            PenConfigCollection pens = activeModel!.Pens;
            // A null config falls back to default settings instead of failing.
            ConfigParametersSettings cfg = config ?? new ConfigParametersSettings();

            // Rounds and clamps to a non-negative whole number of milliseconds: 12.6 becomes 13,
            // -5 becomes 0, and with Math.Round's default rounding to even, 2.5 becomes 2.
            int delay = (int)Math.Max(0, Math.Round(cfg.StartMarkDelayMs));
            int endDelayMs = (int)Math.Max(0, Math.Round(cfg.EndMarkDelayMs));
            if (delay > 0)
            {
                PublishStatus(Tr.F("MultiFile_Status_StartDelay", delay));
                // Cancellation during this wait throws an OperationCanceledException, which
                // returns the stopped result with completed at 0.
                await Task.Delay(delay, ct);
            }

            // Catches a stop that arrived during the delay or before it, including when the delay
            // is 0 and no wait happened.
            ct.ThrowIfCancellationRequested();

            using AutoTextMarkingState autoTextState = new();
            AutoRotateHatchMarkingState autoRotateHatchState = new();
            List<TELVIBEXPenGroup> groups = MarkJobBuilder.BuildPenGroups(
                bodies,
                pens,
                LaserDeviceState.CurrentType,
                cfg.MaxSpeedMmPerS,
                cfg.MinSpeedMmPerS,
                MarkJobBuilder.PreserveBodyOrderForExternalMarkingEntries(),
                false,
                autoTextState,
                true,
                autoRotateHatchState,
                true);

            // Covers both a null and an empty group list; like the empty-body case it returns
            // before marking, so no park follows.
            if (groups == null || groups.Count == 0)
            {
                HardwareRuntimeLog.Write(
                    "MultiFile.NoMarkableTracks",
                    "The triggered document produced no enabled marking groups.",
                    BuildRunData(runId, item, inputValue, resolvedFile));
                return new MultiFileMarkRunResult(inputValue, item, 0, false, Tr.T("MultiFile_Error_NoTracks"));
            }

            // These totals exist only for logging; null groups, tracks or point lists count as
            // zero, and points are summed as long values.
            int trackCount = groups.Sum(group => group?.Tracks?.Count ?? 0);
            long pointCount = groups.Sum(group => group?.Tracks?.Sum(track => track?.Points?.Count ?? 0L) ?? 0L);
            Dictionary<string, object?> tracksData = BuildRunData(runId, item, inputValue, resolvedFile);
            tracksData["groupCount"] = groups.Count;
            tracksData["trackCount"] = trackCount;
            tracksData["pointCount"] = pointCount;
            HardwareRuntimeLog.Write(
                "MultiFile.TracksBuilt",
                "Triggered document produced marking tracks.",
                tracksData);

            // Derives the session flags from the same bodies and pens that produced the groups.
            TELVIBEXMarkingConfig hardwareConfig = BuildSessionConfig(bodies, pens);
            PublishStatus(Tr.F("MultiFile_Status_ProcessingFile", Path.GetFileName(resolvedFile)));
            HardwareRuntimeLog.Write(
                "MultiFile.HardwareStartRequested",
                "Submitting the triggered multi-file tracks to the hardware service.",
                tracksData);

            // The last argument is true only when a deferred completion callback was supplied. A
            // false return is reported as a dispatch failure with didAnyMark still false, so the
            // galvo is not parked; an exception thrown here also leaves didAnyMark false.
            if (!await _service.StartProcessingMultiGroupAsync(groups, null, hardwareConfig, 3000, false, completeDeferredMarkCycle is not null))
            {
                HardwareRuntimeLog.Write(
                    "MultiFile.HardwareStartRejected",
                    "The hardware service returned false for the triggered multi-file run.",
                    tracksData);
                return new MultiFileMarkRunResult(inputValue, item, completed, didAnyMark, Tr.T("MultiFile_Error_DispatchFailed"));
            }

            // From here on the artwork counts as marked, so every later exit parks the galvo
            // either below or in the finally block.
            didAnyMark = true;
            completed = 1;
            HardwareRuntimeLog.Write(
                "MultiFile.HardwareCompleted",
                "The hardware service completed the triggered multi-file run.",
                tracksData);
            // Incremented in memory before the manifest save; if that save fails, the count stays
            // raised in memory and the failure becomes a warning in the result.
            item.Count++;
            // Advancing only after the hardware succeeded means a rejected or cancelled dispatch
            // does not use up the next variable-text or rotation value.
            autoTextState.AdvanceAfterSuccessfulMark();
            autoRotateHatchState.AdvanceAfterSuccessfulMark();

            string? persistenceWarning = null;
            // The marked model is written back only when variable-text state exists; rotate-hatch
            // state alone does not trigger a save.
            if (!autoTextState.IsEmpty)
            {
                persistenceWarning = TryPersistMarkedModel(resolvedFile, activeModel);
            }

            // Records the item's own file name, not the resolved path, before the manifest is
            // saved.
            document.LastFileName = item.FileName;
            // Model and manifest warnings are joined with a space, and either one alone blocks the
            // completion callback below.
            persistenceWarning = CombineWarnings(persistenceWarning, TrySaveDocument(document));

            // didAnyMark is always true at this point. The wait gets no token, so a stop request
            // does not shorten the end delay.
            if (didAnyMark && endDelayMs > 0)
            {
                PublishStatus(Tr.F("MultiFile_Status_EndDelay", endDelayMs));
                await Task.Delay(endDelayMs);
            }

            string? postProcessWarning = null;
            // Set before the await, so even if parking throws, the finally block does not repeat
            // it.
            parkAttempted = true;
            try
            {
                // A false return and an exception produce the same TELVIBEX-2102 warning and
                // differ only in the logged event name.
                if (!await _service.ParkGalvoToHomeAsync())
                {
                    postProcessWarning = "振镜收尾归位未确认，错误代码：TELVIBEX-2102。";
                    HardwareRuntimeLog.Write(
                        "MultiFile.ParkUnconfirmed",
                        postProcessWarning);
                }
            }
            catch (Exception ex)
            {
                postProcessWarning = "振镜收尾归位未确认，错误代码：TELVIBEX-2102。";
                HardwareRuntimeLog.Write(
                    "MultiFile.ParkFailed",
                    postProcessWarning,
                    exception: ex);
            }

            // With no callback there is nothing to confirm, so this starts true. With a callback
            // it starts false and is only invoked when persistence and park left no warning. A
            // withheld completion output is then reported as TELVIBEX-2103 in the result.
            bool completionSignalSucceeded = completeDeferredMarkCycle == null;
            if (string.IsNullOrWhiteSpace(persistenceWarning) &&
                string.IsNullOrWhiteSpace(postProcessWarning) &&
                completeDeferredMarkCycle != null)
            {
                try
                {
                    completionSignalSucceeded = await completeDeferredMarkCycle();
                }
                catch (Exception ex)
                {
                    // An exception from the callback is logged and turned into a failed signal, so
                    // the run still returns a completed result instead of throwing.
                    completionSignalSucceeded = false;
                    HardwareRuntimeLog.Write(
                        "MultiFile.DeferredMarkEndFailed",
                        "标刻完成输出未确认，错误代码：TELVIBEX-2103。",
                        exception: ex);
                }
            }

            // didAnyMark is always true on this path, so the result is built as a completed mark
            // whose message reflects the three post-processing outcomes.
            return CreateCompletedResult(
                inputValue,
                item,
                completed,
                persistenceWarning,
                postProcessWarning,
                completionSignalSucceeded);
        }
        catch (OperationCanceledException)
        {
            HardwareRuntimeLog.Write(
                "MultiFile.RunCancelled",
                "The triggered multi-file run was cancelled.",
                BuildRunData(runId, item, inputValue, resolvedFile));
            return new MultiFileMarkRunResult(inputValue, item, completed, didAnyMark, Tr.T("MultiFile_Status_Stopped"));
        }
        catch (Exception ex)
        {
            // Any other exception, including document failures from EnsureDocumentLoaded, is
            // logged and rethrown to the caller after the finally block runs.
            HardwareRuntimeLog.Write(
                "MultiFile.RunException",
                "The triggered multi-file run threw an exception.",
                BuildRunData(runId, item, inputValue, resolvedFile),
                ex);
            throw;
        }
        finally
        {
            // The artwork is already complete, but the hardware must not leave
            // the galvo on whatever path point the run ended with. Failure to
            // park is a post-processing failure, not a marking failure.
            if (didAnyMark && !parkAttempted)
            {
                try
                {
                    // The automatic CancellationToken is deliberately not
                    // forwarded so a stop request completes the return move.
                    if (!await _service.ParkGalvoToHomeAsync())
                        HardwareRuntimeLog.Write(
                            "MultiFile.FallbackParkUnconfirmed",
                            "异常收尾归位未确认，错误代码：TELVIBEX-2102。");
                }
                catch (Exception ex)
                {
                    HardwareRuntimeLog.Write(
                        "MultiFile.FallbackParkFailed",
                        "异常收尾归位失败，错误代码：TELVIBEX-2102。",
                        exception: ex);
                }
            }

            // Cleared on every exit path, so a failed or cancelled run does not leave the
            // controller or the service marked as busy.
            IsRunning = false;
            _service.MarkLoopBusy = false;
            // Disposing and clearing here is what lets the next run create a fresh linked source,
            // and makes a later Stop cancel nothing.
            _runCts?.Dispose();
            _runCts = null;
            Dictionary<string, object?> finishedData = BuildRunData(runId, item, inputValue, resolvedFile);
            finishedData["didAnyMark"] = didAnyMark;
            finishedData["completed"] = completed;
            HardwareRuntimeLog.Write(
                "MultiFile.RunFinished",
                "Multi-file controller cleanup finished.",
                finishedData);
            // Published on every exit path, including exceptions, so the status display returns to
            // the ready text after each run.
            PublishStatus(Tr.T("MultiFile_Ready"));
        }
    }

    /// <summary>
    /// Builds a new cache in a separate dictionary and swaps it in only after every enabled .xd
    /// item loaded, so a partly loaded list is never installed. Any failure clears the whole cache,
    /// and later runs that require preloaded documents then fail until a preload succeeds. Refused
    /// while a run is active.
    /// </summary>
    public bool TryPreloadDocuments(MultiFileMarkDocument document, out string? error)
    {
        error = null;
        if (document is null)
        {
            error = "多文档清单未加载。";
            return false;
        }
        if (IsRunning)
        {
            error = "多文档加工正在运行，不能重新准备文档缓存。";
            return false;
        }

        Dictionary<string, CachedXdDocument> pending = new(StringComparer.OrdinalIgnoreCase);
        // The item?.Enabled == true test also drops null entries.
        List<MultiFileMarkItem> enabledItems = document.Items
            .Where(static item => item?.Enabled == true)
            .ToList();
        Stopwatch totalWatch = Stopwatch.StartNew();
        HardwareRuntimeLog.Write(
            "MultiFile.CachePreloadStarted",
            data: new Dictionary<string, object?>
            {
                ["manifest"] = document.FileName,
                ["enabledItemCount"] = enabledItems.Count,
            });
        try
        {
            // Counts every enabled item, skipped non-.xd ones included, so "3/5" in the status
            // refers to the position among enabled items.
            int index = 0;
            foreach (MultiFileMarkItem item in enabledItems)
            {
                index++;
                string resolved;
                string fullName;
                string extension;
                try
                {
                    resolved = item.ResolveFileName(document.FileName);
                }
                catch (Exception pathEx)
                {
                    // An item with an empty or whitespace name is reported under a placeholder
                    // name instead of a blank one.
                    string requestedFile = string.IsNullOrWhiteSpace(item.FileName)
                        ? "(未命名文档)"
                        : item.FileName;
                    throw CreateDocumentFailure(
                        "MultiFile.CachePathResolveFailed",
                        requestedFile,
                        "文件路径无效，无法建立缓存。",
                        "TELVIBEX-2201",
                        pathEx);
                }

                try
                {
                    fullName = Path.GetFullPath(resolved);
                }
                catch (Exception pathEx)
                {
                    throw CreateDocumentFailure(
                        "MultiFile.CachePathResolveFailed",
                        resolved,
                        "文件路径无效，无法建立缓存。",
                        "TELVIBEX-2201",
                        pathEx);
                }

                // Normalized so that ".XD", ".Xd" and ".xd" all yield "xd".
                extension = Path.GetExtension(fullName).TrimStart('.').ToLowerInvariant();
                if (extension != "xd")
                {
                    HardwareRuntimeLog.Write(
                        "MultiFile.CacheSkippedNonXd",
                        data: new Dictionary<string, object?>
                        {
                            ["fullPath"] = fullName,
                            ["extension"] = extension,
                        });
                    // Non-.xd files are not preloaded here; EnsureDocumentLoaded handles .ezd at
                    // run time and rejects other types there.
                    continue;
                }

                PublishStatus("正在准备文档 " + index + "/" + enabledItems.Count + ": " +
                    Path.GetFileName(fullName));
                // Several items pointing at the same file, even with different case, are loaded
                // only once.
                if (!pending.ContainsKey(fullName))
                    pending.Add(fullName, LoadXdDocument(fullName));
            }

            // Old entries are discarded only now, after every load in this pass succeeded.
            _xdDocumentCache.Clear();
            foreach (KeyValuePair<string, CachedXdDocument> pair in pending)
                _xdDocumentCache.Add(pair.Key, pair.Value);

            totalWatch.Stop();
            HardwareRuntimeLog.Write(
                "MultiFile.CachePreloadReady",
                data: new Dictionary<string, object?>
                {
                    ["manifest"] = document.FileName,
                    ["xdDocumentCount"] = _xdDocumentCache.Count,
                    ["elapsedMs"] = totalWatch.ElapsedMilliseconds,
                });
            PublishStatus("文档已准备，共缓存 " + _xdDocumentCache.Count + " 个 XD 文件。");
            return true;
        }
        catch (MultiFileDocumentException ex)
        {
            _xdDocumentCache.Clear();
            error = ex.Message;
            HardwareRuntimeLog.Write(
                "MultiFile.CachePreloadFailed",
                error,
                new Dictionary<string, object?>
                {
                    ["manifest"] = document.FileName,
                    ["elapsedMs"] = totalWatch.ElapsedMilliseconds,
                },
                ex);
            return false;
        }
        catch (Exception ex)
        {
            // Any other exception gets a generic message with code TELVIBEX-2201.
            _xdDocumentCache.Clear();
            error = "文档缓存准备失败，请检查文件后重新启用 IO 触发。" + Environment.NewLine +
                "错误代码：TELVIBEX-2201";
            HardwareRuntimeLog.Write(
                "MultiFile.CachePreloadFailed",
                error,
                new Dictionary<string, object?>
                {
                    ["manifest"] = document.FileName,
                    ["elapsedMs"] = totalWatch.ElapsedMilliseconds,
                },
                ex);
            return false;
        }
    }

    /// <summary>
    /// Checks the existing cache without loading anything and stops at the first problem: a bad
    /// path, a missing cache entry or a file whose length or write time changed. Non-.xd items are
    /// skipped. It does not check IsRunning.
    /// </summary>
    public bool TryValidatePreloadedDocuments(MultiFileMarkDocument document, out string? error)
    {
        error = null;
        if (document is null)
        {
            error = "多文档清单未加载。";
            return false;
        }

        foreach (MultiFileMarkItem item in document.Items.Where(static item => item?.Enabled == true))
        {
            string fullName;
            try
            {
                fullName = Path.GetFullPath(item.ResolveFileName(document.FileName));
            }
            catch (Exception pathEx)
            {
                // The failure object is built only for its formatted message and its log entry; it
                // is not thrown.
                MultiFileDocumentException failure = CreateDocumentFailure(
                    "MultiFile.CacheValidationFailed",
                    item.FileName,
                    "文件路径无效，缓存无法使用。",
                    "TELVIBEX-2202",
                    pathEx);
                error = failure.Message;
                return false;
            }

            if (!string.Equals(Path.GetExtension(fullName), ".xd", StringComparison.OrdinalIgnoreCase))
                continue;
            if (!_xdDocumentCache.TryGetValue(fullName, out CachedXdDocument? cached))
            {
                MultiFileDocumentException failure = CreateDocumentFailure(
                    "MultiFile.CacheMissing",
                    fullName,
                    "文档尚未进入缓存，请关闭后重新启用 IO 触发。",
                    "TELVIBEX-2202");
                error = failure.Message;
                return false;
            }
            if (!TryValidateCacheMetadata(cached, out string? reason))
            {
                MultiFileDocumentException failure = CreateDocumentFailure(
                    "MultiFile.CacheInvalidated",
                    fullName,
                    reason + " 请关闭后重新启用 IO 触发。",
                    "TELVIBEX-2202");
                error = failure.Message;
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Loads one .xd file into a new model and rejects it unless the file was unchanged during the
    /// read, deserialized without errors and contains at least one markable body. The length and
    /// write time are taken before and after deserialization; any difference means the file was
    /// rewritten mid-read. Because that check comes first, a file saved during the read is reported
    /// as changed rather than as corrupt.
    /// </summary>
    private CachedXdDocument LoadXdDocument(string fullName)
    {
        FileInfo? fileInfo = null;
        SerializationContext? context = null;
        Stopwatch watch = Stopwatch.StartNew();
        try
        {
            fileInfo = new FileInfo(fullName);
            // Refresh makes the existence check use the file's current state instead of older
            // cached metadata.
            fileInfo.Refresh();
            if (!fileInfo.Exists)
            {
                throw CreateDocumentFailure(
                    "MultiFile.CacheFileMissing",
                    fullName,
                    "文件不存在或已被移动。",
                    "TELVIBEX-2201");
            }

            long beforeLength = fileInfo.Length;
            DateTime beforeWriteUtc = fileInfo.LastWriteTimeUtc;
            // Kept outside the try so the catch below can attach its result and errors to the
            // failure log.
            context = new SerializationContext(SerializationScope.File);
            Model? loadedModel = Model.CreateFromFile(fullName, context);
            fileInfo.Refresh();
            if (!fileInfo.Exists || fileInfo.Length != beforeLength || fileInfo.LastWriteTimeUtc != beforeWriteUtc)
            {
                throw CreateDocumentFailure(
                    "MultiFile.CacheFileChangedDuringLoad",
                    fullName,
                    "文件在读取过程中发生了变化，请保存完成后重试。",
                    "TELVIBEX-2201",
                    context: context,
                    fileInfo: fileInfo);
            }
            if (loadedModel is null)
            {
                // Only a VersionInvalid result gets the newer-version message; every other null
                // result shares the generic corrupt, locked or unreadable message.
                string loadFailureReason = context.Result == SerializationResult.VersionInvalid
                    ? "文件由更高版本的软件创建，当前版本无法读取。"
                    : "文件损坏、格式不正确、被占用或没有读取权限。";
                throw CreateDocumentFailure(
                    "MultiFile.CacheDeserializeFailed",
                    fullName,
                    loadFailureReason,
                    "TELVIBEX-2201",
                    context: context,
                    fileInfo: fileInfo);
            }
            // A model that loaded but reported errors is still rejected, so a partly parsed file
            // cannot be cached and marked.
            if (context.HasErrors)
            {
                throw CreateDocumentFailure(
                    "MultiFile.CacheDeserializeWarnings",
                    fullName,
                    "文件包含无法完整解析的内容，已停止自动加工。",
                    "TELVIBEX-2201",
                    context: context,
                    fileInfo: fileInfo);
            }

            int markableBodyCount = GetMarkableBodies(loadedModel).Count;
            if (markableBodyCount == 0)
            {
                throw CreateDocumentFailure(
                    "MultiFile.CacheNoMarkableBodies",
                    fullName,
                    "文件中没有可加工对象。",
                    "TELVIBEX-2201",
                    context: context,
                    fileInfo: fileInfo);
            }

            watch.Stop();
            // The entry records the metadata confirmed after the load, which
            // TryValidateCacheMetadata later compares against.
            CachedXdDocument cached = new(fullName, fileInfo.Length, fileInfo.LastWriteTimeUtc, loadedModel);
            HardwareRuntimeLog.Write(
                "MultiFile.CacheEntryReady",
                data: new Dictionary<string, object?>
                {
                    ["fullPath"] = fullName,
                    ["length"] = cached.Length,
                    ["lastWriteUtc"] = cached.LastWriteUtc,
                    ["markableBodyCount"] = markableBodyCount,
                    ["elapsedMs"] = watch.ElapsedMilliseconds,
                });
            return cached;
        }
        catch (MultiFileDocumentException)
        {
            // Rethrown unchanged so that failures already formatted and logged are not wrapped and
            // logged a second time.
            throw;
        }
        catch (Exception ex)
        {
            // Unexpected exceptions are wrapped with code TELVIBEX-2201; an
            // UnauthorizedAccessException gets the permission message, and anything else gets the
            // generic read-error message.
            throw CreateDocumentFailure(
                "MultiFile.CacheReadFailed",
                fullName,
                ex is UnauthorizedAccessException
                    ? "没有读取该文件的权限。"
                    : "读取文件时发生错误。",
                "TELVIBEX-2201",
                ex,
                context,
                fileInfo);
        }
    }

    /// <summary>
    /// Makes the item's file the active model and returns it. .xd files go through the cache: with
    /// requirePreloadedDocument a stale or missing entry throws TELVIBEX-2202, and without it a
    /// stale entry is dropped and the file is loaded and cached on demand. .ezd files are imported
    /// into a new document. Any other extension throws.
    /// </summary>
    private Model? EnsureDocumentLoaded(string? resolvedFile, bool requirePreloadedDocument)
    {
        if (string.IsNullOrWhiteSpace(resolvedFile))
        {
            throw CreateDocumentFailure(
                "MultiFile.DocumentPathMissing",
                "(空路径)",
                "未配置加工文件。",
                "TELVIBEX-2201");
        }

        string fullName;
        try
        {
            fullName = Path.GetFullPath(resolvedFile);
        }
        catch (Exception pathEx)
        {
            throw CreateDocumentFailure(
                "MultiFile.DocumentPathInvalid",
                resolvedFile,
                "文件路径无效。",
                "TELVIBEX-2201",
                pathEx);
        }

        string extension = Path.GetExtension(fullName).TrimStart('.').ToLowerInvariant();
        if (extension == "xd")
        {
            bool cached = _xdDocumentCache.TryGetValue(fullName, out CachedXdDocument? doc);
            // With preloading required, a stale entry is left in place and the run is refused;
            // otherwise the entry is removed here so that a failing reload does not leave it
            // behind.
            if (cached && !TryValidateCacheMetadata(doc!, out string? cacheInvalidReason))
            {
                if (requirePreloadedDocument)
                {
                    throw CreateDocumentFailure(
                        "MultiFile.CacheInvalidated",
                        fullName,
                        cacheInvalidReason + " 请关闭后重新启用 IO 触发。",
                        "TELVIBEX-2202");
                }
                _xdDocumentCache.Remove(fullName);
                cached = false;
            }

            if (!cached)
            {
                if (requirePreloadedDocument)
                {
                    throw CreateDocumentFailure(
                        "MultiFile.CacheMissing",
                        fullName,
                        "未找到已准备的文档缓存，请关闭后重新启用 IO 触发。",
                        "TELVIBEX-2202");
                }
                doc = LoadXdDocument(fullName);
                // Stored with the indexer, so this on-demand load also fills the cache for later
                // triggers.
                _xdDocumentCache[fullName] = doc;
            }

            // Activate the cached model on every trigger, including repeated
            // triggers for the current row.
            try
            {
                InteractiveContext.Current.DocumentController.ActivatePreloadedModel(doc!.Model);
            }
            catch (Exception activationEx)
            {
                throw CreateDocumentFailure(
                    "MultiFile.CacheActivationFailed",
                    fullName,
                    "缓存文档无法切换到加工画布。",
                    "TELVIBEX-2203",
                    activationEx);
            }

            HardwareRuntimeLog.Write(
                "MultiFile.CacheHit",
                data: new Dictionary<string, object?>
                {
                    ["fullPath"] = fullName,
                    ["preloadedRequired"] = requirePreloadedDocument,
                    ["modelActivated"] = true,
                });
            return doc!.Model;
        }

        if (extension != "ezd")
        {
            throw CreateDocumentFailure(
                "MultiFile.DocumentTypeUnsupported",
                fullName,
                "仅支持 .xd 和 .ezd 文件。",
                "TELVIBEX-2201");
        }

        // The .ezd branch does not use the cache; it compares the file against the last import
        // signature instead.
        FileInfo info = new(fullName);
        info.Refresh();
        if (!info.Exists)
        {
            throw CreateDocumentFailure(
                "MultiFile.ImportFileMissing",
                fullName,
                "文件不存在或已被移动。",
                "TELVIBEX-2201");
        }

        // Any one difference forces a reimport. For example, the same path with an unchanged write
        // time but a different active document, because the user opened another file, still
        // reloads.
        bool needReload = !string.Equals(fullName, _lastImportedFilePath, StringComparison.OrdinalIgnoreCase) ||
                          info.LastWriteTimeUtc != _lastImportedWriteUtc ||
                          InteractiveContext.Current.Document != _lastImportedModel;

        if (needReload)
        {
            try
            {
                ImportEzdReplacingDocument(fullName);
            }
            catch (Exception importEx)
            {
                throw CreateDocumentFailure(
                    "MultiFile.EzdImportFailed",
                    fullName,
                    "EZD 文件导入失败。",
                    "TELVIBEX-2201",
                    importEx);
            }
            // The signature is recorded only after a successful import, so a failed import is
            // retried on the next trigger.
            _lastImportedFilePath = fullName;
            _lastImportedWriteUtc = info.LastWriteTimeUtc;
            _lastImportedModel = InteractiveContext.Current.Document;
        }

        // Without a reload, the third condition above guarantees this is still the active
        // document.
        return _lastImportedModel;
    }

    /// <summary>
    /// A cache entry counts as valid only while the file exists with exactly the stored length and
    /// UTC write time. Any exception while reading the metadata invalidates the entry, and its
    /// message is embedded in the reason.
    /// </summary>
    private static bool TryValidateCacheMetadata(CachedXdDocument cached, out string? reason)
    {
        try
        {
            FileInfo info = new(cached.FullPath);
            info.Refresh();
            if (!info.Exists)
            {
                reason = "源文件已不存在，缓存已失效。";
                return false;
            }
            if (info.Length != cached.Length || info.LastWriteTimeUtc != cached.LastWriteUtc)
            {
                reason = "源文件在启用后已被修改，缓存已失效。";
                return false;
            }

            reason = null;
            return true;
        }
        catch (Exception ex)
        {
            reason = "无法检查源文件状态（" + ex.Message + "），缓存已失效。";
            return false;
        }
    }

    /// <summary>
    /// Formats the user message and logs the failure, then returns the exception for the caller to
    /// throw or read. Logging happens here, so each created failure is logged once even when it is
    /// never thrown. Path errors fall back to the raw text, or to a placeholder when it is empty.
    /// </summary>
    private static MultiFileDocumentException CreateDocumentFailure(
        string eventName,
        string filePath,
        string reason,
        string errorCode,
        Exception? exception = null,
        SerializationContext? context = null,
        FileInfo? fileInfo = null)
    {
        string fileName;
        string fullPath;
        try
        {
            fileName = Path.GetFileName(filePath);
            fullPath = Path.GetFullPath(filePath);
        }
        catch
        {
            fileName = string.IsNullOrWhiteSpace(filePath) ? "(未命名文档)" : filePath;
            fullPath = filePath ?? string.Empty;
        }

        string userMessage = "无法准备“" + fileName + "”：" + reason + Environment.NewLine +
            "文件位置：" + fullPath + Environment.NewLine +
            "错误代码：" + errorCode;

        // Serialization errors are joined with " | " only when the context reports errors;
        // otherwise the field is null.
        string? serializationErrors = context?.HasErrors == true
            ? string.Join(" | ", context.Errors)
            : null;
        Dictionary<string, object?> data = new()
        {
            ["fullPath"] = fullPath,
            ["errorCode"] = errorCode,
            ["serializationResult"] = context?.Result,
            ["serializationErrors"] = serializationErrors,
        };
        // Reads the metadata the FileInfo already holds, without refreshing it, so the log shows
        // the state the caller last observed.
        if (fileInfo is not null)
        {
            try
            {
                data["fileExists"] = fileInfo.Exists;
                if (fileInfo.Exists)
                {
                    data["length"] = fileInfo.Length;
                    data["lastWriteUtc"] = fileInfo.LastWriteTimeUtc;
                }
            }
            catch
            {
                data["fileMetadata"] = "unavailable";
            }
        }

        MultiFileDocumentException failure = new(userMessage, errorCode, exception);
        HardwareRuntimeLog.Write(eventName, userMessage, data, exception);
        return failure;
    }

    /// <summary>
    /// Replaces the active document with a new empty model before importing, so a failed import
    /// leaves that empty model active. A return value of zero or less, or null bodies, counts as
    /// failure. On success the bodies are added, their visuals queued and refreshed, the view
    /// fitted, and the undo step committed.
    /// </summary>
    private static void ImportEzdReplacingDocument(string fullName)
    {
        InteractiveContext.Current.DocumentController.NewModel();
        if (McfImporter.Import(fullName, out var bodies, true) <= 0 || bodies is null)
        {
            throw new InvalidOperationException(Tr.T("MultiFile_Error_EzdImportFailed"));
        }
        Model? document = InteractiveContext.Current.Document;
        WorkspaceController? workspace = InteractiveContext.Current.WorkspaceController;
        foreach (var body in bodies)
        {
            document?.Add(body, true);
            workspace?.VisualObjects.QueueEntityForUpdate(body);
        }
        workspace?.VisualObjects.UpdateInvalidatedEntities();
        workspace?.Invalidate(true, true);
        InteractiveContext.Current.ViewportController.ZoomFitAll();
        CoreContext.Current?.UndoHandler?.Commit();
    }

    /// <summary>
    /// A null model yields an empty list; otherwise the markable bodies keep the model's
    /// enumeration order.
    /// </summary>
    private static List<Body> GetMarkableBodies(Model? document)
    {
        if (document is null)
        {
            return new List<Body>();
        }

        return document.OfType<Body>()
            .Where(IsMarkableBody)
            .ToList();
    }

    /// <summary>
    /// Vector-point mode is switched on for the whole session if any pen number used by the bodies
    /// asks for it. A pen found in the collection decides for its group, even when its value is
    /// false; only when the pen is missing do the bodies' own engraving settings decide. Example:
    /// pen 1 found with false and pen 2 missing with one engraving set to true gives true.
    /// </summary>
    private static TELVIBEXMarkingConfig BuildSessionConfig(IReadOnlyList<Body> bodies, PenConfigCollection? pens)
    {
        bool vectorPointMode = bodies.GroupBy(body => body.PenNumber)
            .Any(grouping => (pens?.GetPen(grouping.Key)?.VectorPointMode ??
                   grouping.Any(body => body.Shape is TELVIBEX.Core.Shapes.IEngravable shape &&
                       shape.Engraving?.VectorPointMode == true)));

        return new TELVIBEXMarkingConfig { VectorPointMode = vectorPointMode };
    }

    /// <summary>
    /// Hidden bodies and bodies whose shape is not IEngravable are excluded from both preloading
    /// checks and marking.
    /// </summary>
    private static bool IsMarkableBody(Body? body)
    {
        return body is not null &&
               body.IsVisible &&
               body.Shape is TELVIBEX.Core.Shapes.IEngravable;
    }

    /// <summary>
    /// Returns null on success or a TELVIBEX-2101 warning. A manifest with no file name cannot be
    /// written back, so the completion count stays only in memory.
    /// </summary>
    private static string? TrySaveDocument(MultiFileMarkDocument document)
    {
        if (document is null || string.IsNullOrWhiteSpace(document.FileName))
        {
            HardwareRuntimeLog.Write(
                "MultiFile.ManifestNotSaved",
                "多文档清单尚未保存，完成计数无法安全写回，错误代码：TELVIBEX-2101。");
            return "多文档清单尚未保存，完成计数无法安全写回，错误代码：TELVIBEX-2101。";
        }

        try
        {
            document.Save(document.FileName);
            return null;
        }
        catch (Exception ex)
        {
            HardwareRuntimeLog.Write(
                "MultiFile.ManifestSaveFailed",
                "多文档清单完成计数写回失败，错误代码：TELVIBEX-2101。",
                exception: ex);
            return "多文档清单完成计数写回失败，错误代码：TELVIBEX-2101。";
        }
    }

    /// <summary>
    /// Whitespace-only strings count as absent. "A" with null gives "A", null with null gives null,
    /// and "A" with "B" gives "A B".
    /// </summary>
    private static string? CombineWarnings(string? first, string? second)
    {
        if (string.IsNullOrWhiteSpace(first))
        {
            return string.IsNullOrWhiteSpace(second) ? null : second;
        }

        if (string.IsNullOrWhiteSpace(second))
        {
            return first;
        }

        return first + " " + second;
    }

    /// <summary>
    /// Writes variable-text state back to the source .xd file so the next trigger continues from
    /// the advanced value. It does nothing when the model has no unsaved changes, refuses imported
    /// .ezd models, and refuses when the model's own path differs from the resolved file. Every
    /// failure returns a TELVIBEX-2101 warning that withholds the completion callback, and where a
    /// write was attempted it keeps the model marked unsaved.
    /// </summary>
    private string? TryPersistMarkedModel(string resolvedFile, Model? model)
    {
        if (model is null || !model.HasUnsavedChanges)
        {
            return null;
        }

        string extension = Path.GetExtension(resolvedFile).TrimStart('.').ToLowerInvariant();
        if (extension != "xd")
        {
            HardwareRuntimeLog.Write(
                "MultiFile.ImportedModelPersistenceUnsupported",
                "EZD 导入模型无法安全回写变量文字状态，错误代码：TELVIBEX-2101。 请改用 .xd 文件后重新启用 IO 触发。");
            PublishStatus(
                "警告: EZD 导入模型无法安全回写变量文字状态，错误代码：TELVIBEX-2101。 请改用 .xd 文件后重新启用 IO 触发。");
            return "EZD 导入模型无法安全回写变量文字状态，错误代码：TELVIBEX-2101。 请改用 .xd 文件后重新启用 IO 触发。";
        }

        // A model without a file path is assumed to belong to the resolved file.
        string saveTarget = model.FilePath;
        if (string.IsNullOrWhiteSpace(saveTarget))
        {
            saveTarget = resolvedFile;
        }

        try
        {
            string fullSaveTarget = Path.GetFullPath(saveTarget);
            string fullResolved = Path.GetFullPath(resolvedFile);
            // Compared as full paths without regard to case, so "a.xd" and "A.XD" in the same
            // folder count as the same file.
            if (!string.Equals(fullSaveTarget, fullResolved, StringComparison.OrdinalIgnoreCase))
            {
                HardwareRuntimeLog.Write(
                    "MultiFile.ModelPathMismatch",
                    "当前模型与多文档源不一致，变量文字状态未写回，错误代码：TELVIBEX-2101。");
                PublishStatus("警告: 当前模型与多文档源不一致，变量文字状态未写回，错误代码：TELVIBEX-2101。");
                model.MarkAsUnsaved();
                return "当前模型与多文档源不一致，变量文字状态未写回，错误代码：TELVIBEX-2101。";
            }

            if (!model.SaveToFile(fullSaveTarget))
            {
                // Protect against duplicate serial numbers: the mark
                // completed, but its write-back was not accepted by the
                // document save path.
                model.MarkAsUnsaved();
                HardwareRuntimeLog.Write(
                    "MultiFile.ModelSaveUnconfirmed",
                    "变量文字状态写回失败，错误代码：TELVIBEX-2101。 已停止连续加工以避免重复号码。");
                PublishStatus("警告: 已加工成功，但变量文字状态写回失败，错误代码：TELVIBEX-2101。 已停止连续加工以避免重复号码。");
                return "变量文字状态写回失败，错误代码：TELVIBEX-2101。 已停止连续加工以避免重复号码。";
            }

            // After a successful save the cached entry is updated to the new length and write
            // time. Without this, the next trigger's metadata check would treat the controller's
            // own write-back as an outside change and reject or reload the file. Only an entry
            // holding this exact model instance is updated.
            if (_xdDocumentCache.TryGetValue(fullSaveTarget, out CachedXdDocument? cached) &&
                ReferenceEquals(cached.Model, model))
            {
                FileInfo info = new(fullSaveTarget);
                info.Refresh();
                cached.Length = info.Length;
                cached.LastWriteUtc = info.LastWriteTimeUtc;
            }
            return null;
        }
        catch (Exception ex)
        {
            model.MarkAsUnsaved();
            HardwareRuntimeLog.Write(
                "MultiFile.ModelSaveFailed",
                "变量文字状态写回失败，错误代码：TELVIBEX-2101。 已停止连续加工以避免重复号码。",
                exception: ex);
            PublishStatus("警告: 已加工成功，但变量文字状态写回失败，错误代码：TELVIBEX-2101。 已停止连续加工以避免重复号码。");
            return "变量文字状态写回失败，错误代码：TELVIBEX-2101。 已停止连续加工以避免重复号码。";
        }
    }

    /// <summary>
    /// The result always reports a mark. Its message is the plain success text only when
    /// persistence, parking and the completion signal all succeeded. Example: no persistence
    /// warning, a park warning and a failed signal give the park warning plus the TELVIBEX-2103
    /// text, joined by a space, inside the post-processing failure message.
    /// </summary>
    internal static MultiFileMarkRunResult CreateCompletedResult(
        ushort inputValue,
        MultiFileMarkItem item,
        int completed,
        string? persistenceWarning,
        string? postProcessWarning = null,
        bool completionSignalSucceeded = true)
    {
        bool persistenceSucceeded = string.IsNullOrWhiteSpace(persistenceWarning);
        bool postProcessSucceeded = string.IsNullOrWhiteSpace(postProcessWarning);
        string? reason = CombineWarnings(persistenceWarning, postProcessWarning);
        if (!completionSignalSucceeded)
            reason = CombineWarnings(reason, "标刻完成输出未确认，错误代码：TELVIBEX-2103。");
        return new MultiFileMarkRunResult(
            inputValue,
            item,
            completed,
            true,
            persistenceSucceeded && postProcessSucceeded && completionSignalSucceeded
                ? "多文档加工完成。"
                : "多文档加工已完成，但收尾操作未安全完成：" + reason + " 请排除故障后重新启用 IO 触发。")
        {
            PersistenceSucceeded = persistenceSucceeded,
            PostProcessingSucceeded = postProcessSucceeded,
            CompletionSignalSucceeded = completionSignalSucceeded,
        };
    }

    private void PublishStatus(string message)
    {
        StatusChanged?.Invoke(message);
    }

    /// <summary>
    /// Builds the common log fields for a run. Values are formatted as four hex digits, so input 5
    /// becomes "0x0005". Service state is read inside a try so that a failing property read is
    /// recorded as an error field instead of breaking the run.
    /// </summary>
    private Dictionary<string, object?> BuildRunData(
        string runId,
        MultiFileMarkItem? item,
        ushort inputValue,
        string? resolvedFile = null)
    {
        Dictionary<string, object?> data = new()
        {
            ["runId"] = runId ?? string.Empty,
            ["file"] = Path.GetFileName(item?.FileName ?? string.Empty),
            ["resolvedFile"] = resolvedFile ?? string.Empty,
            ["input"] = "0x" + inputValue.ToString("X4"),
            ["itemMask"] = item is null ? "<null>" : "0x" + item.IoMask.ToString("X4"),
            ["itemExpected"] = item is null ? "<null>" : "0x" + item.IoExpectedValue.ToString("X4"),
            ["serviceClass"] = _service.GetType().FullName,
        };
        try
        {
            data["boardSn"] = _service.BoardSerialNumber;
            data["boardCode"] = _service.BoardModelCode;
            data["processing"] = _service.IsProcessing;
            data["markLoopBusy"] = _service.MarkLoopBusy;
            data["inputValid"] = _service.IsDigitalInputStateValid;
        }
        catch (Exception stateEx)
        {
            data["serviceStateReadError"] = stateEx.Message;
        }
        return data;
    }

    /// <summary>
    /// FullPath and Model are fixed for the entry's lifetime. Length and LastWriteUtc are settable
    /// so that TryPersistMarkedModel can record the file's new state after its own write-back.
    /// </summary>
    private sealed class CachedXdDocument
    {
        public CachedXdDocument(string fullPath, long length, DateTime lastWriteUtc, Model model)
        {
            FullPath = fullPath;
            Length = length;
            LastWriteUtc = lastWriteUtc;
            Model = model;
        }

        public string FullPath { get; }
        public long Length { get; set; }
        public DateTime LastWriteUtc { get; set; }
        public Model Model { get; }
    }
}
