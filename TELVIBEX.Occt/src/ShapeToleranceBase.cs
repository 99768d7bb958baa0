using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// ReSharper disable InconsistentNaming
#nullable enable annotations
#pragma warning disable CS8618, CS8625
namespace TELVIBEX.Occt
{
	/// <summary>Intended for internal use only. Provides a basis for classes with managed resources requiring IDisposable.</summary>
	public abstract class ShapeToleranceBase : IDisposable
	{        
	    /// <summary>
	    /// Null means no native object is attached, whether never set, released, or created as a
	    /// stub. Every member below passes this pointer straight to native code without a null
	    /// check.
	    /// </summary>
	    protected unsafe global::ShapeAnalysis_ShapeTolerance* _NativeInstance;
	    
	    /// <summary>
	    /// True only when this wrapper owns the native object and must delete it on release. The
	    /// ref-based constructor of the derived class passes false, so a borrowed object is only
	    /// forgotten.
	    /// </summary>
	    protected bool _DeleteOnFinalize;
	                
	    /// <summary>
	    /// Frees the underlying native instance
	    /// </summary>
	    protected virtual unsafe void DeleteInstance()
	    {
		// The field is copied first so that the native call and the reset below act on the same
		// pointer value.
		global::ShapeAnalysis_ShapeTolerance* instance = _NativeInstance;
	        if (instance != null)
	        {
		global::ShapeAnalysis_ShapeTolerance* toDelete = instance;
	            
		Module1.aiop
	                ((void*)toDelete);
	            // Clearing the field makes a second DeleteInstance call find null and do nothing,
	            // so the object is never handed to Module1.aiop twice.
	            _NativeInstance = null;
	        }
	    }

	    /// <summary>
	    /// Internal constructor for constructing managed counterparts of native objects
	    /// </summary>
	    /// <param name="instance">Instance</param>
	    /// <param name="deleteOnFinalize">Whether the instance will dispose of the underlying memory during finalisation</param>
	    public unsafe ShapeToleranceBase(global::ShapeAnalysis_ShapeTolerance* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
	    {
		// The defaults are overwritten at once, so the final state comes entirely from the two
		// arguments.
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	        _NativeInstance = instance;
	        _DeleteOnFinalize = deleteOnFinalize;
	    }

	    /// <summary>
	    /// Initialisation mode for a stub object
	    /// </summary>
	    /// <value>Specifies how to initialise a stub object</value>
	    /// <category>Constants</category>
	    public enum InitMode : int
	    {
	        /// <value>Default value for an integer. The object will be uninitialised</value>
	        Uninitialized = 0
	    }

	    /// <summary>
	    /// Creates a stub object that canholda reference to an unmanaged object
	    /// </summary>
	    /// <param name="init">Initialisation mode for the stub object</param>
	    public unsafe ShapeToleranceBase(ShapeToleranceBase.InitMode init)
	    {
		// A stub holds no native object, so IsDisposed reports true until a pointer is attached.
		// Because the flag defaults to true, an attached pointer would be deleted on release
		// unless the flag is also changed.
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	    }

	    private void FinalizeNative()
	    {
	        ReleaseNative();
	    }

	    /// <summary>
	    /// Deletes the native instance if it is still held and owned, then forgets it.
	    /// </summary>
	    private unsafe void ReleaseNative()
	    {
	        // The null check makes release idempotent: Dispose may run any number of times.
	        if (_NativeInstance != null)
	        {
	            if (_DeleteOnFinalize)
	            {
	                DeleteInstance();
	            }
	            // A borrowed pointer (flag false) is dropped here without deletion, so the native
	            // owner keeps responsibility for it.
	            _NativeInstance = null;
	        }
	    }

	    /// <summary>
	    /// Shorthand method for checking whether a C++ class has been freed, whether
	    /// deliberately or through the garbage collector.
	    /// </summary>
	    /// <returns>True if the C++ destructor has been called, otherwise false.</returns>
	    [return: MarshalAs(UnmanagedType.U1)]
	    public unsafe bool IsDisposed()
	    {
		int result;
	        // Reports true for a stub, after Dispose, and for any wrapper built around a null
	        // pointer.
	        if (this != null && _NativeInstance != null)
		{
		    result = 0;
		}
		else
		{
		    result = 1;
		}
	        return result != 0;
	    }

	    /// <summary>
	    /// Compares one instance of a stub object to another.
	    /// </summary>
	    /// <param name="obj">Other instance</param>
	    /// <returns>
	    /// True if both instances are valid and refer to the same memory address,
	    /// otherwise false.
	    /// </returns>
	    [return: MarshalAs(UnmanagedType.U1)]
	    public override unsafe bool Equals(object obj)
	    {
	        // obj must be an instance of this object's runtime type, or a subtype of it; null and
	        // unrelated types give false. Equality is pointer identity, so two released wrappers,
	        // both holding null, compare equal.
	        if (GetType().IsInstanceOfType(obj)) 
	        {
	            GC.KeepAlive(this);
	            return _NativeInstance == ((ShapeToleranceBase)obj)._NativeInstance;
	        }
	        return false;
	    }

	    /// <summary>
	    /// Method for computing the hash code of a stub object, used when storing
	    /// it in hash collections.
	    /// </summary>
	    /// <returns>Hash code</returns>
	    public override unsafe int GetHashCode()
	    {
	        // The unchecked cast keeps only the low 32 bits on a 64-bit process, so 0x1_0000_0010
	        // and 0x2_0000_0010 both hash to 0x10. After Dispose the hash becomes 0, so a wrapper
	        // stored in a hash set must not be disposed while it is stored there.
	        return unchecked((int)(_NativeInstance));
	    }

	    /// <summary>
	    /// Internal method for destroying all resources associated with an
	    /// object.
	    /// </summary>
	    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	    {
	        // public dispose method calls Dispose(true), and passes true, so cleanup of managed resources is done here
	        if (disposing)
	        {
	            // Both paths release only native memory, so disposing explicitly and cleaning up
	            // without disposing end in the same state.
	            ReleaseNative();
	        }
	        else
	        {
	            ReleaseNative();
	        }
	    }

	    /// <summary>
	    /// Method for destroying all resources associated with an object.
	    /// </summary>
	    public void Dispose()
	    {
	        Dispose(true);
	        // Release has already happened, so finalization is suppressed to avoid a second pass
	        // over the same object.
	        GC.SuppressFinalize(this);
	        // Keeps the wrapper reachable until the release above has finished.
	        GC.KeepAlive(this);
	    }
	    ~ShapeToleranceBase()
	    {
	        Dispose(false);
	    }
	}

