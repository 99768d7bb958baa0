/*
 * Datum attribute indices 0 to 7: three axis lengths, then the shading settings.
 */
namespace TELVIBEX.Occt;

public enum Prs3d_DatumAttribute : int
{
    XAxisLength = 0,
    YAxisLength = 1,
    ZAxisLength = 2,
    ShadingTubeRadiusPercent = 3,
    ShadingConeRadiusPercent = 4,
    ShadingConeLengthPercent = 5,
    ShadingOriginRadiusPercent = 6,
    ShadingNumberOfFacettes = 7,

    /// <summary>
    /// Aliases that share the values 3 to 7 with the unprefixed shading members.
    /// </summary>
    DP_ShadingTubeRadiusPercent = 3,
    DP_ShadingConeRadiusPercent = 4,
    DP_ShadingConeLengthPercent = 5,
    DP_ShadingOriginRadiusPercent = 6,
    DP_ShadingNumberOfFacettes = 7,
}
