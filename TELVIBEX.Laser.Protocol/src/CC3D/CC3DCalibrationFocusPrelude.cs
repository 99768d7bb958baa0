/*
 * Plans the list records for one calibration focus change. It validates the target focus S and
 * skips the change entirely when a later event asks for the S it already had. Otherwise it
 * converts the settle time and the travel time into 10 us ticks and splits them into Delay and
 * Jump3D records, all within a caller-supplied record budget. A separate exception type reports
 * offline preparation whose outcome is unknown, and records whether the board acknowledged it.
 */
using System.IO;

namespace TELVIBEX.Laser.Protocol.CC3D;

internal sealed class CC3DOfflinePreparationUncertainException : InvalidOperationException
{
    /// <summary>
    /// True when the board acknowledged the request before the outcome became unknown.
    /// </summary>
    public bool Acknowledged { get; }

    public CC3DOfflinePreparationUncertainException(
        bool acknowledged, Exception inner)
        : base("准备结果尚未确认；外部启动仍可能触发加工，请重新读取板卡状态。", inner)
    {
        Acknowledged = acknowledged;
    }
}

/// <summary>
/// Calibration focus prelude: focus movement rows followed by
/// 10 us-per-increment delay records.
/// </summary>
internal static class CC3DCalibrationFocusPrelude
{
    /// <summary>
    /// Upper bound on maxRecordCount, and so on the records one plan may hold.
    /// </summary>
    internal const int MaximumMaterializedRecords = 500_000;
    private const int TickMicroseconds = 10;

