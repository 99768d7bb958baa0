using System;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TELVIBEX.Window;

/// <summary>
/// Checks and loads branding files: a logo is a still image; startup media may also be an
/// animated GIF or an MP4 video.
/// </summary>
internal static class BrandingMedia
{
    private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".ico" };
    private static readonly string[] StartupExtensions = { ".gif", ".mp4" };

    /// <summary>
    /// Throws when the file is missing, empty or of a kind the slot does not take. requireGif
    /// marks startup media, where GIF and MP4 are taken too; a logo takes still images only.
    /// </summary>
    internal static void Validate(string path, bool requireGif)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("No file was chosen.", nameof(path));
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (!ImageExtensions.Contains(extension) && !(requireGif && StartupExtensions.Contains(extension)))
            throw new InvalidDataException($"The file type '{extension}' is not supported here.");
        var file = new FileInfo(path);
        if (!file.Exists)
            throw new FileNotFoundException("The file does not exist.", path);
        if (file.Length == 0)
            throw new InvalidDataException("The file is empty.");
    }

    /// <summary>
    /// Null for no file or a file that cannot be loaded as an image.
    /// </summary>
    internal static ImageSource? TryLoadImage(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            Validate(path, false);
            return LoadImage(path);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the whole file at once, so it is not held open, and freezes the image, so the splash
    /// thread can use it too.
    /// </summary>
    internal static BitmapSource LoadImage(string path)
    {
        using var stream = new MemoryStream(File.ReadAllBytes(path));
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }
}
