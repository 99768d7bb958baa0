namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>
/// This generated stream has no executable motion after sub-resolution clip
/// endpoints are omitted. It is a product-level finite state, not a fault.
/// </summary>
public sealed class CC3DClippedFieldEmptyException : InvalidOperationException
{
    /// <summary>
    /// Carries only this fixed message; callers tell the empty-field outcome apart by its type.
    /// </summary>
    public CC3DClippedFieldEmptyException()
        : base("No executable motion remains inside the field after omitting sub-resolution clipped endpoints.")
    {
    }
}