	/// <summary>
	/// General tolerance manager.
	/// </summary>
	public sealed class ShapeAnalysis_ShapeTolerance : ShapeToleranceBase
	{
	    /// <summary>
	    /// Borrows the object at the given reference without taking ownership. That storage must
	    /// stay at the same address and outlive this wrapper.
	    /// </summary>
	    public unsafe ShapeAnalysis_ShapeTolerance(ref global::ShapeAnalysis_ShapeTolerance nativeInstance) : base((global::ShapeAnalysis_ShapeTolerance*)Unsafe.AsPointer(ref nativeInstance), false)
	    {
	    }
	    
	    /// <summary>
	    /// Takes ownership: the native object is deleted when this wrapper is disposed.
	    /// </summary>
	    public unsafe ShapeAnalysis_ShapeTolerance(global::ShapeAnalysis_ShapeTolerance* nativeInstance) : base(nativeInstance, true)
	    {       
	    }
	    
	    public unsafe global::ShapeAnalysis_ShapeTolerance* NativeInstance { get { return _NativeInstance; } }

	    public unsafe double Tolerance(TELVIBEX.Occt.TopoDS_Shape shape, int mode)
	    {
	        // The single-shape overload uses TopAbs_SHAPE as the sub-shape type; mode is passed
	        // unchanged.
	        double ret = Module1.apyy(_NativeInstance, shape.NativeInstance, mode, global::TopAbs_ShapeEnum.TopAbs_SHAPE);
			// Keeps the wrapper alive until the native call returns, so its native object cannot
			// be released in the middle of the call. The same pattern follows every native call
			// below.
			GC.KeepAlive(this);
			return ret;
	    }
	    
	    public unsafe double Tolerance(TELVIBEX.Occt.TopoDS_Shape shape, int mode, TELVIBEX.Occt.TopAbs_ShapeEnum type)
	    {
	        double ret = Module1.apyy(_NativeInstance, shape.NativeInstance, mode, (global::TopAbs_ShapeEnum)type);
			GC.KeepAlive(this);
			return ret;
	    }
    
	    /// <summary>
	    /// Resets the accumulated state that AddTolerance adds to and GlobalTolerance reads. Call
	    /// it before a new accumulation, or earlier shapes are still counted.
	    /// </summary>
	    public unsafe void InitTolerance()
	    {
	        Module1.apyv(_NativeInstance);
			GC.KeepAlive(this);
	    }
	    
	    public unsafe void AddTolerance(TELVIBEX.Occt.TopoDS_Shape shape)
	    {
	        Module1.apyu(_NativeInstance, shape.NativeInstance, global::TopAbs_ShapeEnum.TopAbs_SHAPE);
			GC.KeepAlive(this);
	    }
	    
	    public unsafe void AddTolerance(TELVIBEX.Occt.TopoDS_Shape shape, TELVIBEX.Occt.TopAbs_ShapeEnum type)
	    {
	        Module1.apyu(_NativeInstance, shape.NativeInstance, (global::TopAbs_ShapeEnum)type);
			GC.KeepAlive(this);
	    }
	    
	    public unsafe double GlobalTolerance(int mode)
	    {
	        double ret = Module1.apyt(_NativeInstance, mode);
			GC.KeepAlive(this);
			return ret;
	    }
	}

	/// <summary>Intended for internal use only. Provides a basis for classes with managed resources requiring IDisposable.</summary>
	public abstract class ShellBase : IDisposable
	{        
	    protected unsafe global::ShapeAnalysis_Shell* _NativeInstance;
	    
