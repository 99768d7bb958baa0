/*
 * Turns laser data into PreviewResult objects for a single preview window, then shows them. Plain
 * tracks are simulated in time by BuildPreviewDtos. Rotary work is split into angle pages, and
 * each page reuses BuildPreviewDtos on cloned tracks between ROTATE records. A CC3D trace plus its
 * decoded replay yields focus-annotated points and protocol echo rows that are checked against the
 * raw frames. ApplyEngravingConfig writes the speeds, delays and pass counts that these builders
 * later read from each track. ShowPreviewWindow keeps one window in a static field and refreshes
 * it in place when it can.
 */
namespace TELVIBEX.Interaction.Editors.Shapes.Primitives
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.Json;
    using System.Windows.Media.Media3D;
    using TELVIBEX.Core;
    using TELVIBEX.Core.Laser;
    using TELVIBEX.Core.Laser.Calibration;
    using TELVIBEX.Core.Rotary;
    using TELVIBEX.Core.Shapes;
    using TELVIBEX.Laser.Protocol;
    using TELVIBEX.Laser.Protocol.CC3D;
    using TELVIBEX.Occt;

    /// <summary>
    /// Defines the <see cref="LaserPreviewHelper" />.
    /// </summary>
    public static class LaserPreviewHelper
    {
        /// <summary>
        /// The current preview window instance, or <c>null</c> if none is open.
        /// </summary>
        private static LaserPreviewWindow _currentWindow;

        /// <summary>
        /// Replays a device-owned CC3D trace and validates the dynamic-focus replay.
        /// </summary>
        /// <param name="trace">The device-owned trace document.</param>
        /// <param name="replay">The bit-exact CC3D replay.</param>
        /// <param name="profile">Reference/custom session calibration.</param>
        /// <returns>A preview result with normal-axis dynamic-focus metadata.</returns>
        public static PreviewResult BuildNormalThreeDDynamicFocusPreview(
            CC3DProtocolTraceDocument trace,
            CC3DDecodedTrace replay,
            TELVIBEX.Interaction.Tools.Laser.CalibrationProfile profile,
            Mm3dCorGrid deviceCorrectionGrid = null)
        {
            // Both inputs are required. The profile is not checked here, and the device grid is
            // only demanded further down, when the trace says the device owns the correction.
            if (trace == null)
            {
                throw new ArgumentNullException(nameof(trace));
            }

            if (replay == null)
            {
                throw new ArgumentNullException(nameof(replay));
            }

            // The mapper is built from the session profile alone. Its height mapping kind picks
            // the label below, and its MapHeight gives each point's base focus when the trace
            // carries none.
            var focus =
                new TELVIBEX.Interaction.Tools.Laser.DynamicFocusMapper(
                    profile,
                    null,
                    null);
            // A trace whose CorrectionOwner contains DEVICE_MM3D_COR must come with the runtime
            // grid, or the preview is refused. For any other owner the grid argument is ignored,
            // and focus comes from the trace annotations instead.
            Mm3dCorGrid correctionGrid =
                IsDeviceOwnedCorrection(trace)
                    ? deviceCorrectionGrid
                      ?? throw new InvalidOperationException(
                          "The device-owned CC3D trace has no runtime correction grid.")
                    : null;
            // This is a plain ordinal substring test. A null owner yields false rather than an
            // exception, because the null-conditional result is compared with true.
            bool planeCompensationActive =
                trace.CorrectionOwner?.Contains(
                    "PLANE_FOCUS_DZ_XY",
                    StringComparison.Ordinal) == true;
            // There are three outcomes. A piecewise-linear calibration shows its calibrated Z
            // range with at most three decimals, for example 0～12.5 mm. The quadratic kind gets a
            // fixed label, and every other kind is reported as uncalibrated.
            string heightMapping =
                focus.HeightMappingKind
                    == TELVIBEX.Interaction.Tools.Laser.DynamicFocusHeightMappingKind
                        .Mm3dStfPiecewiseLinear
                    ? $"已载入高度校正 ({focus.MinimumCalibratedZMm:0.###}～{focus.MaximumCalibratedZMm:0.###} mm)"
                    : focus.HeightMappingKind
                        == TELVIBEX.Interaction.Tools.Laser.DynamicFocusHeightMappingKind.LegacyQuadratic
                        ? "已载入曲线校正"
                        : "未校正";
            // Distances and time are taken from the replay, not re-simulated. Saturation is
            // flagged when any non-null warning begins with the exact, case-sensitive prefix; a
            // null warning list gives false. The dto list is pre-sized because each replay point
            // adds exactly one dto.
            var result = new PreviewResult
            {
                PreviewTitle = "加工轨迹与动态聚焦预览",
                IsDynamicFocusMode = true,
                DynamicFocusFieldSizeMm = trace.FieldSizeMm,
                DynamicFocusHeightMapping = heightMapping,
                DynamicFocusPlaneCompensationActive = planeCompensationActive,
                DynamicFocusSaturationDetected =
                    trace.Warnings?.Any(warning =>
                        warning?.StartsWith(
                            "FOCUS S SATURATION ACTIVE:",
                            StringComparison.Ordinal) == true) == true,
                DynamicFocusCorrectionOwner = trace.CorrectionOwner ?? string.Empty,
                ProtocolEchoHash = trace.OrderedFrameSha256 ?? string.Empty,
                ProtocolEchoPhase = trace.TracePhase ?? string.Empty,
                ProtocolEchoRows = BuildProtocolEchoRows(trace, focus, correctionGrid),
                TotalMarkDistance = replay.TotalMarkDistanceMm,
                TotalJumpDistance = replay.TotalJumpDistanceMm,
                TotalTimeMs = replay.TotalTimeMs,
                Dtos = new List<LaserPreviewWindow.LaserPointDto>(
                    replay.Points.Count)
            };
            // Statements are indexed by Sequence so each replay point can find its source
            // statement. Null entries are skipped, and when two statements share a sequence the
            // later one in list order wins. A null statement list gives an empty map, so every
            // lookup falls back to the mapper.
            var statements = trace.Statements?
                .Where(statement => statement != null)
                .GroupBy(statement => statement.Sequence)
                .ToDictionary(group => group.Key, group => group.Last())
                ?? new Dictionary<int, CC3DProtocolStatement>();
            // One dto is added per replay point, in replay order, whether or not a statement
            // matches it.
            foreach (CC3DDecodedPoint point in replay.Points)
            {
                // The height result is computed for every point, even when the statement supplies
                // the base focus, because its clamp flag is reported on every dto.
                TELVIBEX.Interaction.Tools.Laser.DynamicFocusHeightResult heightResult =
                    focus.MapHeight(point.ZMm);
                // A point whose sequence has no statement leaves statement null, so each focus
                // field falls back to the mapper or to the raw DAC.
                statements.TryGetValue(point.Sequence, out CC3DProtocolStatement statement);
                // The statement value wins. Otherwise the mapper's focus signal is truncated
                // toward zero, so 812.9 becomes 812 and -3.7 becomes -3.
                long baseFocusDac = statement?.BaseFocusDac
                    ?? (long)Math.Truncate(heightResult.FocusSignal);
                int fieldDelta;
                int finalFocus;
                // With a device grid, the grid yields both the field delta and the final Z from
                // the point's raw X/Y/Z DAC, so the stored statement delta is not consulted.
                if (correctionGrid != null)
                {
                    (short _, short _, short finalZ) =
                        correctionGrid.Apply3D(
                            point.XDac, point.YDac, point.ZDac, out fieldDelta);
                    finalFocus = finalZ;
                }
                else
                {
                    // Without a grid, the delta is the stored one, or else ZDac minus the base
                    // focus. Clamping to the int range first means the checked cast cannot
                    // overflow. Example: ZDac 1200 and base 1000 give 200, and the final focus is
                    // the wire Z itself.
                    fieldDelta = statement?.FieldFocusDeltaDac
                        ?? checked((int)Math.Clamp(
                            point.ZDac - baseFocusDac,
                            int.MinValue,
                            int.MaxValue));
                    finalFocus = point.ZDac;
                }
                // X, Y and Z are the replay's millimetre coordinates, while the three focus fields
                // hold DAC values, so both kinds sit on one record.
                result.Dtos.Add(new LaserPreviewWindow.LaserPointDto
                {
                    X = point.XMm,
                    Y = point.YMm,
                    Z = point.ZMm,
                    Type = point.Type,
                    TimeMs = point.TimeMs,
                    BaseFocusDac = baseFocusDac,
                    FieldFocusDeltaDac = fieldDelta,
                    FocusDac = finalFocus,
                    FocusHeightClamped = heightResult.HeightWasClamped
                });
            }

            return result;
        }

        /// <summary>
        /// Builds the read-only Normal 3D protocol echo from the actual CC3D trace and session.
        /// </summary>
        /// <param name="trace">The device-owned CC3D protocol trace.</param>
        /// <param name="heightMapper">The session height mapper used for the beam.</param>
        /// <returns>Protocol rows ordered by the protocol stream.</returns>
        public static List<LaserPreviewWindow.ProtocolEchoRow> BuildProtocolEchoRows(
            CC3DProtocolTraceDocument trace,
            TELVIBEX.Interaction.Tools.Laser.DynamicFocusMapper heightMapper,
            Mm3dCorGrid deviceCorrectionGrid = null)
        {
            // Both the trace and the mapper are required. A null grid only means there are no
            // correction-table rows and no grid-based focus values.
            if (trace == null)
            {
                throw new ArgumentNullException(nameof(trace));
            }

            if (heightMapper == null)
            {
                throw new ArgumentNullException(nameof(heightMapper));
            }

            // Capacity is one row per statement plus a fixed reserve when a grid is given. It only
            // sizes the list and does not cap it.
            var rows = new List<LaserPreviewWindow.ProtocolEchoRow>(
                (trace.Statements?.Count ?? 0)
                + (deviceCorrectionGrid == null ? 0 : 108));
            // Grid download rows go first, so the echo lists the correction table before any list
            // statement. Their sequences are negative.
            if (deviceCorrectionGrid != null)
            {
                rows.AddRange(BuildDeviceGridEchoRows(trace, deviceCorrectionGrid));
            }

            // A trace with no statements still returns the grid rows, if there are any.
            if (trace.Statements == null)
            {
                return rows;
            }

            // Statements keep their trace order, and null entries produce no row.
            foreach (CC3DProtocolStatement statement in trace.Statements)
            {
                if (statement == null)
                {
                    continue;
                }

                // The frame bytes are parsed for every statement, because both the movement checks
                // and the operator text read fields from them.
                byte[] frame =
                    CC3DProtocolTraceExporter.ParseHex(statement.FrameHex);
                int? wireX = null;
                int? wireY = null;
                int? wireZ = null;
                string zSource = string.Empty;
                // Jump and mark frames must be exactly 16 bytes and carry X, Y and Z as signed
                // big-endian 16-bit values at offsets 2, 4 and 6. The annotated DACs must equal
                // those wire values. A lifted comparison treats a null annotation as unequal, so a
                // missing annotation also throws.
                if (statement.Opcode == 0x3C || statement.Opcode == 0x3E)
                {
                    RequireFrameBytes(frame, 16, statement);
                    wireX = ReadInt16BigEndian(frame, 2);
                    wireY = ReadInt16BigEndian(frame, 4);
                    wireZ = ReadInt16BigEndian(frame, 6);
                    if (statement.XDac != wireX || statement.YDac != wireY || statement.ZDac != wireZ)
                    {
                        throw new InvalidOperationException(
                            $"CC3D {statement.OpcodeHex} XYZ annotation does not match FrameHex.");
                    }

                    // The Z source text says whether the wire Z is final, or a base value that the
                    // board later offsets with the grid delta.
                    zSource =
                        deviceCorrectionGrid == null
                            ? "帧内最终 Z 字段（字节 6..7）"
                            : "帧内基础 Z（字节 6..7）；板卡再叠加 COR.dz";
                }
                else if (statement.Opcode == 0x13 || statement.Opcode == 0x31)
                {
                    // These opcodes carry no coordinates in their frame, so the statement's
                    // annotated position is shown as the carried-over point. Any other opcode
                    // leaves all wire fields null and the Z source empty.
                    wireX = statement.XDac;
                    wireY = statement.YDac;
                    wireZ = statement.ZDac;
                    zSource = "沿用上一运动点；本帧不含 XYZ";
                }

                // Focus columns are filled only for statements that have both a design Z in
                // millimetres and a Z DAC. Other rows leave all three null.
                long? baseFocus = null;
                int? matrixDelta = null;
                int? deviceFocus = null;
                if (statement.SourceZMm.HasValue && statement.ZDac.HasValue)
                {
                    TELVIBEX.Interaction.Tools.Laser.DynamicFocusHeightResult z =
                        heightMapper.MapHeight(statement.SourceZMm.Value);
                    // This follows the same rule as the point preview: an annotated base focus
                    // wins, otherwise the mapper's signal truncated toward zero.
                    baseFocus = statement.BaseFocusDac ?? (long)Math.Truncate(z.FocusSignal);
                    // The grid path also needs X and Y DACs. Without them the statement falls back
                    // to the annotation-based delta, even when a grid is present.
                    if (deviceCorrectionGrid != null
                        && statement.XDac.HasValue
                        && statement.YDac.HasValue)
                    {
                        (short _, short _, short finalZ) =
                            deviceCorrectionGrid.Apply3D(
                                statement.XDac.Value,
                                statement.YDac.Value,
                                statement.ZDac.Value,
                                out int dz);
                        matrixDelta = dz;
                        deviceFocus = finalZ;
                    }
                    else
                    {
                        // The delta is the stored one, or ZDac minus base, clamped into the int
                        // range before the checked cast. For example, ZDac -500 with base 300
                        // gives -800.
                        matrixDelta = statement.FieldFocusDeltaDac
                            ?? checked((int)Math.Clamp(
                                statement.ZDac.Value - baseFocus.Value,
                                int.MinValue,
                                int.MaxValue));
                        deviceFocus = statement.ZDac;
                    }
                }

                string category;
                string operation;
                // Every opcode maps to exactly one operation label. Anything not listed falls
                // under the generic control label.
                switch (statement.Opcode)
                {
                    case 0xA4:
                    case 0xA7:
                    case 0xE3:
                        operation = "初始化";
                        break;
                    case 0x00:
                    case 0x01:
                    case 0x02:
                    case 0x03:
                    case 0x08:
                    case 0x2B:
                        operation = "参数";
                        break;
                    case 0x3C:
                        operation = "跳转";
                        break;
                    case 0x3E:
                        operation = "打标";
                        break;
                    case 0x31:
                        operation = "驻点打标";
                        break;
                    case 0x13:
                        operation = "延时";
                        break;
                    case 0x86:
                        operation = "提交执行";
                        break;
                    default:
                        operation = "控制";
                        break;
                }

                category = operation;

                // XDac and YDac prefer the values read from the frame, and fall back to the
                // annotation for opcodes whose frames hold none. The operator text gets the
                // grid-corrected focus when it is known, otherwise the wire Z.
                rows.Add(new LaserPreviewWindow.ProtocolEchoRow
                {
                    Sequence = statement.Sequence,
                    Operation = category,
                    OpcodeHex = statement.OpcodeHex,
                    Mnemonic = statement.Mnemonic,
                    ProtocolMeaning =
                        BuildOperatorMeaning(statement, frame, deviceFocus ?? wireZ),
                    SourceXMm = statement.SourceXMm,
                    SourceYMm = statement.SourceYMm,
                    DesignZMm = statement.SourceZMm,
                    XDac = wireX ?? statement.XDac,
                    YDac = wireY ?? statement.YDac,
                    WireZDac = wireZ,
                    ZDacSource = zSource,
                    BaseFocusDac = baseFocus,
                    FieldFocusDeltaDac = matrixDelta,
                    FinalFocusDac = deviceFocus,
                    FrameHex = statement.FrameHex,
                    DeliveryStatus = statement.DeliveryStatus
                });
            }

            return rows;
        }

        /// <summary>
        /// A null trace or a null owner gives false. The test is a case-sensitive substring match.
        /// </summary>
        private static bool IsDeviceOwnedCorrection(CC3DProtocolTraceDocument trace)
        {
            return trace?.CorrectionOwner?.Contains(
                "DEVICE_MM3D_COR", StringComparison.Ordinal) == true;
        }

        private static IEnumerable<LaserPreviewWindow.ProtocolEchoRow>
            BuildDeviceGridEchoRows(
                CC3DProtocolTraceDocument trace,
                Mm3dCorGrid deviceCorrectionGrid)
        {
            // This is an iterator, so the hash check and every throw below run only when the rows
            // are enumerated, which AddRange does at once. Hashes compare case-insensitively, so
            // upper- and lower-case hex strings match.
            if (!string.Equals(
                    trace.DeviceCorrectionProfileHash,
                    deviceCorrectionGrid.SourceSha256,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "The preview device grid does not match the trace correction hash.");
            }

            // The plan is compiled from the grid here only to list its frames. None of them is
            // sent, as the DeliveryStatus on every row states.
            Mm3dGridDownloadPlan plan =
                Mm3dCorrectionGridProtocol.BuildPlan(
                    deviceCorrectionGrid,
                    true,
                    0xFFFF,
                    40);
            for (int index = 0; index < plan.Frames.Count; index++)
            {
                byte[] frame = plan.Frames[index];
                // The subcommand sits at bytes 2..3 of each plan frame, big-endian. An
                // unrecognised one stops the echo with an exception instead of showing an
                // unlabelled row.
                ushort subcommand = ReadUInt16BigEndian(frame, 2);
                string operation;
                string meaning;
                switch (subcommand)
                {
                    case 0x4E42:
                        operation = "grid_begin";
                        meaning =
                            "下发最终 COR 网格 BEGIN：4225 点，CRC32="
                            + $"0x{plan.NormalizedCrc32:X8}";
                        break;
                    case 0x4E44:
                        // Data frames report their start index and count, read big-endian from
                        // bytes 4..5 and 6..7.
                        operation = "grid_data";
                        meaning =
                            $"下发最终 COR 网格 DATA：start="
                            + $"{ReadUInt16BigEndian(frame, 4)}，count="
                            + $"{ReadUInt16BigEndian(frame, 6)}";
                        break;
                    case 0x4E43:
                        operation = "grid_commit";
                        meaning =
                            "提交最终 COR 网格：4225 点，CRC32="
                            + $"0x{plan.NormalizedCrc32:X8}";
                        break;
                    default:
                        throw new InvalidOperationException(
                            $"Unknown CC3D grid subcommand 0x{subcommand:X4}.");
                }

                // Sequences run from -Count to -1. For example, three frames get -3, -2 and -1, so
                // grid rows keep their plan order and the last one is -1.
                yield return new LaserPreviewWindow.ProtocolEchoRow
                {
                    Sequence = index - plan.Frames.Count,
                    Operation = "校正表",
                    OpcodeHex = "0x72",
                    Mnemonic = operation,
                    ProtocolMeaning = meaning,
                    FrameHex = FormatFrameHex(frame),
                    DeliveryStatus = "COMPILED_NOT_SENT"
                };
            }
        }

        private static string FormatFrameHex(byte[] frame)
        {
            // Each byte becomes two upper-case hex digits joined by single spaces, so {0x0A, 0xFF}
            // gives "0A FF". An empty frame gives an empty string.
            return string.Join(" ", frame.Select(value => value.ToString("X2")));
        }

        private static string BuildOperatorMeaning(
            CC3DProtocolStatement statement,
            byte[] frame,
            int? effectiveZDac)
        {
            // Each case reads its fields from fixed frame offsets with the big-endian readers,
            // choosing a signed or unsigned width per field. A frame too short for a read makes
            // the reader throw IndexOutOfRangeException. That exception is turned into an
            // InvalidOperationException naming the opcode.
            try
            {
                switch (statement.Opcode)
                {
                    case 0xA4:
                        return $"设置振镜控制模式：软件触发（mode={ReadInt16BigEndian(frame, 2)}，不运动）";
                    case 0xA7:
                        return $"设置列表执行模式：单次执行（mode={ReadUInt16BigEndian(frame, 2)}）";
                    case 0xE3:
                        return $"选择列表缓存 #{ReadUInt16BigEndian(frame, 2)}，后续列表指令写入这里";
                    case 0x02:
                        return $"设置全局激光延时：开光 {ReadInt32BigEndian(frame, 2)} μs，关光 {ReadInt32BigEndian(frame, 6)} μs";
                    case 0x03:
                        return $"设置全局振镜延时：跳转 {ReadUInt16BigEndian(frame, 2)} μs，打标 {ReadUInt16BigEndian(frame, 4)} μs";
                    case 0x08:
                        return $"设置激光待机时序：周期 {ReadUInt32BigEndian(frame, 2)} μs，脉宽 {ReadUInt32BigEndian(frame, 6)} μs";
                    case 0x2B:
                        // The power percent is appended only when the statement carries one,
                        // formatted with at most three decimals.
                        string power = $"设置激光功率：通道 {ReadUInt16BigEndian(frame, 2)}，DAC={ReadUInt16BigEndian(frame, 4)}";
                        return power + (statement.PowerPercent.HasValue ? $"（{statement.PowerPercent.Value:0.###}%）" : string.Empty);
                    case 0x00:
                        return $"设置跳转速度：{ReadInt16BigEndian(frame, 2)} DAC LSB/10 μs";
                    case 0x01:
                        return $"设置打标速度：{ReadInt16BigEndian(frame, 2)} DAC LSB/10 μs";
                    // Jump and mark texts show the frame's base XYZ, then the effective Z passed
                    // in (or an unknown marker when it is null). They then show a signed step
                    // count at bytes 8..11 and a signed duration at bytes 12..15. The reads reach
                    // byte 15, which matches the 16-byte length enforced for these opcodes.
                    case 0x3C:
                        return $"无光跳转到帧内基础 XYZ DAC=({ReadInt16BigEndian(frame, 2)}, "
                            + $"{ReadInt16BigEndian(frame, 4)}, {ReadInt16BigEndian(frame, 6)})；"
                            + "板卡校正后 Z DAC="
                            + (effectiveZDac?.ToString() ?? "未知")
                            + $"；插补 {ReadInt32BigEndian(frame, 8)} 步 / {ReadInt32BigEndian(frame, 12)} μs";
                    case 0x3E:
                        return $"开光打标到帧内基础 XYZ DAC=({ReadInt16BigEndian(frame, 2)}, "
                            + $"{ReadInt16BigEndian(frame, 4)}, {ReadInt16BigEndian(frame, 6)})；"
                            + "板卡校正后 Z DAC="
                            + (effectiveZDac?.ToString() ?? "未知")
                            + $"；插补 {ReadInt32BigEndian(frame, 8)} 步 / {ReadInt32BigEndian(frame, 12)} μs";
                    // The dwell case reads a 32-bit count at bytes 4..7, so its frame needs at
                    // least 8 bytes. The delay case reads a 16-bit count at bytes 2..3.
                    case 0x31:
                        return $"在当前 XYZ 驻点打标 {ReadUInt32BigEndian(frame, 4)}×10 μs；"
                            + "沿用 Z DAC=" + (effectiveZDac?.ToString() ?? "未知");
                    case 0x13:
                        return $"在当前位置延时 {ReadUInt16BigEndian(frame, 2)}×10 μs；"
                            + "沿用 Z DAC=" + (effectiveZDac?.ToString() ?? "未知");
                    case 0x86:
                        return "提交当前列表并请求执行（此窗口为离线预览，尚未发送硬件）";
                    // Unknown opcodes use the statement's Semantic text if it has any non-blank
                    // content, then its Mnemonic, then an empty string.
                    default:
                        return string.IsNullOrWhiteSpace(statement.Semantic)
                            ? statement.Mnemonic ?? string.Empty
                            : statement.Semantic;
                }
            }
            catch (Exception ex) when (ex is IndexOutOfRangeException || ex is ArgumentException)
            {
                // Only index and argument errors are converted. The original exception is kept as
                // the InnerException.
                throw new InvalidOperationException(
                    "CC3D " + statement.OpcodeHex + " frame is too short for operator decoding.", ex);
            }
        }

        private static void RequireFrameBytes(
            byte[] frame, int expectedLength, CC3DProtocolStatement statement)
        {
            // The length must match exactly, so a longer frame fails just like a shorter one. A
            // null frame is reported as length 0.
            if (frame == null || frame.Length != expectedLength)
            {
                throw new InvalidOperationException(
                    $"CC3D {statement.OpcodeHex} movement frame length is " +
                    $"{frame?.Length ?? 0}, expected {expectedLength}.");
            }
        }

        private static short ReadInt16BigEndian(byte[] bytes, int offset)
        {
            // The 16 bits are reinterpreted as two's complement, so bytes FF FE read as 0xFFFE
            // give -2. The unchecked cast keeps this from throwing in a checked context.
            return unchecked((short)ReadUInt16BigEndian(bytes, offset));
        }

        private static ushort ReadUInt16BigEndian(byte[] bytes, int offset)
        {
            // Bounds are checked before indexing, so a short frame fails with
            // IndexOutOfRangeException, which is the type BuildOperatorMeaning catches.
            if (bytes == null || offset < 0 || offset + 2 > bytes.Length)
            {
                throw new IndexOutOfRangeException();
            }

            // The high byte comes first: bytes 12 34 give 0x1234, which is 4660.
            return (ushort)((bytes[offset] << 8) | bytes[offset + 1]);
        }

        private static int ReadInt32BigEndian(byte[] bytes, int offset)
        {
            // This is the same reinterpretation at 32 bits: FF FF FF FF gives -1.
            return unchecked((int)ReadUInt32BigEndian(bytes, offset));
        }

        private static uint ReadUInt32BigEndian(byte[] bytes, int offset)
        {
            if (bytes == null || offset < 0 || offset + 4 > bytes.Length)
            {
                throw new IndexOutOfRangeException();
            }

            // The most significant byte comes first: 00 00 01 00 gives 256.
            return ((uint)bytes[offset] << 24)
                | ((uint)bytes[offset + 1] << 16)
                | ((uint)bytes[offset + 2] << 8)
                | bytes[offset + 3];
        }

        /// <summary>
        /// The <see cref="ExtractShapeWireframe" />.
        /// </summary>
        /// <param name="shape">The shape<see cref="TopoDS_Shape" />.</param>
        /// <param name="crossSections">The crossSections<see cref="int" />.</param>
        /// <param name="longitudinalLines">The longitudinalLines<see cref="int" />.</param>
        /// <returns>The <see cref="List{double[]}" />.</returns>
        public static List<double[]> ExtractShapeWireframe(
            TopoDS_Shape shape, int crossSections = 12, int longitudinalLines = 4)
        {
            // A null shape gives an empty list. Each segment is six doubles: start XYZ, then end
            // XYZ.
            var segments = new List<double[]>();
            if (shape == null)
            {
                return segments;
            }

            // The ray path is used only if at least one face is a plane, cylinder, cone, sphere or
            // torus. A shape with none of these, or with no faces at all, goes to the mesh
            // projector instead.
            bool hasNoAnalyticFace = true;
            foreach (var face in shape.Faces(true))
            {
                var adaptor = new BRepAdaptor_Surface(face);
                var surfType = adaptor.GetSurfaceType();
                if (surfType == GeomAbs_SurfaceType.Plane ||
                    surfType == GeomAbs_SurfaceType.Cylinder ||
                    surfType == GeomAbs_SurfaceType.Cone ||
                    surfType == GeomAbs_SurfaceType.Sphere ||
                    surfType == GeomAbs_SurfaceType.Torus)
                {
                    hasNoAnalyticFace = false;
                    break;
                }
            }

            if (hasNoAnalyticFace)
            {
                return ExtractShapeWireframeMesh(shape, crossSections, longitudinalLines);
            }

            try
            {
                // The bounding box sets the sampled X range. An empty box, or an X extent under
                // 0.001, returns no segments, because every cross section would sit at practically
                // the same X.
                var bbox = new Bnd_Box();
                BRepBndLib.Add(shape, bbox);
                if (bbox.IsVoid())
                {
                    return segments;
                }

                double xMin = 0, yMin = 0, zMin = 0, xMax = 0, yMax = 0, zMax = 0;
                bbox.Get(ref xMin, ref yMin, ref zMin, ref xMax, ref yMax, ref zMax);
                double length = xMax - xMin;
                if (length < 0.001)
                {
                    return segments;
                }

                // The intersector is loaded once with tolerance 0.01 and reused for every ray
                // below.
                var intersector = new IntCurvesFace_ShapeIntersector();
                intersector.Load(shape, 0.01);

                // Each cross section fires 48 rays, one every 7.5 degrees. intersections holds the
                // nearest hit per section and ray, and maxY holds the farthest hit. Both arrays
                // are read again later to draw the longitudinal lines.
                int longSegments = 48;
                var intersections = new Pnt?[crossSections + 1, longSegments];
                var maxY = new Pnt?[crossSections + 1, longSegments];
                for (int i = 0; i <= crossSections; i++)
                {
                    // Sections are evenly spaced along the full X extent, both ends included. With
                    // 12 sections and a 60 mm extent they sit every 5 mm.
                    double x = xMin + ((length * i) / crossSections);
                    Pnt? prevMax = null;
                    Pnt? prevMin = null;
                    Pnt? firstMax = null;
                    Pnt? firstMin = null;
                    for (int j = 0; j < longSegments; j++)
                    {
                        double angle = (2.0 * Math.PI * j) / longSegments;
                        double dy = Math.Cos(angle);
                        double dz = Math.Sin(angle);

                        var dir = new Dir(0, dy, dz);
                        // Each ray starts on the X axis at (x, 0, 0) and points radially in the
                        // Y-Z plane. The parameter window 1e-6..1e6 keeps only hits in front of
                        // that origin.
                        var lin = new gp_Lin(new Pnt(x, 0, 0), dir);

                        intersector.Perform(lin, 1e-6, 1e6);
                        // A miss clears both stored hits and both running previous points, so the
                        // ring breaks there and no segment bridges the gap.
                        if (!intersector.IsDone() || intersector.NbPnt() == 0)
                        {
                            intersections[i, j] = null;
                            maxY[i, j] = null;
                            prevMin = null;
                            prevMax = null;
                            continue;
                        }

                        // Among all hits on the ray, the smallest parameter is the nearest surface
                        // and the largest is the farthest. With a single hit, both indices stay 1.
                        double minW = intersector.WParameter(1);
                        double maxW = minW;
                        int minIdx = 1;
                        int maxIdx = 1;
                        for (int k = 2; k <= intersector.NbPnt(); k++)
                        {
                            double w = intersector.WParameter(k);
                            if (w < minW)
                            {
                                minW = w;
                                minIdx = k;
                            }

                            if (w > maxW)
                            {
                                maxW = w;
                                maxIdx = k;
                            }
                        }

                        var pMin = intersector.Pnt(minIdx);
                        var pMax = intersector.Pnt(maxIdx);
                        intersections[i, j] = pMin;
                        maxY[i, j] = pMax;

                        if (firstMin == null)
                        {
                            firstMin = pMin;
                        }

                        // Consecutive nearest hits are joined into the inner ring.
                        if (prevMin != null)
                        {
                            segments.Add(new[] { prevMin.Value.X, prevMin.Value.Y, prevMin.Value.Z, pMin.X, pMin.Y, pMin.Z });
                        }

                        prevMin = pMin;

                        // The far ring gets a point only where the ray met the shape more than
                        // once, so a single-hit ray adds nothing to it.
                        if (minIdx != maxIdx)
                        {
                            if (firstMax == null)
                            {
                                firstMax = pMax;
                            }

                            if (prevMax != null)
                            {
                                segments.Add(new[] { prevMax.Value.X, prevMax.Value.Y, prevMax.Value.Z, pMax.X, pMax.Y, pMax.Z });
                            }

                            prevMax = pMax;
                        }
                    }

                    // The ring is closed from its last hit back to its first. If the first or
                    // last ray missed, the ring is left open.
                    if (prevMin != null && firstMin != null && intersections[i, 0] != null)
                    {
                        segments.Add(new[] { prevMin.Value.X, prevMin.Value.Y, prevMin.Value.Z, firstMin.Value.X, firstMin.Value.Y, firstMin.Value.Z });
                    }

                    if (prevMax != null && firstMax != null && intersections[i, 0] != null)
                    {
                        segments.Add(new[] { prevMax.Value.X, prevMax.Value.Y, prevMax.Value.Z, firstMax.Value.X, firstMax.Value.Y, firstMax.Value.Z });
                    }
                }

                // Longitudinal lines use every step-th ray. Four lines give a step of 12, so rays
                // 0, 12, 24 and 36 are used. A request above 48 is clamped to a step of 1.
                int step = Math.Max(1, longSegments / longitudinalLines);
                for (int j = 0; j < longSegments; j += step)
                {
                    // Each line joins the same ray index in neighbouring sections, and a miss in
                    // either section skips that piece.
                    for (int i = 0; i < crossSections; i++)
                    {
                        var p1 = intersections[i, j];
                        var p2 = intersections[i + 1, j];
                        if (p1 != null && p2 != null)
                        {
                            segments.Add(new[] { p1.Value.X, p1.Value.Y, p1.Value.Z, p2.Value.X, p2.Value.Y, p2.Value.Z });
                        }

                        var m1 = maxY[i, j];
                        var m2 = maxY[i + 1, j];
                        if (m1 != null && m2 != null)
                        {
                            // A far hit within 0.01 of the near hit is the same surface point.
                            // This happens when a ray had one hit and maxY repeats pMin, so no
                            // duplicate line is drawn.
                            if (p1 != null && m1.Value.Distance(p1.Value) <= 0.01)
                            {
                                continue;
                            }

                            segments.Add(new[] { m1.Value.X, m1.Value.Y, m1.Value.Z, m2.Value.X, m2.Value.Y, m2.Value.Z });
                        }
                    }
                }
            }
            catch
            {
            }

            // Any exception from the geometry calls above is caught by the empty catch, so the
            // caller receives whatever segments were collected before it.
            return segments;
        }

        private static List<double[]> ExtractShapeWireframeMesh(
            TopoDS_Shape shape,
            int crossSections,
            int longitudinalLines)
        {
            // The mesh path uses the same 48-ray sampling as the analytic path. Here each ray
            // yields at most one hit from the projector, and only one ring per section is drawn.
            Pnt rayHit = default;
            double rayU = default;
            var segments = new List<double[]>();
            try
            {
                var projector = new TELVIBEX.Core.Auxiliary.MeshRadialProjector(shape);
                // A projector that reports itself invalid yields an empty list.
                if (!projector.IsValid)
                {
                    return segments;
                }

                var bbox = new Bnd_Box();
                BRepBndLib.Add(shape, bbox);
                if (bbox.IsVoid())
                {
                    return segments;
                }

                double xMin = 0, yMin = 0, zMin = 0, xMax = 0, yMax = 0, zMax = 0;
                bbox.Get(ref xMin, ref yMin, ref zMin, ref xMax, ref yMax, ref zMax);
                double length = xMax - xMin;
                if (length < 0.001)
                {
                    return segments;
                }

                int longSegments = 48;
                var intersections = new Pnt?[crossSections + 1, longSegments];

                for (int i = 0; i <= crossSections; i++)
                {
                    double x = xMin + ((length * i) / crossSections);
                    Pnt? firstHit = null;
                    Pnt? prevHit = null;

                    for (int j = 0; j < longSegments; j++)
                    {
                        double angle = (2.0 * Math.PI * j) / longSegments;
                        double dy = Math.Cos(angle);
                        double dz = Math.Sin(angle);

                        // A hit is stored and joined to the previous hit. A miss clears the stored
                        // hit and the previous point, so the ring breaks there just as in the
                        // analytic path.
                        if (projector.CastRadialRay(x, dy, dz, out rayHit, out rayU))
                        {
                            intersections[i, j] = rayHit;
                            if (firstHit == null)
                            {
                                firstHit = rayHit;
                            }

                            if (prevHit != null)
                            {
                                segments.Add(new[] { prevHit.Value.X, prevHit.Value.Y, prevHit.Value.Z, rayHit.X, rayHit.Y, rayHit.Z });
                            }

                            prevHit = rayHit;
                        }
                        else
                        {
                            intersections[i, j] = null;
                            prevHit = null;
                        }
                    }

                    // The closing segment needs both the last ray (prevHit not null) and the first
                    // ray (intersections[i, 0]) to have hit.
                    if (prevHit != null && firstHit != null && intersections[i, 0] != null)
                    {
                        segments.Add(new[] { prevHit.Value.X, prevHit.Value.Y, prevHit.Value.Z, firstHit.Value.X, firstHit.Value.Y, firstHit.Value.Z });
                    }
                }

                // This uses the same longitudinal stride as the analytic path. There is no far
                // line here, because only one hit per ray is kept.
                int step = Math.Max(1, longSegments / longitudinalLines);
                for (int j = 0; j < longSegments; j += step)
                {
                    for (int i = 0; i < crossSections; i++)
                    {
                        var p1 = intersections[i, j];
                        var p2 = intersections[i + 1, j];
                        if (p1 != null && p2 != null)
                        {
                            segments.Add(new[] { p1.Value.X, p1.Value.Y, p1.Value.Z, p2.Value.X, p2.Value.Y, p2.Value.Z });
                        }
                    }
                }
            }
            catch
            {
            }

            // Exceptions are caught here as well, and the segments gathered so far are returned.
            return segments;
        }

        /// <summary>
        /// Shallow-copies a track's metadata. The point list is shared; the anchor
        /// and corner index sets are copied.
        /// </summary>
        private static LaserTrack _CloneTrackMeta(LaserTrack src)
        {
            // Only the properties listed are set, so any other LaserTrack property keeps its
            // default value on the copy. The Points list is the same list object as the source's,
            // so editing it through either track affects both.
            return new LaserTrack
            {
                Points = src.Points,
                ProcessSnapshot = src.ProcessSnapshot,
                ProcessCaptureStamp = src.ProcessCaptureStamp,
                AutoTextSources = src.AutoTextSources,
                AutoTextOutputSources = src.AutoTextOutputSources,
                ObjectOutputSource = src.ObjectOutputSource,
                AutoHatchOutputSource = src.AutoHatchOutputSource,
                AggregateAutoHatchOutputSources = src.AggregateAutoHatchOutputSources,
                IsObjectPrerequisite = src.IsObjectPrerequisite,
                IsClosed = src.IsClosed,
                MarkSpeed = src.MarkSpeed,
                JumpSpeed = src.JumpSpeed,
                JumpDelay = src.JumpDelay,
                MarkDelay = src.MarkDelay,
                PolyDelay = src.PolyDelay,
                EnableHighSpeedTurnCompensation = src.EnableHighSpeedTurnCompensation,
                HighSpeedTurnResponsePercent = src.HighSpeedTurnResponsePercent,
                LaserOnDelay = src.LaserOnDelay,
                LaserOffDelay = src.LaserOffDelay,
                Passes = src.Passes,
                FillStyle = src.FillStyle,
                StitchTolerance = src.StitchTolerance,
                TrajectoryStyle = src.TrajectoryStyle,
                IsPointCloud = src.IsPointCloud,
                IsReversed = src.IsReversed,
                AnchorIndices = src.AnchorIndices != null
                    ? new HashSet<int>(src.AnchorIndices) : null,
                CornerIndices = src.CornerIndices != null
                    ? new HashSet<int>(src.CornerIndices) : null,
            };
        }

        /// <summary>
        /// The <see cref="ApplyEngravingConfig" />.
        /// </summary>
        /// <param name="tracks">The tracks<see cref="List{LaserTrack}" />.</param>
        /// <param name="config">The config<see cref="EngravingConfig" />.</param>
        public static void ApplyEngravingConfig(List<LaserTrack> tracks, EngravingConfig config)
        {
            // Null tracks or a null config makes this a no-op, and no snapshot is captured.
            if (tracks == null || config == null)
            {
                return;
            }

            // Freeze the template values before any track value is rewritten.
            var snapshot = ObjectProcessSnapshot.Capture(
                Guid.Empty,
                ObjectEngravingValues.Read(config));
            // EnsureCaptured is handed the full list before the suppressed tracks below are
            // removed.
            ObjectProcessSnapshot.EnsureCaptured(null, tracks, snapshot);

            // Suppressed tracks are removed before the process values are applied.
            tracks.RemoveAll(ObjectMarkingParticipation.IsSuppressed);
            // Non-positive speeds fall back to 800 for marking and 3000 for jumping. A NaN speed
            // also fails the > 0 test and takes the default.
            double markSpeed = config.Speed > 0 ? config.Speed : 800.0;
            double jumpSpeed = config.JumpSpeed > 0 ? config.JumpSpeed : 3000.0;
            // The jump delay is scaled by 1000 as stored, so a config value of 0.5 becomes 500 on
            // each track. The polygon delay is made non-negative, and a non-finite value becomes
            // 0, so -0.002 gives 2.
            double delayMs = config.JumpDelay * 1000.0;
            double polyDelayMs =
                double.IsFinite(config.PolyDelay) ? Math.Abs(config.PolyDelay * 1000.0) : 0.0;

            // Start and end delays are scaled by 1000 without clamping, so a negative value stays
            // negative.
            double startDelay = config.StartDelay * 1000.0;
            double endDelay = config.EndDelay * 1000.0;
            // Both pass counts read zero or negative as 1, and the two are multiplied: 2 passes
            // and 3 carving passes give 6 on every track.
            int passes = (config.Passes > 0 ? config.Passes : 1) * (config.CarvingsPasses > 0 ? config.CarvingsPasses : 1);

            // The point time defaults to 100 when it is not positive. The hatch delay is scaled
            // and floored at 0.
            double dotMarkDelayMs = config.PointTime > 0 ? config.PointTime * 1000.0 : 100.0;
            double hatchDelayMs = Math.Max(0d, config.HatchDelay * 1000.0);

            // Every remaining track receives the same values, overwriting whatever it had before.
            foreach (var track in tracks)
            {
                track.MarkSpeed = markSpeed;
                track.JumpSpeed = jumpSpeed;
                track.JumpDelay = delayMs;
                // The absolute authored value of the polygon delay is preserved.
                track.PolyDelay = polyDelayMs;
                track.EnableHighSpeedTurnCompensation =
                    config.EnableHighSpeedTurnCompensation;
                track.HighSpeedTurnResponsePercent =
                    config.HighSpeedTurnResponsePercent;
                track.LaserOnDelay = startDelay;
                track.LaserOffDelay = endDelay;
                track.Passes = passes;

                if (track.IsPointCloud)
                {
                    // A point cloud dwells for the authored point time.
                    track.MarkDelay = dotMarkDelayMs;
                }
                else
                {
                    // Outlines start from zero, so their mark delay is only the hatch delay.
                    // Example: a point time of 0.05 and a hatch delay of 0.01 give 60 on a point
                    // cloud and 10 on any other track.
                    track.MarkDelay = 0d;
                }

                // The hatch delay is added on top of the mark delay.
                track.MarkDelay += hatchDelayMs;
            }
        }

        /// <summary>
        /// Calculates the effective layout start point: the first point of the
        /// first track that has points.
        /// </summary>
        /// <param name="tracks">The tracks<see cref="List{LaserTrack}" />.</param>
        /// <returns>The <see cref="Pnt" />.</returns>
        public static Pnt CalculateTopLeftStartPoint(List<LaserTrack> tracks)
        {
            // A null or empty list, or one where no track has points, starts at the origin.
            if (tracks == null || tracks.Count == 0)
            {
                return new Pnt(0, 0, 0);
            }

            foreach (var track in tracks)
            {
                if (track.Points != null && track.Points.Count > 0)
                {
                    return track.Points[0];
                }
            }

            return new Pnt(0, 0, 0);
        }

        /// <summary>
        /// The <see cref="BuildPreviewDtos" />.
        /// </summary>
        /// <param name="tracks">The tracks<see cref="List{LaserTrack}" />.</param>
        /// <param name="startPosition">The startPosition<see cref="Pnt?" />.</param>
        /// <returns>The <see cref="PreviewResult" />.</returns>
        public static PreviewResult BuildPreviewDtos(List<LaserTrack> tracks, Pnt? startPosition = null)
        {
            // Suppressed tracks are filtered out before any dto is built.
            tracks = ObjectMarkingParticipation.FilterTracks(tracks);

            // The capacity estimate counts every point plus one dwell record per delay-only track
            // with a positive delay. It then doubles the total with a floor of 256, and only sizes
            // the list.
            int estimatedPoints = 0;
            for (int i = 0; i < (tracks?.Count ?? 0); i++)
            {
                estimatedPoints += tracks[i].Points?.Count ?? 0;
                if (tracks[i].IsDelayOnly && tracks[i].DelayMs > 0)
                {
                    estimatedPoints += 1;
                }
            }

            var result = new PreviewResult
            {
                Dtos = new List<LaserPreviewWindow.LaserPointDto>(
                    Math.Max(estimatedPoints * 2, 256))
            };
            // This check comes after the list is created, so an empty input still returns a result
            // with an empty dto list and zero totals.
            if (tracks == null || tracks.Count == 0)
            {
                return result;
            }

            var topLeft = startPosition ?? CalculateTopLeftStartPoint(tracks);

            // The pass count is the largest Passes value over all tracks, with non-positive values
            // read as 1. Every track is then replayed in each pass, whatever its own count.
            int totalPasses = Math.Max(1, tracks.Max(t => t.Passes > 0 ? t.Passes : 1));

            double currentTime = 0.0;
            Pnt currentPos = topLeft;
            // This speed comes from the first track with points, or 5000 by default. It is used
            // only for the return jump between passes; each track's own jumps use that track's
            // speed.
            double jumpSpeed = 5000.0;
            foreach (var t in tracks)
            {
                if (t.Points != null && t.Points.Count > 0)
                {
                    jumpSpeed = t.JumpSpeed > 0 ? t.JumpSpeed : 5000.0;
                    break;
                }
            }

            for (int p = 0; p < totalPasses; p++)
            {
                // Every pass after the first returns to the start point with a JUMP record. For
                // example, 100 mm at 5000 adds 20 to the time.
                if (p > 0)
                {
                    double jumpDistInterPass = currentPos.Distance(topLeft);
                    result.TotalJumpDistance += jumpDistInterPass;
                    currentTime += (jumpDistInterPass / jumpSpeed) * 1000.0;

                    result.Dtos.Add(new LaserPreviewWindow.LaserPointDto
                    {
                        X = topLeft.X,
                        Y = topLeft.Y,
                        Z = topLeft.Z,
                        Type = "JUMP",
                        TimeMs = currentTime
                    });
                    currentPos = topLeft;
                }

                foreach (var track in tracks)
                {
                    // A delay-only track emits no points; its whole effect is
                    // the time accrued at the current position.
                    if (track.IsDelayOnly)
                    {
                        // A delay-only track with no positive delay adds neither time nor a
                        // record.
                        if (track.DelayMs > 0)
                        {
                            currentTime += track.DelayMs;
                            result.Dtos.Add(new LaserPreviewWindow.LaserPointDto
                            {
                                X = currentPos.X,
                                Y = currentPos.Y,
                                Z = currentPos.Z,
                                Type = "DWELL",
                                TimeMs = currentTime,
                            });
                        }

                        continue;
                    }

                    if (track.Points == null || track.Points.Count == 0)
                    {
                        continue;
                    }

                    // Per-track defaults are 5000 for jumps and 2000 for marking when the stored
                    // speed is not positive. Each delay is divided by 1000 before it is added to
                    // the running time, so a stored jump delay of 500 adds 0.5.
                    double jumpSpeedTrack = track.JumpSpeed > 0 ? track.JumpSpeed : 5000.0;
                    double markSpeedTrack = track.MarkSpeed > 0 ? track.MarkSpeed : 2000.0;
                    double jumpDelaySec = track.JumpDelay / 1000.0;
                    double laserOnSec = track.LaserOnDelay / 1000.0;
                    double laserOffSec = track.LaserOffDelay / 1000.0;
                    double markDelaySec = track.MarkDelay / 1000.0;
                    double polyDelaySec = track.PolyDelay / 1000.0;

                    // A point cloud jumps to each point in turn and marks it in place. Its travel
                    // therefore counts only as jump distance and adds no mark distance.
                    if (track.IsPointCloud)
                    {
                        foreach (var point in track.Points)
                        {
                            double dist = currentPos.Distance(point);
                            result.TotalJumpDistance += dist;
                            currentTime += (dist / jumpSpeedTrack) * 1000.0;

                            result.Dtos.Add(new LaserPreviewWindow.LaserPointDto
                            {
                                X = point.X,
                                Y = point.Y,
                                Z = point.Z,
                                Type = "JUMP",
                                TimeMs = currentTime
                            });

                            // The jump delay and laser-on delay come before the MARK record, and
                            // the mark delay is added only when it is positive. The laser-off
                            // delay is added after the record.
                            currentTime += jumpDelaySec + laserOnSec;
                            if (markDelaySec > 0)
                            {
                                currentTime += markDelaySec;
                            }

                            result.Dtos.Add(new LaserPreviewWindow.LaserPointDto
                            {
                                X = point.X,
                                Y = point.Y,
                                Z = point.Z,
                                Type = "MARK",
                                TimeMs = currentTime
                            });

                            currentTime += laserOffSec;
                            currentPos = point;
                        }
                    }
                    else
                    {
                        // An outline jumps once to its first point, then marks through the rest.
                        // Example: from (0,0,0) to a first point at (30,40,0) is a distance of 50,
                        // which at speed 5000 adds 10 to the time.
                        var first = track.Points[0];

                        double jumpDist = currentPos.Distance(first);
                        result.TotalJumpDistance += jumpDist;
                        currentTime += (jumpDist / jumpSpeedTrack) * 1000.0;

                        result.Dtos.Add(new LaserPreviewWindow.LaserPointDto
                        {
                            X = first.X,
                            Y = first.Y,
                            Z = first.Z,
                            Type = "JUMP",
                            TimeMs = currentTime
                        });

                        // The jump and laser-on delays are added once per outline, before the
                        // first MARK record. That record therefore sits at the first point with no
                        // mark distance.
                        currentTime += jumpDelaySec + laserOnSec;

                        Pnt lastPt = first;
                        for (int i = 0; i < track.Points.Count; i++)
                        {
                            var pt = track.Points[i];
                            if (i > 0)
                            {
                                // Each segment adds its length over the mark speed, times 1000. A
                                // segment 10 long at 2000 adds 5.
                                double dist = lastPt.Distance(pt);
                                result.TotalMarkDistance += dist;
                                currentTime += (markSpeedTrack > 0) ? (dist / markSpeedTrack) * 1000.0 : 0.0;

                                // Insert the polygon-corner dwell at each inner corner vertex;
                                // the first point and the final end point are skipped.
                                if (i < track.Points.Count - 1
                                    && polyDelaySec > 0
                                    && CornerDetection.IsCorner(
                                        track.CornerIndices,
                                        track.Points,
                                        i,
                                        45.0))
                                {
                                    currentTime += polyDelaySec;
                                }
                            }

                            // Each MARK record carries the time at which the beam reaches that
                            // point, including any corner dwell already added.
                            result.Dtos.Add(new LaserPreviewWindow.LaserPointDto
                            {
                                X = pt.X,
                                Y = pt.Y,
                                Z = pt.Z,
                                Type = "MARK",
                                TimeMs = currentTime
                            });
                            lastPt = pt;
                        }

                        // The closing seam of a closed loop is also a polygon corner.
                        if (polyDelaySec > 0
                            && track.IsClosed
                            && CornerDetection.IsClosedSeamCorner(
                                track.CornerIndices,
                                track.Points,
                                45.0))
                        {
                            currentTime += polyDelaySec;
                        }

                        // The laser-off and mark delays close each outline. The beam's position
                        // becomes the outline's last point, ready for the next jump.
                        currentTime += laserOffSec + markDelaySec;
                        currentPos = track.Points[track.Points.Count - 1];
                    }
                }
            }

            // The total time is the time of the last record plus any delays added after it.
            result.TotalTimeMs = currentTime;
            return result;
        }

        /// <summary>
        /// Builds preview dtos for rotary/cylindrical marking.
        /// Tracks are grouped into pages by their cylinder angle; "ROTATE" records
        /// animate the rotary axis before each page is marked.
        /// </summary>
        /// <param name="tracks">The tracks to preview.</param>
        /// <param name="config">Rotary calibration config.</param>
        /// <param name="cylinderRadiusMm">Cylinder radius R = D/2 (mm).</param>
        /// <param name="cylinderLengthMm">Minimum cylinder length (mm); the track extent is used when larger.</param>
        /// <param name="rotaryWindowWidthMm">Sampling unrolled width W (mm).</param>
        /// <returns>The built rotary preview result.</returns>
        public static PreviewResult BuildRotaryPreviewDtos(
            List<LaserTrack> tracks,
            TELVIBEX.Core.Rotary.RotaryConfig config,
            double cylinderRadiusMm,
            double cylinderLengthMm,
            double rotaryWindowWidthMm = 0.0)
        {
            // Suppressed tracks are dropped first, so they affect neither the paging, the axial
            // extent nor the start point.
            tracks = ObjectMarkingParticipation.FilterTracks(tracks);

            // With no config, the cylinder axis is taken as X.
            bool cylinderAxisIsX = config == null || config.AxisDirection == TELVIBEX.Core.Rotary.RotaryAxisDirection.X;

            double degSpeed = 20.0;
            if (config != null)
            {
                // The speed is used as degrees per second. A millimetre-based setting is first
                // converted with the config's MmToDegrees, and a non-positive result falls back to
                // 20. Without a config the speed is 20.
                if (config.Unit == TELVIBEX.Core.Rotary.RotaryUnit.MillimeterPaddleWeight)
                {
                    double effInMm = config.SpeedValue;
                    degSpeed = config.MmToDegrees(effInMm);
                }
                else
                {
                    degSpeed = config.SpeedValue;
                }

                if (degSpeed <= 0) degSpeed = 20.0;
            }

            // The position delay is scaled by 1000 and defaults to 0.02, so by default 20 is added
            // after each rotation.
            double posDelayMs = (config?.PositionDelay ?? 0.02) * 1000.0;

            // Helper: compute the cylinder angle of a track from its summed Y/Z coordinates.
            static double GetRowAngle(TELVIBEX.Core.Laser.LaserTrack t)
            {
                // The angle is taken in the Y-Z plane, whatever the axis direction. Example:
                // points (0,1,0) and (0,0,1) sum to Y=1 and Z=1, giving π/4.
                double sumY = 0.0, sumZ = 0.0;
                foreach (var p in t.Points)
                {
                    sumY += p.Y;
                    sumZ += p.Z;
                }

                // A track whose Y/Z sums cancel takes the angle of its first point.
                if (Math.Abs(sumY) <= 1e-6 && Math.Abs(sumZ) <= 1e-6)
                {
                    return Math.Atan2(t.Points[0].Z, t.Points[0].Y);
                }
                return Math.Atan2(sumZ, sumY);
            }
            // Shifts an angle by the cut and wraps it into [0, 2π). An angle of -π/2 with a cut of
            // π/2 becomes π.
            static double NormalizeAngle01(double angle, double cutAngle)
            {
                double a = angle - cutAngle;
                while (a < 0) a += 2.0 * Math.PI;
                while (a >= 2.0 * Math.PI) a -= 2.0 * Math.PI;
                return a;
            }

            // Group tracks by start angle in [0, 2π) normalized coordinates.
            var rows = new List<(LaserTrack t, double angle)>();
            // Tracks without points get no angle and never appear on a page.
            foreach (var t in tracks)
            {
                if (t.Points == null || t.Points.Count == 0) continue;
                rows.Add((t, GetRowAngle(t)));
            }

            // The cut angle sits in the middle of the widest angular gap between tracks.
            double globalDominantAngle = 0.0;
            // With at most one track, the cut stays at 0. Example: angles 0.1, 0.2 and 3.0 have
            // gaps of 0.1, 2.8 and 3.383 (the wrap gap back to 0.1). The wrap gap wins, and its
            // midpoint 4.692 is folded to about -1.592. Normalizing then keeps the order 0.1, 0.2,
            // 3.0.
            if (rows.Count > 1)
            {
                var angles = new System.Collections.Generic.List<double>(rows.Count);
                foreach (var r in rows) angles.Add(r.angle);
                angles.Sort();

                double maxGap = -1.0;
                for (int i = 0; i < angles.Count; i++)
                {
                    // For the last angle, the next one is the first angle plus 2π, so the gap
                    // across the ±π seam is counted too.
                    double nextA = (i + 1 < angles.Count) ? angles[i + 1] : angles[0] + 2.0 * Math.PI;
                    double gap = nextA - angles[i];
                    if (gap > maxGap)
                    {
                        maxGap = gap;
                        globalDominantAngle = angles[i] + gap * 0.5;
                    }
                }

                while (globalDominantAngle > Math.PI) globalDominantAngle -= 2.0 * Math.PI;
                while (globalDominantAngle <= -Math.PI) globalDominantAngle += 2.0 * Math.PI;
            }

            var sortedRows = new List<(LaserTrack t, double a, double cut)>();
            foreach (var r in rows)
            {
                sortedRows.Add((r.t, r.angle, NormalizeAngle01(r.angle, globalDominantAngle)));
            }

            // Sorting by the normalized angle puts the cut at the start of the sequence, so no
            // page spans the widest empty gap.
            sortedRows.Sort((a, b) => a.cut.CompareTo(b.cut));

            // Tracks whose normalized angles fit into one unrolled window share a page;
            // without a window only tracks at the same angle share a page.
            double windowAngle = 0.0;
            // The window angle in radians is the unrolled width over the radius; for example, 30
            // mm on a 15 mm radius gives 2. A zero width or a near-zero radius leaves it at 0.
            if (rotaryWindowWidthMm > 0 && cylinderRadiusMm > 1e-6)
            {
                windowAngle = rotaryWindowWidthMm / cylinderRadiusMm;
            }

            var pages = new List<(double angle, List<LaserTrack> tracks)>();
            if (sortedRows.Count > 0)
            {
                // A page grows while a track's normalized angle stays within the window, measured
                // from the page's first track, plus 1e-6. The page is turned to the raw angle of
                // its first track, not to the middle of the window.
                if (windowAngle > 0.002)
                {
                    double pageStartCut = sortedRows[0].cut;
                    var pageTracks = new List<LaserTrack> { sortedRows[0].t };
                    double pageAngle = sortedRows[0].a;
                    for (int i = 1; i < sortedRows.Count; i++)
                    {
                        if (sortedRows[i].cut - pageStartCut <= windowAngle + 1e-6)
                        {
                            pageTracks.Add(sortedRows[i].t);
                        }
                        else
                        {
                            pages.Add((pageAngle, pageTracks));
                            pageTracks = new List<LaserTrack> { sortedRows[i].t };
                            pageAngle = sortedRows[i].a;
                            pageStartCut = sortedRows[i].cut;
                        }
                    }

                    pages.Add((pageAngle, pageTracks));
                }
                else
                {
                    var pageTracks = new List<LaserTrack> { sortedRows[0].t };
                    double pageAngle = sortedRows[0].a;
                    double pageCut = sortedRows[0].cut;
                    for (int i = 1; i < sortedRows.Count; i++)
                    {
                        // Without a usable window, a track joins the page only when its normalized
                        // angle is within 0.002 of the page's first track.
                        if (Math.Abs(sortedRows[i].cut - pageCut) <= 0.002)
                        {
                            pageTracks.Add(sortedRows[i].t);
                        }
                        else
                        {
                            pages.Add((pageAngle, pageTracks));
                            pageTracks = new List<LaserTrack> { sortedRows[i].t };
                            pageAngle = sortedRows[i].a;
                            pageCut = sortedRows[i].cut;
                        }
                    }

                    pages.Add((pageAngle, pageTracks));
                }
            }

            // The initial angle is 0, so the first rotation starts from 0 degrees.
            var result = new PreviewResult
            {
                Dtos = new List<LaserPreviewWindow.LaserPointDto>(),
                IsRotaryMode = true,
                CylinderRadius = cylinderRadiusMm,
                CylinderAxisIsX = cylinderAxisIsX,
                CylinderInitialAngleDeg = 0.0,
            };

            // ----------------------------------------------------------------
            // Compute the axial extent from actual track data so the
            // cylinder preview adapts to the real artwork size.
            // ----------------------------------------------------------------
            double pMin = double.MaxValue, pMax = double.MinValue;
            // The extent is measured along X or Y, depending on the axis, over every point of
            // every filtered track.
            foreach (var t in tracks)
            {
                if (t.Points == null) continue;
                foreach (var pt in t.Points)
                {
                    double pp = cylinderAxisIsX ? pt.X : pt.Y;
                    if (pp < pMin) pMin = pp;
                    if (pp > pMax) pMax = pp;
                }
            }

            // Generatrix dimension = max(track extent, configured length).
            double actualLength = cylinderLengthMm;
            // pMin ≤ pMax holds only when at least one point was seen; otherwise the configured
            // length is used unchanged. Example: points spanning -20..35 with a configured 40 give
            // 55.
            if (pMin <= pMax)
            {
                double trackExtent = pMax - pMin;
                actualLength = Math.Max(cylinderLengthMm, trackExtent);
            }

            result.CylinderLength = actualLength;
            result.AxisCenter = 0;

            // No pages means no track had points, so the result carries only the cylinder
            // settings.
            if (pages.Count == 0)
                return result;

            double currentTime = 0.0;
            double currentAngle = result.CylinderInitialAngleDeg;
            // The start point comes from the filtered list in its original order, not from the
            // first page.
            Pnt topLeft = CalculateTopLeftStartPoint(tracks);
            Pnt currentPos = topLeft;

            // The inter-pass jump speed comes from the first track with points in page order,
            // defaulting to 5000.
            double jumpSpeed = 5000.0;
            bool jumpSpeedFound = false;
            foreach (var page in pages)
            {
                foreach (var t in page.tracks)
                {
                    if (t.Points != null && t.Points.Count > 0)
                    {
                        jumpSpeed = t.JumpSpeed > 0 ? t.JumpSpeed : 5000.0;
                        jumpSpeedFound = true;
                        break;
                    }
                }

                if (jumpSpeedFound)
                {
                    break;
                }
            }

            // The pass count is the largest per-track count, at least 1, and each pass revisits
            // every page.
            int totalPasses = 1;
            foreach (var page in pages)
            {
                foreach (var t in page.tracks)
                {
                    int trackPasses = t.Passes > 0 ? t.Passes : 1;
                    if (trackPasses > totalPasses)
                    {
                        totalPasses = trackPasses;
                    }
                }
            }

            for (int p = 0; p < totalPasses; p++)
            {
                if (p > 0)
                {
                    double jumpDistInterPass = currentPos.Distance(topLeft);
                    result.TotalJumpDistance += jumpDistInterPass;
                    currentTime += (jumpDistInterPass / jumpSpeed) * 1000.0;

                    result.Dtos.Add(new LaserPreviewWindow.LaserPointDto
                    {
                        X = topLeft.X,
                        Y = topLeft.Y,
                        Z = topLeft.Z,
                        Type = "JUMP",
                        TimeMs = currentTime,
                        RotaryAngleDeg = currentAngle
                    });
                    currentPos = topLeft;
                }

                foreach (var page in pages)
                {
                    // Page angles are in radians from Atan2. They are converted to degrees and
                    // shifted by -90, so a page at π/2 needs 0 degrees.
                    double targetAngleDeg = page.angle * 180.0 / Math.PI - 90.0;

                    // The turn is folded into [-180, 180] so the axis takes the shorter way: from
                    // 170 to -170, the delta of -340 becomes +20.
                    double angleDelta = targetAngleDeg - currentAngle;
                    while (angleDelta > 180.0) angleDelta -= 360.0;
                    while (angleDelta < -180.0) angleDelta += 360.0;

                    // Turns of 0.01 degrees or less are skipped entirely, including the position
                    // delay.
                    if (Math.Abs(angleDelta) > 0.01)
                    {
                        // Animate the rotary axis turning on the shortest path to the page angle.
                        double rotateTimeMs = Math.Abs(angleDelta) / degSpeed * 1000.0;
                        // The turn is spread over records about 30 apart, with at least two. For
                        // example, 20 degrees at 20 per second takes 1000, split into 34 steps.
                        int steps = Math.Max(2, (int)Math.Ceiling(rotateTimeMs / 30.0));
                        for (int s = 1; s <= steps; s++)
                        {
                            double ratio = (double)s / steps;
                            double animAngle = currentAngle + angleDelta * ratio;
                            double timeStep = rotateTimeMs / steps;
                            currentTime += timeStep;
                            result.Dtos.Add(new LaserPreviewWindow.LaserPointDto
                            {
                                X = result.AxisCenter,
                                Y = 0,
                                Z = 0,
                                Type = "ROTATE",
                                TimeMs = currentTime,
                                RotaryAngleDeg = animAngle
                            });
                        }
                        // The final record repeats the target angle after the position delay, so
                        // marking on the page is timed to start only after that delay.
                        currentAngle = targetAngleDeg;
                        currentTime += posDelayMs;
                        result.Dtos.Add(new LaserPreviewWindow.LaserPointDto
                        {
                            X = result.AxisCenter,
                            Y = 0,
                            Z = 0,
                            Type = "ROTATE",
                            TimeMs = currentTime,
                            RotaryAngleDeg = currentAngle
                        });
                    }

                    // The page is simulated on copies, so the caller's tracks keep their own
                    // Passes values.
                    var pageTrackCopies = new List<LaserTrack>(page.tracks.Count);
                    foreach (var pageSource in page.tracks)
                    {
                        var pageTrack = _CloneTrackMeta(pageSource);
                        // Per-pass emission is organized by the outer pass loop;
                        // the per-track Passes field must not multiply it again.
                        pageTrack.Passes = 1;
                        pageTrackCopies.Add(pageTrack);
                    }

                    // The page is simulated from the current beam position, so its first jump is
                    // measured from where the last page ended. Its times start at 0 and are
                    // shifted by the time reached so far.
                    var trkPreview = BuildPreviewDtos(pageTrackCopies, currentPos);
                    double baseTimeOffset = currentTime;

                    foreach (var dto in trkPreview.Dtos)
                    {
                        // Every record of the page carries the settled page angle.
                        result.Dtos.Add(new LaserPreviewWindow.LaserPointDto
                        {
                            X = dto.X,
                            Y = dto.Y,
                            Z = dto.Z,
                            Type = dto.Type,
                            TimeMs = dto.TimeMs + baseTimeOffset,
                            RotaryAngleDeg = currentAngle
                        });
                    }

                    result.TotalMarkDistance += trkPreview.TotalMarkDistance;
                    result.TotalJumpDistance += trkPreview.TotalJumpDistance;
                    currentTime += trkPreview.TotalTimeMs;

                    // The next page starts from the last point of this page's last track. Every
                    // page track has points, because empty tracks never reached the rows.
                    if (page.tracks.Count > 0)
                    {
                        var lastTrk = page.tracks[page.tracks.Count - 1];
                        if (lastTrk.Points != null && lastTrk.Points.Count > 0)
                        {
                            currentPos = lastTrk.Points[lastTrk.Points.Count - 1];
                        }
                    }
                }
            }

            // The total time covers rotations, position delays, inter-pass jumps and every page
            // simulation.
            result.TotalTimeMs = currentTime;
            return result;
        }

        /// <summary>
        /// Shows <paramref name="result"/> in the preview window, reusing an open window.
        /// </summary>
        /// <param name="result">The result<see cref="PreviewResult" />.</param>
        public static void ShowPreviewWindow(PreviewResult result)
        {
            // With no open window, a new one is created and shown.
            var window = _currentWindow;
            if (window == null)
            {
                window = CreateAndShow(result);
                return;
            }

            try
            {
                // An open window is refreshed in place, restored if it is minimized, and brought
                // to the front.
                ApplyResultToWindow(window, result);
                window.UpdateData(result.Dtos);
                if (window.WindowState == System.Windows.WindowState.Minimized)
                {
                    window.WindowState = System.Windows.WindowState.Normal;
                }

                window.Activate();
            }
            catch
            {
                // If refreshing the existing window throws for any reason, the window is forgotten
                // and a new one is created with the same result.
                _currentWindow = null;
                CreateAndShow(result);
            }
        }

        private static LaserPreviewWindow CreateAndShow(PreviewResult result)
        {
            // The window is constructed with the dtos and then given the remaining result values.
            var window = new LaserPreviewWindow(result.Dtos);
            ApplyResultToWindow(window, result);
            // The handler clears the field only if it still points at this window, so closing an
            // older, replaced window cannot drop the reference to a newer one.
            window.Closed += (_, _) =>
            {
                if (ReferenceEquals(_currentWindow, window))
                {
                    _currentWindow = null;
                }
            };
            // The field is set before Show, so the window is already current when it appears.
            _currentWindow = window;
            window.Show();
            return window;
        }

        private static void ApplyResultToWindow(LaserPreviewWindow window, PreviewResult result)
        {
            // Every result value except the dto list and the initial cylinder angle is copied. The
            // dtos reach the window through its constructor or UpdateData.
            window.PreviewTitle = result.PreviewTitle;
            window.TotalMarkDistance = result.TotalMarkDistance;
            window.TotalJumpDistance = result.TotalJumpDistance;
            window.TotalTimeMs = result.TotalTimeMs;
            window.IsDynamicFocusMode = result.IsDynamicFocusMode;
            window.DynamicFocusFieldSizeMm = result.DynamicFocusFieldSizeMm;
            window.DynamicFocusHeightMapping = result.DynamicFocusHeightMapping;
            window.DynamicFocusPlaneCompensationActive =
                result.DynamicFocusPlaneCompensationActive;
            window.DynamicFocusSaturationDetected =
                result.DynamicFocusSaturationDetected;
            window.DynamicFocusCorrectionOwner = result.DynamicFocusCorrectionOwner;
            window.ProtocolEchoHash = result.ProtocolEchoHash;
            window.ProtocolEchoPhase = result.ProtocolEchoPhase;
            window.ProtocolEchoRows = result.ProtocolEchoRows;
            window.IsRotaryMode = result.IsRotaryMode;
            window.CylinderRadius = result.CylinderRadius;
            window.CylinderLength = result.CylinderLength;
            window.CylinderAxisIsX = result.CylinderAxisIsX;
            window.ShapeWireframe = result.ShapeWireframe;
            window.AxisCenter = result.AxisCenter;
        }

        /// <summary>
        /// The <see cref="PreviewResult" />.
        /// </summary>
        public class PreviewResult
        {
            /// <summary>
            /// Gets or sets the Dtos.
            /// </summary>
            public List<LaserPreviewWindow.LaserPointDto> Dtos { get; set; }

            /// <summary>
            /// Gets or sets the TotalMarkDistance.
            /// </summary>
            public double TotalMarkDistance { get; set; }

            /// <summary>
            /// Gets or sets the TotalJumpDistance.
            /// </summary>
            public double TotalJumpDistance { get; set; }

            /// <summary>
            /// Gets or sets the TotalTimeMs.
            /// </summary>
            public double TotalTimeMs { get; set; }

            /// <summary>
            /// Gets or sets the PreviewTitle.
            /// </summary>
            public string PreviewTitle { get; set; }

            /// <summary>
            /// Only the dynamic-focus builder sets this; the other builders leave it false.
            /// </summary>
            public bool IsDynamicFocusMode { get; set; }

            /// <summary>
            /// The field size is copied from the trace.
            /// </summary>
            public double DynamicFocusFieldSizeMm { get; set; }

            /// <summary>
            /// A label derived from the focus mapper's height mapping kind, including the
            /// calibrated Z range for piecewise-linear mapping.
            /// </summary>
            public string DynamicFocusHeightMapping { get; set; }

            /// <summary>
            /// True when the correction owner contains the plane focus marker.
            /// </summary>
            public bool DynamicFocusPlaneCompensationActive { get; set; }

            /// <summary>
            /// True when any trace warning starts with the saturation prefix.
            /// </summary>
            public bool DynamicFocusSaturationDetected { get; set; }

            /// <summary>
            /// The trace's correction owner, or empty when the trace has none.
            /// </summary>
            public string DynamicFocusCorrectionOwner { get; set; }

            /// <summary>
            /// The ordered frame hash from the trace, or empty.
            /// </summary>
            public string ProtocolEchoHash { get; set; }

            /// <summary>
            /// The trace phase, or empty.
            /// </summary>
            public string ProtocolEchoPhase { get; set; }

            /// <summary>
            /// Grid download rows come first, with negative sequences, followed by one row per
            /// non-null statement in trace order.
            /// </summary>
            public System.Collections.Generic.List<LaserPreviewWindow.ProtocolEchoRow>
                ProtocolEchoRows
            {
                get; set;
            }

            /// <summary>
            /// Gets or sets a value indicating whether IsRotaryMode.
            /// </summary>
            public bool IsRotaryMode { get; set; }

            /// <summary>
            /// Gets or sets the CylinderRadius.
            /// </summary>
            public double CylinderRadius { get; set; }

            /// <summary>
            /// Gets or sets the CylinderLength.
            /// </summary>
            public double CylinderLength { get; set; }

            /// <summary>
            /// Gets or sets a value indicating whether CylinderAxisIsX.
            /// </summary>
            public bool CylinderAxisIsX { get; set; } = true;

            /// <summary>
            /// Gets or sets the CylinderInitialAngleDeg.
            /// </summary>
            public double CylinderInitialAngleDeg { get; set; }

            /// <summary>
            /// Gets or sets the shape wireframe segments for cylindrical preview draw.
            /// Format: List of double[] { p1.X, p1.Y, p1.Z, p2.X, p2.Y, p2.Z }
            /// </summary>
            public List<double[]> ShapeWireframe { get; set; }

            /// <summary>
            /// Gets or sets the AxisCenter (unified axis midpoint for both tracks and shape wireframe).
            /// </summary>
            public double AxisCenter { get; set; }
        }
    }
}