    internal static CC3DCalibrationFocusPreludePlan Build(
        CC3DEncodedPosition initialCommandPosition,
        int targetFocusS,
        double speedDacPerSecond,
        double delayMicroseconds,
        bool firstNativeEvent,
        bool zeroJumpBypass,
        int maxRecordCount = MaximumMaterializedRecords,
        int? previousNativeFocusS = null,
        bool includeLeadingDwell = false,
        double minimumSettleMicroseconds = 0)
    {
        if (targetFocusS is < short.MinValue or > short.MaxValue)
            throw new ArgumentOutOfRangeException(
                nameof(targetFocusS), "Focus S must fit the signed 16-bit command field.");
        if (maxRecordCount is < 0 or > MaximumMaterializedRecords)
            throw new ArgumentOutOfRangeException(nameof(maxRecordCount));

        // A later event is bypassed when its S equals the previous target S.
        var start = new CC3DEncodedPosition(
            initialCommandPosition.X, initialCommandPosition.Y, initialCommandPosition.Z);
        // Only Z changes; X and Y stay at the initial command position for every motion row.
        var requestedTarget = new CC3DEncodedPosition(
            start.X, start.Y, checked((short)targetFocusS));
        var deltaS = targetFocusS - start.Z;
        // The bypass applies only to a non-first event with zeroJumpBypass set. It returns before
        // the delay and speed checks, with no commands and start used as both ends.
        if (!firstNativeEvent && zeroJumpBypass)
        {
            if (previousNativeFocusS is null or < short.MinValue or > short.MaxValue)
                throw new ArgumentOutOfRangeException(
                    nameof(previousNativeFocusS),
                    "A later bypass comparison requires the previous native focus target S.");
            if (previousNativeFocusS.Value == targetFocusS)
                return new CC3DCalibrationFocusPreludePlan(
                    start, start, [], 0, 0, true, null, null);
        }
        if (!double.IsFinite(delayMicroseconds) || delayMicroseconds < 0)
            throw new ArgumentOutOfRangeException(
                nameof(delayMicroseconds), "Focus settling delay must be finite and non-negative.");
        // The settling never falls below the caller's minimum: 125 us with a 500000 us minimum
        // settles for 500000 us.
        if (minimumSettleMicroseconds > delayMicroseconds)
            delayMicroseconds = minimumSettleMicroseconds;

        // ticks = round(us / 10), midpoints rounded away from zero.
        var rounded = Math.Round(delayMicroseconds / TickMicroseconds,
            MidpointRounding.AwayFromZero);
        // A Delay record holds at most 65535 ticks. 125 us becomes 12.5, then 13 ticks and one
        // record. 1000000 us becomes 100000 ticks and two records of 65535 and 34465.
        if (!double.IsFinite(rounded) || rounded > ushort.MaxValue * (long)maxRecordCount)
            throw new InvalidDataException(
                "Focus settling delay exceeds the remaining x86 list-record budget.");
        var delayTicks = checked((long)rounded);
        var delayRecords = checked((int)DivideUp(delayTicks, ushort.MaxValue));

        var motionTicks = 0L;
        var motionRecords = 0;
        double? rateRequiredUs = null;
        if (deltaS is not 0)
        {
            if (!double.IsFinite(speedDacPerSecond) || speedDacPerSecond <= 0)
                throw new ArgumentOutOfRangeException(
                    nameof(speedDacPerSecond),
                    "A moving optical focus event requires a finite positive S/s speed.");
            // One second is 100000 ticks. A move of 500 S at 2000 S/s takes 0.25 s, or 25000
            // ticks, which fits in one motion record of up to 1048575 ticks.
            var rateRequiredTicks =
                Math.Abs(deltaS) / speedDacPerSecond * 100_000.0;
            var wholeTicks = Math.Ceiling(rateRequiredTicks);
            if (!double.IsFinite(wholeTicks) || wholeTicks > 1_048_575L * maxRecordCount)
                throw new InvalidDataException(
                    "Optical focus movement exceeds the remaining x86 list-record budget.");
            // Even a very short move gets at least one tick.
            motionTicks = Math.Max(1L, checked((long)wholeTicks));
            motionRecords = checked((int)DivideUp(motionTicks, 1_048_575));
            rateRequiredUs = rateRequiredTicks * TickMicroseconds;
        }

        var records = checked(motionRecords + delayRecords);
        if (records > maxRecordCount)
            throw new InvalidDataException(
                "Optical focus movement and settling exceed the remaining x86 list-record budget.");
        var commands = new List<CC3DListCommand>(records);
        var elapsedTicks = 0L;
        // Spreads the ticks evenly, giving the first remainder records one extra tick: 1048577
        // ticks become two records of 524289 and 524288.
        var baseTicks = motionRecords == 0 ? 0L : motionTicks / motionRecords;
        var remainder = motionRecords == 0 ? 0L : motionTicks % motionRecords;
        for (var index = 0; index < motionRecords; index++)
        {
            var recordTicks = checked(
                (int)(baseTicks + (index < remainder ? 1 : 0)));
            elapsedTicks += recordTicks;
            // The last row lands exactly on the target. Earlier rows use Z interpolated by elapsed
            // time and rounded away from zero.
            var z = index == motionRecords - 1
                ? requestedTarget.Z
                : checked((short)Math.Round(
                    start.Z + deltaS * (elapsedTicks / (double)motionTicks),
                    MidpointRounding.AwayFromZero));
            commands.Add(CC3DListProtocol.Jump3D(
                start.X, start.Y, z, recordTicks,
                checked(recordTicks * TickMicroseconds), false));
        }

        // With includeLeadingDwell the settling delay records come before the motion rows.
        var remainingDelayTicks = delayTicks;
        // Leading delays are inserted from index 0 and trailing ones appended, in both cases in
        // order of full 65535-tick records first.
        var delayIndex = includeLeadingDwell ? 0 : commands.Count;
        while (remainingDelayTicks > 0)
        {
            var recordTicks = checked((ushort)Math.Min(ushort.MaxValue, remainingDelayTicks));
            commands.Insert(delayIndex++, CC3DListProtocol.Delay(recordTicks));
            remainingDelayTicks -= recordTicks;
        }
        return new CC3DCalibrationFocusPreludePlan(
            start, requestedTarget, commands.AsReadOnly(), motionTicks, delayTicks,
            false, delayMicroseconds, rateRequiredUs);
    }

    /// <summary>
    /// Ceiling division for non-negative values: 100000 over 65535 gives 2.
    /// </summary>
    private static long DivideUp(long value, int divisor) =>
        value / divisor + (value % divisor == 0 ? 0 : 1);
}
