/*
 * Holds the branding choices as plain settable values: logo and startup file paths, their display
 * names, whether the startup image shows, and for how many seconds.
 */
namespace TELVIBEX.Window;

/// <summary>
/// Customer logo and alternative startup artwork.
/// </summary>
public sealed class BrandingSettings
{
    /// <summary>
    /// Every member is a string or a value, so the shallow clone is fully independent.
    /// </summary>
    public BrandingSettings Copy()
    {
        return (BrandingSettings)MemberwiseClone();
    }

    public string LogoFile { get; set; } = "";

    public string StartupFile { get; set; } = "";

    public string LogoName { get; set; } = "";

    public string StartupName { get; set; } = "";

    public bool ShowStartup { get; set; } = true;

    public int StartupSeconds { get; set; } = 3;
};
