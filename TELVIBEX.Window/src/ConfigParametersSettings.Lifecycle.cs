/*
 * Prepares configuration settings and pushes them to laser hardware services.
 * `ResolveRuntimeSettings` first swaps in an external config file if one is set, then ensures an
 * optical scene exists. The apply methods branch on the concrete service type. SOLROVIA services
 * take a queued path: it works on a serialized copy of the settings and re-checks the connection
 * epoch and device path before and after its writes. TELVIBEX and V3 services get the common
 * settings, then protocol-specific parameters, then port monitoring. Stored per-board profiles are
 * loaded with a fallback, and failures are logged per board.
 */
using System.IO;

namespace TELVIBEX.Window;

internal static partial class ConfigParametersSettingsExtensions
{
    /// <summary>
    /// The external file is resolved first because it can replace the whole object, so
    /// `EnsureOpticalScene` runs on whichever object is returned. A null input becomes a new
    /// default instance.
    /// </summary>
    internal static ConfigParametersSettings ResolveRuntimeSettings(
        this ConfigParametersSettings settings)
    {
        var resolved = (settings ?? new()).ResolveExternalConfigFile();
        resolved.EnsureOpticalScene();
        return resolved;
    }

    /// <summary>
    /// Maps the board's laser kind onto the window-level enum. Unknown kinds return false; the out
    /// value is then CO2 only because an out parameter must be assigned, and callers should ignore
    /// it.
    /// </summary>
    internal static bool TryGetLaserTypeFromBoardModel(
        int boardModelCode,
        out LaserDeviceType laserType)
    {
        switch (TELVIBEX.Core.Laser.BoardModelInfo.LaserKindOf(boardModelCode))
        {
            case TELVIBEX.Core.Laser.BoardModelInfo.LaserKind.Fiber:
                laserType = LaserDeviceType.Fiber;
                return true;
            case TELVIBEX.Core.Laser.BoardModelInfo.LaserKind.UV:
                laserType = LaserDeviceType.UV;
                return true;
            case TELVIBEX.Core.Laser.BoardModelInfo.LaserKind.CO2:
                laserType = LaserDeviceType.CO2;
                return true;
            default:
                laserType = LaserDeviceType.CO2;
                return false;
        }
    }

    /// <summary>
    /// Returns true only when the type actually changed. It returns false for null settings, an
    /// unrecognised board model, or a type that already matches. The change goes through
    /// `SetLaserTypePreservingOptics` rather than a plain assignment.
    /// </summary>
    internal static bool SynchronizeLaserTypeFromBoardModel(
        this ConfigParametersSettings settings,
        int boardModelCode)
    {
        if (settings is null
            || !TryGetLaserTypeFromBoardModel(boardModelCode, out var laserType)
            || settings.LaserType == laserType)
        {
            return false;
        }

        settings.SetLaserTypePreservingOptics(laserType);
        return true;
    }

    /// <summary>
    /// Fiber lasers read the `Cc3dFiber` flag and value; every other type reads the violet flag and
    /// value. For example, Fiber with its own flag off returns 0.0 even when violet suppression is
    /// enabled. Null settings also return 0.0, because both null-conditional checks fail.
    /// </summary>
    internal static double GetCc3dFirstPulseSuppressionUs(this ConfigParametersSettings settings)
    {
        if (settings?.LaserType == LaserDeviceType.Fiber)
            return settings.Cc3dFiberFirstPulseSuppressionEnabled
                ? settings.Cc3dFiberFirstPulseSuppressionUs
                : 0.0;

        return settings?.EnableVioletFirstPulseSuppression == true
            ? settings.FirstPulseSuppressUs
            : 0.0;
    }

