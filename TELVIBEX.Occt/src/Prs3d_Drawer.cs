/*
 * Wraps a native Prs3d_Drawer object and exposes its drawing attributes as pairs of getters and
 * setters, plus HasOwn and Unset methods that tell whether a value is held locally or clear it.
 * All methods work through the pointer kept in _NativeInstance. Some delegate to Module1
 * functions, while many flags and values are read or written directly at fixed byte offsets in the
 * native object, so those offsets must match its layout. A locally held value is marked either by
 * a flag byte stored next to the value or by a sentinel kept in the value itself (-1, a
 * non-positive double, or 2). CreateDowncasted turns a raw native pointer into the most specific
 * wrapper type.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public partial class Prs3d_Drawer : Graphic3d_PresentationAttributes
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    internal unsafe Prs3d_Drawer(global::Prs3d_Drawer* nativeInstance) : base((global::Graphic3d_PresentationAttributes*)nativeInstance)
    {
    }

    /// <summary>
    /// Casts the pointer stored by the base class back to the drawer type without any check. The
    /// constructor above stored it from a drawer pointer cast to the base type.
    /// </summary>
    internal unsafe global::Prs3d_Drawer* NativeInstance => (global::Prs3d_Drawer*) _NativeInstance;

    public unsafe void SetupOwnDefaults()
    {
        Module1.apjf((global::Prs3d_Drawer*) _NativeInstance);
        // Keeps this wrapper reachable until the native call above has returned, so the object
        // holding _NativeInstance cannot be collected while the pointer is in use; the same call
        // ends the other accessors for the same reason.
        GC.KeepAlive(this);
    }

    public unsafe void SetTypeOfDeflection(Aspect_TypeOfDeflection theTypeOfDeflection)
    {
        // The enum cast keeps the numeric value unchanged, so the managed and native
        // Aspect_TypeOfDeflection enums must share their numbering.
        Module1.apje((global::Prs3d_Drawer*) _NativeInstance, (global::Aspect_TypeOfDeflection) theTypeOfDeflection);
        GC.KeepAlive(this);
    }

    public unsafe Aspect_TypeOfDeflection TypeOfDeflection()
    {
        global::Aspect_TypeOfDeflection ret_val = Module1.yxq((global::Prs3d_Drawer*) _NativeInstance);
        GC.KeepAlive(this);
        return (Aspect_TypeOfDeflection) ret_val;
    }

    /// <summary>
    /// The I1 attribute describes the return as a one-byte bool for interop marshalling; managed
    /// callers get an ordinary bool.
    /// </summary>
    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool HasOwnTypeOfDeflection()
    {
        // Byte 68 is the own-flag for the deflection type. The deflection value itself is the
        // 4-byte slot at byte 64 (int index 16 times 4 bytes), which UnsetOwnTypeOfDeflection
        // resets together with this flag.
        bool ret_val = *((byte*) _NativeInstance + 68) != 0;
        GC.KeepAlive(this);
        return ret_val;
    }

    public unsafe void UnsetOwnTypeOfDeflection()
    {
        // Clears the flag byte at 68 and zeroes the value at int index 16 (byte 64), so
        // HasOwnTypeOfDeflection returns false afterwards.
        global::Prs3d_Drawer* __this__ = (global::Prs3d_Drawer*) _NativeInstance;
        *((sbyte*) __this__ + 68) = 0;
        *((int*) __this__ + 16) = 0;
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Writes the double at byte 56 directly, with no flag byte; ownership is decided only by the
    /// sign of the stored value. For example, setting 0 or a negative number leaves
    /// HasOwnMaximalChordialDeviation false.
    /// </summary>
    public unsafe void SetMaximalChordialDeviation(double theChordialDeviation)
    {
        *(double*) ((byte*) _NativeInstance + 56) = theChordialDeviation;
        GC.KeepAlive(this);
    }

    public unsafe double MaximalChordialDeviation()
    {
        // Reads through Module1.yxm rather than taking the raw double at byte 56, so the result
        // can differ from what SetMaximalChordialDeviation stored.
        double ret_val = Module1.yxm((global::Prs3d_Drawer*) _NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool HasOwnMaximalChordialDeviation()
    {
        // Treats any value above zero as locally held. After UnsetOwnMaximalChordialDeviation
        // stores -1 this returns false, and after SetMaximalChordialDeviation(0.001) it returns
        // true.
        bool ret_val = *(double*) ((byte*) _NativeInstance + 56) > 0;
        GC.KeepAlive(this);
        return ret_val;
    }

    public unsafe void UnsetOwnMaximalChordialDeviation()
    {
        *(double*) ((byte*) _NativeInstance + 56) = -1;
        GC.KeepAlive(this);
    }

    public unsafe void SetTypeOfHLR(Prs3d_TypeOfHLR theTypeOfHLR)
    {
        Module1.ajto((global::Prs3d_Drawer*) _NativeInstance, (global::Prs3d_TypeOfHLR) theTypeOfHLR);
        GC.KeepAlive(this);
    }

    public unsafe Prs3d_TypeOfHLR TypeOfHLR()
    {
        global::Prs3d_TypeOfHLR ret_val = Module1.ajtn((global::Prs3d_Drawer*) _NativeInstance);
        GC.KeepAlive(this);
        return (Prs3d_TypeOfHLR) ret_val;
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool HasOwnTypeOfHLR()
    {
        // The HLR type is a 4-byte value at int index 18 (byte 72). There is no separate flag
        // byte: any nonzero value counts as locally held.
        bool ret_val = *((int*) _NativeInstance + 18) != 0;
        GC.KeepAlive(this);
        return ret_val;
    }

    public unsafe void SetMaximalParameterValue(double theValue)
    {
        *(double*) ((byte*) _NativeInstance + 48) = theValue;
        GC.KeepAlive(this);
    }

    public unsafe double MaximalParameterValue()
    {
        double ret_val = Module1.yxh((global::Prs3d_Drawer*) _NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool HasOwnMaximalParameterValue()
    {
        // For example, SetMaximalParameterValue(500) makes this true, while 0 or the -1 written by
        // the unset method makes it false.
        bool ret_val = *(double*) ((byte*) _NativeInstance + 48) > 0;
        GC.KeepAlive(this);
        return ret_val;
    }

    public unsafe void UnsetOwnMaximalParameterValue()
    {
        *(double*) ((byte*) _NativeInstance + 48) = -1;
        GC.KeepAlive(this);
    }

    public unsafe void SetIsoOnPlane([MarshalAs(UnmanagedType.I1)] bool theIsEnabled)
    {
        Module1.ajwl((global::Prs3d_Drawer*) _NativeInstance, theIsEnabled);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool IsoOnPlane()
    {
        bool ret_val = Module1.oop((global::Prs3d_Drawer*) _NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool HasOwnIsoOnPlane()
    {
        // IsoOnPlane keeps its own-flag at byte 113 and its value at byte 112. The setter goes
        // through Module1.ajwl, but the unset method below writes both bytes directly.
        bool ret_val = *((byte*) _NativeInstance + 113) != 0;
        GC.KeepAlive(this);
        return ret_val;
    }

    public unsafe void UnsetOwnIsoOnPlane()
    {
        // Clears the flag and resets the stored value byte to 0 (false).
        global::Prs3d_Drawer* __this__ = (global::Prs3d_Drawer*) _NativeInstance;
        *((sbyte*) __this__ + 113) = 0;
        *((sbyte*) __this__ + 112) = 0;
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool IsoOnTriangulation()
    {
        bool ret_val = Module1.oon((global::Prs3d_Drawer*) _NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool HasOwnIsoOnTriangulation()
    {
        // IsoOnTriangulation uses the same layout one pair further on: flag at byte 115, value at
        // byte 114.
        bool ret_val = *((byte*) _NativeInstance + 115) != 0;
        GC.KeepAlive(this);
        return ret_val;
    }

    public unsafe void UnsetOwnIsoOnTriangulation()
    {
        // Clears the flag and resets the value to 0 (false), the same as the IsoOnPlane pair.
        global::Prs3d_Drawer* __this__ = (global::Prs3d_Drawer*) _NativeInstance;
        *((sbyte*) __this__ + 115) = 0;
        *((sbyte*) __this__ + 114) = 0;
        GC.KeepAlive(this);
    }

    public unsafe void SetIsoOnTriangulation([MarshalAs(UnmanagedType.I1)] bool theToEnable)
    {
        Module1.ajwk((global::Prs3d_Drawer*) _NativeInstance, theToEnable);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Stores the int at byte 44 directly. -1 is the only sentinel, so 0 and other negative values
    /// still count as locally held, and SetDiscretisation(-1) has the same effect as
    /// UnsetOwnDiscretisation.
    /// </summary>
    public unsafe void SetDiscretisation(int theValue)
    {
        *(int*) ((byte*) _NativeInstance + 44) = theValue;
        GC.KeepAlive(this);
    }

    public unsafe int Discretisation()
    {
        // Reads through Module1.ywy rather than taking the raw int at byte 44.
        int ret_val = Module1.ywy((global::Prs3d_Drawer*) _NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool HasOwnDiscretisation()
    {
        bool ret_val = *(int*) ((byte*) _NativeInstance + 44) != -1;
        GC.KeepAlive(this);
        return ret_val;
    }

    public unsafe void UnsetOwnDiscretisation()
    {
        *(int*) ((byte*) _NativeInstance + 44) = -1;
        GC.KeepAlive(this);
    }

    /// <summary>
    /// The parameterless overload only writes -1 into the coefficient at byte 80, which
    /// HasOwnDeviationCoefficient reads as not own. The one-argument overload below goes through
    /// Module1.ywu instead.
    /// </summary>
    public unsafe void SetDeviationCoefficient()
    {
        *(double*) ((byte*) _NativeInstance + 80) = -1;
        GC.KeepAlive(this);
    }

    public unsafe void SetDeviationCoefficient(double theCoefficient)
    {
        Module1.ywu((global::Prs3d_Drawer*) _NativeInstance, theCoefficient);
        GC.KeepAlive(this);
    }

    public unsafe double DeviationCoefficient()
    {
        double ret_val = Module1.oph((global::Prs3d_Drawer*) _NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool HasOwnDeviationCoefficient()
    {
        // Any coefficient above zero counts as own, so both -1 and 0 mean "not set locally".
        bool ret_val = *(double*) ((byte*) _NativeInstance + 80) > 0;
        GC.KeepAlive(this);
        return ret_val;
    }

    public unsafe double PreviousDeviationCoefficient()
    {
        byte* __this__ = (byte*) _NativeInstance;
        // Returns the stored previous coefficient at byte 88 only while the current coefficient at
        // byte 80 is positive; otherwise it returns 0. For example, with 0.002 at byte 80 and
        // 0.001 at byte 88 it returns 0.001, but after SetDeviationCoefficient() stores -1 it
        // returns 0.
        double ret_val = *(double*) ((byte*) _NativeInstance + 80) > 0 ? *(double*) (__this__ + 88) : 0;
        GC.KeepAlive(this);
        return ret_val;
    }

    public unsafe void UpdatePreviousDeviationCoefficient()
    {
        // Module1.ywr maintains the previous-coefficient slot at byte 88 that
        // PreviousDeviationCoefficient reads.
        Module1.ywr((global::Prs3d_Drawer*) _NativeInstance);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Same sentinel scheme as the deviation coefficient, applied to the angle at byte 96: -1 means
    /// not own.
    /// </summary>
    public unsafe void SetDeviationAngle()
    {
        *(double*) ((byte*) _NativeInstance + 96) = -1;
        GC.KeepAlive(this);
    }

    public unsafe void SetDeviationAngle(double theAngle)
    {
        Module1.ywq((global::Prs3d_Drawer*) _NativeInstance, theAngle);
        GC.KeepAlive(this);
    }

    public unsafe double DeviationAngle()
    {
        double ret_val = Module1.ope((global::Prs3d_Drawer*) _NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool HasOwnDeviationAngle()
    {
        // Any angle above zero counts as own. HasOwnHLRDeviationAngle performs the identical check
        // on the same byte 96.
        bool ret_val = *(double*) ((byte*) _NativeInstance + 96) > 0;
        GC.KeepAlive(this);
        return ret_val;
    }

    public unsafe double PreviousDeviationAngle()
    {
        byte* __this__ = (byte*) _NativeInstance;
        // The previous angle at byte 104 is returned only while the current angle at byte 96 is
        // positive; otherwise the result is 0.
        double ret_val = *(double*) ((byte*) _NativeInstance + 96) > 0 ? *(double*) (__this__ + 104) : 0;
        GC.KeepAlive(this);
        return ret_val;
    }

    public unsafe void UpdatePreviousDeviationAngle()
    {
        // Module1.ywn maintains the previous-angle slot at byte 104.
        Module1.ywn((global::Prs3d_Drawer*) _NativeInstance);
        GC.KeepAlive(this);
    }

    public unsafe void SetAutoTriangulation([MarshalAs(UnmanagedType.I1)] bool theIsEnabled)
    {
        Module1.apjd((global::Prs3d_Drawer*) _NativeInstance, theIsEnabled);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool IsAutoTriangulation()
    {
        bool ret_val = Module1.ywm((global::Prs3d_Drawer*) _NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool HasOwnIsAutoTriangulation()
    {
        // Auto-triangulation uses the flag at byte 117 and the value at byte 116.
        bool ret_val = *((byte*) _NativeInstance + 117) != 0;
        GC.KeepAlive(this);
        return ret_val;
    }

    public unsafe void UnsetOwnIsAutoTriangulation()
    {
        // Unlike the iso pairs, unsetting stores 1 in the value byte 116 rather than 0, so the
        // restored stored value is true.
        global::Prs3d_Drawer* __this__ = (global::Prs3d_Drawer*) _NativeInstance;
        *((sbyte*) __this__ + 117) = 0;
        *((sbyte*) __this__ + 116) = 1;
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool HasOwnUIsoAspect()
    {
        // The aspect slots are 4-byte reads at int indices 30 upward (index 30 is byte 120). A
        // nonzero slot means the drawer holds its own aspect. These checks only read the slot and
        // never change it.
        bool ret_val = !(*((int*) _NativeInstance + 30) is 0);
        GC.KeepAlive(this);
        return ret_val;
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool HasOwnVIsoAspect()
    {
        bool ret_val = !(*((int*) _NativeInstance + 31) is 0);
        GC.KeepAlive(this);
        return ret_val;
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool HasOwnWireAspect()
    {
        bool ret_val = !(*((int*) _NativeInstance + 32) is 0);
        GC.KeepAlive(this);
        return ret_val;
    }

    public unsafe void SetWireDraw([MarshalAs(UnmanagedType.I1)] bool theIsEnabled)
    {
        Module1.apiz((global::Prs3d_Drawer*) _NativeInstance, theIsEnabled);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool WireDraw()
    {
        bool ret_val = Module1.yvz((global::Prs3d_Drawer*) _NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool HasOwnWireDraw()
    {
        // WireDraw keeps its flag at byte 133 and its value at byte 132. The unset method below
        // restores the value to 1.
        bool ret_val = *((byte*) _NativeInstance + 133) != 0;
        GC.KeepAlive(this);
        return ret_val;
    }

    public unsafe void UnsetOwnWireDraw()
    {
        global::Prs3d_Drawer* __this__ = (global::Prs3d_Drawer*) _NativeInstance;
        *((sbyte*) __this__ + 133) = 0;
        *((sbyte*) __this__ + 132) = 1;
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool HasOwnPointAspect()
    {
        bool ret_val = !(*((int*) _NativeInstance + 34) is 0);
        GC.KeepAlive(this);
        return ret_val;
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool HasOwnLineAspect()
    {
        bool ret_val = !(*((int*) _NativeInstance + 35) is 0);
        GC.KeepAlive(this);
        return ret_val;
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool HasOwnTextAspect()
    {
        bool ret_val = !(*((int*) _NativeInstance + 36) is 0);
        GC.KeepAlive(this);
        return ret_val;
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool HasOwnShadingAspect()
    {
        bool ret_val = !(*((int*) _NativeInstance + 37) is 0);
        GC.KeepAlive(this);
        return ret_val;
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool HasOwnSeenLineAspect()
    {
        // The seen-line aspect is read from index 39, while HasOwnPlaneAspect below reads 38, so
        // the order of the methods does not follow the order of the slots.
        bool ret_val = !(*((int*) _NativeInstance + 39) is 0);
        GC.KeepAlive(this);
        return ret_val;
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool HasOwnPlaneAspect()
    {
        bool ret_val = !(*((int*) _NativeInstance + 38) is 0);
        GC.KeepAlive(this);
        return ret_val;
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool HasOwnArrowAspect()
    {
        bool ret_val = !(*((int*) _NativeInstance + 40) is 0);
        GC.KeepAlive(this);
        return ret_val;
    }

    public unsafe void SetLineArrowDraw([MarshalAs(UnmanagedType.I1)] bool theIsEnabled)
    {
        Module1.apip((global::Prs3d_Drawer*) _NativeInstance, theIsEnabled);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool LineArrowDraw()
    {
        bool ret_val = Module1.yvc((global::Prs3d_Drawer*) _NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool HasOwnLineArrowDraw()
    {
        // LineArrowDraw keeps its flag at byte 165 and its value at byte 164. The unset method
        // below restores the value to 0.
        bool ret_val = *((byte*) _NativeInstance + 165) != 0;
        GC.KeepAlive(this);
        return ret_val;
    }

    public unsafe void UnsetOwnLineArrowDraw()
    {
        global::Prs3d_Drawer* __this__ = (global::Prs3d_Drawer*) _NativeInstance;
        *((sbyte*) __this__ + 165) = 0;
        *((sbyte*) __this__ + 164) = 0;
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool HasOwnHiddenLineAspect()
    {
        bool ret_val = !(*((int*) _NativeInstance + 42) is 0);
        GC.KeepAlive(this);
        return ret_val;
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool DrawHiddenLine()
    {
        bool ret_val = Module1.oot((global::Prs3d_Drawer*) _NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }

    public unsafe void EnableDrawHiddenLine()
    {
        // Enabling and disabling go through Module1 calls. Only the unset path below writes the
        // flag (byte 173) and the value (byte 172) directly.
        Module1.ajwp((global::Prs3d_Drawer*) _NativeInstance);
        GC.KeepAlive(this);
    }

    public unsafe void DisableDrawHiddenLine()
    {
        Module1.ajwo((global::Prs3d_Drawer*) _NativeInstance);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool HasOwnDrawHiddenLine()
    {
        bool ret_val = *((byte*) _NativeInstance + 173) != 0;
        GC.KeepAlive(this);
        return ret_val;
    }

    public unsafe void UnsetOwnDrawHiddenLine()
    {
        global::Prs3d_Drawer* __this__ = (global::Prs3d_Drawer*) _NativeInstance;
        *((sbyte*) __this__ + 173) = 0;
        *((sbyte*) __this__ + 172) = 0;
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool HasOwnVectorAspect()
    {
        bool ret_val = !(*((int*) _NativeInstance + 44) is 0);
        GC.KeepAlive(this);
        return ret_val;
    }

    public unsafe void SetVertexDrawMode(Prs3d_VertexDrawMode theMode)
    {
        Module1.apin((global::Prs3d_Drawer*) _NativeInstance, (global::Prs3d_VertexDrawMode) theMode);
        GC.KeepAlive(this);
    }

    public unsafe Prs3d_VertexDrawMode VertexDrawMode()
    {
        global::Prs3d_VertexDrawMode ret_val = Module1.apim((global::Prs3d_Drawer*) _NativeInstance);
        GC.KeepAlive(this);
        return (Prs3d_VertexDrawMode) ret_val;
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool HasOwnVertexDrawMode()
    {
        // The vertex draw mode is an int at index 45 (byte 180). The value 2 is the "not own"
        // sentinel, so every other mode number counts as locally held. There is no flag byte and
        // no direct write here.
        bool ret_val = *((int*) _NativeInstance + 45) != 2;
        GC.KeepAlive(this);
        return ret_val;
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool HasOwnDatumAspect()
    {
        bool ret_val = !(*((int*) _NativeInstance + 46) is 0);
        GC.KeepAlive(this);
        return ret_val;
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool HasOwnSectionAspect()
    {
        bool ret_val = !(*((int*) _NativeInstance + 47) is 0);
        GC.KeepAlive(this);
        return ret_val;
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool HasOwnFreeBoundaryAspect()
    {
        bool ret_val = !(*((int*) _NativeInstance + 48) is 0);
        GC.KeepAlive(this);
        return ret_val;
    }

    public unsafe void SetFreeBoundaryDraw([MarshalAs(UnmanagedType.I1)] bool theIsEnabled)
    {
        Module1.apii((global::Prs3d_Drawer*) _NativeInstance, theIsEnabled);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool FreeBoundaryDraw()
    {
        bool ret_val = Module1.yuj((global::Prs3d_Drawer*) _NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool HasOwnFreeBoundaryDraw()
    {
        // FreeBoundaryDraw keeps its flag at byte 197 and its value at byte 196. The unset method
        // below restores the value to 1.
        bool ret_val = *((byte*) _NativeInstance + 197) != 0;
        GC.KeepAlive(this);
        return ret_val;
    }

    public unsafe void UnsetOwnFreeBoundaryDraw()
    {
        global::Prs3d_Drawer* __this__ = (global::Prs3d_Drawer*) _NativeInstance;
        *((sbyte*) __this__ + 197) = 0;
        *((sbyte*) __this__ + 196) = 1;
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool HasOwnUnFreeBoundaryAspect()
    {
        bool ret_val = !(*((int*) _NativeInstance + 50) is 0);
        GC.KeepAlive(this);
        return ret_val;
    }

    public unsafe void SetUnFreeBoundaryDraw([MarshalAs(UnmanagedType.I1)] bool theIsEnabled)
    {
        Module1.apig((global::Prs3d_Drawer*) _NativeInstance, theIsEnabled);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool UnFreeBoundaryDraw()
    {
        bool ret_val = Module1.yue((global::Prs3d_Drawer*) _NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool HasOwnUnFreeBoundaryDraw()
    {
        // UnFreeBoundaryDraw keeps its flag at byte 205 and its value at byte 204, and it is also
        // restored to 1 when unset.
        bool ret_val = *((byte*) _NativeInstance + 205) != 0;
        GC.KeepAlive(this);
        return ret_val;
    }

    public unsafe void UnsetOwnUnFreeBoundaryDraw()
    {
        global::Prs3d_Drawer* __this__ = (global::Prs3d_Drawer*) _NativeInstance;
        *((sbyte*) __this__ + 205) = 0;
        *((sbyte*) __this__ + 204) = 1;
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool HasOwnFaceBoundaryAspect()
    {
        bool ret_val = !(*((int*) _NativeInstance + 52) is 0);
        GC.KeepAlive(this);
        return ret_val;
    }

    public unsafe void SetFaceBoundaryDraw([MarshalAs(UnmanagedType.I1)] bool theIsEnabled)
    {
        Module1.apid((global::Prs3d_Drawer*) _NativeInstance, theIsEnabled);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool FaceBoundaryDraw()
    {
        bool ret_val = Module1.ytz((global::Prs3d_Drawer*) _NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool HasOwnFaceBoundaryDraw()
    {
        // FaceBoundaryDraw keeps its flag at byte 217 and its value at byte 216. Unlike the other
        // boundary flags, unsetting restores the value to 0.
        bool ret_val = *((byte*) _NativeInstance + 217) != 0;
        GC.KeepAlive(this);
        return ret_val;
    }

    public unsafe void UnsetOwnFaceBoundaryDraw()
    {
        global::Prs3d_Drawer* __this__ = (global::Prs3d_Drawer*) _NativeInstance;
        *((sbyte*) __this__ + 217) = 0;
        *((sbyte*) __this__ + 216) = 0;
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool HasOwnFaceBoundaryUpperContinuity()
    {
        // The upper continuity is an int at byte 212 with -1 as the only "not own" sentinel. The
        // setter writes the enum's numeric value there directly, and
        // UnsetFaceBoundaryUpperContinuity writes -1.
        bool ret_val = *(int*) ((byte*) _NativeInstance + 212) != -1;
        GC.KeepAlive(this);
        return ret_val;
    }

    public unsafe GeomAbs_Shape FaceBoundaryUpperContinuity()
    {
        // Reads through Module1.ytv instead of returning the raw int at byte 212.
        global::GeomAbs_Shape ret_val = Module1.ytv((global::Prs3d_Drawer*) _NativeInstance);
        GC.KeepAlive(this);
        return (GeomAbs_Shape) ret_val;
    }

    public unsafe void SetFaceBoundaryUpperContinuity(GeomAbs_Shape theMostAllowedEdgeClass)
    {
        *(int*) ((byte*) _NativeInstance + 212) = (int) theMostAllowedEdgeClass;
        GC.KeepAlive(this);
    }

    public unsafe void UnsetFaceBoundaryUpperContinuity()
    {
        *(int*) ((byte*) _NativeInstance + 212) = -1;
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool HasOwnDimensionAspect()
    {
        bool ret_val = !(*((int*) _NativeInstance + 55) is 0);
        GC.KeepAlive(this);
        return ret_val;
    }

    public unsafe void SetDimLengthModelUnits(TCollection_AsciiString theUnits)
    {
        // Passes the string's native pointer to Module1.apib. A null theUnits throws a
        // NullReferenceException when its NativeInstance is read.
        Module1.apib((global::Prs3d_Drawer*) _NativeInstance, theUnits.NativeInstance);
        GC.KeepAlive(this);
    }

    public unsafe void SetDimAngleModelUnits(TCollection_AsciiString theUnits)
    {
        Module1.apia((global::Prs3d_Drawer*) _NativeInstance, theUnits.NativeInstance);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool HasOwnDimLengthModelUnits()
    {
        // The own-flags for the dimension units sit at bytes 240 and 241 (model units) and at 260
        // and 261 (display units). Unlike the boolean pairs above, clearing them goes through
        // Module1 calls rather than direct writes.
        bool ret_val = *(byte*) ((byte*) _NativeInstance + 240) != 0;
        GC.KeepAlive(this);
        return ret_val;
    }

    public unsafe void UnsetOwnDimLengthModelUnits()
    {
        Module1.ytj((global::Prs3d_Drawer*) _NativeInstance);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool HasOwnDimAngleModelUnits()
    {
        bool ret_val = *(byte*) ((byte*) _NativeInstance + 241) != 0;
        GC.KeepAlive(this);
        return ret_val;
    }

    public unsafe void UnsetOwnDimAngleModelUnits()
    {
        Module1.yth((global::Prs3d_Drawer*) _NativeInstance);
        GC.KeepAlive(this);
    }

    public unsafe void SetDimLengthDisplayUnits(TCollection_AsciiString theUnits)
    {
        Module1.aphz((global::Prs3d_Drawer*) _NativeInstance, theUnits.NativeInstance);
        GC.KeepAlive(this);
    }

    public unsafe void SetDimAngleDisplayUnits(TCollection_AsciiString theUnits)
    {
        Module1.aphy((global::Prs3d_Drawer*) _NativeInstance, theUnits.NativeInstance);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool HasOwnDimLengthDisplayUnits()
    {
        bool ret_val = *(byte*) ((byte*) _NativeInstance + 260) != 0;
        GC.KeepAlive(this);
        return ret_val;
    }

    public unsafe void UnsetOwnDimLengthDisplayUnits()
    {
        Module1.ytd((global::Prs3d_Drawer*) _NativeInstance);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool HasOwnDimAngleDisplayUnits()
    {
        bool ret_val = *(byte*) ((byte*) _NativeInstance + 261) != 0;
        GC.KeepAlive(this);
        return ret_val;
    }

    public unsafe void UnsetOwnDimAngleDisplayUnits()
    {
        Module1.ytb((global::Prs3d_Drawer*) _NativeInstance);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool HasLink()
    {
        // Reads the 4-byte slot at int index 10 (byte 40). Any nonzero value means a link is
        // present.
        bool ret_val = !(*((int*) _NativeInstance + 10) is 0);
        GC.KeepAlive(this);
        return ret_val;
    }

    public unsafe void ClearLocalAttributes()
    {
        Module1.aphx((global::Prs3d_Drawer*) _NativeInstance);
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool SetShadingModel(Graphic3d_TypeOfShadingModel theModel)
    {
        // This overload passes false for theToOverrideDefaults and returns whatever Module1.aphv
        // reports.
        bool ret_val = Module1.aphv((global::Prs3d_Drawer*) _NativeInstance, (global::Graphic3d_TypeOfShadingModel) theModel, false);
        GC.KeepAlive(this);
        return ret_val;
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool SetShadingModel(Graphic3d_TypeOfShadingModel theModel, [MarshalAs(UnmanagedType.I1)] bool theToOverrideDefaults)
    {
        bool ret_val = Module1.aphv((global::Prs3d_Drawer*) _NativeInstance, (global::Graphic3d_TypeOfShadingModel) theModel, theToOverrideDefaults);
        GC.KeepAlive(this);
        return ret_val;
    }

    /// <summary>
    /// The HLR angle methods use the same byte 96 and the same Module1.ywq and Module1.ope calls as
    /// the deviation-angle methods. Setting or clearing one therefore changes the other.
    /// </summary>
    public unsafe void SetHLRAngle()
    {
        *(double*) ((byte*) _NativeInstance + 96) = -1;
        GC.KeepAlive(this);
    }

    public unsafe void SetHLRAngle(double theAngle)
    {
        Module1.ywq((global::Prs3d_Drawer*) _NativeInstance, theAngle);
        GC.KeepAlive(this);
    }

    public unsafe double HLRAngle()
    {
        double ret_val = Module1.ope((global::Prs3d_Drawer*) _NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }

    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe bool HasOwnHLRDeviationAngle()
    {
        bool ret_val = *(double*) ((byte*) _NativeInstance + 96) > 0;
        GC.KeepAlive(this);
        return ret_val;
    }

    public unsafe double PreviousHLRDeviationAngle()
    {
        // Unlike PreviousDeviationAngle, which reads byte 104 inline, this goes through
        // Module1.ysw.
        double ret_val = Module1.ysw((global::Prs3d_Drawer*) _NativeInstance);
        GC.KeepAlive(this);
        return ret_val;
    }

    /// <summary>
    /// Returns null for a null pointer. Otherwise it asks Module1.ajbs about the instance and the
    /// value from Module1.aphu. When that reports true, the pointer is handed to
    /// AIS_ColoredDrawer.CreateDowncasted so the more derived wrapper is built; in every other case
    /// a plain Prs3d_Drawer wrapper is returned.
    /// </summary>
    internal new static unsafe Prs3d_Drawer CreateDowncasted(global::Prs3d_Drawer* instance)
    {
        if (instance == null)
        {
            return null;
        }

        if (Module1.ajbs((global::Standard_Transient*) instance, Module1.aphu()) != false)
        {
            return AIS_ColoredDrawer.CreateDowncasted((global::AIS_ColoredDrawer*) instance);
        }

        return new Prs3d_Drawer(instance);
    }
}
