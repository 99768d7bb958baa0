using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using static global::Module1;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{

/// <summary>
/// Static helpers over the native orientation and shape-type functions. Enum values pass across by
/// plain casts, so the managed and native enums must keep identical numeric values.
/// </summary>
public sealed unsafe class TopAbs : NativeTopAbsBase
{
    /// <summary>
    /// Borrows the pointer: ownership is false, so disposing this wrapper never deletes the native
    /// object.
    /// </summary>
    public TopAbs(global::TopAbs* nativeInstance) : base(nativeInstance, false)
    {
    }

    /// <summary>
    /// Borrows the object: it is never deleted on disposal. Unsafe.AsPointer does not pin, so the
    /// reference must point at memory that cannot move, not at a field of a managed object.
    /// </summary>
    public TopAbs(ref global::TopAbs nativeInstance) : base((global::TopAbs*)Unsafe.AsPointer(ref nativeInstance), false)
    {
    }

    public new global::TopAbs* NativeInstance => _NativeInstance;
    #region Public Static
    /// <summary>
    /// Returns the composition of two orientations.
    /// The composition of the two orientations is used when a orientation
    /// depends on another.   Example  : An edge in a face.  In the context
    /// of an Iteration the edge in a wire builds a composed orientation from
    /// the current context and from the orientation of the edge. This
    /// composed orientation is then used as the context for the sub-shape
    /// iteration.
    /// </summary>
    /// <remarks> Result is
    /// <ul>
    /// <li> Or1            If Or2 is FORWARD
    /// <li> Reversed (Or1) If Or2 is REVERSED
    /// <li> INTERNAL       If Or2 is INTERNAL
    /// <li> EXTERNAL       If Or2 is EXTERNAL
    /// </ul>
    ///</remarks>
    public static TopAbs_Orientation Compose(TopAbs_Orientation Or1, TopAbs_Orientation Or2) => (TopAbs_Orientation)TopAbs_Compose((global::TopAbs_Orientation)Or1, (global::TopAbs_Orientation)Or2);
    /// <summary>
    /// Reverses the orientation; FORWARD <-> REVERSED and INTERNAL <-> EXTERNAL.
    /// </summary>
    public static TopAbs_Orientation Reverse(TopAbs_Orientation Or) => (TopAbs_Orientation)TopAbs_Reverse((global::TopAbs_Orientation)Or);
    /// <summary>
    /// Changes FORWARD into INTERNAL, INTERNAL into FORWARD, REVERSED into EXTERNAL, EXTERNAL into REVERSED.
    /// </summary>
    public static TopAbs_Orientation Complement(TopAbs_Orientation Or) => (TopAbs_Orientation)TopAbs_Complement((global::TopAbs_Orientation)Or);
    /// <summary>
    /// Converts a shape type enumeration into a string in the form : "COMPOUND",
    /// "COMPSOLID","SOLID","SHELL","FACE","WIRE","EDGE","VERTEX or "SHAPE".
    /// </summary>
    public static string ShapeTypeToString(TopAbs_ShapeEnum theType) => new string(TopAbs_ShapeTypeToString((global::TopAbs_ShapeEnum)theType));
    /// <summary>
    /// Converts a shape orientation enumeration into a string in the form :
    /// "FORWARD", "REVERSED", "INTERNAL" or "EXTERNAL".
    /// </summary>
    public static string ShapeOrientationToString(TopAbs_Orientation theOrientation) => new string(TopAbs_ShapeOrientationToString((global::TopAbs_Orientation)theOrientation));
    #endregion
}
}
namespace TELVIBEX.Occt
{
public unsafe partial class Adaptor3d_Curve : Standard_Transient
{
    protected Adaptor3d_Curve() { }

    internal Adaptor3d_Curve(global::Adaptor3d_Curve* nativeInstance) : base((global::Standard_Transient*)nativeInstance)
    {
    }

    internal Adaptor3d_Curve(ref global::Adaptor3d_Curve nativeInstance) : base((global::Standard_Transient*)Unsafe.AsPointer(ref nativeInstance))
    {
    }

    internal new global::Adaptor3d_Curve* NativeInstance => (global::Adaptor3d_Curve*)_NativeInstance;

