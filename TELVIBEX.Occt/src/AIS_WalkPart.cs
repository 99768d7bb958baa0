using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

//
// Summary:
//     Structure defining single step in Animation, describing stop within sequence.
public sealed class AIS_WalkPart : WalkPartBase
{
	//
	// Summary:
	//     This field is a float.
	//
	// Returns:
	//     A value of type "System.Double"
	public unsafe double Value
	{
		// Reads and writes hit native memory directly; use only while the handle is not disposed.
		get
		{
			// First double, byte offset 0; IsEmpty tests only this field.
			return *(double*)_NativeInstance;
		}
		set
		{
			*(double*)_NativeInstance = value;
		}
	}

	//
	// Summary:
	//     This field is a float.
	//
	// Returns:
	//     A value of type "System.Double"
	public unsafe double Pressure
	{
		get
		{
			// Second double, byte offset 8.
			return ((double*)_NativeInstance)[1];
		}
		set
		{
			((double*)_NativeInstance)[1] = value;
		}
	}

	//
	// Summary:
	//     This field is a float.
	//
	// Returns:
	//     A value of type "System.Double"
	public unsafe double Duration
	{
		get
		{
			// Third double, byte offset 16.
			return ((double*)_NativeInstance)[2];
		}
		set
		{
			((double*)_NativeInstance)[2] = value;
		}
	}

	//
	// Summary:
	//     This class represents the AIS_WalkPart object.
	//
	// Returns:
	//     A value of type "Handle_OcctNative_Types::AIS_WalkPart*"
	public unsafe global::AIS_WalkPart* NativeInstance => _NativeInstance;

	//
	// Summary:
	//     Constructor from pointer to native instance of AIS_WalkPart type. Click here
	//     to see Native "OcctNative.Types.AIS_WalkPart" class.
	//
	// Parameters:
	//   nativeInstance:
	//     Pointer to native instance of AIS_WalkPart
	//
	//   isOwn:
	//     If instance is owned then is deleted otherwise is just a reference
	public unsafe AIS_WalkPart(global::AIS_WalkPart* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool isOwn)
		: base(nativeInstance, isOwn)
	{
	}

	//
	// Summary:
	//     Constructor from pointer to native instance of AIS_WalkPart type
	//
	// Parameters:
	//   nativeInstance:
	//     Pointer to native instance of AIS_WalkPart
	public unsafe AIS_WalkPart(global::AIS_WalkPart* nativeInstance)
		: base(nativeInstance, deleteOnFinalize: true)
	{
	}

	//
	// Summary:
	//     This method corresponds to "AIS_WalkPart::IsEmpty", defined in the header file,
	//     AIS_WalkPart.hxx
	//
	// Returns:
	//     A value of type "System.Boolean"
	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool IsEmpty()
	{
		// Empty when |Value| is at most the smallest normal double: 0 and -1e-310 count as empty,
		// 1e-300 does not. Pressure and Duration are ignored.
		bool result = Math.Abs(*(double*)_NativeInstance) <= 2.2250738585072014E-308;
		GC.KeepAlive(this);
		return result;
	}
}
