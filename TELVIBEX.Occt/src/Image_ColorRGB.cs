/*
 * Wraps a pointer to a native Image_ColorRGB block in a disposable managed object. The base class
 * holds the pointer and an ownership flag. Dispose or the finalizer passes the block to
 * Module1.delete only when the flag is set, and in every case clears the pointer so IsDisposed
 * turns true. Equality and hash codes compare the native address, not the colour, while the sealed
 * class reads the colour bytes at offsets 0, 1 and 2.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
  public abstract class ImageColorRgbBase : System.IDisposable
  {
    protected unsafe global::Image_ColorRGB* _NativeInstance;
    /// <summary>
    /// When false the wrapper only borrows the block, and disposing just forgets the pointer.
    /// </summary>
    protected bool _DeleteOnFinalize;

    /// <summary>
    /// Clearing the pointer after the delete makes a second call a no-op.
    /// </summary>
    protected virtual unsafe void DeleteInstance()
    {
      global::Image_ColorRGB* nativeInstance = this._NativeInstance;
      if ((IntPtr) nativeInstance != IntPtr.Zero)
      {
        Module1.delete((void*) nativeInstance, 3U);
        this._NativeInstance = (global::Image_ColorRGB*) (IntPtr) 0;
      }
    }

    public unsafe ImageColorRgbBase(
      global::Image_ColorRGB* instance,
      [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
    {
      this._NativeInstance = (global::Image_ColorRGB*) (IntPtr) 0;
      this._DeleteOnFinalize = true;
      this._NativeInstance = instance;
      this._DeleteOnFinalize = deleteOnFinalize;
    }

    /// <summary>
    /// Reached from both Dispose and the finalizer; the early return makes repeated disposal
    /// harmless.
    /// </summary>
    private unsafe void DeleteIfDefault()
    {
      if ((IntPtr) this._NativeInstance == IntPtr.Zero)
        return;
      if (this._DeleteOnFinalize)
        this.DeleteInstance();
      this._NativeInstance = (global::Image_ColorRGB*) (IntPtr) 0;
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
      // Two wrappers over the same block are equal even if only one of them owns it.
      return (IntPtr) this._NativeInstance == (IntPtr) ((ImageColorRgbBase) obj)._NativeInstance;
    }

    /// <summary>
    /// The address is cut to int, so wrappers that are equal under Equals share a hash.
    /// </summary>
    public override unsafe int GetHashCode() => (int) (IntPtr) this._NativeInstance;

    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
      this.DeleteIfDefault();
    }

    ~ImageColorRgbBase()
    {
      this.Dispose(false);
    }

    public void Dispose()
    {
      this.Dispose(true);
      System.GC.SuppressFinalize(this);
      System.GC.KeepAlive(this);
    }

    public unsafe ImageColorRgbBase(ImageColorRgbBase.InitMode init)
    {
      this._NativeInstance = (global::Image_ColorRGB*) (IntPtr) 0;
      this._DeleteOnFinalize = true;
    }

    public enum InitMode
    {
      Uninitialized,
    }
  }
  public sealed class Image_ColorRGB : ImageColorRgbBase
  {
    public unsafe Image_ColorRGB(global::Image_ColorRGB* nativeInstance)
      : base(nativeInstance, false)
    {
    }

    public unsafe Image_ColorRGB(global::Image_ColorRGB* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
      : base(nativeInstance, deleteOnFinalize)
    {
    }

    public unsafe global::Image_ColorRGB* NativeInstance => this._NativeInstance;

    /// <summary>
    /// Matches the byte offsets 0 to 2 read by Red, Green and Blue.
    /// </summary>
    public static int Length() => 3;

    /// <summary>Returns red color component</summary>
    public unsafe byte Red()
    {
      byte red = *(byte*) this._NativeInstance;
      // Keeps the wrapper reachable until the byte is read, so the finalizer cannot release the
      // block first.
      System.GC.KeepAlive(this);
      return red;
    }

    /// <summary>Returns 'green' color component</summary>
    public unsafe byte Green()
    {
      byte green = *(byte*) ((IntPtr) this._NativeInstance + 1);
      System.GC.KeepAlive(this);
      return green;
    }

    /// <summary>Returns 'blue' color component</summary>
    public unsafe byte Blue()
    {
      byte blue = *(byte*) ((IntPtr) this._NativeInstance + 2);
      System.GC.KeepAlive(this);
      return blue;
    }
  }
}
