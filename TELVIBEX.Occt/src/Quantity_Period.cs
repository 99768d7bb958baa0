using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
  /// <summary>
  /// Owns or borrows one native time period. Unlike the colour wrappers, it is freed through a
  /// native call that takes no size.
  /// </summary>
  public abstract class PeriodBase : System.IDisposable
  {
    protected unsafe global::Quantity_Period* _NativeInstance;
    protected bool _DeleteOnFinalize;

    protected virtual unsafe void DeleteInstance()
    {
      global::Quantity_Period* nativeInstance = this._NativeInstance;
      if ((IntPtr) nativeInstance != IntPtr.Zero)
      {
        Module1.aiop((void*) nativeInstance);
        this._NativeInstance = (global::Quantity_Period*) (IntPtr) 0;
      }
    }

    public unsafe PeriodBase(
      global::Quantity_Period* instance,
      [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
    {
      this._NativeInstance = (global::Quantity_Period*) (IntPtr) 0;
      this._DeleteOnFinalize = true;
      this._NativeInstance = instance;
      this._DeleteOnFinalize = deleteOnFinalize;
    }

    /// <summary>
    /// The pointer is cleared even for a borrowed instance, so a later Dispose or IsDisposed sees
    /// it as released; only an owned one is freed.
    /// </summary>
    private unsafe void DeleteIfDefault()
    {
      if ((IntPtr) this._NativeInstance == IntPtr.Zero)
        return;
      if (this._DeleteOnFinalize)
        this.DeleteInstance();
      this._NativeInstance = (global::Quantity_Period*) (IntPtr) 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDisposed()
    {
      return (IntPtr) this._NativeInstance == IntPtr.Zero;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public override unsafe bool Equals(object obj)
    {
      if (!this.GetType().IsInstanceOfType(obj))
        return false;
      System.GC.KeepAlive(this);
      // This compares identity, not value: two periods of equal length held in separate native
      // objects are unequal here.
      return (IntPtr) this._NativeInstance == (IntPtr) ((PeriodBase) obj)._NativeInstance;
    }

    /// <summary>
    /// The hash comes from the pointer truncated to 32 bits, so distinct pointers may collide.
    /// </summary>
    public override unsafe int GetHashCode() => (int) (IntPtr) this._NativeInstance;

    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
      this.DeleteIfDefault();
    }

    public void Dispose()
    {
      this.Dispose(true);
      // Finalization is suppressed only after the native object has been released.
      System.GC.SuppressFinalize(this);
      System.GC.KeepAlive(this);
    }

    ~PeriodBase()
    {
      this.Dispose(false);
    }

    /// <summary>
    /// Leaves the pointer null, so the wrapper reports itself disposed until an instance is
    /// assigned.
    /// </summary>
    public unsafe PeriodBase(PeriodBase.InitMode init)
    {
      this._NativeInstance = (global::Quantity_Period*) (IntPtr) 0;
      this._DeleteOnFinalize = true;
    }

    public enum InitMode
    {
      Uninitialized,
    }
  }
  /// <summary>Describes a period of time.</summary>
  public sealed class Quantity_Period : PeriodBase
  {
    /// <summary>Delivers C# wrapper for referenced native instance</summary>
    public unsafe Quantity_Period(global::Quantity_Period* nativeInstance)
      : base(nativeInstance, false)
    {
    }

    /// <summary>Initializes C# wrapper for unreferenced native instance</summary>
    public unsafe Quantity_Period(global::Quantity_Period* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
      : base(nativeInstance, deleteOnFinalize)
    {
    }

    public unsafe global::Quantity_Period* NativeInstance => this._NativeInstance;

    /// <summary>Initialize a Period with a number of seconds.</summary>
    public unsafe void SetValues(int ss) 
    {
      global::Quantity_Period* nativeInstance = this._NativeInstance;
      // The microsecond part goes in as 0, so SetValues(90) gives the same period as SetValues(90,
      // 0).
      Module1.apmx(nativeInstance, ss, 0);
      GC.KeepAlive(this);
    }

    /// <summary>Initialize a Period with values *
    /// -   ss a number of seconds
    /// -   mics number of microseconds</summary>
    public unsafe void SetValues(int ss, int mics)
    {
      global::Quantity_Period* nativeInstance = this._NativeInstance;
      Module1.apmx(nativeInstance, ss, mics);
      GC.KeepAlive(this);
    }

    /// <summary>Initialize a Period with days, hours, minutes and seconds.</summary>
    public unsafe void SetValues(int dd, int hh, int mn, int ss)
    {
      global::Quantity_Period* nativeInstance = this._NativeInstance;
      // Milliseconds and microseconds go in as 0, e.g. SetValues(1, 2, 3, 4) matches SetValues(1,
      // 2, 3, 4, 0, 0).
      Module1.apmx(nativeInstance, dd, hh, mn, ss, 0, 0);
      GC.KeepAlive(this);
    }

    /// <summary>Initialize a Period with days, hours, minutes, seconds and milliseconds.</summary>
    public unsafe void SetValues(int dd, int hh, int mn, int ss, int mis)
    {
      global::Quantity_Period* nativeInstance = this._NativeInstance;
      Module1.apmx(nativeInstance, dd, hh, mn, ss, mis, 0);
      GC.KeepAlive(this);
    }

    /// <summary>Initialize a Period with days, hours, minutes, seconds, milliseconds and microseconds.</summary>
    public unsafe void SetValues(int dd, int hh, int mn, int ss, int mis, int mics)
    {
      global::Quantity_Period* nativeInstance = this._NativeInstance;
      Module1.apmx(nativeInstance, dd, hh, mn, ss, mis, mics);
      GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    /// <summary>Returns if the current Period is equal to anOther.</summary>
    public unsafe bool IsEqual(Quantity_Period anOther)
    {
      bool isEqual;
      // A null anOther throws here, when its pointer is read, before any native call.
      global::Quantity_Period* nativeInstance = anOther._NativeInstance;
      isEqual = Module1.apmw(this._NativeInstance, nativeInstance);
      GC.KeepAlive(this);
      return isEqual;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    /// <summary>Verifies if the current Period is shorter than anOther.</summary>
    public unsafe bool IsShorter(Quantity_Period anOther)
    {
      bool isShorter;
      global::Quantity_Period* nativeInstance = anOther._NativeInstance;
      isShorter = Module1.apmv(this._NativeInstance, nativeInstance);
      GC.KeepAlive(this);
      return isShorter;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    /// <summary>Verifies if the current Period is longer than anOther.</summary>
    public unsafe bool IsLonger(Quantity_Period anOther)
    {
      bool isLonger;
      global::Quantity_Period* nativeInstance = anOther._NativeInstance;
      isLonger = Module1.apmu(this._NativeInstance, nativeInstance);
      GC.KeepAlive(this);
      return isLonger;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    /// <summary>Verifies the correctness of the Period values for initialization (see SetValues method for more information).</summary>
    public static bool IsValid(int ss) => Module1.apmt(ss, 0);

    [return: MarshalAs(UnmanagedType.U1)]
    /// <summary>Verifies the correctness of the Period values for initialization (see SetValues method for more information).</summary>
    public static bool IsValid(int ss, int mics) => Module1.apmt(ss, mics);

    [return: MarshalAs(UnmanagedType.U1)]
    /// <summary>Verifies the correctness of the Period values for initialization (see SetValues method for more information).</summary>
    public static bool IsValid(int dd, int hh, int mn, int ss)
    {
      // Missing millisecond and microsecond parts are checked as 0, exactly as the four-argument
      // SetValues stores them.
      return Module1.apmt(dd, hh, mn, ss, 0, 0);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    /// <summary>Verifies the correctness of the Period values for initialization (see SetValues method for more information).</summary>
    public static bool IsValid(int dd, int hh, int mn, int ss, int mis)
    {
      return Module1.apmt(dd, hh, mn, ss, mis, 0);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    /// <summary>Verifies the correctness of the Period values for initialization (see SetValues method for more information).</summary>
    public static bool IsValid(int dd, int hh, int mn, int ss, int mis, int mics)
    {
      return Module1.apmt(dd, hh, mn, ss, mis, mics);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public sealed override unsafe bool Equals(object obj)
    {
      if (object.ReferenceEquals(this, obj))
        return true;
      if (object.ReferenceEquals(null, obj))
      {
        System.GC.KeepAlive(this);
        return false;
      }
      Type ownType = this.GetType();
      Type otherType = obj.GetType();
      // Subclasses count as comparable; the result then comes from the same native comparison that
      // IsEqual uses.
      if (!ownType.Equals((object) otherType) && !otherType.IsSubclassOf(ownType))
      {
        System.GC.KeepAlive(this);
        return false;
      }
      global::Quantity_Period* nativeInstance = ((Quantity_Period) obj)._NativeInstance;
      bool isEqual = Module1.apmw(this._NativeInstance, nativeInstance);
      System.GC.KeepAlive(this);
      return isEqual;
    }
  }
}
