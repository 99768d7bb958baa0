/*
 * Wraps a native bounding sphere. The getters and SetValid read or write fields directly at fixed
 * byte offsets in the native memory: radius at 24, the validity byte at 32, and the U and V ints
 * at 36 and 40. Add, IsOut and SquareExtent pass the pointers to native routines in Module1.
 * SphereNativeBase handles ownership, based on which constructor was used.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;
public sealed class Bnd_Sphere : SphereNativeBase
{
    /// <summary>
    /// Borrows a sphere held by reference. Passing false means release only nulls the pointer and
    /// never deletes it, so the referenced storage must outlive this wrapper.
    /// </summary>
    public unsafe Bnd_Sphere(ref global::Bnd_Sphere nativeInstance) : base((global::Bnd_Sphere*)Unsafe.AsPointer(ref nativeInstance), false)
    {
    }

    /// <summary>
    /// Takes ownership of the pointer, so Dispose or the finalizer deletes it through
    /// DeleteInstance.
    /// </summary>
    public unsafe Bnd_Sphere(global::Bnd_Sphere* nativeInstance) : base(nativeInstance, true)
    {
    }

    public unsafe global::Bnd_Sphere* NativeInstance => _NativeInstance;

    public unsafe int UComponent()
    {
        var __result0 = *(int*)((nint)_NativeInstance + 36);
        // Keeps this wrapper reachable until the read is done, so the finalizer cannot free owned
        // native memory during the access.
        GC.KeepAlive(this);
        return __result0;
    }

    public unsafe int VComponent()
    {
        var __result0 = *(int*)((nint)_NativeInstance + 40);
        GC.KeepAlive(this);
        return __result0;
    }

    public unsafe bool IsValid()
    {
        // The flag is one byte, and any nonzero value reads as true.
        var __result0 = *(byte*)((nint)_NativeInstance + 32)!=0;
        GC.KeepAlive(this);
        return __result0;
    }

    public unsafe void SetValid([MarshalAs(UnmanagedType.U1)] bool isValid)
    {
        *(bool*)((nint)_NativeInstance + 32) = isValid;
        GC.KeepAlive(this);
    }

    public unsafe double Radius()
    {
        var __result0 = *(double*)((nint)_NativeInstance + 24);
        GC.KeepAlive(this);
        return __result0;
    }

    /// <summary>
    /// Extends this to include other sphere.
    /// </summary>
    public unsafe void Add(Bnd_Sphere theOther)
    {
        Module1.akie(_NativeInstance,theOther._NativeInstance);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Returns true if two spheres do not intersect.
    /// </summary>
    public unsafe bool IsOut(Bnd_Sphere theOther)
    {
        bool __result0;
        var __arg0 = theOther._NativeInstance;
        // The other sphere's pointer is passed as is, so a disposed theOther gives the native call
        // a null pointer.
        __result0 = Module1.akid(_NativeInstance,__arg0);
        GC.KeepAlive(this);
        return __result0;
    }

    /// <summary>
    /// Returns approximate squared diameter of bounding sphere. Useful for comparing the size of the
    ///  bounding spheres of two BVH Sets.
    /// </summary>
    public unsafe double SquareExtent()
    {
        var __result0 = Module1.akic(_NativeInstance);
        GC.KeepAlive(this);
        return (double) __result0;
    }
}
