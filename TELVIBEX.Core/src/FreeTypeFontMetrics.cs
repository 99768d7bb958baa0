using System;
using System.Runtime.InteropServices;

/// <summary>
/// Face-level metrics read from a loaded FreeType face (the public head of FT_FaceRec). Reads run
/// under <see cref="FreeTypeNative.SyncRoot"/> like every other face access.
/// </summary>
public static class FreeTypeFontMetrics
{
    // The leading fields of FT_FaceRec up to units_per_EM. FT_Long/FT_Pos are C longs, whose size
    // differs between platforms, hence CLong.
    [StructLayout(LayoutKind.Sequential)]
    private struct FaceRecHead
    {
        public CLong num_faces;
        public CLong face_index;
        public CLong face_flags;
        public CLong style_flags;
        public CLong num_glyphs;
        public IntPtr family_name;
        public IntPtr style_name;
        public int num_fixed_sizes;
        public IntPtr available_sizes;
        public int num_charmaps;
        public IntPtr charmaps;
        public IntPtr generic_data;
        public IntPtr generic_finalizer;
        public CLong bbox_xMin;
        public CLong bbox_yMin;
        public CLong bbox_xMax;
        public CLong bbox_yMax;
        public ushort units_per_EM;
    }

    /// <summary>
    /// The face's design units per em. False for no face or a face without scalable outlines
    /// (units_per_EM 0, as FreeType reports for bitmap-only fonts).
    /// </summary>
    public static bool TryGetUnitsPerEm(IntPtr face, out double unitsPerEm)
    {
        unitsPerEm = 0;
        if (face == IntPtr.Zero) return false;
        lock (FreeTypeNative.SyncRoot)
        {
            unitsPerEm = Marshal.PtrToStructure<FaceRecHead>(face).units_per_EM;
        }
        return unitsPerEm > 0;
    }
}
