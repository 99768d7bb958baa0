using System.Runtime.CompilerServices;

/// <summary>
/// Opaque native layout; Module1 reaches its flags, transform and bounding box only by byte offset.
/// </summary>
[NativeCppClass]
internal partial struct AISX_BatchCloud
{
}
