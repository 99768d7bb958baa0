/*
 * Turns a numeric fiber model id into a session configuration, and decides where a run of marking
 * groups must be split into separate sessions. Create validates the id and clamps the aux-timing,
 * guard and pulse-width inputs. It also fills in per-model settle delays and boundary flags.
 * RequiresSessionBoundary reads those flags to compare two adjacent groups, and PlanSessionRanges
 * calls it for each adjacent pair of groups. The two response evaluators sort a device reply to a
 * MOPA write or pulse readback into accepted, fallback or mismatch.
 */
namespace TELVIBEX.Laser.Protocol.V3;

internal static class V3FiberProfileCatalog
{
    public const byte IpgYlp = 0;
    public const byte IpgYlpm = 1;
    public const byte Raycus = 2;
    public const byte QuantelM20Hf = 3;
    public const byte QuantelM20 = 4;
    public const byte ManlightPl = 5;
    public const byte VgenYpfl = 6;
    public const byte Jpt = 7;
    public const byte Eo = 8;
    public const byte QuantelM20Eg = 9;
    public const byte QuantelM30Eg = 10;
    public const byte IpgYlpTypeE = 11;
    public const byte Hfb = 12;
    public const byte Orion = 13;

    /// <summary>
    /// Indexed by the model id constants above, so the order must match them; its length sets the
    /// known id range 0..13 checked by IsKnownModel.
    /// </summary>
    private static readonly string[] ModelNames =
    {
        "IPG_YLP", "IPG_YLPM", "RAYCUS", "QUANTEL_M20HF", "QUANTEL_M20",
        "MANLIGHT_PL", "VGEN_YPFL", "JPT", "EO", "QUANTEL_M20EG",
        "QUANTEL_M30EG", "IPG_YLP_E", "HFB", "Orion Laser"
    };

    public static bool IsKnownModel(int modelId) => modelId >= 0 && modelId < ModelNames.Length;
    public static bool IsMopaModel(int modelId) => modelId == IpgYlpm || modelId == Jpt;

    public static byte ResolveLaserType(int modelId)
    {
        if (!IsKnownModel(modelId)) throw new ArgumentOutOfRangeException(nameof(modelId));
        // Only the two MOPA models get laser type 3; every other known id gets 0, including the
        // one later flagged Unsupported.
        return IsMopaModel(modelId) ? (byte)3 : (byte)0;
    }

    public static string GetModelName(int modelId)
    {
        if (!IsKnownModel(modelId)) throw new ArgumentOutOfRangeException(nameof(modelId));
        return ModelNames[modelId];
    }

    public static V3FiberSessionConfig Create(
        int modelId,
        double prrHighWidthUs,
        ushort auxHalfCycles = 2400,
        byte auxPreGuardUs = 10,
        byte auxPostGuardUs = 10)
    {
        if (!IsKnownModel(modelId)) throw new ArgumentOutOfRangeException(nameof(modelId));

        // The cast loses nothing because IsKnownModel has already limited the id to 0..13.
        var normalizedModelId = (byte)modelId;
        var mopa = IsMopaModel(normalizedModelId);
        var normalizedAuxHalfCycles = NormalizeAuxHalfCycles(normalizedModelId, auxHalfCycles);
        // Guards below 10 are raised to 10, so the default guard values are also the minimum.
        var normalizedPreGuard = Math.Max((byte)10, auxPreGuardUs);
        var normalizedPostGuard = Math.Max((byte)10, auxPostGuardUs);

        return new V3FiberSessionConfig
        {
            ModelId = normalizedModelId,
            ModelName = GetModelName(normalizedModelId),
            LaserType = ResolveLaserType(normalizedModelId),
            ProfileValue = V3Protocol.BuildFiberProfile(normalizedModelId, 0, false, false, false),
            AuxTiming = V3Protocol.BuildFiberAuxTiming(normalizedAuxHalfCycles, normalizedPreGuard, normalizedPostGuard),
            LatchTiming = 0x01E01D20,
            PrrHighWidthUs = NormalizePrrHighWidthUs(prrHighWidthUs),
            FrequencySettleUs = normalizedModelId switch
            {
                ManlightPl => 3000,
                VgenYpfl => 5000,
                Jpt => 4000,
                Orion => 4000,
                _ => 0
            },
            MopaSettleUs = normalizedModelId == IpgYlpm ? 100000 : 0,
            PostSessionSettleUs = normalizedModelId == Jpt || normalizedModelId == Orion ? 4000 : 0,
            UsesMopaAux = mopa,
            RequiresMopaAuxResponse = normalizedModelId == IpgYlpm,
            RequiresSessionBoundaryForFrequencyChange =
                normalizedModelId == VgenYpfl || normalizedModelId == Jpt || normalizedModelId == Orion,
            RequiresSessionBoundaryForMopaChange = normalizedModelId == Jpt,
            Unsupported = normalizedModelId == IpgYlpTypeE
        };
    }