	    protected bool _DeleteOnFinalize;
	                
	    /// <summary>
	    /// Frees the underlying native instance
	    /// </summary>
	    protected virtual unsafe void DeleteInstance()
	    {
		global::ShapeAnalysis_Shell* instance = _NativeInstance;
	        if (instance != null)
	        {
		// The pointer is copied into a local before Module1.aahc runs, and the field is cleared
		// only after that call.
		global::ShapeAnalysis_Shell* par_instance = instance;
	            
		{
	            Module1.aahc
	                (par_instance, 1u);
		}
	            _NativeInstance = null;
	        }
	    }

	    /// <summary>
	    /// Internal constructor for constructing managed counterparts of native objects
	    /// </summary>
	    /// <param name="instance">Instance</param>
	    /// <param name="deleteOnFinalize">Whether the instance will dispose of the underlying memory during finalisation</param>
	    public unsafe ShellBase(global::ShapeAnalysis_Shell* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
	    {
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	        _NativeInstance = instance;
	        _DeleteOnFinalize = deleteOnFinalize;
	    }

	    /// <summary>
	    /// Initialisation mode for a stub object
	    /// </summary>
	    /// <value>Specifies how to initialise a stub object</value>
	    /// <category>Constants</category>
	    public enum InitMode : int
	    {
	        /// <value>Default value for an integer. The object will be uninitialised</value>
	        Uninitialized = 0
	    }

	    /// <summary>
	    /// Creates a stub object that canholda reference to an unmanaged object
	    /// </summary>
	    /// <param name="init">Initialisation mode for the stub object</param>
	    public unsafe ShellBase(ShellBase.InitMode init)
	    {
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	    }

	    private void FinalizeNative()
	    {
	        ReleaseNative();
	    }

	    /// <summary>
	    /// Deletes the native instance if it is still held and owned, then forgets it.
	    /// </summary>
	    private unsafe void ReleaseNative()
	    {
	        if (_NativeInstance != null)
	        {
	            if (_DeleteOnFinalize)
	            {
	                DeleteInstance();
	            }
	            _NativeInstance = null;
	        }
	    }

	    /// <summary>
	    /// Shorthand method for checking whether a C++ class has been freed, whether
	    /// deliberately or through the garbage collector.
	    /// </summary>
	    /// <returns>True if the C++ destructor has been called, otherwise false.</returns>
	    [return: MarshalAs(UnmanagedType.U1)]
	    public unsafe bool IsDisposed()
	    {
		int result;
	        if (this != null && _NativeInstance != null)
		{
		    result = 0;
		}
		else
		{
		    result = 1;
		}
	        return result != 0;
	    }

	    /// <summary>
	    /// Compares one instance of a stub object to another.
	    /// </summary>
	    /// <param name="obj">Other instance</param>
	    /// <returns>
	    /// True if both instances are valid and refer to the same memory address,
	    /// otherwise false.
	    /// </returns>
	    [return: MarshalAs(UnmanagedType.U1)]
	    public override unsafe bool Equals(object obj)
	    {
	        if (GetType().IsInstanceOfType(obj)) 
	        {
	            GC.KeepAlive(this);
	            return _NativeInstance == ((ShellBase)obj)._NativeInstance;
	        }
	        return false;
	    }

	    /// <summary>
	    /// Method for computing the hash code of a stub object, used when storing
	    /// it in hash collections.
	    /// </summary>
	    /// <returns>Hash code</returns>
	    public override unsafe int GetHashCode()
	    {
	        return unchecked((int)(_NativeInstance));
	    }

	    /// <summary>
	    /// Internal method for destroying all resources associated with an
	    /// object.
	    /// </summary>
	    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	    {
	        // public dispose method calls Dispose(true), and passes true, so cleanup of managed resources is done here
	        if (disposing)
	        {
	            ReleaseNative();
	        }
	        else
	        {
	            ReleaseNative();
	        }
	    }

	    /// <summary>
	    /// Method for destroying all resources associated with an object.
	    /// </summary>
	    public void Dispose()
	    {
	        Dispose(true);
	        GC.SuppressFinalize(this);
	        GC.KeepAlive(this);
	    }
	    ~ShellBase()
	    {
	        Dispose(false);
	    }
	}

	/// <summary>
	/// Checks the orientation of the shells and edges of loaded shapes.
	/// </summary>
	public sealed class ShapeAnalysis_Shell : ShellBase
	{
	    /// <summary>
	    /// Borrows the object at the given reference; that storage must stay in place and outlive
	    /// this wrapper.
	    /// </summary>
	    public unsafe ShapeAnalysis_Shell(ref global::ShapeAnalysis_Shell nativeInstance) : base((global::ShapeAnalysis_Shell*)Unsafe.AsPointer(ref nativeInstance), false)
	    {
	    }
	    
	    /// <summary>
	    /// Takes ownership: Dispose deletes the native object.
	    /// </summary>
	    public unsafe ShapeAnalysis_Shell(global::ShapeAnalysis_Shell* nativeInstance) : base(nativeInstance, true)
	    {       
	    }
	    
