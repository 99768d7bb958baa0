/*
 * Converts configuration settings into runtime objects. It loads and strictly validates an
 * external CFG document, and builds calibration parameters from the active or a given optical
 * scene. It loads 3D MM3D correction grids only after checking SHA-256 bindings for the grid and
 * its lens manifest. It also fills TELVIBEX session parameters, publishes laser state to global
 * `LaserDeviceState` fields, builds port monitor configuration, and copies fitted lens
 * coefficients back into the settings.
 */
using System.IO;

namespace TELVIBEX.Window;

internal static partial class ConfigParametersSettingsExtensions
{
    public static ConfigParametersSettings ResolveExternalConfigFile(this ConfigParametersSettings s)
    {
        // Returns `s` unchanged when it is null, when file use is off, when the path is blank,
        // when the file is missing, or when reading or parsing throws.
        if (s is null || !s.UseConfigFile || string.IsNullOrWhiteSpace(s.ConfigFilePath))
            return s;
        if (!System.IO.File.Exists(s.ConfigFilePath)) return s;
        try
        {
            var resolved = ReadExternalConfigFile(s.ConfigFilePath);
            // The loaded object keeps file mode on and stores the absolute path; a relative path
            // resolves against the current directory.
            resolved.UseConfigFile = true;
            resolved.ConfigFilePath = Path.GetFullPath(s.ConfigFilePath);
            return resolved;
        }
        catch (Exception)
        {
            return s;
        }
    }

    internal static ConfigParametersSettings ReadExternalConfigFile(string path)
    {
        // Reads the entire file as UTF-8 text.
        return ParseExternalConfig(File.ReadAllText(path, System.Text.Encoding.UTF8));
    }

    internal static ConfigParametersSettings ParseExternalConfig(string serialized)
    {
        // The trimmed text must start with '!'. The alias-resolved type name must equal
        // `ConfigParametersSettings`' full name, the next character must be '{', and the text must
        // end with '}'. Anything else throws before deserialization.
        var cursor = serialized.Trim();
        var typeToken = new TELVIBEX.Common.Serialization.Reader(
            ref cursor,
            TELVIBEX.Common.Serialization.ReadOptions.None);
        if (typeToken.ReadChar() != '!'
            || TELVIBEX.Common.Serialization.Serializer.ResolveNamespaceAlias(
                   typeToken.ReadValueString() ?? string.Empty)
               != typeof(ConfigParametersSettings).FullName
            || typeToken.PeekChar() != '{'
            || !cursor.EndsWith('}'))
        {
            throw new InvalidDataException("The external CFG is not an SOLROVIA parameters document.");
        }

        // Deserialization uses a fresh reader over the same cursor.
        var reader = new TELVIBEX.Common.Serialization.Reader(
            ref cursor,
            TELVIBEX.Common.Serialization.ReadOptions.None);
        var context = new TELVIBEX.Common.Serialization.SerializationContext(
            TELVIBEX.Common.Serialization.SerializationScope.Persistence);
        var settings = TELVIBEX.Common.Serialization.Serializer
            .Deserialize<ConfigParametersSettings>(reader, context);
        // Trailing whitespace is skipped. Any other leftover text, a null result or a recorded
        // context error rejects the document.
        reader.EatWhiteSpaces();
        if (settings is null || context.HasErrors || reader.AnyLeft)
            throw new InvalidDataException(
                "The external CFG contains invalid parameters data.");
        return settings;
    }

    /// <summary>把光学场景转换成校正文件/设备下发用的运行期对象。</summary>
    public static TELVIBEX.Core.Laser.Calibration.TELVIBEXCalibrationParams ToCalibrationParams(this ConfigParametersSettings s)
        => s.ToCalibrationParams(s.ActiveOpticalScene);

