using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
  /// <summary>
  /// Owns or borrows one native date, freed through the same size-less native call as the period
  /// wrapper.
  /// </summary>
  public abstract class DateBase : System.IDisposable
  {
    protected unsafe global::Quantity_Date* _NativeInstance;
    protected bool _DeleteOnFinalize;

    protected virtual unsafe void DeleteInstance()
    {
      global::Quantity_Date* nativeInstance = this._NativeInstance;
      if ((IntPtr) nativeInstance != IntPtr.Zero)
      {
        Module1.aiop((void*) nativeInstance);
        this._NativeInstance = (global::Quantity_Date*) (IntPtr) 0;
      }
    }

    public unsafe DateBase(
      global::Quantity_Date* instance,
      [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
    {
      this._NativeInstance = (global::Quantity_Date*) (IntPtr) 0;
      this._DeleteOnFinalize = true;
      this._NativeInstance = instance;
      this._DeleteOnFinalize = deleteOnFinalize;
    }

    /// <summary>
    /// Only an owned date is freed, yet the pointer is always cleared, so disposing twice is
    /// harmless.
    /// </summary>
    private unsafe void DeleteIfDefault()
    {
      if ((IntPtr) this._NativeInstance == IntPtr.Zero)
        return;
      if (this._DeleteOnFinalize)
        this.DeleteInstance();
      this._NativeInstance = (global::Quantity_Date*) (IntPtr) 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDisposed()
    {
      return (IntPtr) this._NativeInstance == IntPtr.Zero;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public override unsafe bool Equals(object obj)
    {
      // IsInstanceOfType is false for null, so Equals(null) returns false before the cast.
      if (!this.GetType().IsInstanceOfType(obj))
        return false;
      System.GC.KeepAlive(this);
      return (IntPtr) this._NativeInstance == (IntPtr) ((DateBase) obj)._NativeInstance;
    }

    /// <summary>
    /// The hash is the pointer truncated to 32 bits; two wrappers of one native date hash alike.
    /// </summary>
    public override unsafe int GetHashCode() => (int) (IntPtr) this._NativeInstance;

    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
      this.DeleteIfDefault();
    }

    public void Dispose()
    {
      this.Dispose(true);
      System.GC.SuppressFinalize(this);
      System.GC.KeepAlive(this);
    }

    ~DateBase()
    {
      this.Dispose(false);
    }

    /// <summary>
    /// The pointer stays null, so IsDisposed is true until an instance is assigned.
    /// </summary>
    public unsafe DateBase(DateBase.InitMode init)
    {
      this._NativeInstance = (global::Quantity_Date*) (IntPtr) 0;
      this._DeleteOnFinalize = true;
    }

    public enum InitMode
    {
      Uninitialized,
    }
  }
  public sealed class Quantity_Date : DateBase
  {
    /// <summary>Delivers C# wrapper for referenced native instance</summary>
    public unsafe Quantity_Date(global::Quantity_Date* nativeInstance)
      : base(nativeInstance, false)
    {
    }

    /// <summary>Initializes C# wrapper for unreferenced native instance</summary>
    public unsafe Quantity_Date(global::Quantity_Date* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
      : base(nativeInstance, deleteOnFinalize)
    {
    }

    public unsafe global::Quantity_Date* NativeInstance => this._NativeInstance;

    /// <summary>Initialize a Date with values :
    ///   mm : month
    ///   dd : day
    ///   yy : year
    ///   hh : hour
    ///   mn : minute
    ///   ss : second
    /// </summary>
    public unsafe void SetValues(int mm, int dd, int yy, int hh, int mn, int ss)
    {
      global::Quantity_Date* nativeInstance = this._NativeInstance;
      // The argument order is month, day, year, then hour, minute, second; milliseconds and
      // microseconds go in as 0.
      Module1.apmq(nativeInstance, mm, dd, yy, hh, mn, ss, 0, 0);
      System.GC.KeepAlive(this);
    }

    /// <summary>Initialize a Date with values :
    ///   mm : month
    ///   dd : day
    ///   yy : year
    ///   hh : hour
    ///   mn : minute
    ///   ss : second
    ///   mis : millisecond
    /// </summary>
    public unsafe void SetValues(int mm, int dd, int yy, int hh, int mn, int ss, int mis)
    {
      global::Quantity_Date* nativeInstance = this._NativeInstance;
      Module1.apmq(nativeInstance, mm, dd, yy, hh, mn, ss, mis, 0);
      System.GC.KeepAlive(this);
    }

    /// <summary>Initialize a Date with values :
    ///   mm : month
    ///   dd : day
    ///   yy : year
    ///   hh : hour
    ///   mn : minute
    ///   ss : second
    ///   mis : millisecond
    ///   mics : microsecond
    /// </summary>
    public unsafe void SetValues(
      int mm,
      int dd,
      int yy,
      int hh,
      int mn,
      int ss,
      int mis,
      int mics)
    {
      global::Quantity_Date* nativeInstance = this._NativeInstance;
      // No range check happens here. IsValid with the same eight arguments can be called first to
      // catch out-of-range parts.
      Module1.apmq(nativeInstance, mm, dd, yy, hh, mn, ss, mis, mics);
      System.GC.KeepAlive(this);
    }

    /// <summary>Returns the year value of the "Date" in the GregorianCalendar.</summary>
    public unsafe int Year()
    {
      // Each accessor reads one part through its own native call, so reading a whole date takes
      // one call per part.
      int year = Module1.apmn(this._NativeInstance);
      System.GC.KeepAlive(this);
      return year;
    }

    /// <summary>Returns the month value of the "Date" in the GregorianCalendar.</summary>
    public unsafe int Month()
    {
      int month = Module1.apmm(this._NativeInstance);
      System.GC.KeepAlive(this);
      return month;
    }

    /// <summary>Returns the day value of the "Date" in the MonthOfYear.</summary>
    public unsafe int Day()
    {
      int day = Module1.apml(this._NativeInstance);
      System.GC.KeepAlive(this);
      return day;
    }

    /// <summary>Returns the hour value of the "Date".</summary>
    public unsafe int Hour()
    {
      int hour = Module1.apmk(this._NativeInstance);
      System.GC.KeepAlive(this);
      return hour;
    }

    /// <summary>Returns the minute value of the "Date".</summary>
    public unsafe int Minute()
    {
      int minute = Module1.apmj(this._NativeInstance);
      System.GC.KeepAlive(this);
      return minute;
    }

    /// <summary>Returns the second value of the "Date".</summary>
    public unsafe int Second()
    {
      int second = Module1.apmi(this._NativeInstance);
      System.GC.KeepAlive(this);
      return second;
    }

    /// <summary>Returns the millisecond value of the "Date".</summary>
    public unsafe int MilliSecond()
    {
      int milliSecond = Module1.apmh(this._NativeInstance);
      System.GC.KeepAlive(this);
      return milliSecond;
    }

    /// <summary>Returns the microsecond value of the "Date".</summary>
    public unsafe int MicroSecond()
    {
      int microSecond = Module1.apmg(this._NativeInstance);
      System.GC.KeepAlive(this);
      return microSecond;
    }

    /// <summary>Verifies if the "Date" and the Date "theOther",
    /// given as an argument, have th same date.</summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsEqual(Quantity_Date anOther)
    {
      bool isEqual;
      // A null anOther throws here, when its pointer is read, before the native comparison.
      global::Quantity_Date* nativeInstance = anOther._NativeInstance;
      isEqual = Module1.apmf(this._NativeInstance, nativeInstance);
      GC.KeepAlive(this);
      return isEqual;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    /// <summary>Verifies if the "Date" is earlier than the Date "theOther",
    /// given as an argument.</summary>
    public unsafe bool IsEarlier(Quantity_Date anOther)
    {
      bool isEarlier;
      global::Quantity_Date* nativeInstance = anOther._NativeInstance;
      isEarlier = Module1.apme(this._NativeInstance, nativeInstance);
      GC.KeepAlive(this);
      return isEarlier;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    /// <summary>Verifies if the "Date" is later than the Date "theOther",
    /// given as an argument.</summary>
    public unsafe bool IsLater(Quantity_Date anOther)
    {
      bool isLater;
      global::Quantity_Date* nativeInstance = anOther._NativeInstance;
      isLater = Module1.apmd(this._NativeInstance, nativeInstance);
      GC.KeepAlive(this);
      return isLater;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    /// <summary>Verifies the correctness of the "Date" values
    /// for initialization (see SetValues method for more information).</summary>
    public static bool IsValid(int mm, int dd, int yy, int hh, int mn, int ss)
    {
      // Takes the same order as SetValues, month first; missing sub-second parts are checked as 0.
      return Module1.apmc(mm, dd, yy, hh, mn, ss, 0, 0);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    /// <summary>Verifies the correctness of the "Date" values
    /// for initialization (see SetValues method for more information).</summary>
    public static bool IsValid(int mm, int dd, int yy, int hh, int mn, int ss, int mis)
    {
      return Module1.apmc(mm, dd, yy, hh, mn, ss, mis, 0);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    /// <summary>Verifies the correctness of the "Date" values
    /// for initialization (see SetValues method for more information).</summary>
    public static bool IsValid(
      int mm,
      int dd,
      int yy,
      int hh,
      int mn,
      int ss,
      int mis,
      int mics)
    {
      return Module1.apmc(mm, dd, yy, hh, mn, ss, mis, mics);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    /// <summary>Returns true if 'yy' is a leap year .</summary>
    public static bool IsLeap(int yy)
    {
      // The Gregorian rule is computed in managed code, where yy - yy / 100 * 100 is the remainder
      // by 100. For example 8 is leap, 100 is not, and 400 is.
      return (yy % 4 == 0 && yy - yy / 100 * 100 != 0) || yy - yy / 400 * 400 == 0;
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
      if (!ownType.Equals((object) otherType) && !otherType.IsSubclassOf(ownType))
      {
        System.GC.KeepAlive(this);
        return false;
      }
      global::Quantity_Date* nativeInstance = ((Quantity_Date) obj)._NativeInstance;
      // This is a value comparison through the same native call that IsEqual uses.
      bool isEqual = Module1.apmf(this._NativeInstance, nativeInstance);
      System.GC.KeepAlive(this);
      return isEqual;
    }
  }
}