	    public unsafe global::ShapeAnalysis_Shell* NativeInstance { get { return _NativeInstance; } }


	    /// <summary>
	    /// Clears the content of the Shell Analysis
	    /// </summary>
	    public unsafe void Clear()
	    {
	        Module1.apyr(_NativeInstance);
			GC.KeepAlive(this);
	    }
	    
	    /// <summary>
	    /// Loads a Shape
	    /// </summary>
	    public unsafe void LoadShells(TELVIBEX.Occt.TopoDS_Shape shape)
	    {
	        Module1.apyq(_NativeInstance, shape.NativeInstance);
			GC.KeepAlive(this);
	    }
	    
	    [return: MarshalAs(UnmanagedType.U1)]
	    public unsafe bool CheckOrientedShells(TELVIBEX.Occt.TopoDS_Shape shape)
	    {
	        // Both extra flags default to false.
	        bool ret = Module1.apyp(_NativeInstance, shape.NativeInstance, false, false);
			GC.KeepAlive(this);
			return ret;
	    }
	    
	    [return: MarshalAs(UnmanagedType.U1)]
	    public unsafe bool CheckOrientedShells(TELVIBEX.Occt.TopoDS_Shape shape, [MarshalAs(UnmanagedType.U1)] bool alsofree)
	    {
	        bool ret = Module1.apyp(_NativeInstance, shape.NativeInstance, alsofree, false);
			GC.KeepAlive(this);
			return ret;
	    }
	    
	    [return: MarshalAs(UnmanagedType.U1)]
	    public unsafe bool CheckOrientedShells(TELVIBEX.Occt.TopoDS_Shape shape, [MarshalAs(UnmanagedType.U1)] bool alsofree, [MarshalAs(UnmanagedType.U1)] bool checkinternaledges)
	    {
	        bool ret = Module1.apyp(_NativeInstance, shape.NativeInstance, alsofree, checkinternaledges);
			GC.KeepAlive(this);
			return ret;
	    }
	    
	    /// <summary>
	    /// Returns true if shape is loaded inside the Analysis
	    /// </summary>
	    [return: MarshalAs(UnmanagedType.U1)]
	    public unsafe bool IsLoaded(TELVIBEX.Occt.TopoDS_Shape shape)
	    {
	        // Answers only for shapes passed to LoadShells since the last Clear.
	        bool ret = Module1.apyo(_NativeInstance, shape.NativeInstance);
			GC.KeepAlive(this);
			return ret;
	    }
	    
	    /// <summary>
	    /// Returns the count of loaded subshapes
	    /// </summary>
	    public unsafe int NbLoaded()
	    {
	        int ret = Module1.apyn(_NativeInstance);
			GC.KeepAlive(this);
			return ret;
	    }
	    
	    /// <summary>
	    /// Returns true if the loaded shape has bad edges
	    /// </summary>
	    [return: MarshalAs(UnmanagedType.U1)]
	    public unsafe bool HasBadEdges()
	    {
	        bool ret = Module1.apyl(_NativeInstance);
			GC.KeepAlive(this);
			return ret;
	    }
	    
	    /// <summary>
	    /// Returns true if the loaded shape has free edges
	    /// </summary>
	    [return: MarshalAs(UnmanagedType.U1)]
	    public unsafe bool HasFreeEdges()
	    {
	        bool ret = Module1.apyj(_NativeInstance);
			GC.KeepAlive(this);
			return ret;
	    }
	    
	    /// <summary>
	    /// Returns true if there are connected edges
	    /// </summary>
	    [return: MarshalAs(UnmanagedType.U1)]
	    public unsafe bool HasConnectedEdges()
	    {
	        bool ret = Module1.apyh(_NativeInstance);
			GC.KeepAlive(this);
			return ret;
	    }
	}

	/// <summary>
	/// Provides tools for single surface analysis.
	/// </summary>
	public sealed class ShapeAnalysis_Surface : Standard_Transient
	{
	    /// <summary>
	    /// No ownership flag is passed here, so a borrowed reference and an owned pointer reach the
	    /// Standard_Transient base in the same way.
	    /// </summary>
	    public unsafe ShapeAnalysis_Surface(ref global::ShapeAnalysis_Surface nativeInstance) : base((global::Standard_Transient*)Unsafe.AsPointer(ref nativeInstance))
	    {
	    }
	    
	    public unsafe ShapeAnalysis_Surface(global::ShapeAnalysis_Surface* nativeInstance) : base((global::Standard_Transient*)nativeInstance)
	    {       
	    }
	    
	    public unsafe global::ShapeAnalysis_Surface* NativeInstance { get { return (global::ShapeAnalysis_Surface*)_NativeInstance; } }


	    /// <summary>
	    /// Sets the computation domain to use.
	    /// </summary>
	    public unsafe void SetDomain(double U1, double U2, double V1, double V2)
	    {
	        Module1.apye((global::ShapeAnalysis_Surface*)_NativeInstance, U1, U2, V1, V2);
			GC.KeepAlive(this);
	    }
	    