    /// <summary>
    /// Copies the scene's base geometry and distortion coefficients. The rotation centre is fixed
    /// at 0,0, and both correction modes start disabled.
    /// </summary>
    public static TELVIBEX.Core.Laser.Calibration.TELVIBEXCalibrationParams ToCalibrationParams(
        this ConfigParametersSettings s,
        LaserDeviceType scene)
    {
        var calibration = s.GetCalibrationScene(scene);
        var p = new TELVIBEX.Core.Laser.Calibration.TELVIBEXCalibrationParams
        {
            WorkSizeMm = calibration.AreaSizeMm,
            FieldOffsetXMm = calibration.OffsetXMm,
            FieldOffsetYMm = calibration.OffsetYMm,
            RotationDeg = calibration.AngleDeg,
            RotationCenterXMm = 0,
            RotationCenterYMm = 0,
            InvertX = calibration.ReverseX,
            InvertY = calibration.ReverseY,
            SwapXY = calibration.SwapXY,
            ScaleXPercent = calibration.XScalePercent,
            ScaleYPercent = calibration.YScalePercent,
            BucketX = calibration.XBarrelCoef,
            BucketY = calibration.YBarrelCoef,
            PrrlX = calibration.XPincushionCoef,
            PrrlY = calibration.YPincushionCoef,
            TrapeX = calibration.XTrapezoidCoef,
            TrapeY = calibration.YTrapezoidCoef,
            BucketR4X = calibration.XBarrelR4Coef,
            BucketR4Y = calibration.YBarrelR4Coef,
            UseCorrectionTable = false,
            UseMm3dCorGrid = false,
        };

        // A correction file is consulted only when enabled and given a non-blank path.
        if (calibration.UseCorrectionFile && !string.IsNullOrWhiteSpace(calibration.CorrectionFilePath))
        {
            try
            {
                if (TELVIBEX.Core.Laser.Calibration.CorrectionFileParser.TryParse(
                    calibration.CorrectionFilePath,
                    out var xa, out var xr, out var ya, out var yr, out var grid, out _))
                {
                    // When the parser returns a 3D grid, the grid is used and the XA/XR/YA/YR
                    // tables are ignored.
                    if (grid is not null)
                    {
                        p.Mm3dCorGrid = grid;
                        p.UseMm3dCorGrid = true;
                    }
                    else
                    {
                        p.XA = xa;
                        p.XR = xr;
                        p.YA = ya;
                        p.YR = yr;
                        p.UseCorrectionTable = true;
                    }
                }
            }
            catch (System.Exception) { }   // 校正文件解析失败：保持基础参数，效果缺失但不影响运行
        }
        return p;
    }

    public static bool TryLoadThreeDFieldMm3dCorGrid(
        this ConfigParametersSettings s,
        int fieldSizeMm,
        out TELVIBEX.Core.Laser.Calibration.Mm3dCorGrid? grid,
        out string sourcePath,
        out System.Collections.Generic.IReadOnlyList<string> errors)
        => TryLoadThreeDFieldMm3dCorGrid(s, (double)fieldSizeMm, out grid, out sourcePath, out errors);

