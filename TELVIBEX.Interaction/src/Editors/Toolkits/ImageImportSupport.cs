using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using TELVIBEX.Core.Shapes;

namespace TELVIBEX.Interaction.Editors.Toolkits;

/// <summary>
/// Single source of truth for image import supported formats and file dialog filters.
/// All image-fill paths (UI buttons, drag-and-drop, and tool-based import) reference
/// these constants so that the supported format list lives in one place only.
/// </summary>
public static class ImageImportSupport
{
    /// <summary>File extensions (without leading dot) accepted for image import.</summary>
    internal static IReadOnlyList<string> SupportedExtensions { get; } =
        Array.AsReadOnly(["jpg", "jpeg", "png", "bmp", "gif", "tif", "tiff", "webp", "jp2"]);

    /// <summary>Open-file dialog filter string. Built once and shared across all dialog call sites.</summary>
    public static string FileDialogFilter { get; } =
        "Image Files|" +
        string.Join(";", SupportedExtensions.Select(extension => $"*.{extension}")) +
        "|All Files|*.*";

    /// <summary>
    /// Null, blank or extension-less paths are rejected; the match ignores case, so "PHOTO.JPG" is
    /// accepted.
    /// </summary>
    public static bool IsSupportedImagePath(string? path) =>
        !string.IsNullOrWhiteSpace(path) &&
        SupportedExtensions.Contains(
            System.IO.Path.GetExtension(path).TrimStart('.'),
            StringComparer.OrdinalIgnoreCase);

    /// <summary>判断字符串中所有字符是否均为 7-bit ASCII（code &lt; 128）。</summary>
    private static bool _IsPureAscii(string s)
    {
        // Each char is a UTF-16 code unit, so any non-ASCII character, including each half of a
        // surrogate pair, exceeds 127.
        foreach (var c in s)
            if (c > 127) return false;
        return true;
    }

    /// <summary>
    /// 将原始路径规范化为可安全加载的路径。
    /// 纯 ASCII 路径的 png/jpg/jpeg/bmp 文件直接返回原路径；
    /// 其余文件转存为本地缓存目录中的 PNG（按路径、大小与修改时间哈希命名）。
    /// 优先使用 OpenCV 的 <c>IMREAD_UNCHANGED</c> 解码以保留透明通道，解码结果为空时回退到 GDI+。
    /// 任一步骤出错时返回 null。
    /// </summary>
    public static string? NormalizeToLoadablePath(string? sourcePath)
    {
        try
        {
            if (string.IsNullOrEmpty(sourcePath) || !File.Exists(sourcePath))
                return null;

            // ASCII 路径的图形文件优先直接返回
            var ext = Path.GetExtension(sourcePath).ToLowerInvariant();
            // Only these four formats on an all-ASCII path skip the cache; tif, webp, gif, jp2, or
            // any path with a non-ASCII character, is always converted.
            if ((ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".bmp") && _IsPureAscii(sourcePath))
                return sourcePath;

            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TELVIBEX",
                "Bitmaps");
            Directory.CreateDirectory(dir);
            var info = new FileInfo(sourcePath);
            // The cache key covers path, size and last write time, so an edited file gets a new
            // PNG while re-importing an unchanged file reuses the old one.
            var hashSource = $"{sourcePath}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
            // SHA1 gives 20 bytes, which is 28 Base64 characters with one '=' pad. Dropping the
            // pad and swapping '/' and '+' leaves a 27-character name that is legal as a file
            // name.
            var name = Convert.ToBase64String(SHA1.HashData(Encoding.UTF8.GetBytes(hashSource)))
                .Replace("/", "_")
                .Replace("+", "-")
                .Replace("=", "");
            var output = Path.Combine(dir, $"{name}.png");
            if (File.Exists(output))
                return output;

            // 优先使用 OpenCV 读取：IMREAD_UNCHANGED 保留透明通道，支持 Unicode 路径
            using (var mat = OpenCvSharp.Mat.FromImageData(File.ReadAllBytes(sourcePath), OpenCvSharp.ImreadModes.Unchanged))
            {
                if (!mat.Empty())
                {
                    if (OpenCvSharp.Cv2.ImEncode(".png", mat, out var png))
                    {
                        File.WriteAllBytes(output, png);
                        return output;
                    }
                }
            }

            // 回退：OpenCV 解码结果为空时改用 GDI+
            using (var bmp = new System.Drawing.Bitmap(sourcePath))
            {
                bmp.Save(output, System.Drawing.Imaging.ImageFormat.Png);
            }
            return File.Exists(output) ? output : null;
        }
        catch
        {
            // Any failure, including GDI+ rejecting the format, yields null, and callers report
            // null as an unsupported format.
            return null;
        }
    }
}
