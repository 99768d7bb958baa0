/*
 * Opaque native C++ type with no managed fields, handled through pointers.
 */
using System.Runtime.CompilerServices;

[NativeCppClass]
public unsafe struct AISX_Guid
{
}
