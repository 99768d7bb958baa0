using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TELVIBEX.Presentation;

/// <summary>
/// Gives the image for an icon name such as "View-Presets" or "App-OpenRecent". Icons are PNG
/// resources of TELVIBEX.Resources under Icons/&lt;group&gt;/&lt;name&gt;.png, the group being the part of
/// the name before the first '-'. An icon that is not there is a blank placeholder.
/// </summary>
public sealed class IconThemeManager
{
    private readonly Dictionary<string, ImageSource> _images = new();

    public static IconThemeManager Current { get; } = new();

    public ImageSource CreateImageSource(string name)
    {
        name ??= string.Empty;
        lock (_images)
        {
            if (!_images.TryGetValue(name, out ImageSource image))
            {
                image = Load(name) ?? CreatePlaceholder();
                _images[name] = image;
            }
            return image;
        }
    }

    private static ImageSource Load(string name)
    {
        if (name.Length == 0)
            return null;
        int dash = name.IndexOf('-');
        string group = dash > 0 ? name.Substring(0, dash) : name;
        var uri = new Uri($"pack://application:,,,/TELVIBEX.Resources;component/Icons/{group}/{name}.png", UriKind.Absolute);
        try
        {
            var stream = Application.GetResourceStream(uri)?.Stream;
            if (stream == null)
                return null;
            using (stream)
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or UriFormatException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// A transparent 16 x 16 image, so layouts keep the icon's room.
    /// </summary>
    private static ImageSource CreatePlaceholder()
    {
        var drawing = new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 16, 16)));
        var image = new DrawingImage(drawing);
        image.Freeze();
        return image;
    }
}