    public static ushort NormalizeMopaPulseParameter(double? value)
    {
        // A null value becomes 0, so it fails the range check below instead of falling back to a
        // default.
        var normalized = value ?? 0;
        if (double.IsNaN(normalized) || double.IsInfinity(normalized) || normalized is < 1 or > ushort.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(value), "MOPA pulse width must be in the range 1..65535.");
        }

        // Midpoints round away from zero, so 12.5 gives 13; since the input is already at most
        // 65535, the checked cast cannot overflow.
        return checked((ushort)Math.Round(normalized, MidpointRounding.AwayFromZero));
    }

    public static V3MopaReadbackDisposition EvaluateIpgMopaReadback(uint? response, ushort expectedPulseParameter)
    {
        if (response is null)
        {
            return V3MopaReadbackDisposition.FallbackToStandardFiber;
        }

        var value = response.Value;
        if (V3Protocol.IsIpgMopaPulseResponse(value, expectedPulseParameter))
        {
            return V3MopaReadbackDisposition.Accepted;
        }

        // A reply whose low 24 bits are all zero is treated like no reply and falls back, so
        // 0x05000000 gives fallback, while 0x05000001 gives mismatch.
        return (value & 0x00FF_FFFF) == 0
            ? V3MopaReadbackDisposition.FallbackToStandardFiber
            : V3MopaReadbackDisposition.Mismatch;
    }

    public static V3MopaReadbackDisposition EvaluateIpgMopaWriteResponse(uint? response)
    {
        if (response is null)
        {
            return V3MopaReadbackDisposition.FallbackToStandardFiber;
        }

        var value = response.Value;
        if (V3Protocol.IsIpgMopaWriteResponse(value))
        {
            return V3MopaReadbackDisposition.Accepted;
        }

        // Uses the same low-24-bit rule as the pulse readback evaluation.
        return (value & 0x00FF_FFFF) == 0
            ? V3MopaReadbackDisposition.FallbackToStandardFiber
            : V3MopaReadbackDisposition.Mismatch;
    }

    public static bool RequiresSessionBoundary(
        V3FiberSessionConfig? configuration,
        uint previousPwm,
        uint nextPwm,
        ushort? previousMopaPulse,
        ushort? nextMopaPulse)
    {
        // With no applicable configuration nothing ever splits, so PlanSessionRanges then returns
        // a single range covering all groups.
        if (configuration is null || configuration.Applies == false)
        {
            return false;
        }

        if (configuration.RequiresSessionBoundaryForFrequencyChange && previousPwm != nextPwm)
        {
            return true;
        }

        // The nullable comparison treats two nulls as equal; when PlanSessionRanges has no usable
        // MOPA array, both values are null and a MOPA change can never force a split.
        return configuration.RequiresSessionBoundaryForMopaChange
               && previousMopaPulse != nextMopaPulse;
    }

    public static V3FiberSessionRange[] PlanSessionRanges(
        V3FiberSessionConfig? configuration,
        uint[] groupPwmPeriods,
        ushort[]? groupMopaPulseParameters)
    {
        var groupCount = groupPwmPeriods?.Length ?? 0;
        if (groupCount == 0)
        {
            return Array.Empty<V3FiberSessionRange>();
        }

        // MOPA parameters are used only when there is exactly one per group; an array of any other
        // length is ignored as if it were absent.
        var hasMopaParameters = groupMopaPulseParameters is not null &&
                                groupMopaPulseParameters.Length == groupCount;

        var ranges = new List<V3FiberSessionRange>();
        var start = 0;

        // Each group is compared with the one before it, and a boundary at groupIndex closes the
        // current range just before that group. For example, periods [5,5,7,7,9] on a
        // frequency-boundary model give (0,2), (2,4), (4,5).
        for (var groupIndex = 1; groupIndex < groupCount; groupIndex++)
        {
            ushort? previousMopa = hasMopaParameters ? groupMopaPulseParameters![groupIndex - 1] : null;
            ushort? nextMopa = hasMopaParameters ? groupMopaPulseParameters![groupIndex] : null;

            if (RequiresSessionBoundary(
                    configuration,
                    groupPwmPeriods![groupIndex - 1],
                    groupPwmPeriods[groupIndex],
                    previousMopa,
                    nextMopa))
            {
                ranges.Add(new V3FiberSessionRange(start, groupIndex));
                start = groupIndex;
            }
        }

        // The last range is always closed at groupCount, so any non-empty input yields contiguous
        // ranges that cover every group.
        ranges.Add(new V3FiberSessionRange(start, groupCount));
        return ranges.ToArray();
    }

    private static double NormalizePrrHighWidthUs(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0)
        {
            // Non-finite or non-positive widths become 1 instead of throwing; valid widths are
            // capped, so 2500 becomes 1000.
            return 1d;
        }

        return Math.Min(value, 1000d);
    }

    private static ushort NormalizeAuxHalfCycles(byte modelId, ushort value)
    {
        // Only one model is clamped into 2400..3000, so 240 becomes 2400 and 5000 becomes 3000;
        // every other model gets a floor of 240 and no ceiling.
        return modelId == Jpt
            ? (ushort)Math.Max(2400, Math.Min(3000, (int)value))
            : (ushort)Math.Max(240, (int)value);
    }
}
