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
}
