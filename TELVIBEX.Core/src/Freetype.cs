using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using TELVIBEX.Core;

/// <summary>
/// P/Invoke bindings for FreeType and a companion wrapper library. Every call that touches a face
/// runs under SyncRoot. When the font cache also holds its own lock, SyncRoot is taken inside it
/// and never the other way round.
/// </summary>
public static class FreeTypeNative
{
    const string FREETYPE = "freetype.dll";
    const string WRAPPER = "freetype_wrapper.dll";

    [DllImport(FREETYPE, CallingConvention = CallingConvention.Cdecl, EntryPoint = "FT_Init_FreeType")]
    public static extern int FT_Init_FreeType(out IntPtr alibrary);

    [DllImport(FREETYPE, CallingConvention = CallingConvention.Cdecl, EntryPoint = "FT_Done_FreeType")]
    public static extern int FT_Done_FreeType(IntPtr library);

    [DllImport(FREETYPE, CallingConvention = CallingConvention.Cdecl, EntryPoint = "FT_New_Face", CharSet = CharSet.Ansi)]
    public static extern int FT_New_Face(IntPtr library, [MarshalAs(UnmanagedType.LPStr)] string filepathname, int face_index, out IntPtr aface);

    [DllImport(FREETYPE, CallingConvention = CallingConvention.Cdecl, EntryPoint = "FT_Done_Face")]
    public static extern int FT_Done_Face(IntPtr face);

    [DllImport(FREETYPE, CallingConvention = CallingConvention.Cdecl, EntryPoint = "FT_Set_Pixel_Sizes")]
    public static extern int FT_Set_Pixel_Sizes(IntPtr face, uint pixel_width, uint pixel_height);

    [DllImport(FREETYPE, CallingConvention = CallingConvention.Cdecl, EntryPoint = "FT_Load_Char")]
    public static extern int FT_Load_Char(IntPtr face, uint code, int flags);

    [DllImport(FREETYPE, CallingConvention = CallingConvention.Cdecl, EntryPoint = "FT_Get_Char_Index")]
    public static extern uint FT_Get_Char_Index(IntPtr face, uint charcode);

    [DllImport(FREETYPE, CallingConvention = CallingConvention.Cdecl, EntryPoint = "FT_Library_Version")]
    public static extern void FT_Library_Version(IntPtr library, out int amajor, out int aminor, out int apatch);

    [DllImport(WRAPPER, CallingConvention = CallingConvention.Cdecl, EntryPoint = "FTW_LoadChar")]
    public static extern int FTW_LoadChar(IntPtr face, uint c, int flags);

    [DllImport(WRAPPER, CallingConvention = CallingConvention.Cdecl, EntryPoint = "FTW_GetOutline")]
    public static extern int FTW_GetOutline(IntPtr face, out FTOutlineDataNative outData);

    /// <summary>
    /// FreeType load flags for FT_Load_Char and FTW_LoadChar. The values must match the bits the
    /// native library expects.
    /// </summary>
    public const int FT_LOAD_DEFAULT = 0;
    public const int FT_LOAD_RENDER = (1 << 2);
    // Bit 0 is FreeType's no-scale flag, so outlines come back in font units. The cap-height
    // factor, RectangleText's em scale and the glyph disk cache all rely on font units.
    public const int FT_LOAD_NO_BITMAP = (1 << 0);
    public const int FT_LOAD_NO_HINTING = (1 << 1);
    public const int FT_LOAD_OUTLINE = (1 << 16) | (1 << 7);

    public static readonly object SyncRoot = new object();

    /// <summary>
    /// Both fields are 32-bit. ReadPoints strides by the size of this struct (8 bytes), so it must
    /// match the point records the wrapper returns.
    /// </summary>
    public struct FT_Vector
    {
        public int x;
        public int y;
    }

    public class OutlineData
    {
        public FT_Vector[] Points;
        public byte[] Tags;
        public short[] Contours;
        public int AdvanceX;
    }

    /// <summary>
    /// Filled directly by FTW_GetOutline, so field order and widths must match the wrapper's
    /// struct. The three pointers are never freed here; they stay owned by native code.
    /// </summary>
    public struct FTOutlineDataNative
    {
        public IntPtr points;
        public IntPtr tags;
        public IntPtr contours;
        public short n_points;
        public short n_contours;
        public int advance_x;
    }

    /// <summary>
    /// Glyph index 0 is FreeType's missing-glyph slot, so a zero index means the font has no
    /// mapping for ch.
    /// </summary>
    public static bool FaceHasChar(IntPtr face, uint ch)
    {
        if (face == IntPtr.Zero) return false;
        lock (SyncRoot)
        {
            uint idx = FT_Get_Char_Index(face, ch);
            return idx != 0;
        }
    }

