/*
 * Opaque native C++ type with a nested opaque element type, both used through pointers.
 */
using System.Runtime.CompilerServices;

[NativeCppClass]
public unsafe struct AIS_PointEx
{
	[NativeCppClass]
	public struct SetMultisamplingElement
	{
	}
}
