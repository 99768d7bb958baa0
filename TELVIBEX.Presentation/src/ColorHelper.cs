namespace TELVIBEX.Presentation;

/// <summary>
/// Converts between the model's colour (channels 0..1) and WPF's (bytes 0..255).
/// </summary>
public static class ColorHelper
{
    public static System.Windows.Media.Color ToWpfColor(this TELVIBEX.Common.Color color) =>
        System.Windows.Media.Color.FromRgb(ToByte(color.Red), ToByte(color.Green), ToByte(color.Blue));

    public static TELVIBEX.Common.Color ToMmColor(this System.Windows.Media.Color color) =>
        new(color.R / 255f, color.G / 255f, color.B / 255f);

    /// <summary>
    /// Channels outside 0..1 are clamped; NaN counts as 0.
    /// </summary>
    private static byte ToByte(float channel) =>
        float.IsNaN(channel) ? (byte)0 : (byte)Math.Round(Math.Clamp(channel, 0f, 1f) * 255f);
}
