/*
 * Wraps a native bound buffer. Its bound count and capacity are int fields read and written
 * directly at fixed byte offsets, and Init is forwarded to a native routine.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

///<summary>
/// Auxiliary structure storing a buffer of bounds with optional per-bound colors.
/// </summary>
public sealed partial class Graphic3d_BoundBuffer : NCollection_Buffer  
  {
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    public unsafe Graphic3d_BoundBuffer(global::Graphic3d_BoundBuffer* nativeInstance) : base((global::NCollection_Buffer*)nativeInstance)
    {
    }

    public unsafe global::Graphic3d_BoundBuffer* NativeInstance
      {
       get
        {
          return ((global::Graphic3d_BoundBuffer*)_NativeInstance);
        }
      }
    /// <summary>
    /// The int at offset 28 is read and written in place. The setter stores any value as given, and
    /// nothing here keeps it within NbMaxBounds.
    /// </summary>
    public unsafe int NbBounds
      {
        get
          {
            return (*(int *) (((nint)_NativeInstance)+28));
          }
        set
          {
            *(int *) (((nint)_NativeInstance)+28) = value;    
          }
      }

    /// <summary>
    /// The capacity is an int at offset 32, directly after NbBounds.
    /// </summary>
    public unsafe int NbMaxBounds
      {
        get
          {
            return (*(int *) (((nint)_NativeInstance)+32));
          }
        set
          {
            *(int *) (((nint)_NativeInstance)+32) = value;    
          }
      }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool Init(int theNbBounds, [MarshalAs(UnmanagedType.U1)] bool theHasColors)
      {
        // Forwards the requested count and the color flag to xvz and returns its bool unchanged.
        bool ret_val = Module1.xvz((global::Graphic3d_BoundBuffer*)_NativeInstance, theNbBounds, theHasColors);
        GC.KeepAlive(this);

        return ret_val;
      }

    public static unsafe Graphic3d_BoundBuffer CreateDowncasted(global::Graphic3d_BoundBuffer* instance)
      {
        // Unlike Graphic3d_ArrayOfPrimitives.CreateDowncasted, there is no null test and no type
        // test, so every pointer, null included, gets a Graphic3d_BoundBuffer wrapper.
        return new Graphic3d_BoundBuffer(instance);
      }
  }