    /// <summary>
    /// Safe wrapper to load a glyph and extract its outline.
    /// Returns false if engine state is invalid.
    /// </summary>
    public static bool TryLoadCharAndGetOutline(IntPtr face, uint ch, out OutlineData managed)
    {
        managed = null;
        if (face == IntPtr.Zero) return false;

        // Load and copy happen under one SyncRoot hold. No other locked FreeType call can change
        // the face's current glyph between FT_Load_Char and the pointer reads.
        lock (SyncRoot)
        {
            // 1. Load the character (without immediate rendering)
            int err = FT_Load_Char(face, ch, FT_LOAD_NO_BITMAP);
            if (err != 0)
            {
                Messages.Info("FT_Load_Char failed for " + ch + ": " + err);
                return false;
            }

            // 2. Extract outline via wrapper
            FTOutlineDataNative outData;
            err = FTW_GetOutline(face, out outData);

            // FTW_GetOutline returns 1 for Bitmap (no outline), but we don't need that here
            if (err != 0 && err != 1)
            {
                Messages.Info("FTW_GetOutline returned error " + err + "");
                return false;
            }

            // Reached for both 0 and 1. An empty outline still returns true and carries advance_x,
            // so the caller can move past the glyph.
            if (outData.n_points <= 0 || outData.n_contours <= 0)
            {
                // Space or other zero-width/glyph characters have no outline
                managed = new OutlineData
                {
                    Points = new FT_Vector[0],
                    Tags = new byte[0],
                    Contours = new short[0],
                    AdvanceX = outData.advance_x
                };
                return true;
            }

            // 3. Convert pointers to managed arrays
            FT_Vector[] points = ReadPoints(outData.points, outData.n_points);
            // Tags hold one byte per point, so they also use n_points. Contours hold one end-point
            // index per contour.
            byte[] tags = ReadBytes(outData.tags, outData.n_points);
            short[] contours = ReadShorts(outData.contours, outData.n_contours);

            managed = new OutlineData
            {
                Points = points,
                Tags = tags,
                Contours = contours,
                AdvanceX = outData.advance_x
            };

            return true;
        }
    }

    /// <summary>
    /// Returns an empty array, never null, for a null pointer or a non-positive count.
    /// </summary>
    public static FT_Vector[] ReadPoints(IntPtr ptr, short count)
    {
        if (ptr == IntPtr.Zero || count <= 0) return new FT_Vector[0];
        FT_Vector[] arr = new FT_Vector[count];
        // The stride is the managed struct size, e.g. 8 bytes, so item 3 is read at ptr + 24.
        int size = Marshal.SizeOf(typeof(FT_Vector));
        for (int i = 0; i < count; i++)
        {
            IntPtr itemPtr = IntPtr.Add(ptr, i * size);
            arr[i] = Marshal.PtrToStructure<FT_Vector>(itemPtr);
        }
        return arr;
    }

    public static byte[] ReadBytes(IntPtr ptr, short count)
    {
        if (ptr == IntPtr.Zero || count <= 0) return new byte[0];
        byte[] arr = new byte[count];
        Marshal.Copy(ptr, arr, 0, count);
        return arr;
    }

    public static short[] ReadShorts(IntPtr ptr, short count)
    {
        if (ptr == IntPtr.Zero || count <= 0) return new short[0];
        short[] arr = new short[count];
        // short is 2 bytes, read each value in a loop
        int size = 2; 
        for (int i = 0; i < count; i++)
        {
            IntPtr itemPtr = IntPtr.Add(ptr, i * size);
            arr[i] = Marshal.ReadInt16(itemPtr);
        }
        return arr;
    }

    public static void LogVersion(IntPtr lib)
    {
        // Any exception from the native call is swallowed, so GetLibrary still returns the handle
        // it just created.
        try
        {
            FT_Library_Version(lib, out int major, out int minor, out int patch);
        }
        catch { }
    }
}