    #region Public Static
    /// <summary>
    /// Picks the most specific wrapper. IsKind also matches subclasses, so the first matching test
    /// wins, and a type tested after one of its own base types would never be reached. Branches
    /// that forward to another CreateDowncasted let that class refine the type further.
    /// </summary>
    internal static Adaptor3d_Curve CreateDowncasted(global::Adaptor3d_Curve* instance)
    {
        // A null native pointer gives a null wrapper, not a wrapper around null.
        if (instance == null)
        {
            return null;
        }

        if (Standard_Transient_IsKind((global::Standard_Transient*)instance, Adaptor3d_CurveOnSurface_Type_()))
        {
            return new Adaptor3d_CurveOnSurface((global::Adaptor3d_CurveOnSurface*)instance);
        }

        if (Standard_Transient_IsKind((global::Standard_Transient*)instance, Adaptor3d_IsoCurve_Type_()))
        {
            return new Adaptor3d_IsoCurve((global::Adaptor3d_IsoCurve*)instance);
        }

        if (Standard_Transient_IsKind((global::Standard_Transient*)instance, GeomAdaptor_Curve_Type_()))
        {
            return GeomAdaptor_Curve.CreateDowncasted((global::GeomAdaptor_Curve*)instance);
        }

        if (Standard_Transient_IsKind((global::Standard_Transient*)instance, ProjLib_ProjectOnPlane_Type_()))
        {
            return ProjLib_ProjectOnPlane.CreateDowncasted((global::ProjLib_ProjectOnPlane*)instance);
        }

        if (Standard_Transient_IsKind((global::Standard_Transient*)instance, BRepAdaptor_Curve_Type_()))
        {
            return BRepAdaptor_Curve.CreateDowncasted((global::BRepAdaptor_Curve*)instance);
        }

        if (Standard_Transient_IsKind((global::Standard_Transient*)instance, BRepAdaptor_CompCurve_Type_()))
        {
            return BRepAdaptor_CompCurve.CreateDowncasted((global::BRepAdaptor_CompCurve*)instance);
        }

        // Falls back to the base wrapper when none of the listed kinds match.
        return new Adaptor3d_Curve(instance);
    }
    #endregion
}
}
namespace TELVIBEX.Occt
{
public unsafe class Adaptor3d_Surface : Standard_Transient
{
    protected Adaptor3d_Surface() { }

    public Adaptor3d_Surface(global::Adaptor3d_Surface* nativeInstance) : base((global::Standard_Transient*)nativeInstance)
    {
    }

    public Adaptor3d_Surface(ref global::Adaptor3d_Surface nativeInstance) : base((global::Standard_Transient*)Unsafe.AsPointer(ref nativeInstance))
    {
    }

    public new global::Adaptor3d_Surface* NativeInstance => (global::Adaptor3d_Surface*)_NativeInstance;

    #region Public Static
    /// <summary>
    /// Same first-match-wins downcast as for curves; unmatched kinds get the plain surface wrapper.
    /// </summary>
    public static Adaptor3d_Surface CreateDowncasted(global::Adaptor3d_Surface* instance)
    {
        if (instance == null)
        {
            return null;
        }

        if (Standard_Transient_IsKind((global::Standard_Transient*)instance, GeomAdaptor_Surface_Type_()))
        {
            return GeomAdaptor_Surface.CreateDowncasted((global::GeomAdaptor_Surface*)instance);
        }

        if (Standard_Transient_IsKind((global::Standard_Transient*)instance, BRepAdaptor_Surface_Type_()))
        {
            return BRepAdaptor_Surface.CreateDowncasted((global::BRepAdaptor_Surface*)instance);
        }

        return new Adaptor3d_Surface(instance);
    }
    #endregion
}
}
namespace TELVIBEX.Occt
{
public sealed unsafe partial class Adaptor3d_CurveOnSurface : Adaptor3d_Curve
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    public unsafe Adaptor3d_CurveOnSurface(global::Adaptor3d_CurveOnSurface* nativeInstance) : base((global::Adaptor3d_Curve*)nativeInstance)
    {
    }

    public new global::Adaptor3d_CurveOnSurface* NativeInstance => (global::Adaptor3d_CurveOnSurface*)_NativeInstance;

    #region Public Static
    public static Adaptor3d_CurveOnSurface CreateDowncasted(global::Adaptor3d_CurveOnSurface* instance)
    {
        return new Adaptor3d_CurveOnSurface(instance);
    }
    #endregion
}
}
namespace TELVIBEX.Occt
{
/// <summary>
/// Holds one native pointer and a flag saying whether this wrapper owns it. Only an owning wrapper
/// deletes the native object.
/// </summary>
public unsafe abstract class Adaptor3dHSurfaceToolBase : IDisposable
{
    protected global::Adaptor3d_HSurfaceTool* _NativeInstance;
    protected bool _DeleteOnFinalize;
    protected virtual void DeleteInstance()
    {
        if (_NativeInstance != null)
        {
            NativeDelete(_NativeInstance);
            _NativeInstance = null;
        }
    }

