using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Laser.Protocol.Frames;

/// <summary>
/// 设备参数块：响应字段 W6 / W8 / W10 / W12 以及由其推导出的型号档位。
/// 用于区分基础型号与高功能型号及其分档。
/// </summary>
public readonly struct TELVIBEXDevicePar
{
    public ushort Magic { get; }
    public ushort W6 { get; }
    public ushort W8 { get; }
    public ushort W10 { get; }
    public ushort W12 { get; }
    public int Model { get; }

    /// <summary>
    /// Model is stored as given; the constructor does not call DeriveModel.
    /// </summary>
    public TELVIBEXDevicePar(ushort magic, ushort w6, ushort w8, ushort w10, ushort w12, int model)
    {
        Magic = magic;
        W6 = w6;
        W8 = w8;
        W10 = w10;
        W12 = w12;
        Model = model;
    }
    /// <summary>
    /// The range 300–307 includes 306, which is labelled reserved, and excludes the lower tiers
    /// 80–200.
    /// </summary>
    public bool IsKnownTier => Model >= 300 && Model <= 307;


    public bool IsHighFunctionTier =>
        Model == 303 || Model == 304 || Model == 305 || Model == 307;

    /// <summary>
    /// Human-readable tier name.
    /// 标签来自 <c>resx</c> 资源（LaserTier_XXX 键）。
    /// </summary>
    public string TierDescription => Model switch
    {
        303 => Tr.T("LaserTier_MopaHigh"),
        304 => Tr.T("LaserTier_FiberUltra"),
        305 => Tr.T("LaserTier_UvUltra"),
        307 => Tr.T("LaserTier_Co2RfHigh"),
        300 => Tr.T("LaserTier_FiberHigh"),
        301 => Tr.T("LaserTier_UvHigh"),
        302 => Tr.T("LaserTier_MopaStandard"),
        306 => Tr.T("LaserTier_Reserved"),
        200 => Tr.T("LaserTier_Co2_200W"),
        128 => Tr.T("LaserTier_FiberStandard"),
        160 => Tr.T("LaserTier_UvStandard"),
        100 => Tr.T("LaserTier_LowPower"),
        80 => Tr.T("LaserTier_Unrecognized"),
        _ => $"unknown 0x{Model:X}",
    };

    /// <summary>
    /// 按 W6 / W8 / W10 推导型号档位。
    /// </summary>
    public static int DeriveModel(ushort w6, ushort w8, ushort w10)
    {
        // W6 ≥ 6 decides the tier alone; W8 and W10 are not read.
        if (w6 >= 6) return 200;  // CO2 200W tier

        // Examples: W8 5 with W10 95 gives 300, and with W10 101 gives 304. W8 7 with W10 0 gives
        // 305, since only 1–5 gives 301. W8 16 with W10 0 falls through to the default arm and
        // gives 80.
        return w8 switch
        {
            5 => w10 < 90 ? 128            // Fiber Standard
                : w10 <= 100 ? 300         // Fiber High
                :                304,       // Fiber Ultra
            6 => 160,                      // UV Standard
            7 => (w10 >= 1 && w10 <= 5) ? 301 : 305, // UV High; UV Ultra
            9 => (w10 >= 1 && w10 <= 3) ? 302 : 303, // MOPA Standard; MOPA High
            16 when w10 >= 1 => 307,       // CO2 RF High
            18 => 305,                     // UV Ultra
            2  => 100,                     // Low Power
            _  => (w6 == 0 && w10 >= 20) ? 100 : 80,
        };
    }

    public override string ToString()
        => $"TELVIBEXDevicePar[model=0x{Model:X} ({TierDescription}), " +
           $"w6={W6}, w8={W8}, w10={W10}, w12={W12}]";
}
