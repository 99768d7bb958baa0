using System.Windows.Media;

namespace TELVIBEX.Window;

/// <summary>
/// The branding in force: the current user's settings, read when asked for.
/// </summary>
internal static class Branding
{
    internal static BrandingSettings Current => BrandingStore.ForCurrentUser().Load();

    /// <summary>
    /// The customer logo, or null when none is set or it cannot be loaded (the built-in one then
    /// stays).
    /// </summary>
    internal static ImageSource? Logo => BrandingMedia.TryLoadImage(Current.LogoFile);
}
