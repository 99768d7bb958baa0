using TELVIBEX.Core.ExtensionAxis;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis;

/// <summary>一次“移动前/移动后输出值 + 编码器差值 + 设备参数”的完整采样。</summary>
internal sealed record RotaryEncoderMotionSample(
    int OutputBefore,
    int OutputAfter,
    int EncoderBefore,
    int EncoderAfter,
    RotaryEncoderCalibrationResult Calibration);