/// <summary>
/// Thread-safe cache for FreeType fonts to avoid repeated loading.
/// Caches font faces by path to improve performance.
/// </summary>
public static class FreeTypeFontCache
{
    private static IntPtr _Library = IntPtr.Zero;
    /// <summary>
    /// Keys compare case-insensitively. Paths that differ only in letter case share one face, one
    /// cap-height factor and one pixel-size entry.
    /// </summary>
    private static readonly Dictionary<string, IntPtr> _FaceCache = new Dictionary<string, IntPtr>(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, double> _CapHeightFactorCache = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
    private static readonly object _Lock = new object();
    private static bool _IsInitialized = false;
    /// <summary>
    /// Holds the last pixel size applied per path, so SetPixelSizesIfNeeded can skip repeat native
    /// calls. SetPixelSizes updates it as well.
    /// </summary>
    private static readonly Dictionary<string, (uint Width, uint Height)> _PixelSizeCache = new Dictionary<string, (uint Width, uint Height)>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Fires after a cached face is invalidated. The path is null when the
    /// whole cache was dropped. Consumers holding pre-computed glyph geometry
    /// for the affected path should treat their cached geometry as stale.
    /// </summary>
    public static event Action<string> FaceInvalidated;

    public static bool IsInitialized => _IsInitialized;

    /// <summary>
    /// Get or create the FreeType library handle.
    /// Library is initialized once and reused for all font loading.
    /// </summary>
    public static IntPtr GetLibrary()
    {
        if (_Library != IntPtr.Zero) return _Library;

        lock (_Lock)
        {
            // A failed init leaves _Library at zero, so the next call tries again.
            if (_Library == IntPtr.Zero)
            {
                int err = FreeTypeNative.FT_Init_FreeType(out _Library);
                if (err == 0)
                {
                    _IsInitialized = true;
                    FreeTypeNative.LogVersion(_Library);
                }
                else
                {
                    Messages.Info("FreeTypeFontCache: Failed to initialize FreeType library");
                }
            }
            return _Library;
        }
    }

    /// <summary>
    /// Get or load a font face by path.
    /// Faces are cached to avoid repeated loading.
    /// Thread-safe - uses lock for cache access.
    /// </summary>
    public static IntPtr GetFace(string fontPath)
    {
        if (string.IsNullOrEmpty(fontPath)) return IntPtr.Zero;

        lock (_Lock)
        {
            // Check cache first
            if (_FaceCache.TryGetValue(fontPath, out IntPtr cachedFace))
            {
                if (cachedFace != IntPtr.Zero)
                    return cachedFace;
                // If cached face is null, try to reload
                _FaceCache.Remove(fontPath);
            }

            // Get library
            IntPtr library = GetLibrary();
            if (library == IntPtr.Zero) return IntPtr.Zero;

            // Load new face - validate font file exists first
            if (!File.Exists(fontPath))
            {
                Messages.Info("FreeTypeFontCache: Font file not found: " + fontPath);
                return IntPtr.Zero;
            }

            int err;
            IntPtr face;
            // _Lock is already held here; SyncRoot nests inside it.
            lock (FreeTypeNative.SyncRoot)
            {
                // Face index 0 opens the first face in the file. Other faces of a font collection
                // are never opened here.
                err = FreeTypeNative.FT_New_Face(
                    library,
                    fontPath,
                    0,
                    out face
                );
            }

            if (err == 0)
            {
                _FaceCache[fontPath] = face;
                Messages.Info("FreeTypeFontCache: Loaded font: " + fontPath);
                return face;
            }

            // Failed loads are not cached, so every later call for this path retries the file.
            Messages.Info("FreeTypeFontCache: Failed to load font: " + fontPath);
            return IntPtr.Zero;
        }
    }

    /// <summary>
    /// Try to get a font face. Returns false if font cannot be loaded.
    /// </summary>
    public static bool TryGetFace(string fontPath, out IntPtr face)
    {
        face = GetFace(fontPath);
        return face != IntPtr.Zero;
    }

    /// <summary>
    /// Set pixel sizes for a font face (affects glyph lengths calculation).
    /// </summary>
    public static void SetPixelSizes(string fontPath, uint pixelWidth, uint pixelHeight)
    {
        IntPtr face = GetFace(fontPath);
        if (face != IntPtr.Zero)
        {
            lock (FreeTypeNative.SyncRoot)
            {
                FreeTypeNative.FT_Set_Pixel_Sizes(face, pixelWidth, pixelHeight);
            }
            lock (_Lock)
            {
                _PixelSizeCache[fontPath] = (pixelWidth, pixelHeight);
            }
        }
    }

    /// <summary>
    /// Skips FT_Set_Pixel_Sizes when the same size was last applied for this path. The size is
    /// recorded only after a face was found, so a path that failed to load is tried again.
    /// </summary>
    public static void SetPixelSizesIfNeeded(string fontPath, uint pixelWidth, uint pixelHeight)
    {
        lock (_Lock)
        {
            if (_PixelSizeCache.TryGetValue(fontPath, out var cachedSize) &&
                cachedSize.Width == pixelWidth &&
                cachedSize.Height == pixelHeight)
            {
                return;
            }
        }

        SetPixelSizes(fontPath, pixelWidth, pixelHeight);
    }

    /// <summary>
    /// Returns the factor by which to scale a glyph so its outline cap height
    /// equals <paramref name="refPixelHeight"/>. Cached per font path — computed
    /// once by measuring the letter 'H' (charcode 72) via FreeType.
    /// Returns 1.0 on failure.
    /// </summary>
    public static double GetCapHeightFactor(string fontPath, IntPtr facePtr, uint refPixelHeight)
    {
        // The factor is cached per path only. The refPixelHeight of the first call decides it, and
        // later calls with other heights get the same value. A failed measurement caches 1.0 until
        // RemoveFace or ClearAllFaces.
        lock (_Lock)
        {
            if (_CapHeightFactorCache.TryGetValue(fontPath, out double cached))
                return cached;
        }

        double factor = 1.0;
        if (FreeTypeNative.TryLoadCharAndGetOutline(facePtr, 72 /* 'H' */, out var outline) && outline.Points != null && outline.Points.Length > 0)
        {
            long minY = long.MaxValue, maxY = long.MinValue;
            foreach (var p in outline.Points)
            {
                if (p.y < minY) minY = p.y;
                if (p.y > maxY) maxY = p.y;
            }
            // Outline coordinates are 26.6 fixed point, so dividing by 64 gives whole units. For
            // example, a span of 46080 is 720, and with refPixelHeight 48 the factor is 48 / 720 ≈
            // 0.067.
            double capHeightPts = (maxY - minY) / 64.0;
            // A height of 1 or less counts as no measurement. This keeps the factor finite for
            // flat or empty glyphs.
            if (capHeightPts > 1.0)
                factor = refPixelHeight / capHeightPts;
        }

        lock (_Lock)
        {
            _CapHeightFactorCache[fontPath] = factor;
        }
        return factor;
    }

    /// <summary>
    /// Remove a face from cache (for memory cleanup).
    /// </summary>
    public static void RemoveFace(string fontPath)
    {
        if (string.IsNullOrEmpty(fontPath)) return;

        bool removed = false;
        lock (_Lock)
        {
            if (_FaceCache.TryGetValue(fontPath, out IntPtr face))
            {
                if (face != IntPtr.Zero)
                {
                    lock (FreeTypeNative.SyncRoot)
                    {
                        FreeTypeNative.FT_Done_Face(face);
                    }
                }
                _FaceCache.Remove(fontPath);
                // The derived entries go with the face, so a reloaded face is measured and sized
                // again.
                _CapHeightFactorCache.Remove(fontPath);
                _PixelSizeCache.Remove(fontPath);
                Messages.Info("FreeTypeFontCache: Removed font: " + fontPath);
                removed = true;
            }
        }
        // Fired after _Lock is released, so handlers can call back into the cache.
        if (removed) FaceInvalidated?.Invoke(fontPath);
    }

    /// <summary>
    /// Clear all cached faces (for memory cleanup).
    /// </summary>
    public static void ClearAllFaces()
    {
        lock (_Lock)
        {
            foreach (var kvp in _FaceCache)
            {
                if (kvp.Value != IntPtr.Zero)
                {
                    lock (FreeTypeNative.SyncRoot)
                    {
                        FreeTypeNative.FT_Done_Face(kvp.Value);
                    }
                }
            }
            _FaceCache.Clear();
            _CapHeightFactorCache.Clear();
            _PixelSizeCache.Clear();
            Messages.Info("FreeTypeFontCache: Cleared all cached faces");
        }
        // Null tells handlers that every path is stale. When reached through Cleanup, the caller
        // still holds _Lock while handlers run.
        FaceInvalidated?.Invoke(null);
    }

    /// <summary>
    /// Cleanup - call this when unloading module.
    /// </summary>
    public static void Cleanup()
    {
        lock (_Lock)
        {
            // _Lock is reentrant, so ClearAllFaces can take it again on this thread. Faces are
            // released before the library, because FT_Done_FreeType also destroys any faces still
            // attached to it.
            ClearAllFaces();

            if (_Library != IntPtr.Zero)
            {
                lock (FreeTypeNative.SyncRoot)
                {
                    FreeTypeNative.FT_Done_FreeType(_Library);
                }
                // A later GetLibrary call creates a fresh library.
                _Library = IntPtr.Zero;
                _IsInitialized = false;
                Messages.Info("FreeTypeFontCache: Cleaned up FreeType library");
            }
        }
    }

    /// <summary>
    /// Get number of cached faces (for debugging/monitoring).
    /// </summary>
    public static int CachedFaceCount
    {
        get
        {
            lock (_Lock)
            {
                return _FaceCache.Count;
            }
        }
    }
}
