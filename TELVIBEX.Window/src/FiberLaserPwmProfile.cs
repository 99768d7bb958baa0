/*
 * Holds a fixed table of fiber laser models, each with its PWM frequency range in kHz and a shared
 * default frequency, and looks entries up by model. Get and IsSupported scan the same array in
 * order, so the first entry for a model wins. Callers can check IsSupported first to avoid the
 * exception that Get throws for a model with no entry.
 */
using System;

namespace TELVIBEX.Window;

/// <summary>
/// 光纤激光型号的最小协议元数据：PWM 频率上下限与默认频率。
/// </summary>
public readonly struct FiberLaserPwmProfile
{
    public FiberLaserPwmProfile(FiberLaserModel model, double minPwmKHz, double maxPwmKHz, double defaultFrequencyKHz)
    {
        Model = model;
        MinPwmKHz = minPwmKHz;
        MaxPwmKHz = maxPwmKHz;
        DefaultFrequencyKHz = defaultFrequencyKHz;
    }

    public FiberLaserModel Model { get; }
    public double MinPwmKHz { get; }
    public double MaxPwmKHz { get; }
    public double DefaultFrequencyKHz { get; }
}

public static class FiberLaserPwmProfiles
{
    // All fiber lasers use the same default frequency.
    private const double DefaultFrequencyKHz = 80.0;

    /// <summary>
    /// Each entry is (model, min kHz, max kHz, default kHz). The shared 80 kHz default sits at the
    /// top of the RAYCUS and HFB ranges and at the bottom of the QUANTEL_M20HF range, so it lies on
    /// a boundary rather than inside every range.
    /// </summary>
    private static readonly FiberLaserPwmProfile[] Profiles =
    [
        new(FiberLaserModel.IPG_YLP, 20.0, 200.0, DefaultFrequencyKHz),
        new(FiberLaserModel.IPG_YLPM, 1.6, 1000.0, DefaultFrequencyKHz),
        new(FiberLaserModel.RAYCUS, 20.0, 80.0, DefaultFrequencyKHz),
        new(FiberLaserModel.QUANTEL_M20HF, 80.0, 500.0, DefaultFrequencyKHz),
        new(FiberLaserModel.QUANTEL_M20, 20.0, 100.0, DefaultFrequencyKHz),
        new(FiberLaserModel.MANLIGHT_PL, 20.0, 100.0, DefaultFrequencyKHz),
        new(FiberLaserModel.VGEN_YPFL, 20.0, 200.0, DefaultFrequencyKHz),
        new(FiberLaserModel.JPT, 1.0, 4000.0, DefaultFrequencyKHz),
        new(FiberLaserModel.EO, 20.0, 200.0, DefaultFrequencyKHz),
        new(FiberLaserModel.QUANTEL_M20EG, 25.0, 250.0, DefaultFrequencyKHz),
        new(FiberLaserModel.QUANTEL_M30EG, 37.0, 250.0, DefaultFrequencyKHz),
        new(FiberLaserModel.HFB, 30.0, 80.0, DefaultFrequencyKHz),
        new(FiberLaserModel.Orion_Laser, 20.0, 300.0, DefaultFrequencyKHz)
    ];

    public static FiberLaserPwmProfile Get(FiberLaserModel model)
    {
        foreach (FiberLaserPwmProfile profile in Profiles)
            if (profile.Model == model)
                return profile;

        // Reached for any model value with no entry in Profiles, including values not defined in
        // the enum.
        throw new ArgumentOutOfRangeException(nameof(model), model, "Unsupported fiber laser model.");
    }

    public static bool IsSupported(FiberLaserModel model)
    {
        foreach (FiberLaserPwmProfile profile in Profiles)
            if (profile.Model == model)
                return true;
        return false;
    }
}