    public static void ApplyToHardwareService(
        this ConfigParametersSettings s,
        TELVIBEX.Laser.Protocol.ILaserHardwareService service,
        bool forceCorrectionDownload = false)
    {
        if (s is null || service is null) return;

        // SOLROVIA boards go through the queued path, and this call blocks until it completes.
        if (service is TELVIBEX.Laser.Protocol.SOLROVIA.SOLROVIALaserHardwareService)
        {
            // Blocks the calling thread on the queued apply; no other step of this method runs for
            // SOLROVIA.
            ApplyToHardwareServiceAsync(s, service, forceCorrectionDownload).GetAwaiter().GetResult();
            return;
        }

        // Also forces `EnablePulseWidthSetting` to true on the caller's object before any
        // protocol-specific writes.
        ApplyCommonHardwareSettings(s, service);

        if (service is TELVIBEX.Laser.Protocol.TELVIBEXLaserHardwareService telvibex)
        {
            // TELVIBEX boards get session parameters first, then port monitoring built from the
            // same settings.
            ApplyToSessionParams(s, telvibex.SessionParams);
            telvibex.StartPortMonitoring(s.ToPortMonitorConfig());
            return;
        }

        // Services that are neither TELVIBEX nor V3 receive only the common settings above.
        if (service is not TELVIBEX.Laser.Protocol.V3.V3LaserHardwareService v3) return;
        // Fiber, and any enum value other than CO2, YAG or UV, falls to the guarded arms.
        // `IPG_YLPM` and `JPT` map to `FiberPrr`; every other fiber model maps to
        // `FiberPrrInternal`.
        var physicalType = s.LaserType switch
        {
            LaserDeviceType.CO2 => TELVIBEX.Core.Laser.LaserPhysicalType.Co2Legacy,
            LaserDeviceType.YAG => TELVIBEX.Core.Laser.LaserPhysicalType.YagLegacy,
            LaserDeviceType.UV => TELVIBEX.Core.Laser.LaserPhysicalType.UvLegacy,
            _ when s.FiberModel == FiberLaserModel.IPG_YLPM || s.FiberModel == FiberLaserModel.JPT =>
                TELVIBEX.Core.Laser.LaserPhysicalType.FiberPrr,
            _ => TELVIBEX.Core.Laser.LaserPhysicalType.FiberPrrInternal,
        };
        // Milliseconds to whole microseconds, for example 0.35 ms becomes 350.
        var moDelayUs = Math.Round(s.MoOpenDelayMs * 1000.0);
        // The V3 path reads only the violet suppression setting, whatever the laser type.
        var firstPulseSuppressUs = s.EnableVioletFirstPulseSuppression ? s.FirstPulseSuppressUs : 0.0;
        // YAG and UV use the current mapping table; the other physical types use the power mapping
        // table.
        var useCurrent = physicalType is TELVIBEX.Core.Laser.LaserPhysicalType.YagLegacy
            or TELVIBEX.Core.Laser.LaserPhysicalType.UvLegacy;
        var mapping = useCurrent ? s.CurrentMappingPercents : s.PowerMappingPercents;
        // Only a table of exactly 11 entries is forwarded; any other count, or null, sends null.
        var mappingArray = mapping is { Count: 11 } ? mapping.ToArray() : null;
        v3.ApplyConfigSettings(
            physicalType, moDelayUs, firstPulseSuppressUs, 0,
            s.InvertPulseWidth, s.EnablePwmOutput,
            mappingArray,
            s.EnablePowerRamp, s.StartPowerPercent, s.PowerIncrementPercent,
            0, false,
            0.0, 0.0,
            s.PostProcessPosition,
            s.PostProcessX,
            s.PostProcessY,
            s.EnablePulseWidthSetting,
            s.MinQPulseWidthUs,
            s.MaxQPulseWidthUs,
            s.MinPwmKHz,
            s.MaxPwmKHz,
            FiberModelName(s.FiberModel),
            (int)s.FiberModel,
            s.FiberPrrHighWidthUs,
            s.MopaAuxHalfCycles,
            s.MopaAuxPreGuardUs,
            s.MopaAuxPostGuardUs);
        v3.StartPortMonitoring(s.ToPortMonitorConfig());
    }

    /// <summary>
    /// Shared by the synchronous and queued paths. It mutates `EnablePulseWidthSetting` on the
    /// settings it is given, then pushes calibration and red-light parameters.
    /// </summary>
    private static void ApplyCommonHardwareSettings(
        ConfigParametersSettings settings,
        TELVIBEX.Laser.Protocol.ILaserHardwareService service)
    {
        settings.EnablePulseWidthSetting = true;
        service.Calibration = settings.ToCalibrationParams();
        service.BuiltinRedLightMode = settings.BuiltinRedLightMode;
        TELVIBEX.Interaction.Panels.ExtensionAxis.RedLightHelper.Configure(
            service,
            settings.RedLightSpeedMmPerSec,
            settings.RedLightOffsetXMm,
            settings.RedLightOffsetYMm,
            settings.RedLightScaleX,
            settings.RedLightScaleY);
    }

