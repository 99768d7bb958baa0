/*
 * Opaque native C++ type; Module1 writes its two sizes at offsets 384 and 392.
 */
using System.Runtime.CompilerServices;

[NativeCppClass]
internal unsafe struct AISX_Plane
{
}
