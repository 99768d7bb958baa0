/*
 * Wraps a native point-on-surface projector. Callers can pick the extrema algorithm and flag, then
 * read whether the projection succeeded, how many solutions it has, each solution's distance and
 * the smallest distance. Every member passes the native pointer to a Module1 function, then calls
 * GC.KeepAlive so the wrapper cannot be finalized while that call runs.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed partial class GeomAPI_ProjectPointOnSurf : ProjectPointOnSurfBase
{
	/// <summary>
	/// Borrows the native object: disposing or finalizing this wrapper clears its pointer without
	/// deleting the object.
	/// </summary>
	internal unsafe GeomAPI_ProjectPointOnSurf(global::GeomAPI_ProjectPointOnSurf* nativeInstance)
		: base(nativeInstance, deleteOnFinalize: false)
	{
	}

	internal unsafe GeomAPI_ProjectPointOnSurf(global::GeomAPI_ProjectPointOnSurf* nativeInstance, bool deleteOnFinalize)
		: base(nativeInstance, deleteOnFinalize)
	{
	}

	internal unsafe global::GeomAPI_ProjectPointOnSurf* NativeInstance
	{
		get
		{
			return _NativeInstance;
		}
	}

	public unsafe void SetExtremaAlgo(Extrema_ExtAlgo theAlgo)
	{
		// The Extrema_ExtPS sits eight bytes into the native object; this fixed offset must match
		// the native layout. The setting affects projections run after it.
		Module1.akwd((global::Extrema_ExtPS*)((nint)NativeInstance + 8), (global::Extrema_ExtAlgo)theAlgo);
		GC.KeepAlive(this);
	}

	public unsafe void SetExtremaFlag(Extrema_ExtFlag theExtFlag)
	{
		// Uses the same eight-byte offset as SetExtremaAlgo, so both settings reach the same
		// embedded extrema object.
		Module1.akwe((global::Extrema_ExtPS*)((nint)NativeInstance + 8), (global::Extrema_ExtFlag)theExtFlag);
		GC.KeepAlive(this);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool IsDone()
	{
		// Check this before reading NbPoints or Distance.
		bool result = Module1.anvp(NativeInstance);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe int NbPoints()
	{
		int result = Module1.anvo(NativeInstance);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe double Distance(int Index)
	{
		double result = Module1.anvl(NativeInstance, Index);
		GC.KeepAlive(this);
		return result;
	}

	public unsafe double LowerDistance()
	{
		double result = Module1.anvi(NativeInstance);
		GC.KeepAlive(this);
		return result;
	}
}