    /// <summary>
    /// Accepts any field size that `Mm3dFieldSize.IsValid` allows. An exact optical binding takes
    /// precedence; without one, only sizes convertible to a legacy integer reach the digest-checked
    /// loader.
    /// </summary>
    public static bool TryLoadThreeDFieldMm3dCorGrid(
        this ConfigParametersSettings s,
        double fieldSizeMm,
        out TELVIBEX.Core.Laser.Calibration.Mm3dCorGrid? grid,
        out string sourcePath,
        out System.Collections.Generic.IReadOnlyList<string> errors)
    {
        grid = null;
        sourcePath = string.Empty;
        errors = System.Array.Empty<string>();
        if (!TELVIBEX.Core.Laser.Calibration.Mm3dFieldSize.IsValid(fieldSizeMm))
        {
            errors = new[] { $"Unsupported 3D field {fieldSizeMm} mm; expected a finite positive physical field." };
            return false;
        }

        // Null settings leave the binding null, so they reach the integer path, where the core
        // loader reports the settings as unavailable.
        var binding = s?.GetOpticalCalibration().ActiveOpticalBinding;
        if (binding is not null)
        {
            try
            {
                var calibration = s!.GetOpticalCalibration();
                _ = calibration.ProcessingFieldSizeMm;
                // Exact double equality: a binding for 100.0 mm rejects a request for 100.0001 mm.
                if (binding.PhysicalFieldMm != fieldSizeMm)
                    throw new InvalidDataException("The requested physical field differs from the selected exact optical snapshot.");
                // The package must pass `RequireProductionUse`. Any exception in this block
                // becomes the single error message.
                var package = binding.InspectPackage();
                package.RequireProductionUse();
                grid = package.Grid;
                sourcePath = package.GridPath;
                return true;
            }
            catch (Exception exception)
            {
                errors = new[] { exception.Message };
                return false;
            }
        }

        // Without an exact optical binding only integer field profiles are
        // supported; exact scenes use the branch above and therefore receive
        // no integer fallback.
        if (!TELVIBEX.Core.Laser.Calibration.Mm3dFieldSize.TryGetLegacyInteger(fieldSizeMm, out int legacyMm))
        {
            errors = new[] { "Select the exact MM3D lens snapshot for this physical field; no integer profile fallback is used." };
            return false;
        }
        // `checkOtherFields` is true here, so the shared-bytes check across fields runs for this
        // request.
        return TryLoadThreeDFieldMm3dCorGridCore(s!, legacyMm, out grid, out sourcePath, out errors, checkOtherFields: true);
    }

    /// <summary>
    /// Each check returns false with its own message: settings present, field in range, correction
    /// enabled, explicit grid path, and two stored 64-character digests. After parsing, it needs an
    /// actual 3D grid, a matching grid digest, an existing lens manifest with a matching digest,
    /// and lens validation. Exceptions inside the parsing block become one error.
    /// </summary>
    private static bool TryLoadThreeDFieldMm3dCorGridCore(
        ConfigParametersSettings s,
        int fieldSizeMm,
        out TELVIBEX.Core.Laser.Calibration.Mm3dCorGrid? grid,
        out string sourcePath,
        out System.Collections.Generic.IReadOnlyList<string> errors,
        bool checkOtherFields)
    {
        grid = null;
        sourcePath = string.Empty;
        errors = System.Array.Empty<string>();
        if (s is null)
        {
            errors = new[] { "3D correction settings are unavailable." };
            return false;
        }
        if (!CalibrationSet.IsValidThreeDFieldSize(fieldSizeMm))
        {
            errors = new[] { $"Unsupported 3D field {fieldSizeMm} mm; expected an integer field in 1..10000 mm." };
            return false;
        }
        var calibration = s.GetOpticalCalibration();
        if (!calibration.UseCorrectionFile)
        {
            errors = new[] { $"当前 {calibration.Scene} 场景尚未选择镜头配置（{fieldSizeMm} mm）。如需使用校正，请在「镜头设置」中选择校正档。" };
            return false;
        }
        sourcePath = calibration.GetThreeDCorrectionFilePath(fieldSizeMm);
        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            errors = new[]
            {
                $"No explicitly assigned final MM3D COR XYZ grid exists for the {fieldSizeMm} mm field. "
                + "Legacy generic paths are not reused because this binary grid contains no field identity."
            };
            return false;
        }
        // Trimmed and lower-cased; only the length is checked, and 64 is the hex length of a
        // SHA-256 digest. A blank digest has length 0 and fails.
        var expectedDigest = calibration.GetThreeDCorrectionFileSha256(fieldSizeMm).Trim()
            .ToLowerInvariant();
        if (expectedDigest.Length != 64)
        {
            errors = new[]
            {
                $"The {fieldSizeMm} mm final MM3D COR path has no verified SHA-256 binding for "
                + $"the {calibration.Scene} optical scene. Re-select this file in Lens Settings while the exact "
                + "scene and field are active."
            };
            return false;
        }
        var expectedLensDigest = calibration.GetThreeDLensFileSha256(fieldSizeMm).Trim()
            .ToLowerInvariant();
        if (expectedLensDigest.Length != 64)
        {
            errors = new[]
            {
                $"The {fieldSizeMm} mm MM3D grid has no verified sibling .lens SHA-256 binding for "
                + $"the {calibration.Scene} optical scene. Re-select this file in Lens Settings while the exact "
                + "scene and field are active."
            };
            return false;
        }

