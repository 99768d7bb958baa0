namespace TELVIBEX.Occt;

public enum Quantity_TypeOfColor : int
{
    /// <summary>
    /// RGB is 0 and sRGB is 1; they are distinct values.
    /// </summary>
    RGB,
    sRGB,
    HLS,
    CIELab,
    CIELch,

    // The same values under the kernel's prefixed names, which callers also use.
    Quantity_TOC_RGB = RGB,
    Quantity_TOC_sRGB = sRGB,
    Quantity_TOC_HLS = HLS,
    Quantity_TOC_CIELab = CIELab,
    Quantity_TOC_CIELch = CIELch,
}
