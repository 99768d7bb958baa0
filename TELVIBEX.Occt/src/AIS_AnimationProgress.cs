using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

//
// Summary:
//     Auxiliary structure defining current animation progress.
public sealed class AIS_AnimationProgress : AnimationProgressBase
{
	//
	// Summary:
	//     This field is a float.
	//
	// Returns:
	//     A value of type "System.Double"
	public unsafe double Pts
	{
		// Reads and writes go straight to native memory, so every wrapper of the same pointer sees
		// a change at once. Valid only while the handle is not disposed.
		get
		{
			// First double, byte offset 0.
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
	public unsafe double LocalPts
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
	public unsafe double LocalNormalized
	{
		get
		{
			// Third double, byte offset 16; together the three fill the 24-byte structure.
			return ((double*)_NativeInstance)[2];
		}
		set
		{
			((double*)_NativeInstance)[2] = value;
		}
	}

	//
	// Summary:
	//     This class represents the AIS_AnimationProgress object.
	//
	// Returns:
	//     A value of type "Handle_OcctNative_Types::AIS_AnimationProgress*"
	public unsafe global::AIS_AnimationProgress* NativeInstance => _NativeInstance;

	//
	// Summary:
	//     Constructor from pointer to native instance of AIS_AnimationProgress type. Click
	//     here to see Native "OcctNative.Types.AIS_AnimationProgress" class.
	//
	// Parameters:
	//   nativeInstance:
	//     Pointer to native instance of AIS_AnimationProgress
	//
	//   isOwn:
	//     If instance is owned then is deleted otherwise is just a reference
	public unsafe AIS_AnimationProgress(global::AIS_AnimationProgress* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool isOwn)
		: base(nativeInstance, isOwn)
	{
	}

	//
	// Summary:
	//     Constructor from pointer to native instance of AIS_AnimationProgress type
	//
	// Parameters:
	//   nativeInstance:
	//     Pointer to native instance of AIS_AnimationProgress
	public unsafe AIS_AnimationProgress(global::AIS_AnimationProgress* nativeInstance)
		: base(nativeInstance, deleteOnFinalize: true)
	{
	}
}
