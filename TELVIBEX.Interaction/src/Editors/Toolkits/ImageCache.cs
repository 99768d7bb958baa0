using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using OpenCvSharp;
using TELVIBEX.Occt;
using TELVIBEX.Occt.Helper;

namespace TELVIBEX.Interaction.Editors.Toolkits;

/// <summary>
/// Kernel pixel maps of image files, decoded once per file (path, size and modification time) and
/// orientation. The cache owns the maps it hands out: callers only drop their handle.
/// </summary>
public static class ImageCache
{
    private static readonly object _gate = new();
    private static readonly Dictionary<(string Path, bool Flip), (long Length, long Ticks, Image_PixMap Pixels)> _images = new();

    /// <summary>
    /// The image at path (a path ImageImportSupport.NormalizeToLoadablePath gives) as a BGR pixel
    /// map with its top row first; flip puts the bottom row first. Null when the file can't be read
    /// or decoded.
    /// </summary>
    public static Image_PixMap? LoadCachedImage(string path, bool flip)
    {
        if (string.IsNullOrEmpty(path)) return null;
        FileInfo info;
        try
        {
            info = new FileInfo(path);
            if (!info.Exists) return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
        var key = (Path.GetFullPath(path), flip);
        lock (_gate)
        {
            // An edited file (other size or time) is decoded again; the old map stays with whoever
            // still holds it.
            if (_images.TryGetValue(key, out var cached)
                && cached.Length == info.Length && cached.Ticks == info.LastWriteTimeUtc.Ticks)
            {
                return cached.Pixels;
            }
            using var image = Cv2.ImRead(path, ImreadModes.Color);
            if (image.Empty()) return null;
            if (flip) Cv2.Flip(image, image, FlipMode.X);
            int rowBytes = image.Cols * 3;
            var bytes = new byte[checked(rowBytes * image.Rows)];
            for (int row = 0; row < image.Rows; row++)
                Marshal.Copy(image.Ptr(row), bytes, row * rowBytes, rowBytes);
            var pixels = PixMapHelper.CreateFromBytes(bytes, image.Rows, image.Cols, 3);
            if (pixels is null) return null;
            _images[key] = (info.Length, info.LastWriteTimeUtc.Ticks, pixels);
            return pixels;
        }
    }
}