	    /// <summary>
	    /// Returns the current measure of gap done by last computation (i.e. last
	    /// call to a method using the preci argument)
	    /// </summary>
	    public unsafe double Gap()
	    {
	        // Reads a double directly at byte offset 1568 of the native object instead of calling
	        // native code. The offset must match the native layout of the loaded library build.
	        double ret = *(double*)((nint)_NativeInstance + 1568);
			GC.KeepAlive(this);
			return ret;
	    }
	    
	    /// <summary>
	    /// Detects singularities of a surface within its UV domain.
	    /// preci is the precision used for detecting singular cases.
	    /// </summary>
	    [return: MarshalAs(UnmanagedType.U1)]
	    public unsafe bool HasSingularities(double preci)
	    {
	        // The result depends on preci: a larger precision can report singular points that a
	        // smaller one does not.
	        bool ret = Module1.apyc((global::ShapeAnalysis_Surface*)_NativeInstance, preci);
			GC.KeepAlive(this);
			return ret;
	    }
	    
	    public unsafe int NbSingularities(double preci)
	    {
	        int ret = Module1.apyb((global::ShapeAnalysis_Surface*)_NativeInstance, preci);
			GC.KeepAlive(this);
			return ret;
	    }
	    
	    /// <summary>
	    /// Computes (in 2d space) the projection of a group of successive points on a surface.
	    /// </summary>
	    /// <param name="nbrPnt">Number of points to project</param>
	    /// <param name="points">Points to project (in 3D space)</param>
	    /// <param name="pnt2d">Points obtained by projections</param>
	    [return: MarshalAs(UnmanagedType.U1)]
	    public unsafe bool ProjectDegenerated(int nbrPnt, TELVIBEX.Occt.TColgp_SequenceOfPnt points, TELVIBEX.Occt.TColgp_SequenceOfPnt2d pnt2d, double preci, [MarshalAs(UnmanagedType.U1)] bool direct)
	    {
	        // pnt2d receives the projected points. nbrPnt and the contents of points are passed
	        // unchanged to native code.
	        bool ret = Module1.apxy((global::ShapeAnalysis_Surface*)_NativeInstance, nbrPnt, points.NativeInstance, pnt2d.NativeInstance, preci, direct);
			GC.KeepAlive(this);
			return ret;
	    }
	    
	    /// <summary>
	    /// Calculates bounding isoparametric curves for singular cases on the surface.
	    /// </summary>
	    public unsafe void ComputeBoundIsos()
	    {
	        Module1.apxw((global::ShapeAnalysis_Surface*)_NativeInstance);
			GC.KeepAlive(this);
	    }
	    
	    /// <summary>
	    /// Tells if the surface is closed in the U or V parametric direction.
	    /// </summary>
	    [return: MarshalAs(UnmanagedType.U1)]
	    public unsafe bool IsUClosed()
	    {
	        // The parameterless overload passes -1 as preci; the native side decides how a
	        // negative value is treated.
	        bool ret = Module1.apxt((global::ShapeAnalysis_Surface*)_NativeInstance, -1d);
			GC.KeepAlive(this);
			return ret;
	    }
	    
	    [return: MarshalAs(UnmanagedType.U1)]
	    public unsafe bool IsUClosed(double preci)
	    {
	        bool ret = Module1.apxt((global::ShapeAnalysis_Surface*)_NativeInstance, preci);
			GC.KeepAlive(this);
			return ret;
	    }
	    
	    [return: MarshalAs(UnmanagedType.U1)]
	    public unsafe bool IsVClosed()
	    {
	        bool ret = Module1.apxs((global::ShapeAnalysis_Surface*)_NativeInstance, -1d);
			GC.KeepAlive(this);
			return ret;
	    }
	    
	    [return: MarshalAs(UnmanagedType.U1)]
	    public unsafe bool IsVClosed(double preci)
	    {
	        bool ret = Module1.apxs((global::ShapeAnalysis_Surface*)_NativeInstance, preci);
			GC.KeepAlive(this);
			return ret;
	    }
	    
	    /// <summary>
	    /// Returns the value used for considering a surface as closed in the U or V direction.
	    /// </summary>
	    public unsafe double UCloseVal()
	    {
	        // Reads a double at byte offset 1592; VCloseVal reads the next 8-byte field at 1600.
	        // Both offsets depend on the native layout.
	        double ret = *(double*)((nint)_NativeInstance + 1592);
			GC.KeepAlive(this);
			return ret;
	    }
	    
	    public unsafe double VCloseVal()
	    {
	        double ret = *(double*)((nint)_NativeInstance + 1600);
			GC.KeepAlive(this);
			return ret;
	    }

	    /// <summary>
	    /// Unlike the TransferParameters factory, this performs no null or runtime type test, so a
	    /// null pointer yields a wrapper that holds null.
	    /// </summary>
	    public static unsafe ShapeAnalysis_Surface CreateDowncasted(global::ShapeAnalysis_Surface* instance)
	    {
			return new ShapeAnalysis_Surface(instance);
	    }
	}

	/// <summary>
	/// Transfers parameters between 3D curves and PCurves.
	/// </summary>
	public class ShapeAnalysis_TransferParameters : Standard_Transient
	{
		protected ShapeAnalysis_TransferParameters() { }