    /// <summary>
    /// The first two assignments are defaults that the parameters then overwrite. With
    /// deleteOnFinalize false, the caller keeps responsibility for the native object.
    /// </summary>
    public Adaptor3dHSurfaceToolBase(global::Adaptor3d_HSurfaceTool* instance, bool deleteOnFinalize)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    private void Destroy()
    {
        Finalizer();
    }

    /// <summary>
    /// Deletes only when owned, but always clears the pointer. A second Dispose is therefore a
    /// no-op, and IsDisposed turns true even for a borrowed pointer that was never freed.
    /// </summary>
    private void Finalizer()
    {
        if (!(this is null || _NativeInstance == null) && _DeleteOnFinalize)
        {
            DeleteInstance();
        }

        _NativeInstance = null;
    }

    public bool IsDisposed() => this is null || _NativeInstance == null;
    /// <summary>
    /// Equality means the same native address, not equal geometry. obj must be this wrapper's
    /// runtime type or a subclass of it.
    /// </summary>
    public override bool Equals(object obj) => (GetType().IsInstanceOfType(obj)) ? ((Adaptor3dHSurfaceToolBase)obj)._NativeInstance == _NativeInstance : false;
    /// <summary>
    /// On 64-bit the pointer is truncated to its low 32 bits. Equal pointers still give equal
    /// hashes, so this stays consistent with Equals.
    /// </summary>
    public override int GetHashCode() => (int)_NativeInstance;
    protected virtual void Dispose(bool disposing)
    {
        Finalizer();
    }

    public void Dispose()
    {
        Dispose(true);
        // KeepAlive keeps the wrapper reachable until Dispose has finished with the pointer.
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    ~Adaptor3dHSurfaceToolBase()
    {
        Dispose(false);
    }

    public enum InitMode
    {
        Uninitialized = 0,
    }

    /// <summary>
    /// Creates an empty wrapper with no native object. IsDisposed reports true until a pointer is
    /// assigned, and ownership defaults to true.
    /// </summary>
    public Adaptor3dHSurfaceToolBase(InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }
}

/// <summary>
/// Purpose: define all the parameters necessary
/// to set up a surface. When the surface is C1, C2,
/// Cn type, the description of this surface can be
/// direct and share between algorithm. This Tool
/// plays the same role as CurveTool in Geom2d.
/// </summary>

public sealed unsafe class Adaptor3d_HSurfaceTool : Adaptor3dHSurfaceToolBase
{
    public Adaptor3d_HSurfaceTool(global::Adaptor3d_HSurfaceTool* nativeInstance) : base(nativeInstance, false)
    {
    }

    public Adaptor3d_HSurfaceTool(ref global::Adaptor3d_HSurfaceTool nativeInstance) : base((global::Adaptor3d_HSurfaceTool*)Unsafe.AsPointer(ref nativeInstance), false)
    {
    }

    public global::Adaptor3d_HSurfaceTool* NativeInstance => _NativeInstance;
}
}
namespace TELVIBEX.Occt
{
public sealed unsafe class Adaptor3d_HVertex : Standard_Transient
{
    public Adaptor3d_HVertex(global::Adaptor3d_HVertex* nativeInstance) : base((global::Standard_Transient*)nativeInstance)
    {
    }

    public Adaptor3d_HVertex(ref global::Adaptor3d_HVertex nativeInstance) : base((global::Standard_Transient*)Unsafe.AsPointer(ref nativeInstance))
    {
    }

    public new global::Adaptor3d_HVertex* NativeInstance => (global::Adaptor3d_HVertex*)_NativeInstance;

    #region Public Static
    public static Adaptor3d_HVertex CreateDowncasted(global::Adaptor3d_HVertex* instance)
    {
        return new Adaptor3d_HVertex(instance);
    }
    #endregion
}
}
namespace TELVIBEX.Occt
{
/// <summary>
/// The isos are defined in the parametric space of the
/// surface. An iso on a surface is either an U or an V iso.
/// </summary>

public sealed unsafe partial class Adaptor3d_IsoCurve : Adaptor3d_Curve
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    public unsafe Adaptor3d_IsoCurve(global::Adaptor3d_IsoCurve* nativeInstance) : base((global::Adaptor3d_Curve*)nativeInstance)
    {
    }

    public new global::Adaptor3d_IsoCurve* NativeInstance => (global::Adaptor3d_IsoCurve*)_NativeInstance;