    /// <summary>
    /// One static queue shared by every queued board apply made through this class.
    /// </summary>
    private static readonly BoardConfigurationApplyQueue ConfigurationApplies = new();

    internal static Task ApplyToHardwareServiceAsync(
        this ConfigParametersSettings settings,
        TELVIBEX.Laser.Protocol.ILaserHardwareService service,
        bool forceCorrectionDownload = false,
        CancellationToken cancellationToken = default,
        string? expectedDevicePath = null)
    {
        // Cancellation is checked before the null checks, so a cancelled token throws even for
        // null arguments.
        cancellationToken.ThrowIfCancellationRequested();
        if (settings is null || service is null) return Task.CompletedTask;
        // Set on the caller's object before snapshotting, so the snapshot carries the value too.
        settings.EnablePulseWidthSetting = true;
        var serializationContext = new TELVIBEX.Common.Serialization.SerializationContext(
            TELVIBEX.Common.Serialization.SerializationScope.Persistence);
        // A serialize/deserialize round trip gives a detached copy, so later edits to `settings`
        // cannot leak into a queued apply. The serialized text is also reused in the queue key.
        var serializedSnapshot = TELVIBEX.Common.Serialization.Serializer.Serialize(
            settings,
            serializationContext);
        var snapshot = TELVIBEX.Common.Serialization.Serializer
            .Deserialize<ConfigParametersSettings>(serializedSnapshot, serializationContext)
            ?? throw new InvalidOperationException("Cannot snapshot the board configuration.");
        if (service is not TELVIBEX.Laser.Protocol.SOLROVIA.SOLROVIALaserHardwareService cc3dService)
            return Task.Run(() => snapshot.ApplyToHardwareService(service, forceCorrectionDownload), cancellationToken);

        // The epoch and device path are captured now; every later check compares against these
        // values, not against fresh reads.
        var epoch = cc3dService.CaptureConnectionEpoch();
        var path = expectedDevicePath ?? cc3dService.OpenedDevicePath;
        var portConfig = snapshot.ToPortMonitorConfig();
        return ConfigurationApplies.EnqueueAsync(
            service,
            epoch.Generation,
            $"{epoch.Valid}|{path?.ToUpperInvariant()}|{forceCorrectionDownload}|{serializedSnapshot}",
            async token =>
            {
                token.ThrowIfCancellationRequested();
                var current = cc3dService.CaptureConnectionEpoch();
                // Rejects the work if generation, validity or opened path changed after
                // enqueueing. The path comparison ignores case.
                if (current.Generation != epoch.Generation || current.Valid != epoch.Valid
                    || !string.Equals(path, cc3dService.OpenedDevicePath,
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new OperationCanceledException(
                        "The board connection changed before its configuration completed.", token);
                }
                ApplyCommonHardwareSettings(snapshot, service);
                // Lens correction is downloaded only for a valid epoch.
                // `ResolveDeviceCorrectionGrid` can throw `InvalidDataException`, which fails this
                // queued apply.
                if (epoch.Valid)
                {
                    await cc3dService.ApplyLensCorrectionAsync(
                        snapshot.ResolveDeviceCorrectionGrid(),
                        forceCorrectionDownload,
                        token,
                        path).ConfigureAwait(false);
                }
                token.ThrowIfCancellationRequested();
                // A second check after the writes ensures the profile is recorded only if the
                // connection stayed the same throughout.
                var currentAfterWrites = cc3dService.CaptureConnectionEpoch();
                if (currentAfterWrites.Generation != epoch.Generation
                    || currentAfterWrites.Valid != epoch.Valid
                    || !string.Equals(path, cc3dService.OpenedDevicePath,
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new OperationCanceledException(
                        "The board connection changed before its configuration completed.", token);
                }
                TELVIBEX.Window.BoardConfigProfileStore.RecordAppliedConfiguration(service, snapshot);
            },
            cancellationToken,
            () =>
            {
                // The final delegate repeats the same connection check with the caller's token
                // before starting port monitoring and the idle guide.
                cancellationToken.ThrowIfCancellationRequested();
                var current = cc3dService.CaptureConnectionEpoch();
                if (current.Generation != epoch.Generation || current.Valid != epoch.Valid
                    || !string.Equals(path, cc3dService.OpenedDevicePath,
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new OperationCanceledException(
                        "The board connection changed before its configuration completed.",
                        cancellationToken);
                }
                cc3dService.StartPortMonitoring(portConfig);
                // The idle guide is enabled only when always-on red light, built-in red light mode
                // and a Fiber laser type all hold.
                cc3dService.ConfigureIdleGuide(
                    snapshot.AlwaysOnRedLight && snapshot.BuiltinRedLightMode
                    && snapshot.LaserType == LaserDeviceType.Fiber,
                    portConfig);
            });
    }

    internal static Task ApplyStoredBoardConfigurationAsync(
        this ConfigParametersSettings fallback,
        TELVIBEX.Laser.Protocol.LaserBoardConnection board,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (board is null) return Task.CompletedTask;
        // A stored per-board profile wins; otherwise the caller's settings are used. Either way
        // they are runtime-resolved and applied with the board's device path as the expected path.
        var stored = TELVIBEX.Window.BoardConfigProfileStore.LoadExisting(board)
            ?? fallback;
        return stored
            .ResolveRuntimeSettings()
            .ApplyToHardwareServiceAsync(board.Service, cancellationToken: cancellationToken, expectedDevicePath: board.DevicePath);
    }

    internal static void ApplyStoredBoardConfiguration(
        this ConfigParametersSettings fallback,
        TELVIBEX.Laser.Protocol.LaserBoardConnection board)
    {
        if (board is null) return;
        // Synchronous counterpart; it passes no expected path, so SOLROVIA uses the service's
        // currently opened path.
        var stored = TELVIBEX.Window.BoardConfigProfileStore.LoadExisting(board)
            ?? fallback;
        stored.ResolveRuntimeSettings().ApplyToHardwareService(board.Service);
    }

    internal static void ApplyStoredBoardConfigurations(
        this ConfigParametersSettings fallback,
        IEnumerable<TELVIBEX.Laser.Protocol.LaserBoardConnection> boards)
    {
        foreach (var board in boards)
        {
            // Each board is applied independently; an exception is logged with the board's path
            // and id, and the loop continues with the next board.
            try { fallback.ApplyStoredBoardConfiguration(board); }
            catch (Exception exception)
            {
                TELVIBEX.Core.Diagnostics.HardwareRuntimeLog.Write(
                    "CC3D.StartupLens.Failed",
                    exception.Message,
                    new Dictionary<string, object?>
                    {
                        ["devicePath"] = board?.DevicePath,
                        ["boardId"] = board?.StableId,
                    },
                    exception);
            }
        }
    }

    internal static TELVIBEX.Core.Laser.Calibration.Mm3dCorGrid ResolveDeviceCorrectionGrid(
        this ConfigParametersSettings settings)
    {
        // Tries the 3D grid for the preset field matching the processing field size.
        var calibration = settings.GetOpticalCalibration();
        var fieldMm = calibration.ResolvePresetCalibrationField(
            calibration.ProcessingFieldSizeMm);
        if (settings.TryLoadThreeDFieldMm3dCorGrid(fieldMm, out var grid, out _, out var errors))
            return grid!;
        // If loading failed but any lens binding, preset field, lens path or lens digest is
        // configured, it throws with the joined errors. Only with nothing configured does it fall
        // back to the identity grid.
        if (calibration.ActiveOpticalBinding is not null
            || calibration.ActiveLensPresetFieldMm != 0
            || !string.IsNullOrWhiteSpace(calibration.GetThreeDLensFilePath(fieldMm))
            || !string.IsNullOrWhiteSpace(calibration.GetThreeDLensFileSha256(fieldMm)))
            throw new InvalidDataException(
                "当前镜头档无法应用：" + string.Join("; ", errors));
        return TELVIBEX.Core.Laser.Calibration.Mm3dCorGrid.Identity;
    }

    /// <summary>
    /// `Orion_Laser` becomes "Orion Laser" with a space; every other model uses its enum name.
    /// </summary>
    private static string FiberModelName(FiberLaserModel model)
        => model == FiberLaserModel.Orion_Laser ? "Orion Laser" : model.ToString();
}
