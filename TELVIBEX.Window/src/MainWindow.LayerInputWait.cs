/*
 * Gates a layer on its configured digital input. If the layer's IO settings declare an input, it
 * asks the CC3D executor to sample or wait for the input word, logs what was read, and compares
 * the masked bits with the expected value. Layers without input settings pass as true.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Dialogs.Tpm;
using TELVIBEX.Interaction.Panels.ExtensionAxis;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.CC3D;

namespace TELVIBEX.Window;

/// <summary>
/// 主窗口
/// </summary>
public partial class MainWindow : System.Windows.Window, IRotaryCc3dOutput, ITpmMarkingOutput, IReliefDynamicFocusOutput
{
    /// <summary>
    /// 等待图层输入信号，返回输入是否与期望值一致。
    /// </summary>
    static async Task<bool> WaitForLayerInputAsync(
        TELVIBEX.Core.Laser.LayerIoSource? source,
        INormalThreeDCc3dExecutor executor,
        LaserBoardConnection board,
        Func<bool>? connectionCurrent,
        Func<ushort, bool>? inputSafetyCheck,
        IDisposable lease,
        CancellationToken ct,
        Action<TELVIBEX.Core.Diagnostics.ProductionLogRecord>? record)
    {
        LayerIoSettings? settings = source?.Settings;
        if (settings?.HasInput != true)
            return true;

        // Match mode, or a zero timeout, takes a single sample instead of waiting.
        bool sampleOnly = settings.InputMode == LayerInputMode.Match || settings.InputTimeoutMilliseconds == 0;

        ushort? inputs;
        try
        {
            // When sampling, or when the timeout is -1, the request's timeout is 0. If no safety
            // check is passed in, the default requires bit 0x8000 to be clear.
            var request = new CC3DInputWaitRequest
            {
                DevicePath = board.DevicePath,
                Mask = settings.InputMask,
                Expected = settings.InputExpected,
                SampleOnly = sampleOnly,
                TimeoutMilliseconds = sampleOnly || settings.InputTimeoutMilliseconds == -1 ? 0 : settings.InputTimeoutMilliseconds,
                ConnectionCurrent = connectionCurrent ?? LayerConnectionCurrent(board),
                InputSafetyCheck = inputSafetyCheck ?? (bits => (bits & 0x8000) == 0),
            };
            inputs = await executor.WaitForInputsAsync(request, lease, ct).ConfigureAwait(false);
        }
        catch (CC3DInputWaitTimeoutException timeout)
        {
            // The last inputs seen before the timeout are logged before the exception is rethrown.
            RecordLayerEvent(record, LayerInputRecord(source, timeout.LastInputs));
            throw;
        }

        if (!inputs.HasValue)
        {
            // With a zero mask there is nothing to compare, so a waiting request that returns no
            // sample still counts as success.
            if (!sampleOnly && settings.InputMask == 0)
                return true;
            throw new IOException("CC3D layer input did not return a confirmed sample.");
        }

        RecordLayerEvent(record, LayerInputRecord(source, inputs.Value));
        // Only masked bits count. For example, inputs 1011, mask 0011 and expected 0111 give 0011
        // on both sides, which matches.
        bool matched = (inputs.Value & settings.InputMask) == (settings.InputExpected & settings.InputMask);
        // In Wait mode a mismatch throws a timeout exception carrying the inputs read; otherwise
        // false is returned.
        if (!matched && settings.InputMode == LayerInputMode.Wait)
            throw new CC3DInputWaitTimeoutException(settings.InputMask, settings.InputExpected, inputs.Value);
        return matched;
    }
}