    /// <summary>
    /// Constructs an isoparametric curve of <me> using the
    /// specified values
    /// </summary>
    public void Load(GeomAbs_IsoType Iso, double Param, double WFirst, double WLast)
    {
        // KeepAlive keeps the wrapper, and whatever cleanup it has, from being collected while the
        // native call is still using the pointer.
        Adaptor3d_IsoCurve_Load((global::Adaptor3d_IsoCurve*)_NativeInstance, (global::GeomAbs_IsoType)Iso, Param, WFirst, WLast);
        GC.KeepAlive(this);
    }

    public void Load(GeomAbs_IsoType Iso, double Param)
    {
        Adaptor3d_IsoCurve_Load((global::Adaptor3d_IsoCurve*)_NativeInstance, (global::GeomAbs_IsoType)Iso, Param);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Returns the type of isoparametric curve (UIso or VIso).
    /// </summary>
    public GeomAbs_IsoType Iso()
    {
        // Reads the field straight from native memory at a fixed byte offset instead of calling
        // into native code. This depends on the native object layout staying exactly as compiled.
        var __ret = *(int*)((byte*)_NativeInstance + 12);
        GC.KeepAlive(this);
        return (GeomAbs_IsoType)__ret;
    }

    public double Parameter()
    {
        // Direct field read at a fixed byte offset. It is only valid while the native layout
        // matches.
        var __ret = *(double*)((byte*)_NativeInstance + 32);
        GC.KeepAlive(this);
        return __ret;
    }

    #region Public Static
    public static Adaptor3d_IsoCurve CreateDowncasted(global::Adaptor3d_IsoCurve* instance)
    {
        return new Adaptor3d_IsoCurve(instance);
    }
    #endregion
}
}
namespace TELVIBEX.Occt
{
/// <summary>
/// Interface class; performs the connexity links
/// between elements of Topology and builds the whole "map" of an entry Shape.
/// The links are stored into the Tool.
/// </summary>

public sealed unsafe class Adaptor3d_TopolTool : Standard_Transient
{
    public Adaptor3d_TopolTool(global::Adaptor3d_TopolTool* nativeInstance) : base((global::Standard_Transient*)nativeInstance)
    {
    }

    public Adaptor3d_TopolTool(ref global::Adaptor3d_TopolTool nativeInstance) : base((global::Standard_Transient*)Unsafe.AsPointer(ref nativeInstance))
    {
    }

    public new global::Adaptor3d_TopolTool* NativeInstance => (global::Adaptor3d_TopolTool*)_NativeInstance;

    #region Public Methods
    public void UParameters(TColStd_Array1OfReal theArray)
    {
        // A null theArray throws NullReferenceException here, before any native call.
        Adaptor3d_TopolTool_UParameters((global::Adaptor3d_TopolTool*)_NativeInstance, theArray.NativeInstance);
        GC.KeepAlive(this);
    }

    public void VParameters(TColStd_Array1OfReal theArray)
    {
        Adaptor3d_TopolTool_VParameters((global::Adaptor3d_TopolTool*)_NativeInstance, theArray.NativeInstance);
        GC.KeepAlive(this);
    }
    #endregion
    #region Public Static
    public static Adaptor3d_TopolTool CreateDowncasted(global::Adaptor3d_TopolTool* instance)
    {
        return new Adaptor3d_TopolTool(instance);
    }
    #endregion
}
}
namespace TELVIBEX.Occt
{
public unsafe class Adaptor2d_Curve2d : Standard_Transient
{
    protected Adaptor2d_Curve2d() { }

    public Adaptor2d_Curve2d(global::Adaptor2d_Curve2d* nativeInstance) : base((global::Standard_Transient*)nativeInstance)
    {
    }

    public Adaptor2d_Curve2d(ref global::Adaptor2d_Curve2d nativeInstance) : base((global::Standard_Transient*)Unsafe.AsPointer(ref nativeInstance))
    {
    }

    public new global::Adaptor2d_Curve2d* NativeInstance => (global::Adaptor2d_Curve2d*)_NativeInstance;