	    public unsafe ShapeAnalysis_TransferParameters(ref global::ShapeAnalysis_TransferParameters nativeInstance) : base((global::Standard_Transient*)Unsafe.AsPointer(ref nativeInstance))
	    {
	    }
	    
	    public unsafe ShapeAnalysis_TransferParameters(global::ShapeAnalysis_TransferParameters* nativeInstance) : base((global::Standard_Transient*)nativeInstance)
	    {       
	    }
	    
	    public unsafe global::ShapeAnalysis_TransferParameters* NativeInstance { get { return (global::ShapeAnalysis_TransferParameters*)_NativeInstance; } }


	    /// <summary>
	    /// Sets MaxTolerance for the projector
	    /// </summary>
	    public unsafe void SetMaxTolerance(double maxtol)
	    {
	        Module1.apxj((global::ShapeAnalysis_TransferParameters*)_NativeInstance, maxtol);
			GC.KeepAlive(this);
	    }

	    public static unsafe ShapeAnalysis_TransferParameters CreateDowncasted(global::ShapeAnalysis_TransferParameters* instance)
		{
			// A null native pointer maps to a null wrapper rather than to an empty one.
			if (instance == null)
			{
				return null;
			}
			// When Module1.ajbs accepts the descriptor from Module1.apxi, the more derived wrapper
			// is returned, so callers can reach ForceProjection through a downcast.
			if (Module1.ajbs((global::Standard_Transient*)(instance), Module1.apxi()))
			{
				return new ShapeAnalysis_TransferParametersProj((global::ShapeAnalysis_TransferParametersProj*)(instance));
			}
			return new ShapeAnalysis_TransferParameters(instance);
		}
	}

	public sealed partial class ShapeAnalysis_TransferParametersProj : ShapeAnalysis_TransferParameters
	{
		/// <summary>
		/// Initializes a wrapper that owns the native instance
		/// </summary>
		public unsafe ShapeAnalysis_TransferParametersProj(global::ShapeAnalysis_TransferParametersProj* nativeInstance) : base((global::ShapeAnalysis_TransferParameters*)nativeInstance)
		{
		}

	    public unsafe global::ShapeAnalysis_TransferParametersProj* NativeInstance { get { return (global::ShapeAnalysis_TransferParametersProj*)_NativeInstance; } }

	    /// <summary>
	    /// Gets or sets whether projection is forced.
	    /// </summary>
	    public unsafe bool ForceProjection
	    {
	        [return: MarshalAs(UnmanagedType.U1)]
	        get
	        {
	            // Module1.aqcf yields the address of a byte-sized native flag; any nonzero value
	            // reads as true.
	            bool ret = *(byte*)Module1.aqcf((global::ShapeAnalysis_TransferParametersProj*)_NativeInstance) != 0;
				GC.KeepAlive(this);
				return ret;
	        }
	        [param:MarshalAs(UnmanagedType.U1)]
	        set
	        {
	            *Module1.aqcf((global::ShapeAnalysis_TransferParametersProj*)_NativeInstance) = value;
				GC.KeepAlive(this);
	        }
	    }

	    public static unsafe ShapeAnalysis_TransferParametersProj CreateDowncasted(global::ShapeAnalysis_TransferParametersProj* instance)
	    {
			return new ShapeAnalysis_TransferParametersProj(instance);
	    }
	}

	/// <summary>Intended for internal use only. Provides a basis for classes with managed resources requiring IDisposable.</summary>
	public abstract class WireOrderBase : IDisposable
	{        
	    protected unsafe global::ShapeAnalysis_WireOrder* _NativeInstance;
	    
	    protected bool _DeleteOnFinalize;
	                
	    /// <summary>
	    /// Destroys and frees the underlying native instance
	    /// </summary>
	    protected virtual unsafe void DeleteInstance()
	    {
	// Both locals hold the same pointer; mem is the one passed to both native calls below.
	global::ShapeAnalysis_WireOrder* mem;global::ShapeAnalysis_WireOrder* item = _NativeInstance;
	        if (item != null)
	        {
	mem = item;
	            
			// Module1.aahj runs on the object before Module1.aiop receives its memory. Reversing
			// the two calls would hand already-released memory to Module1.aahj.
			Module1.aahj(mem);
	            Module1.aiop((void*)mem);
	            _NativeInstance = null;
	        }
	    }

