/*
 * Checks a wizard trial plan and then hands it unchanged to Mm3dCalibrationTrialRunner.Compile.
 * The laser type must be red, fiber or UV, and the trial settings must not name another type. For
 * every point, the transformed focus value must fit a signed 16-bit range, both on its own and
 * with the lens grid's offset added. A single failing point throws before the runner is called.
 */
using System;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Window.SystemParameters;

namespace SOLROVIA.CalibrationBench;

/// <summary>
/// Compiles a measurement-wizard trial without transports, files, machine state, or board mutation.
/// </summary>
internal static class BenchTrialCompiler
{
    internal const string Co2Unavailable =
        "当前 SOLROVIA CC3D 尚未实现 CO₂ 校正出光；已阻止下发，需要对应板卡的 CO₂ 协议与固件支持。";

    internal static bool Supports(LaserPhysicalType type) =>
        type is LaserPhysicalType.RedLaser or LaserPhysicalType.FiberLaser or LaserPhysicalType.UvLaser;

    internal static void RequireSupported(LaserPhysicalType type)
    {
        // CO2 gets its own message here; the general check below would reject it anyway, because
        // Supports excludes it.
        if (type == LaserPhysicalType.CO2) throw new NotSupportedException(Co2Unavailable);
        if (!Supports(type)) throw new NotSupportedException("当前激光器类型没有经过支持的 CC3D 校正通路。");
    }

    internal static CC3DProtocolTraceDocument Compile(
        Mm3dWizardTrialPlan plan, Mm3dWizardTrialSettings settings, byte[] cor, double addressSpan, string revision, bool preview,
        Func<Mm3dWizardTrialPoint, (double X, double Y, double Z)> transform,
        LaserPhysicalType laserType = LaserPhysicalType.RedLaser)
    {
        RequireSupported(laserType);
        // Settings with no laser type pass; only an explicit mismatch throws.
        if (settings.LaserType.HasValue && settings.LaserType.Value != laserType)
            throw new InvalidOperationException("试刻参数属于另一种激光器，请重新确认。");

        Mm3dCorGrid grid = Mm3dCorGrid.Parse(cor);
        foreach (Mm3dWizardTrialPoint point in plan.Points)
        {
            (double x, double y, double z) = transform(point);
            // NaN and infinity fail IsFinite; a value such as z = 40000 is above 32767 and throws
            // before any DAC conversion.
            if (!double.IsFinite(z) || z < short.MinValue || z > short.MaxValue)
                throw new InvalidOperationException("焦点超出 signed-16 S 范围，未下发。");
            short dx = CC3DProtocolTraceExporter.MillimetresToSignedDac(x, addressSpan);
            short dy = CC3DProtocolTraceExporter.MillimetresToSignedDac(y, addressSpan);
            // Only lensOffset is used; the grid is queried at the point's DAC address with zero Z.
            grid.Apply3D(dx, dy, 0, out int lensOffset);
            // z is truncated toward zero before the offset is added. For example, z = 32767.9 with
            // lensOffset = 1 gives 32768, which is rejected.
            double totalZ = Math.Truncate(z) + lensOffset;
            if (totalZ < short.MinValue || totalZ > short.MaxValue)
                throw new InvalidOperationException("焦点叠加镜头补偿后越界，未下发。");
        }
        return Mm3dCalibrationTrialRunner.Compile(plan, settings, cor, addressSpan, revision, preview, transform, laserType);
    }
}