        try
        {
            if (!TELVIBEX.Core.Laser.Calibration.CorrectionFileParser.TryParse(
                sourcePath,
                out _, out _, out _, out _,
                out var loadedGrid,
                out var parserMessages))
            {
                // Parser messages are returned when present; otherwise a generic load failure is
                // reported.
                errors = parserMessages ?? new List<string>
                {
                    $"Failed to load the {fieldSizeMm} mm final MM3D COR file."
                };
                return false;
            }
            if (loadedGrid is null)
            {
                // A parsed 2D table without a grid is rejected here; the 2D explanation is
                // appended to any parser messages.
                var messages = parserMessages ?? new List<string>();
                messages.Add($"The {fieldSizeMm} mm correction is a legacy 2D table, not a final MM3D COR 65x65 XYZ grid.");
                errors = messages;
                return false;
            }
            // The stored digest is compared case-insensitively with the digest the parser computed
            // for the loaded grid.
            if (!string.Equals(
                    loadedGrid.SourceSha256,
                    expectedDigest,
                    StringComparison.OrdinalIgnoreCase))
            {
                errors = new[]
                {
                    $"The {fieldSizeMm} mm final MM3D COR content changed after it was assigned "
                    + $"to the {calibration.Scene} optical scene (expected {expectedDigest}, "
                    + $"actual {loadedGrid.SourceSha256}). Re-select and verify the file before output."
                };
                return false;
            }
            // An explicitly stored lens path wins; otherwise the manifest is looked up next to the
            // grid file.
            var lensPath = calibration.GetThreeDLensFilePath(fieldSizeMm);
            if (string.IsNullOrWhiteSpace(lensPath))
                lensPath = TELVIBEX.Core.Laser.Calibration.Mm3dLensConfigParser.GetSiblingLensPath(sourcePath);
            if (!File.Exists(lensPath))
            {
                errors = new[]
                {
                    "The selected MM3D grid has no sibling lens manifest '" + Path.GetFileName(lensPath)
                    + "'. SOLROVIA cannot prove its physical field or whether this lens requires SCX or COR."
                };
                return false;
            }
            var lens = TELVIBEX.Core.Laser.Calibration.Mm3dLensConfigParser.Load(lensPath);
            if (!string.Equals(lens.SourceSha256, expectedLensDigest, StringComparison.OrdinalIgnoreCase))
            {
                errors = new[]
                {
                    $"The {fieldSizeMm} mm MM3D .lens manifest content changed after it was assigned "
                    + $"to the {calibration.Scene} optical scene (expected {expectedLensDigest}, "
                    + $"actual {lens.SourceSha256}). Re-select and verify the complete lens bundle "
                    + "before output."
                };
                return false;
            }
            // Both of these can throw; the catch below turns that into an error result.
            lens.ValidateDeviceGridSelection(sourcePath, fieldSizeMm);
            lens.RequireProductionUse();
            var isBlankLens = lens.IsBlank;
            // A blank lens is inspected again through the package service. It must still be blank
            // and both digests must still match, or verification throws.
            if (isBlankLens)
            {
                var blank = Mm3dLensPackageService.Inspect(lensPath, false);
                if (!blank.Lens.IsBlank || !string.Equals(blank.Lens.SourceSha256, expectedLensDigest,
                        StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(blank.Grid.SourceSha256, expectedDigest,
                        StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The blank lens changed during verification.");
            }

            // A final MM3D COR grid has no embedded field identity; its path and
            // byte digest are bound only to the exact row that was loaded and
            // verified. Binding the same bytes to another field would therefore
            // make the selected runtime field invalid.
            if (checkOtherFields && !isBlankLens)
            {
                // For each other field whose stored grid digest equals this one, it validates that
                // field without further recursion. This field fails only if the other field also
                // validates fully. For example, if 100 mm and 150 mm share a digest and 150 mm
                // passes its own checks, loading 100 mm fails. If 150 mm fails its own checks, for
                // instance on its lens digest, 100 mm is still accepted.
                foreach (var otherFieldMm in calibration.GetThreeDLensFieldSizes())
                {
                    if (otherFieldMm == fieldSizeMm) continue;
                    if (!string.Equals(
                            calibration.GetThreeDCorrectionFileSha256(otherFieldMm),
                            expectedDigest,
                            StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (TryLoadThreeDFieldMm3dCorGridCore(
                            s,
                            otherFieldMm,
                            out _,
                            out _,
                            out _,
                            checkOtherFields: false))
                    {
                        errors =
                        [
                            $"The same final MM3D COR bytes are assigned to both {fieldSizeMm} mm and {otherFieldMm} mm "
                            + $"in the {calibration.Scene} optical scene. The grid has no "
                            + "embedded field identity, so each field must be explicitly calibrated and bound."
                        ];
                        return false;
                    }
                }
            }

            grid = loadedGrid;
            // On success, parser warnings are passed back as errors alongside the grid.
            errors = parserMessages is null ? Array.Empty<string>() : parserMessages;
            return true;
        }
        catch (Exception exception)
        {
            errors = new[]
            {
                $"Failed to load the {fieldSizeMm} mm final MM3D COR file: {exception.Message}"
            };
            return false;
        }
    }

    /// <summary>
    /// A null `p` is ignored. Most values are copied straight across; the notes below cover the
    /// conversions.
    /// </summary>
    public static void ApplyToSessionParams(this ConfigParametersSettings s, TELVIBEX.Laser.Protocol.Frames.TELVIBEXSessionParams p)
    {
        if (p is null) return;

        // 激光器类型
        p.LaserType = s.LaserType switch
        {
            LaserDeviceType.CO2 => TELVIBEX.Laser.Protocol.Frames.LaserType.Co2,
            LaserDeviceType.YAG => TELVIBEX.Laser.Protocol.Frames.LaserType.Yag,
            LaserDeviceType.UV => TELVIBEX.Laser.Protocol.Frames.LaserType.Uv,
            _ => TELVIBEX.Laser.Protocol.Frames.LaserType.Fiber,
        };

        // 状态反馈检查
        p.SkipLaserFeedbackCheck = s.NoLaserFeedback;

        // 防漏光处理
        p.AntiLightLeak = s.LeakageHandling;

        // Mo 启动延时（ms → us）
        p.MoDelayUs = (int)Math.Round(s.MoOpenDelayMs * 1000.0);

        // 输出开关
        p.PwmOutputEnabled = s.EnablePwmOutput;

        // 脉宽取反
        p.PulseWidthInversion = s.InvertPulseWidth;

        // 状态端口号
        p.LaserStatusPort = s.LaserStatusPort > 0 ? s.LaserStatusPort : null;

        // 端口高/低有效
        p.LaserStatusPortHighValid = s.LaserStatusPortHighValid;

        // 紫光模拟红光
        p.UvSimulateRedlight = s.UvSimulateRedMode;

        // 首脉冲抑制
        p.FirstPulseSuppression = s.EnableVioletFirstPulseSuppression
            ? (int?)Math.Round(s.FirstPulseSuppressUs)
            : null;
        p.QSwitchAtSuppressionEnd = s.OpenQSwitchAfterSuppress;

        // 后处理定位
        p.PostProcessChoice = s.PostProcessPosition;
        p.PostProcessXMm = s.PostProcessX;
        p.PostProcessYMm = s.PostProcessY;

        // 功率映射表
        p.PowerMappingTable = s.PowerMappingPercents is { Count: 11 }
            ? s.PowerMappingPercents.ToArray()
            : null;

        // Q开关频率范围
        p.FrequencyMinKHz = s.MinPwmKHz;
        p.FrequencyMaxKHz = s.MaxPwmKHz;

        // Q脉宽下限值 / 上限值
        p.QPulseMinUs = s.MinQPulseWidthUs;
        p.QPulseMaxUs = s.MaxQPulseWidthUs;

        // 功率爬升
        p.EnablePowerRamp = s.EnablePowerRamp;
        p.StartPowerPercent = s.StartPowerPercent;
        p.PowerIncrementPercent = s.PowerIncrementPercent;

        // CO2 预电离
        p.EnableCo2PreIonization = s.EnablePreIonization;
        p.Co2PreIonPulseWidthUs = s.PreIonPulseWidthUs;
        p.Co2PreIonPulseFreqKHz = s.PreIonPulseFreqKHz;
    }

    /// <summary>
    /// Writes process-wide static state in `LaserDeviceState` rather than the settings alone. The
    /// physical-type mapping matches the V3 apply path, and models outside the listed set publish
    /// an empty model name.
    /// </summary>
    public static void SyncLaserUiState(this ConfigParametersSettings s)
    {
        if (s is null) return;
        // Forces pulse width editing on, just as the apply paths do.
        s.EnablePulseWidthSetting = true;
        TELVIBEX.Core.Laser.LaserDeviceState.Cc3dFiberPrrTiming =
            (s.Cc3dFiberPrrContinuous, s.FiberPrrHighWidthUs);
        TELVIBEX.Core.Laser.LaserDeviceState.CurrentType = s.LaserType switch
        {
            LaserDeviceType.CO2 => TELVIBEX.Core.Laser.LaserPhysicalType.Co2Legacy,
            LaserDeviceType.YAG => TELVIBEX.Core.Laser.LaserPhysicalType.YagLegacy,
            LaserDeviceType.UV => TELVIBEX.Core.Laser.LaserPhysicalType.UvLegacy,
            _ when s.FiberModel == FiberLaserModel.IPG_YLPM || s.FiberModel == FiberLaserModel.JPT =>
                TELVIBEX.Core.Laser.LaserPhysicalType.FiberPrr,
            _ => TELVIBEX.Core.Laser.LaserPhysicalType.FiberPrrInternal,
        };
        TELVIBEX.Core.Laser.LaserDeviceState.QPulseEditable = true;
        TELVIBEX.Core.Laser.LaserDeviceState.CurrentFiberModel = s.FiberModel switch
        {
            FiberLaserModel.IPG_YLP => "IPG_YLP",
            FiberLaserModel.IPG_YLPM => "IPG_YLPM",
            FiberLaserModel.RAYCUS => "RAYCUS",
            FiberLaserModel.QUANTEL_M20HF => "QUANTEL_M20HF",
            FiberLaserModel.QUANTEL_M20 => "QUANTEL_M20",
            FiberLaserModel.MANLIGHT_PL => "MANLIGHT_PL",
            FiberLaserModel.VGEN_YPFL => "VGEN_YPFL",
            FiberLaserModel.JPT => "JPT",
            FiberLaserModel.EO => "EO",
            FiberLaserModel.QUANTEL_M20EG => "QUANTEL_M20EG",
            FiberLaserModel.QUANTEL_M30EG => "QUANTEL_M30EG",
            FiberLaserModel.HFB => "HFB",
            FiberLaserModel.Orion_Laser => "Orion Laser",
            _ => "",
        };
    }

    /// <summary>将窗口层的 I/O 端口与报警配置转换为运行期端口监视器配置。</summary>
    public static TELVIBEX.Laser.Protocol.PortMonitorConfig ToPortMonitorConfig(this ConfigParametersSettings s)
    {
        // A missing message list becomes 16 null entries. Null port roles become default port
        // configs. Missing mark-end and stop-ack outputs give a 1 ms pulse width.
        var cfg = new TELVIBEX.Laser.Protocol.PortMonitorConfig
        {
            StopIoHighMask = s.StopIoHighMask,
            StopIoLowMask = s.StopIoLowMask,
            StopIoMessages = s.StopIoMessages ?? new string[16],

            FilterTimeMs = s.FilterTimeMs,
            DoorInput = s.DoorInput.ToPortMonitorPortConfig(),
            PauseSignalInput = s.PauseSignalInput.ToPortMonitorPortConfig(),
            EnablePauseMode = s.EnablePauseMode,
            StartMarkInput = s.StartMarkInput.ToPortMonitorPortConfig(),
            StartMarkPulseMode = s.StartMarkPulseMode,
            RedLightInput = s.RedLightInput.ToPortMonitorPortConfig(),
            RedLightOutput = s.RedLightOutput.ToPortMonitorPortConfig(),
            LaserReadyInput = s.LaserReadyInput.ToPortMonitorPortConfig(),
            LaserReadyOutput = s.LaserReadyOutput.ToPortMonitorPortConfig(),
            MarkingOutput = s.MarkingOutput.ToPortMonitorPortConfig(),
            MarkEndOutput = s.MarkEndOutput1.ToPortMonitorPortConfig(),
            MarkEndPulseWidthMs = s.MarkEndOutput1?.PulseWidthMs ?? 1,
            StopAckOutput = s.StopAckOutput.ToPortMonitorPortConfig(),
            StopAckPulseWidthMs = s.StopAckOutput?.PulseWidthMs ?? 1,
        };
        // 报警配置
        if (s.LaserAlarms != null)
        {
            // Alarms are copied one to one, keeping their order; a null list adds none.
            foreach (var a in s.LaserAlarms)
            {
                cfg.LaserAlarms.Add(new TELVIBEX.Laser.Protocol.PortMonitorAlarmConfig
                {
                    Enabled = a.Enabled,
                    Name = a.Name,
                    Status11 = a.Status11,
                    Status12 = a.Status12,
                    Status16 = a.Status16,
                    Status21 = a.Status21,
                    Output = a.Output.ToPortMonitorPortConfig(),
                    ActionMode = a.ActionMode,
                });
            }
        }
        return cfg;
    }

    private static TELVIBEX.Laser.Protocol.PortMonitorPortConfig ToPortMonitorPortConfig(
        this PortRole r)
    {
        if (r is null) return new TELVIBEX.Laser.Protocol.PortMonitorPortConfig();
        return new TELVIBEX.Laser.Protocol.PortMonitorPortConfig { PortIndex = r.PortIndex, ActiveHigh = r.ActiveHigh };
    }

    /// <summary>应用拟合得到的推荐镜头系数。</summary>
    public static void ApplyRecommended(this ConfigParametersSettings s,
        TELVIBEX.Core.Laser.Calibration.TELVIBEXGalvoCalibrator.RecommendedCoefficients r)
    {
        // Updates only scale, barrel, pincushion and trapezoid terms; the R4 barrel coefficients
        // and field geometry keep their values.
        s.XScalePercent = r.ScaleXPercent;
        s.YScalePercent = r.ScaleYPercent;
        s.XBarrelCoef = r.BucketX;
        s.YBarrelCoef = r.BucketY;
        s.XPincushionCoef = r.PrrlX;
        s.YPincushionCoef = r.PrrlY;
        s.XTrapezoidCoef = r.TrapeX;
        s.YTrapezoidCoef = r.TrapeY;
    }
}
