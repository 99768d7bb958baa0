using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt;
/// <summary>
/// The flag word is an int at offset 56. Bit 0 means void, bits 1 to 6 open Xmin, Xmax, Ymin, Ymax,
/// Zmin and Zmax, and 126 has all six sides open. The bits match MaskFlags.
/// </summary>
public sealed partial class Bnd_Box : BoxNativeBase
{
    internal unsafe Bnd_Box(ref global::Bnd_Box nativeInstance) : base((global::Bnd_Box*)Unsafe.AsPointer(ref nativeInstance), false)
    {
    }

    internal unsafe Bnd_Box(global::Bnd_Box* nativeInstance) : base(nativeInstance, true)
    {
    }

    internal unsafe global::Bnd_Box* NativeInstance => _NativeInstance;

    /// <summary>
    /// set the content to be infinite  (it is the same as constructing with the void constructor, in fact).
    /// </summary>
    public unsafe void SetWhole()
    {
        *(int*)((nint)_NativeInstance + 56) = 126;
        // The value 126 replaces the whole flag word, so it clears the void bit and opens all six
        // sides at once.
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Reinitialize the content of the box to <tt>void</tt>.
    /// </summary>
    public unsafe void SetVoid()
    {
        // Unlike the 2D box, clearing to void is done in native code rather than by writing flags
        // here.
        Module1.pwa(_NativeInstance);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Update the flags of the box to include <tt>P</tt>.
    /// </summary>
    public unsafe void Update(double X, double Y, double Z)
    {
        // Both Update overloads call Module1.akjd; the argument count picks the native overload.
        Module1.akjd(_NativeInstance,X,Y,Z);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Update the flags of the box to include the box defined by
    ///  <tt>aXmin, aYmin, aZmin, aXmax, aYmax, aZmax</tt>.
    /// </summary>
    public unsafe void Update(double aXmin, double aYmin, double aZmin, double aXmax, double aYmax, double aZmax)
    {
        Module1.akjd(_NativeInstance,aXmin,aYmin,aZmin,aXmax,aYmax,aZmax);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Returns the enlargment.
    /// </summary>
    public unsafe double GetGap()
    {
        var __result0 = Module1.akjc(_NativeInstance);
        GC.KeepAlive(this);
        return __result0;
    }

    /// <summary>
    /// Set the box enlargment.
    /// </summary>
    public unsafe void SetGap(double Tol)
    {
        Module1.akjb(_NativeInstance,Tol);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Enlarges the box of a given value.
    /// </summary>
    public unsafe void Enlarge(double Tol)
    {
        Module1.akja(_NativeInstance,Tol);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Opens the box on the Xmin side. Useful for infinite lines (for example).
    /// </summary>
    public unsafe void OpenXmin()
    {
        *(int*)((nint)_NativeInstance + 56) = *(int*)((nint)_NativeInstance + 56) | 2;
        // Only bit 2 is ORed in and the void bit stays set, so a void box stays void while this
        // side is recorded as open. The same holds for the other Open methods.
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Opens the box on the Xmax side. Useful for infinite lines (for example).
    /// </summary>
    public unsafe void OpenXmax()
    {
        *(int*)((nint)_NativeInstance + 56) = *(int*)((nint)_NativeInstance + 56) | 4;
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Opens the box on the Ymin side. Useful for infinite lines (for example).
    /// </summary>
    public unsafe void OpenYmin()
    {
        *(int*)((nint)_NativeInstance + 56) = *(int*)((nint)_NativeInstance + 56) | 8;
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Opens the box on the Ymax side. Useful for infinite lines (for example).
    /// </summary>
    public unsafe void OpenYmax()
    {
        *(int*)((nint)_NativeInstance + 56) = *(int*)((nint)_NativeInstance + 56) | 16;
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Opens the box on the Zmin side. Useful for infinite lines (for example).
    /// </summary>
    public unsafe void OpenZmin()
    {
        *(int*)((nint)_NativeInstance + 56) = *(int*)((nint)_NativeInstance + 56) | 32;
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Opens the box on the Zmax side. Useful for infinite lines (for example).
    /// </summary>
    public unsafe void OpenZmax()
    {
        *(int*)((nint)_NativeInstance + 56) = *(int*)((nint)_NativeInstance + 56) | 64;
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Does the box have an opening.
    /// </summary>
    public unsafe bool IsOpen()
    {
        // Any of bits 1 to 6 (mask 126) makes the box open, and the void bit is ignored. For
        // example, flags 3 (void plus Xmin) count as open.
        var __result0 = (*(int*)((nint)_NativeInstance + 56) & 126)==0?0:1;
        GC.KeepAlive(this);
        return __result0!=0;
    }

    /// <summary>
    /// Is the box with open Xmin.
    /// </summary>
    public unsafe bool IsOpenXmin()
    {
        // The side bit is shifted to position 0 and masked with 1, so other bits and the sign bit
        // do not affect the result.
        var __result0 = *(int*)((nint)_NativeInstance + 56)>>>1 & 1;
        GC.KeepAlive(this);
        return __result0!=0;
    }

    /// <summary>
    /// Is the box with open Xmax.
    /// </summary>
    public unsafe bool IsOpenXmax()
    {
        var __result0 = *(int*)((nint)_NativeInstance + 56)>>>2 & 1;
        GC.KeepAlive(this);
        return __result0!=0;
    }

    /// <summary>
    /// Is the box with open Ymin.
    /// </summary>
    public unsafe bool IsOpenYmin()
    {
        var __result0 = *(int*)((nint)_NativeInstance + 56)>>>3 & 1;
        GC.KeepAlive(this);
        return __result0!=0;
    }

    /// <summary>
    /// Is the box with open YMax.
    /// </summary>
    public unsafe bool IsOpenYmax()
    {
        var __result0 = *(int*)((nint)_NativeInstance + 56)>>>4 & 1;
        GC.KeepAlive(this);
        return __result0!=0;
    }

    /// <summary>
    /// Is the Box OpenZmin.
    /// </summary>
    public unsafe bool IsOpenZmin()
    {
        var __result0 = *(int*)((nint)_NativeInstance + 56)>>>5 & 1;
        GC.KeepAlive(this);
        return __result0!=0;
    }

    /// <summary>
    /// Is the Box OpenZmax.
    /// </summary>
    public unsafe bool IsOpenZmax()
    {
        var __result0 = *(int*)((nint)_NativeInstance + 56)>>>6 & 1;
        GC.KeepAlive(this);
        return __result0!=0;
    }

    /// <summary>
    /// Returns true if the box has no limits (constructed with the empty constructor or
    ///  with the SetWhole method).
    ///  The IsVoid method can be also used to test if a box covers all the space. indeed
    ///  this is the only way to distinguish a freshly created box from a void box since
    ///  they are constructed in the same manner (Xmin=Xmax=Ymin=Ymax=0).
    /// </summary>
    public unsafe bool IsWhole()
    {
        // All six open bits must be set. The void bit is ignored, so 127 also counts as whole,
        // while 62 (Zmax closed) does not.
        var __result0 = (*(int*)((nint)_NativeInstance + 56) & 126)==126;
        GC.KeepAlive(this);
        return __result0;
    }

    /// <summary>
    /// Checks whether the box is void.
    /// </summary>
    public unsafe bool IsVoid()
    {
        // Only bit 0 is tested, so open sides do not change the answer.
        var __result0 = *(int*)((nint)_NativeInstance + 56) & 1;
        GC.KeepAlive(this);
        return __result0!=0;
    }

    public unsafe bool IsXThin(double tol)
    {
        var __result0 = Module1.akiw(_NativeInstance,tol);
        GC.KeepAlive(this);
        return __result0;
    }

    public unsafe bool IsYThin(double tol)
    {
        var __result0 = Module1.akiv(_NativeInstance,tol);
        GC.KeepAlive(this);
        return __result0;
    }

    public unsafe bool IsZThin(double tol)
    {
        var __result0 = Module1.akiu(_NativeInstance,tol);
        GC.KeepAlive(this);
        return __result0;
    }

    public unsafe bool IsThin(double tol)
    {
        var __result0 = Module1.akit(_NativeInstance,tol);
        GC.KeepAlive(this);
        return __result0;
    }

    /// <summary>
    /// Add to <tt>me</tt> the part of the infinite flags
    ///  of <tt>Other</tt> whose bounds are finite in <tt>me</tt>.
    ///  allows to restrict an infinite box to its intersection with another.
    /// </summary>
    public unsafe void Add(Bnd_Box Other)
    {
        // Other must not be disposed, or its null pointer is passed on.
        Module1.airo(_NativeInstance,Other._NativeInstance);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Returns true if the boxes <tt>me</tt> and <tt>Other</tt> are out each other.
    /// </summary>
    public unsafe bool IsOut(Bnd_Box Other)
    {
        bool __result0;
        var __arg0 = Other._NativeInstance;
        __result0 = Module1.airn(_NativeInstance,__arg0);
        GC.KeepAlive(this);
        return __result0;
    }

    /// <summary>
    /// Returns true if the line <tt>L</tt> is out the box.
    /// </summary>
    public unsafe bool IsOut(gp_Lin L)
    {
        // The line overload uses the same native name as the box overload; the argument type picks
        // it.
        var __result0 = Module1.airn(_NativeInstance,L.NativeInstance);
        GC.KeepAlive(this);
        return __result0;
    }

    /// <summary>
    /// Returns the distance between the two boxes.
    /// </summary>
    public unsafe double Distance(Bnd_Box Other)
    {
        double __result0;
        var __arg0 = Other._NativeInstance;
        __result0 = Module1.akir(_NativeInstance,__arg0);
        GC.KeepAlive(this);
        return __result0;
    }

    /// <summary>
    /// Prints the content of the box.
    /// </summary>
    public unsafe void Dump()
    {
        Module1.akiq(_NativeInstance);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Useful to get a rough evaluation of the length of the box.
    ///  Returns the squared diagonal of the box.
    /// </summary>
    public unsafe double SquareExtent()
    {
        var __result0 = Module1.khb(_NativeInstance);
        GC.KeepAlive(this);
        return __result0;
    }

    /// <summary>
    /// Returns true if box does not have any infinite side.
    /// </summary>
    public unsafe bool HasFinitePart()
    {
        var __result0 = Module1.pvk(_NativeInstance);
        GC.KeepAlive(this);
        return __result0;
    }

    /// <summary>
    /// List of bits for IsOpen(), IsWhole() and IsVoid()
    /// </summary>
    public enum MaskFlags
    {
        VoidMask = 1,
        XminMask = 2,
        XmaxMask = 4,
        YminMask = 8,
        YmaxMask = 16,
        ZminMask = 32,
        ZmaxMask = 64,
        /// <summary>
        /// 2+4+8+16+32+64 = 126. VoidMask is left out, so whole and void are separate bits.
        /// </summary>
        WholeMask = 126,
    }
}
