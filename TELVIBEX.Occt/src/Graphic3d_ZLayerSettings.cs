/*
 * Exposes a native Z-layer settings record, mostly by reading and writing its fields at fixed byte
 * offsets. Native code is called only for SetName and the two Has checks. Culling distance and
 * size are doubles at offsets 40 and 48, a polygon offset block of an int mode and two floats
 * fills offsets 56 to 67, and seven one-byte flags follow at 68 through 74. Setters change native
 * memory at once with no validation.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

/// <summary>
/// Defines the drawing settings specific to Z-layer.
/// </summary>
public sealed class Graphic3d_ZLayerSettings : NativeSettingsBase  
  {
    /// <summary>
    /// With this form, NativeSettingsBase skips DeleteInstance on release, so the native record
    /// outlives the wrapper.
    /// </summary>
    public unsafe Graphic3d_ZLayerSettings(global::Graphic3d_ZLayerSettings* nativeInstance) : base(nativeInstance, false) {  }
    public unsafe Graphic3d_ZLayerSettings(global::Graphic3d_ZLayerSettings* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize) {  }

    public unsafe global::Graphic3d_ZLayerSettings* NativeInstance
      {
       get
        {
          return _NativeInstance;
        }
      }

///<summary>
/// Sets layer name
/// </summary>
    public unsafe void SetName(TCollection_AsciiString theName)
      {
        // The assignment target is the settings pointer itself, viewed as a
        // TCollection_AsciiString at offset zero of the native record. The source is theName's
        // native string.
        global::TCollection_AsciiString* theName_1 = theName.NativeInstance;
        Module1.AssignAsciiString((global::TCollection_AsciiString*)_NativeInstance, theName_1);
        GC.KeepAlive(this);
      }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool HasCullingDistance()
      {
        // Presence is decided by the native routine xxt, not by reading the double at offset 40.
        // CullingDistance reads that double whatever this method returns.
        bool ret_val = Module1.xxt((global::Graphic3d_ZLayerSettings*)_NativeInstance);
        GC.KeepAlive(this);

        return ret_val;
      }

    public unsafe double CullingDistance()
      {
        double ret_val = (*(double*)(((nint)_NativeInstance)+40));
        GC.KeepAlive(this);

        return ret_val;
      }

    /// <summary>
    /// Writes the double straight to offset 40. Whether HasCullingDistance then reports true
    /// depends on xxt alone.
    /// </summary>
    public unsafe void SetCullingDistance(double theDistance)
      {
        *(double*)(((nint)_NativeInstance)+40) = theDistance;
        GC.KeepAlive(this);
      }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool HasCullingSize()
      {
        // As with distance, presence comes from xxq, while CullingSize and SetCullingSize use the
        // double at offset 48 directly.
        bool ret_val = Module1.xxq((global::Graphic3d_ZLayerSettings*)_NativeInstance);
        GC.KeepAlive(this);

        return ret_val;
      }

    public unsafe double CullingSize()
      {
        double ret_val = (*(double*)(((nint)_NativeInstance)+48));
        GC.KeepAlive(this);

        return ret_val;
      }

    public unsafe void SetCullingSize(double theSize)
      {
        *(double*)(((nint)_NativeInstance)+48) = theSize;
        GC.KeepAlive(this);
      }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsImmediate()
      {
        // Flags are single bytes at offsets 68 to 74. A read treats any nonzero byte as true, and
        // a write stores a C# bool, which is one byte, so neighbouring flags are untouched.
        bool ret_val = ((*(byte*) (((nint)_NativeInstance)+68))!=0);
        GC.KeepAlive(this);

        return ret_val;
      }

    public unsafe void SetImmediate([MarshalAs(UnmanagedType.U1)] bool theValue)
      {
        *(bool*) (((nint)_NativeInstance)+68) = theValue;
        GC.KeepAlive(this);
      }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsRaytracable()
      {
        // Flag byte at offset 69.
        bool ret_val = ((*(byte*) (((nint)_NativeInstance)+69))!=0);
        GC.KeepAlive(this);

        return ret_val;
      }

    public unsafe void SetRaytracable([MarshalAs(UnmanagedType.U1)] bool theToRaytrace)
      {
        *(bool*) (((nint)_NativeInstance)+69) = theToRaytrace;
        GC.KeepAlive(this);
      }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool UseEnvironmentTexture()
      {
        // Flag byte at offset 70.
        bool ret_val = ((*(byte*) (((nint)_NativeInstance)+70))!=0);
        GC.KeepAlive(this);

        return ret_val;
      }

    public unsafe void SetEnvironmentTexture([MarshalAs(UnmanagedType.U1)] bool theValue)
      {
        *(bool*) (((nint)_NativeInstance)+70) = theValue;
        GC.KeepAlive(this);
      }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool ToEnableDepthTest()
      {
        // Flag byte at offset 71.
        bool ret_val = ((*(byte*) (((nint)_NativeInstance)+71))!=0);
        GC.KeepAlive(this);

        return ret_val;
      }

    public unsafe void SetEnableDepthTest([MarshalAs(UnmanagedType.U1)] bool theValue)
      {
        *(bool*) (((nint)_NativeInstance)+71) = theValue;
        GC.KeepAlive(this);
      }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool ToEnableDepthWrite()
      {
        // Flag byte at offset 72.
        bool ret_val = ((*(byte*) (((nint)_NativeInstance)+72))!=0);
        GC.KeepAlive(this);

        return ret_val;
      }

    public unsafe void SetEnableDepthWrite([MarshalAs(UnmanagedType.U1)] bool theValue)
      {
        *(bool*) (((nint)_NativeInstance)+72) = theValue;
        GC.KeepAlive(this);
      }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool ToClearDepth()
      {
        // Flag byte at offset 73.
        bool ret_val = ((*(byte*) (((nint)_NativeInstance)+73))!=0);
        GC.KeepAlive(this);

        return ret_val;
      }

    public unsafe void SetClearDepth([MarshalAs(UnmanagedType.U1)] bool theValue)
      {
        *(bool*) (((nint)_NativeInstance)+73) = theValue;
        GC.KeepAlive(this);
      }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool ToRenderInDepthPrepass()
      {
        // Flag byte at offset 74, the last of the flag run.
        bool ret_val = ((*(byte*) (((nint)_NativeInstance)+74))!=0);
        GC.KeepAlive(this);

        return ret_val;
      }

    public unsafe void SetRenderInDepthPrepass([MarshalAs(UnmanagedType.U1)] bool theToRender)
      {
        *(bool*) (((nint)_NativeInstance)+74) = theToRender;
        GC.KeepAlive(this);
      }

///<summary>
/// Sets polygon offset to have drawing order on top of all layers
/// </summary>
    public unsafe void SetDepthOffsetPositive()
      {
        // Writes the polygon offset block in the same order as Graphic3d_PolygonOffset, shifted by
        // 56: mode at 56, factor at 60 and units at 64. Here that is mode Fill, factor 1 and units
        // 1.
        global::Graphic3d_ZLayerSettings* _this = _NativeInstance;

        *(int*)(((nint)_this)+56) = (int)(Aspect_PolygonOffsetMode.Aspect_POM_Fill);
        *(float*) (((nint)_this)+60) = 1;
        *(float*) (((nint)_this)+64) = 1;
        GC.KeepAlive(this);
      }

///<summary>
/// Sets polygon offset to have drawing order beneath of all layers
/// </summary>
    public unsafe void SetDepthOffsetNegative()
      {
        // Identical to SetDepthOffsetPositive except that units is set to -1, so the two methods
        // differ only in the sign at offset 64.
        global::Graphic3d_ZLayerSettings* _this = _NativeInstance;

        *(int*)(((nint)_this)+56) = (int)(Aspect_PolygonOffsetMode.Aspect_POM_Fill);
        *(float*) (((nint)_this)+60) = 1;
        *(float*) (((nint)_this)+64) = -1;
        GC.KeepAlive(this);
      }
  }
