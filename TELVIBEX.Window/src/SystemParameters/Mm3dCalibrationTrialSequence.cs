/*
 * Repeats a submit callback and reports the running count after each success. It stops when
 * auto-marking is off or a positive count limit is reached; failures and cancellation surface as
 * exceptions.
 */
namespace TELVIBEX.Window.SystemParameters;

/// <summary>
/// 标定循环的纯序列核心。
/// 上传或执行失败直接抛出，不能返回可被调用方误认为成功的固定结果。
/// </summary>
internal static class Mm3dCalibrationTrialSequence
{
    internal static async Task RunAsync(
        Func<long, CancellationToken, Task> submit,
        Mm3dAutoMarkOptions options,
        Action<long>? completed,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Options are checked only when Enabled, and the delay in milliseconds must stay below
        // uint.MaxValue. With LimitCount, a Count of 0 passes and means no limit.
        if (options.Enabled &&
            (!double.IsFinite(options.DelaySeconds) ||
             options.DelaySeconds < 0 ||
             options.DelaySeconds * 1000d > uint.MaxValue - 1 ||
             (options.LimitCount && options.Count < 0)))
        {
            throw new ArgumentOutOfRangeException(nameof(options));
        }
        long count = 0;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            await submit(count, token);
            // A submit that finishes after cancellation is neither counted nor reported.
            token.ThrowIfCancellationRequested();
            count++;
            completed?.Invoke(count);
            // Disabled options run exactly once, while LimitCount with Count 3 stops after the
            // third pass.
            if (!options.Enabled || (options.LimitCount && options.Count > 0 && count >= options.Count))
            {
                return;
            }
            if (options.DelaySeconds > 0)
            {
                await Task.Delay(TimeSpan.FromSeconds(options.DelaySeconds), token);
            }
            else
            {
                // With zero delay, the loop still yields before the next pass.
                await Task.Yield();
            }
        }
    }
}
