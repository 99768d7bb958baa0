/*
 * Wraps a native Bnd_Range, two doubles at offsets 0 and 8 that the code treats as the lower and
 * upper bound; the range is void whenever upper < lower. NativeRangeBase owns the pointer and an
 * ownership flag. It deletes through Module1.delete only when the flag is set and clears the
 * pointer on every release. Bnd_Range reads and writes the two doubles directly for Delta, IsVoid,
 * SetVoid, Enlarge, Shift and the point test, and passes intersection, union, trimming, adding and
 * the range test to Module1.
 */
using System;
using System.Runtime.InteropServices;


namespace TELVIBEX.Occt
{
public abstract class NativeRangeBase : IDisposable
{
    public enum InitMode
    {
        Uninitialized,
    }
    protected unsafe global::Bnd_Range* _NativeInstance;

    protected bool _DeleteOnFinalize;

    protected virtual unsafe void DeleteInstance()
    {
        var base0 = _NativeInstance;
        if (base0 != null)
        {
            // Clearing the pointer after deletion stops the finalizer and Dispose from deleting it
            // twice.
            Module1.delete(base0, 16);
            _NativeInstance = null;
        }
    }

    /// <summary>
    /// With deleteOnFinalize false, the native range outlives this wrapper.
    /// </summary>
    public unsafe NativeRangeBase(global::Bnd_Range* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    ~NativeRangeBase()
    {
        Finalizer();
    }

    /// <summary>
    /// Shared by the finalizer and Dispose. An owned range is deleted, and the pointer is dropped
    /// either way.
    /// </summary>
    private unsafe void Finalizer()
    {
        if (this == null || _NativeInstance == null)
        {
        }
        else
        {
            if (_DeleteOnFinalize)
            {
                DeleteInstance();
            }

            _NativeInstance = null;
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDisposed()
    {
        return this == null || _NativeInstance == null;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public override unsafe bool Equals(object obj)
    {
        // Accepts obj of this runtime type or a derived one, then compares native pointers only.
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return (byte)(_NativeInstance == ((NativeRangeBase)obj)._NativeInstance ? 1 : 0) != 0;
        }

        return false;
    }

    public override unsafe int GetHashCode()
    {
        // Derived from the pointer, matching the pointer identity used by Equals.
        return (int)_NativeInstance;
    }

    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        Finalizer();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Starts detached: IsDisposed is true until a pointer is attached, and ownership defaults to
    /// true.
    /// </summary>
    public unsafe NativeRangeBase(InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }
}

public sealed class Bnd_Range : NativeRangeBase
{
    /// <summary>
    /// Borrowing constructor; the native range is never deleted through this wrapper.
    /// </summary>
    public unsafe Bnd_Range(global::Bnd_Range* nativeInstance) : base(nativeInstance, false)
    {
    }

    public unsafe Bnd_Range(global::Bnd_Range* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool ownNativeInstance) : base(nativeInstance, ownNativeInstance)
    {
    }

    public unsafe global::Bnd_Range* NativeInstance
    {
        get
        {
            return _NativeInstance;
        }
    }

    public unsafe void Common(Bnd_Range theOther)
    {
        Module1.akhe(_NativeInstance, theOther._NativeInstance);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool Union(Bnd_Range theOther)
    {
        var ret10 = Module1.akhd(_NativeInstance, theOther._NativeInstance);
        GC.KeepAlive(this);
        return ret10;
    }

    public unsafe int IsIntersected(double theVal)
    {
        // Without a period, 0 is passed to the same Module1.akhc call.
        var ret10 = Module1.akhc(_NativeInstance, theVal, 0);
        GC.KeepAlive(this);
        return ret10;
    }

    public unsafe int IsIntersected(double theVal, double thePeriod)
    {
        var ret10 = Module1.akhc(_NativeInstance, theVal, thePeriod);
        GC.KeepAlive(this);
        return ret10;
    }

    public unsafe void Add(Bnd_Range theRange)
    {
        // Both Add overloads call Module1.ppi, one with another range's pointer and one with a
        // single value.
        Module1.ppi(_NativeInstance, theRange._NativeInstance);
        GC.KeepAlive(this);
    }

    public unsafe void Add(double theParameter)
    {
        Module1.ppi(_NativeInstance, theParameter);
        GC.KeepAlive(this);
    }

    public unsafe double Delta()
    {
        var base0 = _NativeInstance;
        // Upper minus lower: [2, 5] gives 3, and after SetVoid the result is -1.
        var ret10 = *(double*)((long)base0 + 8L) - *(double*)base0;
        GC.KeepAlive(this);
        return ret10;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsVoid()
    {
        var base0 = _NativeInstance;
        byte ret10;
        // A range is void only when upper is strictly below lower, so a single point such as [3,
        // 3] is not void.
        if (*(double*)((long)base0 + 8L) < *(double*)base0)
        {
            ret10 = 1;
        }
        else
        {
            ret10 = 0;
        }

        GC.KeepAlive(this);
        return ret10 != 0;
    }

    public unsafe void SetVoid()
    {
        // Writing upper -1 and lower 0 makes upper < lower, so IsVoid reports true afterwards.
        var base0 = _NativeInstance;
        *(double*)((long)base0 + 8L) = -1;
        *(double*)base0 = 0;
        GC.KeepAlive(this);
    }

    public unsafe void Enlarge(double theDelta)
    {
        var base0 = _NativeInstance;
        double dbl2;
        double dbl1 = *(double*)((long)base0 + 8L);
        dbl2 = *(double*)base0;
        int num3;
        if (dbl1 < dbl2)
        {
            num3 = 1;
        }
        else
        {
            num3 = 0;
        }

        // A void range is left as it is. Otherwise both ends move outward by theDelta, so [2, 5]
        // with 1 becomes [1, 6]. A negative delta can invert the ends: -1 on [2, 3] gives [3, 2],
        // which is void.
        if ((byte)num3 == 0)
        {
            *(double*)base0 = dbl2 - theDelta;
            *(double*)((long)base0 + 8L) = dbl1 + theDelta;
        }

        GC.KeepAlive(this);
    }

    public unsafe void Shift(double theVal)
    {
        var base0 = _NativeInstance;
        double dbl2;
        double dbl1 = *(double*)((long)base0 + 8L);
        dbl2 = *(double*)base0;
        int num3;
        if (dbl1 < dbl2)
        {
            num3 = 1;
        }
        else
        {
            num3 = 0;
        }

        // Void ranges are skipped as in Enlarge. Otherwise both ends move by theVal, so [1, 4]
        // shifted by 2 becomes [3, 6] and Delta stays 3.
        if ((byte)num3 == 0)
        {
            *(double*)base0 = dbl2 + theVal;
            *(double*)((long)base0 + 8L) = dbl1 + theVal;
        }

        GC.KeepAlive(this);
    }

    public unsafe void TrimFrom(double theValLower)
    {
        // TrimFrom and TrimTo are done natively, by Module1.poy and Module1.pox.
        Module1.poy(_NativeInstance, theValLower);
        GC.KeepAlive(this);
    }

    public unsafe void TrimTo(double theValUpper)
    {
        Module1.pox(_NativeInstance, theValUpper);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsOut(Bnd_Range theRange)
    {
        var ret10 = Module1.pow(_NativeInstance, theRange._NativeInstance);
        GC.KeepAlive(this);
        return ret10;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsOut(double theValue)
    {
        byte ret10;
        var base0 = _NativeInstance;
        double dbl2 = *(double*)((long)base0 + 8L);
        double dbl1 = *(double*)base0;
        int num3;
        if (dbl2 < dbl1)
        {
            num3 = 1;
        }
        else
        {
            num3 = 0;
        }

        // A value is inside only for a non-void range with lower <= value <= upper, bounds
        // included. For [1, 4], 4 is not out but 4.5 is, and every value is out of a void range.
        if ((byte)num3 == 0 && !(theValue < dbl1) && !(theValue > dbl2))
        {
            ret10 = 0;
        }
        else
        {
            ret10 = 1;
        }

        GC.KeepAlive(this);
        return ret10 != 0;
    }
}
}