    #region Public Static
    public static Adaptor2d_Curve2d CreateDowncasted(global::Adaptor2d_Curve2d* instance)
    {
        if (instance == null)
        {
            return null;
        }

        // First match wins, as in the 3D curve downcast; the last three kinds refine further
        // through their own CreateDowncasted.
        if (Standard_Transient_IsKind((global::Standard_Transient*)instance, Adaptor2d_Line2d_Type_()))
        {
            return new Adaptor2d_Line2d((global::Adaptor2d_Line2d*)instance);
        }

        if (Standard_Transient_IsKind((global::Standard_Transient*)instance, Adaptor2d_OffsetCurve_Type_()))
        {
            return new Adaptor2d_OffsetCurve((global::Adaptor2d_OffsetCurve*)instance);
        }

        if (Standard_Transient_IsKind((global::Standard_Transient*)instance, Geom2dAdaptor_Curve_Type_()))
        {
            return Geom2dAdaptor_Curve.CreateDowncasted((global::Geom2dAdaptor_Curve*)instance);
        }

        if (Standard_Transient_IsKind((global::Standard_Transient*)instance, ProjLib_ProjectedCurve_Type_()))
        {
            return ProjLib_ProjectedCurve.CreateDowncasted((global::ProjLib_ProjectedCurve*)instance);
        }

        if (Standard_Transient_IsKind((global::Standard_Transient*)instance, ProjLib_CompProjectedCurve_Type_()))
        {
            return ProjLib_CompProjectedCurve.CreateDowncasted((global::ProjLib_CompProjectedCurve*)instance);
        }

        return new Adaptor2d_Curve2d(instance);
    }
    #endregion
}

/// <summary>
/// This class allows to deal with all the curves as
/// with 2d line interface. For every curve type a particular
/// algorithm will be stored inside the line.
/// The class Line provides the basic functionalities of
/// 2d lines.
/// </summary>

public sealed unsafe partial class Adaptor2d_Line2d : Adaptor2d_Curve2d
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    public unsafe Adaptor2d_Line2d(global::Adaptor2d_Line2d* nativeInstance) : base((global::Adaptor2d_Curve2d*)nativeInstance)
    {
    }

    public new global::Adaptor2d_Line2d* NativeInstance => (global::Adaptor2d_Line2d*)_NativeInstance;

    #region Public Methods
    /// <summary>
    /// The line is parameterized from <UFirst>
    /// to <ULast>.
    /// </summary>
    public void Load(gp_Lin2d L, double UFirst, double ULast)
    {
        // L must be non-null; its native pointer is passed as is.
        Adaptor2d_Line2d_Load((global::Adaptor2d_Line2d*)_NativeInstance, L.NativeInstance, UFirst, ULast);
        GC.KeepAlive(this);
    }

    public void Load(gp_Lin2d L)
    {
        Adaptor2d_Line2d_Load((global::Adaptor2d_Line2d*)_NativeInstance, L.NativeInstance);
        GC.KeepAlive(this);
    }
    #endregion
    #region Public Static
    public static Adaptor2d_Line2d CreateDowncasted(global::Adaptor2d_Line2d* instance)
    {
        return new Adaptor2d_Line2d(instance);
    }
    #endregion
}

/// <summary>
/// Interface class OffsetCurve from Adaptor.
/// this class takes pcurve stuff to
/// trim the basis OffsetCurve from Geom2d in the range of
/// the pcurve..
/// </summary>

public sealed unsafe partial class Adaptor2d_OffsetCurve : Adaptor2d_Curve2d
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    public unsafe Adaptor2d_OffsetCurve(global::Adaptor2d_OffsetCurve* nativeInstance) : base((global::Adaptor2d_Curve2d*)nativeInstance)
    {
    }

    public new global::Adaptor2d_OffsetCurve* NativeInstance => (global::Adaptor2d_OffsetCurve*)_NativeInstance;

    public void Load(double Offset, double WFirst, double WLast)
    {
        Adaptor2d_OffsetCurve_Load((global::Adaptor2d_OffsetCurve*)_NativeInstance, Offset, WFirst, WLast);
        GC.KeepAlive(this);
    }

    public void Load(double Offset)
    {
        Adaptor2d_OffsetCurve_Load((global::Adaptor2d_OffsetCurve*)_NativeInstance, Offset);
        GC.KeepAlive(this);
    }

    public double Offset()
    {
        // Direct field read at a fixed byte offset. It is valid only for this native layout.
        var __ret = *(double*)((byte*)_NativeInstance + 16);
        GC.KeepAlive(this);
        return __ret;
    }

    #region Public Static
    public static Adaptor2d_OffsetCurve CreateDowncasted(global::Adaptor2d_OffsetCurve* instance)
    {
        return new Adaptor2d_OffsetCurve(instance);
    }
    #endregion
}
}
namespace TELVIBEX.Occt
{
/// <summary>
/// Same ownership pattern as the surface tool base: the flag decides whether disposal deletes the
/// native object.
/// </summary>
public unsafe abstract class Geom2dAdaptorBase : IDisposable
{
    protected global::Geom2dAdaptor* _NativeInstance;
    protected bool _DeleteOnFinalize;
    protected virtual void DeleteInstance()
    {
        if (_NativeInstance != null)
        {
            NativeDelete(_NativeInstance);
            _NativeInstance = null;
        }
    }

