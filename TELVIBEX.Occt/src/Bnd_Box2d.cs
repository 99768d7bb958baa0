using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt;
/// <summary>
/// The flag word is an int at offset 40 and the gap is a double at offset 32. Bit 0 means void,
/// bits 1 to 4 open Xmin, Xmax, Ymin and Ymax, and 30 has all four sides open.
/// </summary>
public sealed partial class Bnd_Box2d : Box2dNativeBase
{
    internal unsafe Bnd_Box2d(ref global::Bnd_Box2d nativeInstance) : base((global::Bnd_Box2d*)Unsafe.AsPointer(ref nativeInstance), false)
    {
    }

    internal unsafe Bnd_Box2d(global::Bnd_Box2d* nativeInstance) : base(nativeInstance, true)
    {
    }

    internal unsafe global::Bnd_Box2d* NativeInstance => _NativeInstance;

    /// <summary>
    /// set the content to be infinite  (it is the same as constructing with the void constructor, in fact).
    /// </summary>
    public unsafe void SetWhole()
    {
        *(int*)((nint)_NativeInstance + 40) = 30;
        // Writing 30 clears the void bit and opens all four sides; the gap is left unchanged.
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Reinitialize the content of the box to void.
    /// </summary>
    public unsafe void SetVoid()
    {
        *(int*)((nint)_NativeInstance + 40) = 1;
        *(double*)((nint)_NativeInstance + 32) = 0;
        // The flags become 1 (void, no side open) and the gap 0. No other field is written.
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Update the flags of the box to include P.
    /// </summary>
    public unsafe void Update(double X, double Y)
    {
        // Both Update overloads call Module1.akio; the overload follows the argument count.
        Module1.akio(_NativeInstance,X,Y);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Update the flags of the box to include the box defined by
    ///  aXmin, aYmin, aXmax, aYmax.
    /// </summary>
    public unsafe void Update(double aXmin, double aYmin, double aXmax, double aYmax)
    {
        Module1.akio(_NativeInstance,aXmin,aYmin,aXmax,aYmax);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Returns the enlargement.
    /// </summary>
    public unsafe double GetGap()
    {
        var __result0 = *(double*)((nint)_NativeInstance + 32);
        GC.KeepAlive(this);
        return __result0;
    }

    /// <summary>
    /// Set the box enlargement.
    /// </summary>
    public unsafe void SetGap(double Tol)
    {
        *(double*)((nint)_NativeInstance + 32) = Tol;
        // Tol is stored as given, sign included. Unlike Enlarge, a negative value is kept as it is
        // and can lower the gap.
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Enlarges the box of a given value.
    /// </summary>
    public unsafe void Enlarge(double theTol)
    {
        double __local0;
        var __this = _NativeInstance;
        // Only |theTol| is used, and the gap only ever grows. With gap 0.5, Enlarge(-0.2) keeps
        // 0.5 and Enlarge(-0.8) sets 0.8.
        if (theTol<0)
        {
            __local0 = -theTol;
        }
        else
        {
            __local0 = theTol;
        }
        // Equal values leave the gap as is. A NaN tolerance fails this comparison and leaves the
        // gap unchanged.
        if (*(double*)((nint)__this + 32)<__local0)
        {
            *(double*)((nint)__this + 32) = __local0;
        }
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Opens the box on low-X value. Useful for infinite lines (for example).
    /// </summary>
    public unsafe void OpenXmin()
    {
        *(int*)((nint)_NativeInstance + 40) = *(int*)((nint)_NativeInstance + 40) | 2;
        // Bit 2 is ORed in and the void bit is left alone, so a void box stays void. The same
        // holds for the other Open methods.
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Opens the box on high-X value. Useful for infinite lines (for example).
    /// </summary>
    public unsafe void OpenXmax()
    {
        *(int*)((nint)_NativeInstance + 40) = *(int*)((nint)_NativeInstance + 40) | 4;
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Opens the box on low-Y value. Useful for infinite lines (for example).
    /// </summary>
    public unsafe void OpenYmin()
    {
        *(int*)((nint)_NativeInstance + 40) = *(int*)((nint)_NativeInstance + 40) | 8;
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Opens the box on high-Y value. Useful for infinite lines (for example).
    /// </summary>
    public unsafe void OpenYmax()
    {
        *(int*)((nint)_NativeInstance + 40) = *(int*)((nint)_NativeInstance + 40) | 16;
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Is the box opened in the min X.
    /// </summary>
    public unsafe bool IsOpenXmin()
    {
        var __result0 = *(int*)((nint)_NativeInstance + 40)>>>1 & 1;
        GC.KeepAlive(this);
        return __result0!=0;
    }

    /// <summary>
    /// Is the box opened in the max X.
    /// </summary>
    public unsafe bool IsOpenXmax()
    {
        var __result0 = *(int*)((nint)_NativeInstance + 40)>>>2 & 1;
        GC.KeepAlive(this);
        return __result0!=0;
    }

    /// <summary>
    /// Is the box opened in the min Y.
    /// </summary>
    public unsafe bool IsOpenYmin()
    {
        var __result0 = *(int*)((nint)_NativeInstance + 40)>>>3 & 1;
        GC.KeepAlive(this);
        return __result0!=0;
    }

    /// <summary>
    /// Is the box opened in the max Y.
    /// </summary>
    public unsafe bool IsOpenYmax()
    {
        var __result0 = *(int*)((nint)_NativeInstance + 40)>>>4 & 1;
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
        // All four open bits (mask 30) are required and the void bit is ignored, so 31 also counts
        // as whole.
        var __result0 = (*(int*)((nint)_NativeInstance + 40) & 30)==30;
        GC.KeepAlive(this);
        return __result0;
    }

    /// <summary>
    /// Checks whether the box is void.
    /// </summary>
    public unsafe bool IsVoid()
    {
        // Only bit 0 decides; open sides do not affect it.
        var __result0 = *(int*)((nint)_NativeInstance + 40) & 1;
        GC.KeepAlive(this);
        return __result0!=0;
    }

    /// <summary>
    /// Add to me the part of the infinite flags
    ///  of Other whose bounds are finite in me.
    ///  allows to restrict an infinite box to its intersection with another.
    /// </summary>
    public unsafe void Add(Bnd_Box2d Other)
    {
        // Other must still be live, or its null pointer is passed on.
        Module1.pvg(_NativeInstance,Other._NativeInstance);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Returns true if the boxes me and Other are out each other.
    /// </summary>
    public unsafe bool IsOut(Bnd_Box2d Other)
    {
        bool __result0;
        var __arg0 = Other._NativeInstance;
        __result0 = Module1.pus(_NativeInstance,__arg0);
        GC.KeepAlive(this);
        return __result0;
    }

    /// <summary>
    /// Returns true if the line L is out the box.
    /// </summary>
    public unsafe bool IsOut(gp_Lin2d theL)
    {
        // The same native name as the box overload; the argument type chooses between them.
        var __result0 = Module1.pus(_NativeInstance,theL.NativeInstance);
        GC.KeepAlive(this);
        return __result0;
    }

    /// <summary>
    /// Prints the content of the box.
    /// </summary>
    public unsafe void Dump()
    {
        Module1.akil(_NativeInstance);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Useful to get a rough evaluation of the length of the box.
    ///  Returns the squared diagonal of the box.
    /// </summary>
    public unsafe double SquareExtent()
    {
        var __result0 = Module1.pur(_NativeInstance);
        GC.KeepAlive(this);
        return __result0;
    }

    /// <summary>
    /// List of bits for IsOpen(), IsWhole(), IsVoid()
    /// </summary>
    public enum MaskFlags
    {
        VoidMask = 1,
        XminMask = 2,
        XmaxMask = 4,
        YminMask = 8,
        YmaxMask = 16,
        /// <summary>
        /// 2+4+8+16 = 30. VoidMask is not part of it.
        /// </summary>
        WholeMask = 30,
    }
}
