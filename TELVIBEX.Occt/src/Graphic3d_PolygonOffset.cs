/*
 * Gives managed read-write access to a native polygon offset record. The record holds an int mode
 * at offset 0, a float factor at 4 and float units at 8, and no native calls are involved.
 */
using System;

namespace TELVIBEX.Occt;

/// <summary>
/// Polygon offset parameters
/// </summary>
public sealed class Graphic3d_PolygonOffset : NativePolygonOffset  
  {
    /// <summary>
    /// Passes false as the delete flag, which matches calling the two-argument form with
    /// deleteOnFinalize set to false.
    /// </summary>
    public unsafe Graphic3d_PolygonOffset(global::Graphic3d_PolygonOffset* nativeInstance) : base(nativeInstance, false) {  }
    public unsafe Graphic3d_PolygonOffset(global::Graphic3d_PolygonOffset* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize) {  }

    public unsafe global::Graphic3d_PolygonOffset* NativeInstance
      {
       get
        {
          return _NativeInstance;
        }
      }

    public unsafe Aspect_PolygonOffsetMode Mode
      {
        get
          {
            // The stored int is cast to the enum without a range check.
            return ((Aspect_PolygonOffsetMode)(*(int *) _NativeInstance));
          }
        set
          {
            *(int *) _NativeInstance = ((int)value);    
          }
      }

    public unsafe float Factor
      {
        get
          {
            return (*(float *) (((nint)_NativeInstance)+4));
          }
        // Writes go straight into native memory, with no validation of the value.
        set
          {
            *(float *) (((nint)_NativeInstance)+4) = value;    
          }
      }

    public unsafe float Units
      {
        get
          {
            return (*(float *) (((nint)_NativeInstance)+8));
          }
        set
          {
            *(float *) (((nint)_NativeInstance)+8) = value;    
          }
      }

  }