    public Geom2dAdaptorBase(global::Geom2dAdaptor* instance, bool deleteOnFinalize)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    private void Destroy()
    {
        Finalizer();
    }

    private void Finalizer()
    {
        if (!(this is null || _NativeInstance == null) && _DeleteOnFinalize)
        {
            DeleteInstance();
        }

        _NativeInstance = null;
    }

    public bool IsDisposed() => this is null || _NativeInstance == null;
    public override bool Equals(object obj) => (GetType().IsInstanceOfType(obj)) ? ((Geom2dAdaptorBase)obj)._NativeInstance == _NativeInstance : false;
    /// <summary>
    /// Truncates the address on 64-bit; this still agrees with the address-based Equals.
    /// </summary>
    public override int GetHashCode() => (int)_NativeInstance;
    protected virtual void Dispose(bool disposing)
    {
        Finalizer();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    ~Geom2dAdaptorBase()
    {
        Dispose(false);
    }

    public enum InitMode
    {
        Uninitialized = 0,
    }

    public Geom2dAdaptorBase(InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }
}

/// <summary>
/// Tool to set up curve. Curves are define with set a parameter on the
/// basis curve.  T = f (w).
/// </summary>

public sealed unsafe class Geom2dAdaptor : Geom2dAdaptorBase
{
    public Geom2dAdaptor(global::Geom2dAdaptor* nativeInstance) : base(nativeInstance, false)
    {
    }

    public Geom2dAdaptor(ref global::Geom2dAdaptor nativeInstance) : base((global::Geom2dAdaptor*)Unsafe.AsPointer(ref nativeInstance), false)
    {
    }

    public global::Geom2dAdaptor* NativeInstance => _NativeInstance;
}
}
namespace TELVIBEX.Occt
{
public unsafe partial class Geom2dAdaptor_Curve : Adaptor2d_Curve2d
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    public unsafe Geom2dAdaptor_Curve(global::Geom2dAdaptor_Curve* nativeInstance) : base((global::Adaptor2d_Curve2d*)nativeInstance)
    {
    }

    public new global::Geom2dAdaptor_Curve* NativeInstance => (global::Geom2dAdaptor_Curve*)_NativeInstance;

    #region Public Methods
    public void Reset()
    {
        Geom2dAdaptor_Curve_Reset((global::Geom2dAdaptor_Curve*)_NativeInstance);
        GC.KeepAlive(this);
    }
    #endregion
    #region Public Static
    public static Geom2dAdaptor_Curve CreateDowncasted(global::Geom2dAdaptor_Curve* instance)
    {
        if (instance == null)
        {
            return null;
        }

        // A BRepAdaptor_Curve2d is a Geom2dAdaptor_Curve kind, so it is tested first to get the
        // more specific wrapper.
        if (Standard_Transient_IsKind((global::Standard_Transient*)instance, BRepAdaptor_Curve2d_Type_()))
        {
            return BRepAdaptor_Curve2d.CreateDowncasted((global::BRepAdaptor_Curve2d*)instance);
        }

        return new Geom2dAdaptor_Curve(instance);
    }
    #endregion
}
}
namespace TELVIBEX.Occt
{
public unsafe abstract partial class Array1OfCurveBase : IDisposable
{
    protected NativeArray1OfCurve* _NativeInstance;
    protected bool _DeleteOnFinalize;
    public Array1OfCurveBase(NativeArray1OfCurve* instance, bool deleteOnFinalize)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    private void Destroy()
    {
        Finalizer();
    }

    /// <summary>
    /// Deletes only when owned, then always clears the pointer, so repeated disposal does nothing.
    /// </summary>
    private void Finalizer()
    {
        if (!(this is null || _NativeInstance == null) && _DeleteOnFinalize)
        {
            DeleteInstance();
        }

        _NativeInstance = null;
    }

    public bool IsDisposed() => this is null || _NativeInstance == null;
    public override bool Equals(object obj) => (GetType().IsInstanceOfType(obj)) ? ((Array1OfCurveBase)obj)._NativeInstance == _NativeInstance : false;
    public override int GetHashCode() => (int)_NativeInstance;
    protected virtual void Dispose(bool disposing)
    {
        Finalizer();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    ~Array1OfCurveBase()
    {
        Dispose(false);
    }

    public enum InitMode
    {
        Uninitialized = 0,
    }

    public Array1OfCurveBase(InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }
}
}
namespace TELVIBEX.Occt
{
public unsafe abstract partial class NativeHandleBase12 : IDisposable
{
    /// <summary>
    /// Same ownership and disposal pattern as the curve array base, over a different native type.
    /// </summary>
    protected NativeCurveArray* _NativeInstance;
    protected bool _DeleteOnFinalize;
    public NativeHandleBase12(NativeCurveArray* instance, bool deleteOnFinalize)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    private void Destroy()
    {
        Finalizer();
    }

