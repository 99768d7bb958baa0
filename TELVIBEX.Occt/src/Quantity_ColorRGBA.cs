/*
 * Wraps a native Quantity_ColorRGBA block with the same owning-or-borrowing disposal pattern as
 * the other wrappers, handing it to Module1.delete only when the ownership flag is set. The sealed
 * class sets the colour by passing the start of the block, seen as a Quantity_Color, to
 * Module1.zmn with the RGB colour type. It keeps alpha as a float at byte offset 12, which it
 * reads and writes directly. Comparison and name lookup go to native calls, and the overridden
 * Equals compares through the same native call as IsEqual.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
  public abstract class ColorRgbaBase : System.IDisposable
  {
    protected unsafe global::Quantity_ColorRGBA* _NativeInstance;
    /// <summary>
    /// When false, disposing only clears the pointer and leaves the block to its owner.
    /// </summary>
    protected bool _DeleteOnFinalize;

    protected virtual unsafe void DeleteInstance()
    {
      global::Quantity_ColorRGBA* nativeInstance = this._NativeInstance;
      if ((IntPtr) nativeInstance != IntPtr.Zero)
      {
        Module1.delete((void*) nativeInstance, 16U);
        this._NativeInstance = (global::Quantity_ColorRGBA*) (IntPtr) 0;
      }
    }

    public unsafe ColorRgbaBase(
      global::Quantity_ColorRGBA* instance,
      [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
    {
      this._NativeInstance = (global::Quantity_ColorRGBA*) (IntPtr) 0;
      this._DeleteOnFinalize = true;
      this._NativeInstance = instance;
      this._DeleteOnFinalize = deleteOnFinalize;
    }

    private unsafe void DeleteIfDefault()
    {
      if ((IntPtr) this._NativeInstance == IntPtr.Zero)
        return;
      if (this._DeleteOnFinalize)
        this.DeleteInstance();
      this._NativeInstance = (global::Quantity_ColorRGBA*) (IntPtr) 0;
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
      // Compares addresses; the sealed subclass replaces this with a native comparison.
      return (IntPtr) this._NativeInstance == (IntPtr) ((ColorRgbaBase) obj)._NativeInstance;
    }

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

    ~ColorRgbaBase()
    {
      this.Dispose(false);
    }

    public unsafe ColorRgbaBase(ColorRgbaBase.InitMode init)
    {
      this._NativeInstance = (global::Quantity_ColorRGBA*) (IntPtr) 0;
      this._DeleteOnFinalize = true;
    }

    public enum InitMode
    {
      Uninitialized,
    }
  }
  public sealed class Quantity_ColorRGBA : ColorRgbaBase
  {
    public unsafe Quantity_ColorRGBA(global::Quantity_ColorRGBA* nativeInstance)
      : base(nativeInstance, false)
    {
    }

    public unsafe Quantity_ColorRGBA(global::Quantity_ColorRGBA* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
      : base(nativeInstance, deleteOnFinalize)
    {
    }

    public unsafe global::Quantity_ColorRGBA* NativeInstance => this._NativeInstance;

    /// <summary>
    /// Floats are widened to double for the native call; for example SetValues(1f, 0.5f, 0f, 0.25f)
    /// passes 1.0, 0.5 and 0.0 to Module1.zmn and stores 0.25 at offset 12.
    /// </summary>
    public unsafe void SetValues(float theRed, float theGreen, float theBlue, float theAlpha)
    {
      global::Quantity_ColorRGBA* nativeInstance = this._NativeInstance;
      Module1.zmn((global::Quantity_Color*) nativeInstance, (double) theRed, (double) theGreen, (double) theBlue, global::Quantity_TypeOfColor.Quantity_TOC_RGB);
      *(float*) ((IntPtr) nativeInstance + 12) = theAlpha;
      GC.KeepAlive(this);
    }

    public unsafe float Alpha()
    {
      // Reads the same float at offset 12 that SetValues and SetAlpha write.
      float alpha = *(float*) ((IntPtr) this._NativeInstance + 12);
      GC.KeepAlive(this);
      return alpha;
    }

    /// <summary>
    /// Changes only the alpha float; the part set through Module1.zmn is left as is.
    /// </summary>
    public unsafe void SetAlpha(float theAlpha)
    {
      *(float*) ((IntPtr) this._NativeInstance + 12) = theAlpha;
      GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDifferent(Quantity_ColorRGBA theOther)
    {
      bool isDifferent;
      // A null theOther throws NullReferenceException here, before any native call.
      global::Quantity_ColorRGBA* nativeInstance = theOther._NativeInstance;
     isDifferent= Module1.zlm( this._NativeInstance, nativeInstance);
      GC.KeepAlive(this);
      return isDifferent;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsEqual(Quantity_ColorRGBA theOther)
    {
      bool isEqual;
      global::Quantity_ColorRGBA* nativeInstance = theOther._NativeInstance;
      // Module1.xre is the same call Equals uses, so IsEqual and Equals agree for a non-null
      // argument.
      isEqual= Module1.xre( this._NativeInstance, nativeInstance);
      GC.KeepAlive(this);
      return isEqual;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public static unsafe bool ColorFromName(string theColorNameString, Quantity_ColorRGBA theColor)
    {
      // Module1.zll receives the ANSI name and theColor's native pointer, and its flag is returned
      // as is.
      sbyte* ptr = (sbyte*) (void*) Marshal.StringToHGlobalAnsi(theColorNameString);
      global::Quantity_ColorRGBA* nativeInstance = theColor._NativeInstance;
      bool found = Module1.zll(ptr, nativeInstance);
      // The ANSI copy is freed right after the call, since only the call itself uses it.
      Marshal.FreeHGlobal((IntPtr) (void*) ptr);
      return found;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public sealed override unsafe bool Equals(object obj)
    {
      // The same reference counts as equal without any native call.
      if (object.ReferenceEquals(this, obj))
        return true;
      if (object.ReferenceEquals(null, obj))
      {
        System.GC.KeepAlive(this);
        return false;
      }
      Type ownType = this.GetType();
      Type otherType = obj.GetType();
      // Since the class is sealed, the subclass test can only pass for the exact same type.
      if (!ownType.Equals((object) otherType) && !otherType.IsSubclassOf(ownType))
      {
        System.GC.KeepAlive(this);
        return false;
      }
      global::Quantity_ColorRGBA* nativeInstance = ((Quantity_ColorRGBA) obj)._NativeInstance;
      bool flag = Module1.xre(this._NativeInstance, nativeInstance);
      System.GC.KeepAlive(this);
      return flag;
    }
  }
}
