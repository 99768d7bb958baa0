/*
 * Opaque native C++ type with no managed fields, passed around by pointer.
 */
using System.Runtime.CompilerServices;

[NativeCppClass]
public unsafe struct AISX_SelectionProxy
{
}