    private void Finalizer()
    {
        if (!(this is null || _NativeInstance == null) && _DeleteOnFinalize)
        {
            DeleteInstance();
        }

        _NativeInstance = null;
    }

    public bool IsDisposed() => this is null || _NativeInstance == null;
    public override bool Equals(object obj) => (GetType().IsInstanceOfType(obj)) ? ((NativeHandleBase12)obj)._NativeInstance == _NativeInstance : false;
    public override int GetHashCode() => (int)_NativeInstance;
    protected virtual void Dispose(bool disposing)
    {
        Finalizer();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    ~NativeHandleBase12()
    {
        Dispose(false);
    }

    protected enum InitMode
    {
        Uninitialized = 0,
    }
}
}
namespace TELVIBEX.Occt
{
/// <summary>
/// NCollection_Array1 for BRepAdaptor_Curve object.
/// </summary>

public sealed unsafe partial class BRepAdaptor_Array1OfCurve : Array1OfCurveBase, IBRepAdaptorCurveList
{
    /// <summary>
    /// Item theIndex (from the lower bound), read through the native accessor, which returns a copy
    /// the wrapper owns.
    /// </summary>
    public unsafe BRepAdaptor_Curve Value(int theIndex)
    {
        global::BRepAdaptor_Curve* __ret = Module1.BRepAdaptor_Array1OfCurve_Value(_NativeInstance, theIndex);
        GC.KeepAlive(this);
        return __ret == null ? null : new BRepAdaptor_Curve(__ret);
    }

    /// <summary>
    /// Wraps a native fixed-bounds array of curves. The layout read below keeps the lower bound at
    /// offset 4, the length at offset 8 and a flag byte at offset 16; the upper bound is derived,
    /// not stored.
    /// </summary>
    public BRepAdaptor_Array1OfCurve(NativeArray1OfCurve* nativeInstance) : base(nativeInstance, false)
    {
    }

    public BRepAdaptor_Array1OfCurve(ref NativeArray1OfCurve nativeInstance) : base((NativeArray1OfCurve*)Unsafe.AsPointer(ref nativeInstance), false)
    {
    }

    public NativeArray1OfCurve* NativeInstance => _NativeInstance;

    #region Public Methods
    public void Init(BRepAdaptor_Curve theValue)
    {
        BRepAdaptor_Array1OfCurve_Init(_NativeInstance, theValue.NativeInstance);
        GC.KeepAlive(this);
    }

    public int Size()
    {
        // Size and Length read the same stored length field.
        var __ret = *(int*)((byte*)_NativeInstance + 8);
        GC.KeepAlive(this);
        return __ret;
    }

    public int Length()
    {
        var __ret = *(int*)((byte*)_NativeInstance + 8);
        GC.KeepAlive(this);
        return __ret;
    }

    public bool IsEmpty()
    {
        // Empty means a stored length of zero, whatever the lower bound is.
        var __ret = *(int*)((byte*)_NativeInstance + 8) == 0;
        GC.KeepAlive(this);
        return __ret;
    }

    public int Lower()
    {
        var __ret = *(int*)((byte*)_NativeInstance + 4);
        GC.KeepAlive(this);
        return __ret;
    }

    public int Upper()
    {
        // Upper = lower + length - 1. Lower 1 with length 5 gives 5; lower 1 with length 0 gives
        // 0, one below the lower bound.
        var __ret = *(int*)((byte*)_NativeInstance + 4) + *(int*)((byte*)_NativeInstance + 8) - 1;
        GC.KeepAlive(this);
        return __ret;
    }