	    /// <summary>
	    /// Internal constructor for constructing managed counterparts of native objects
	    /// </summary>
	    /// <param name="instance">Instance</param>
	    /// <param name="deleteOnFinalize">Whether the instance will dispose of the underlying memory during finalisation</param>
	    public unsafe WireOrderBase(global::ShapeAnalysis_WireOrder* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
	    {
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	        _NativeInstance = instance;
	        _DeleteOnFinalize = deleteOnFinalize;
	    }

	    /// <summary>
	    /// Initialisation mode for a stub object
	    /// </summary>
	    /// <value>Specifies how to initialise a stub object</value>
	    /// <category>Constants</category>
	    public enum InitMode : int
	    {
	        /// <value>Default value for an integer. The object will be uninitialised</value>
	        Uninitialized = 0
	    }

	    /// <summary>
	    /// Creates a stub object that canholda reference to an unmanaged object
	    /// </summary>
	    /// <param name="init">Initialisation mode for the stub object</param>
	    public unsafe WireOrderBase(WireOrderBase.InitMode init)
	    {
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	    }

	    private void FinalizeNative()
	    {
	        ReleaseNative();
	    }

	    /// <summary>
	    /// Deletes the native instance if it is still held and owned, then forgets it.
	    /// </summary>
	    private unsafe void ReleaseNative()
	    {
	        if (_NativeInstance != null)
	        {
	            if (_DeleteOnFinalize)
	            {
	                DeleteInstance();
	            }
	            _NativeInstance = null;
	        }
	    }

	    /// <summary>
	    /// Shorthand method for checking whether a C++ class has been freed, whether
	    /// deliberately or through the garbage collector.
	    /// </summary>
	    /// <returns>True if the C++ destructor has been called, otherwise false.</returns>
	    [return: MarshalAs(UnmanagedType.U1)]
	    public unsafe bool IsDisposed()
	    {
	int item;
	        if (this != null && _NativeInstance != null)
	{
	item = 0;
	}
	else
	{
	item = 1;
	}
	        return item != 0;
	    }

	    /// <summary>
	    /// Compares one instance of a stub object to another.
	    /// </summary>
	    /// <param name="obj">Other instance</param>
	    /// <returns>
	    /// True if both instances are valid and refer to the same memory address,
	    /// otherwise false.
	    /// </returns>
	    [return: MarshalAs(UnmanagedType.U1)]
	    public override unsafe bool Equals(object obj)
	    {
	        if (GetType().IsInstanceOfType(obj)) 
	        {
	            GC.KeepAlive(this);
	            return _NativeInstance == ((WireOrderBase)obj)._NativeInstance;
	        }
	        return false;
	    }

	    /// <summary>
	    /// Method for computing the hash code of a stub object, used when storing
	    /// it in hash collections.
	    /// </summary>
	    /// <returns>Hash code</returns>
	    public override unsafe int GetHashCode()
	    {
	        return unchecked((int)(_NativeInstance));
	    }

	    /// <summary>
	    /// Internal method for destroying all resources associated with an
	    /// object.
	    /// </summary>
	    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	    {
	        // public dispose method calls Dispose(true), and passes true, so cleanup of managed resources is done here
	        if (disposing)
	        {
	            ReleaseNative();
	        }
	        else
	        {
	            ReleaseNative();
	        }
	    }

	    /// <summary>
	    /// Method for destroying all resources associated with an object.
	    /// </summary>
	    public void Dispose()
	    {
	        Dispose(true);
	        GC.SuppressFinalize(this);
	        GC.KeepAlive(this);
	    }
	    ~WireOrderBase()
	    {
	        Dispose(false);
	    }
	}

	/// <summary>
	/// Sorts a set of unordered wires (edges) so that each connects to the next.
	/// Status of a WireOrder is the following :
	/// 0	good orientation, closing
	/// 1	good order, closing, but some wires are reversed
	/// 2	good orientation, but gaps in between : many chains (non closing)
	/// 3    closing wire but edges are internally mis-oriented
	/// 4	some edges are too far from other, besides of best match
	/// 5	some reversed wires and many chains
	/// </summary>
	public sealed class ShapeAnalysis_WireOrder : WireOrderBase
	{
	    public enum ModeType
	    {
	        Mode2D,
	        Mode3D,
	        ModeBoth
	    }
	    
	    /// <summary>
	    /// Borrows the object at the given reference; that storage must stay in place and outlive
	    /// this wrapper.
	    /// </summary>
	    public unsafe ShapeAnalysis_WireOrder(ref global::ShapeAnalysis_WireOrder nativeInstance) : base((global::ShapeAnalysis_WireOrder*)Unsafe.AsPointer(ref nativeInstance), false)
	    {
	    }
	    
	    /// <summary>
	    /// Takes ownership: Dispose runs both native release calls above.
	    /// </summary>
	    public unsafe ShapeAnalysis_WireOrder(global::ShapeAnalysis_WireOrder* nativeInstance) : base(nativeInstance, true)
	    {       
	    }
	    
	    public unsafe global::ShapeAnalysis_WireOrder* NativeInstance { get { return _NativeInstance; } }

	    public unsafe bool KeepLoopsMode
	    {
	        [return: MarshalAs(UnmanagedType.U1)]
	        get
	        {
	            // Module1.aqce yields the address of a byte-sized native flag. Reads and writes go
	            // straight to native memory, so a change takes effect for the next Perform call
	            // without any setter call.
	            bool ret = *(byte*)Module1.aqce(_NativeInstance) != 0;
	            GC.KeepAlive(this);
	            return ret;
	        }
	        [param:MarshalAs(UnmanagedType.U1)]
	        set
	        {
	            *Module1.aqce(_NativeInstance) = value;
	            GC.KeepAlive(this);
	        }
	    }