    public void SetValue(int theIndex, BRepAdaptor_Curve theItem)
    {
        BRepAdaptor_Array1OfCurve_SetValue(_NativeInstance, theIndex, theItem.NativeInstance);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Moves only the lower bound; the length is kept, so the upper bound moves by the same amount.
    /// Lower 1 to 3 with length 5 moves the upper bound from 5 to 7.
    /// </summary>
    public void UpdateLowerBound(int theLower)
    {
        *(int*)((byte*)_NativeInstance + 4) = theLower;
        GC.KeepAlive(this);
    }

    public void UpdateUpperBound(int theUpper)
    {
        *(int*)((byte*)_NativeInstance + 4) = theUpper - *(int*)((byte*)_NativeInstance + 8) + 1;
        GC.KeepAlive(this);
    }

    public void Resize(int theLower, int theUpper, bool theToCopyData)
    {
        BRepAdaptor_Array1OfCurve_Resize(_NativeInstance, theLower, theUpper, theToCopyData);
        GC.KeepAlive(this);
    }

    public bool IsDeletable()
    {
        // Any nonzero byte at offset 16 counts as true.
        var __ret = *((byte*)_NativeInstance + 16) != 0;
        GC.KeepAlive(this);
        return __ret;
    }

    /// <summary>
    /// Returns iterator pointing to the first item.
    /// </summary>
    public IEnumerator<BRepAdaptor_Curve> GetEnumerator()
    {
        // Bounds are taken once when the enumerator is made. Later bound updates or a Resize do
        // not affect an enumerator already handed out.
        var low = *(int*)((byte*)_NativeInstance + 4);
        GC.KeepAlive(this);
        return new CurveEnumerator(this, low, Upper());
    }

    /// <summary>
    /// Returns iterator pointing to the first item.
    /// </summary>
    public System.Collections.IEnumerator GetEnumerator2()
    {
        var low = *(int*)((byte*)_NativeInstance + 4);
        GC.KeepAlive(this);
        return new CurveEnumerator(this, low, Upper());
    }

    /// <summary>
    /// The non-generic interface routes through GetEnumerator2, so foreach over either interface
    /// uses the same bounds.
    /// </summary>
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return GetEnumerator2();
    }
    #endregion
}
}
namespace TELVIBEX.Occt
{
/// <summary>
/// Curve from the 3D topology,  which gets access to
/// points of C3D. Warning:  inside some takes the 2d
/// points of a pcurve or implicitly a projection of C3D.
/// </summary>

public sealed unsafe partial class BRepAdaptor_Curve : Adaptor3d_Curve
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    internal unsafe BRepAdaptor_Curve(global::BRepAdaptor_Curve* nativeInstance) : base((global::Adaptor3d_Curve*)nativeInstance)
    {
    }

    internal new global::BRepAdaptor_Curve* NativeInstance => (global::BRepAdaptor_Curve*)_NativeInstance;

    /// <summary>
    /// Clears the aCurve fields; useful if the curve has been deleted.
    /// </summary>
    public void Reset()
    {
        BRepAdaptor_Curve_Reset((global::BRepAdaptor_Curve*)_NativeInstance);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Sets the  orientation,  curve  and pcurve.
    /// </summary>
    public void Initialize(TopoDS_Edge E, TopoDS_Face F)
    {
        // E and F must be non-null; a null argument throws before the native call.
        BRepAdaptor_Curve_Initialize((global::BRepAdaptor_Curve*)_NativeInstance, E.NativeInstance, F.NativeInstance);
        GC.KeepAlive(this);
    }

    public void Initialize(TopoDS_Edge E)
    {
        BRepAdaptor_Curve_Initialize((global::BRepAdaptor_Curve*)_NativeInstance, E.NativeInstance);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Returns true if  there  is  a  3D curve,  otherwise
    /// returns false.
    /// </summary>
    public bool Is3DCurve()
    {
        var __ret = BRepAdaptor_Curve_Is3DCurve((global::BRepAdaptor_Curve*)_NativeInstance);
        GC.KeepAlive(this);
        return __ret;
    }

    /// <summary>
    /// Returns true if  there is a curve on surface,  otherwise
    /// returns false.
    /// </summary>
    public bool IsCurveOnSurface()
    {
        var __ret = BRepAdaptor_Curve_IsCurveOnSurface((global::BRepAdaptor_Curve*)_NativeInstance);
        GC.KeepAlive(this);
        return __ret;
    }

    /// <summary>
    /// Returns the function Tolerance.
    /// </summary>
    public double Tolerance()
    {
        var __ret = BRepAdaptor_Curve_Tolerance((global::BRepAdaptor_Curve*)_NativeInstance);
        GC.KeepAlive(this);
        return __ret;
    }

    #region Public Static
    /// <summary>
    /// No subclasses are tested, so this always wraps as BRepAdaptor_Curve. A null pointer gives a
    /// wrapper around null rather than null.
    /// </summary>
    internal static BRepAdaptor_Curve CreateDowncasted(global::BRepAdaptor_Curve* instance)
    {
        return new BRepAdaptor_Curve(instance);
    }
    #endregion
}
}