	    /// <summary>
	    /// Sets the computation mode (2d or 3d) and the tolerance
	    /// </summary>
	    public unsafe void SetMode([MarshalAs(UnmanagedType.U1)] bool theMode3D, double theTolerance)
	    {
	        // This overload always passes false for theModeBoth.
	        Module1.apxe(_NativeInstance, theMode3D, theTolerance, false);
	        GC.KeepAlive(this);
	    }
	    
	    public unsafe void SetMode([MarshalAs(UnmanagedType.U1)] bool theMode3D, double theTolerance, [MarshalAs(UnmanagedType.U1)] bool theModeBoth)
	    {
	        Module1.apxe(_NativeInstance, theMode3D, theTolerance, theModeBoth);
	        GC.KeepAlive(this);
	    }
	    
	    /// <summary>
	    /// Returns current tolerance
	    /// </summary>
	    public unsafe double Tolerance()
	    {
	        double ret = Module1.apxd(_NativeInstance);
	        GC.KeepAlive(this);
	        return ret;
	    }
	    
	    /// <summary>
	    /// Clears already loaded Data
	    /// </summary>
	    public unsafe void Clear()
	    {
	        Module1.apxc(_NativeInstance);
	        GC.KeepAlive(this);
	    }
	    
	    /// <summary>
	    /// Returns count of loaded edges
	    /// </summary>
	    public unsafe int NbEdges()
	    {
	        int ret = Module1.apxa(_NativeInstance);
	        GC.KeepAlive(this);
	        return ret;
	    }

	    /// <summary>
	    /// Computes the order of the loaded edges, for a closed wire.
	    /// </summary>
	    public unsafe void Perform()
	    {
	        // The parameterless overload treats the wire as closed.
	        Module1.apwz(_NativeInstance, true);
	        GC.KeepAlive(this);
	    }
	    
	    /// <summary>
	    /// Computes the order of the loaded edges, for a closed wire or not.
	    /// </summary>
	    public unsafe void Perform([MarshalAs(UnmanagedType.U1)] bool closed)
	    {
	        Module1.apwz(_NativeInstance, closed);
	        GC.KeepAlive(this);
	    }
	    
	    [return: MarshalAs(UnmanagedType.U1)]
	    public unsafe bool IsDone()
	    {
	        // Check this after Perform, before reading Status, Ordered or Gap.
	        bool ret = Module1.apwy(_NativeInstance);
	        GC.KeepAlive(this);
	        return ret;
	    }
	    
	    /// <summary>
	    /// Returns the status of the request if ended
	    /// </summary>
	    public unsafe int Status()
	    {
	        int ret = Module1.apwx(_NativeInstance);
	        GC.KeepAlive(this);
	        return ret;
	    }
	    
	    public unsafe int Ordered(int theIdx)
	    {
	        // theIdx is passed unchanged and not range-checked here; keep it within the count
	        // reported by NbEdges.
	        int ret = Module1.apww(_NativeInstance, theIdx);
	        GC.KeepAlive(this);
	        return ret;
	    }

	    /// <summary>
	    /// Returns the minimum gap detected ; if num=0 returns the final minimum gap
	    /// if num>0 returns the minimum gap for the num break
	    /// </summary>
	    public unsafe double Gap()
	    {
	        // Passing 0 requests the final minimum gap, as described above.
	        double ret = Module1.apwt(_NativeInstance, 0);
	        GC.KeepAlive(this);
	        return ret;
	    }
	    
	    public unsafe double Gap(int num)
	    {
	        // num greater than 0 selects one break; the native side defines the valid range.
	        double ret = Module1.apwt(_NativeInstance, num);
	        GC.KeepAlive(this);
	        return ret;
	    }
	    
	    /// <summary>
	    /// Re-computes chains in 2D with a new gap value
	    /// </summary>
	    public unsafe void SetChains(double gap)
	    {
	        // Changing the gap recomputes the chains, so the value read through NbChains
	        // afterwards reflects this call.
	        Module1.apws(_NativeInstance, gap);
	        GC.KeepAlive(this);
	    }
	    
	    /// <summary>
	    /// Returns the number of chains detected in 2D
	    /// </summary>
	    public unsafe int NbChains()
	    {
	        int ret = Module1.apwr(_NativeInstance);
	        GC.KeepAlive(this);
	        return ret;
	    }
	    
	    /// <summary>
	    /// Re-computes chains in 3d with a new gap value
	    /// </summary>
	    public unsafe void SetCouples(double gap)
	    {
	        // Changing the gap recomputes the 3D chains, so NbCouples reflects the last call.
	        Module1.apwp(_NativeInstance, gap);
	        GC.KeepAlive(this);
	    }
	    
	    /// <summary>
	    /// Returns the number of chains in 3d
	    /// </summary>
	    public unsafe int NbCouples()
	    {
	        int ret = Module1.apwo(_NativeInstance);
	        GC.KeepAlive(this);
	        return ret;
	    }
	}
}
#pragma warning restore CS8618
#pragma warning restore CS8625
