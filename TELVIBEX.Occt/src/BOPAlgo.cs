using global::System;
using global::System.Collections;
using global::System.Collections.Generic;
using global::System.ComponentModel;
using global::System.Runtime.InteropServices;


namespace TELVIBEX.Occt
{

public abstract unsafe partial class OptionsBase: object, global::System.IDisposable
{
    protected OptionsBase() : this(InitMode.Uninitialized) { }

	/// <summary>
	/// Shared by the whole BOPAlgo_Options hierarchy; every derived NativeInstance property
	/// reinterprets this single field.
	/// </summary>
	protected global::BOPAlgo_Options* _NativeInstance;
	
	protected bool _DeleteOnFinalize;
	
	/// <summary>
	/// deleteOnFinalize decides whether ReleaseNativeInstance deletes the object or only forgets
	/// it.
	/// </summary>
	public OptionsBase(global::BOPAlgo_Options* instance, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool deleteOnFinalize): base()
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
		_NativeInstance = instance;
		_DeleteOnFinalize = deleteOnFinalize;
	}
	
	~OptionsBase()
	{
		Dispose(false);
	}
	
	private void ReleaseNativeInstance()
	{
		if ((this != null) && _NativeInstance != null)
		{
		}
		else
		{
			return;
		}
		// Borrowed pointers are only cleared, never deleted.
		if (_DeleteOnFinalize)
		{
			DeleteInstance();
		}
		_NativeInstance = null;
	}
	
	[return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
	public bool IsDisposed()
	{
		return (this == null) || (_NativeInstance == null);
	}
	
	[return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
	public override bool Equals(object obj)
	{
		bool ret__;
		if (this.GetType().IsInstanceOfType(obj))
		{
			// Equality means the same native pointer; null or another runtime type gives false.
			ret__ = _NativeInstance == ((OptionsBase)obj)._NativeInstance;
			global::System.GC.KeepAlive(this);
			return ret__;
		}
		else
		{
			return false;
		}
	}
	
	public override int GetHashCode()
	{
		// Low 32 bits of the address; e.g. 0x1_0000_0010 hashes to 16.
		return unchecked((int)(_NativeInstance));
	}
	
	protected virtual void Dispose([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
	{
		if (disposing)
		{
			ReleaseNativeInstance();
		}
		else
		{
			ReleaseNativeInstance();
		}
	}
	
	public void Dispose()
	{
		Dispose(true);
		global::System.GC.SuppressFinalize(this);
		// Keeps this wrapper reachable until disposal has finished with its native pointer.
		global::System.GC.KeepAlive(this);
	}
	
	/// <summary>
	/// Leaves the pointer null, so IsDisposed is true until one is assigned.
	/// </summary>
	public OptionsBase(InitMode init): base()
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	}
	
	public enum InitMode: int
	{
		Uninitialized = 0
	}
}

/// <summary>
/// Describes common parameters useful for the BOP algorithms:
/// - Fuzzy value, used to increase tolerances of the arguments;
/// - Parallel processing mode;
/// - Usage of oriented bounding boxes;
/// - Reporting of errors and warnings.
/// </summary>
public unsafe class BOPAlgo_Options: OptionsBase
{
    protected BOPAlgo_Options() { }

	/// <summary>
	/// Borrowing constructor: the native options object must outlive this wrapper and stay at the
	/// same address.
	/// </summary>
	public BOPAlgo_Options(ref global::BOPAlgo_Options nativeInstance): base((global::BOPAlgo_Options*)global::System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), false)
	{
	}
	
	/// <summary>
	/// Owning constructor; every derived BOPAlgo class reaches this one, so those wrappers always
	/// own their pointer.
	/// </summary>
	public BOPAlgo_Options(global::BOPAlgo_Options* nativeInstance): base(nativeInstance, true)
	{
	}
	
	public new global::BOPAlgo_Options* NativeInstance { get { return (global::BOPAlgo_Options*)_NativeInstance; } }

	/// <summary>
	/// Returns True if there are errors in the algorithm, and false if not.
	/// </summary>
	[return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
	public bool HasErrors()
	{
		bool ret__ = Module1.qca(_NativeInstance);
		// KeepAlive after the native call stops the finalizer from releasing the native object
		// while the call is still using it.
		global::System.GC.KeepAlive(this);
		return ret__;
	}
	
	/// <summary>
	/// Returns True if there are warnings in the algorithm, and false if not.
	/// </summary>
	[return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
	public bool HasWarnings()
	{
		bool ret__ = Module1.qbz(_NativeInstance);
		global::System.GC.KeepAlive(this);
		return ret__;
	}
	
	/// <summary>
	/// Clears warnings.
	/// </summary>
	public void ClearWarnings()
	{
		// Passes the int stored 12 bytes into the native object, not the object pointer, together
		// with Message_Warning; this offset is tied to the native class layout and must move with
		// it.
		Module1.ajfc(*(int*)((byte*)_NativeInstance + 12), global::Message_Gravity.Message_Warning);
		global::System.GC.KeepAlive(this);
	}
	
	/// <summary>
	/// Returns the global parallel mode.
	/// </summary>
	[return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
	public static bool GetParallelMode()
	{
		// Static and process-wide, unlike RunParallel, which belongs to one instance.
		return Module1.akke();
	}
	
	/// <summary>
	/// Sets the global parallel mode.
	/// </summary>
	public static void SetParallelMode([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool theNewMode)
	{
		// Changes the mode for every caller in the process, not just one algorithm object.
		Module1.akkd(theNewMode);
	}
	
	/// <summary>
	/// Sets the flag for the parallel/sequential processing mode.
	/// - theFlag = TRUE to use parallel processing;
	/// - theFlag = FALSE to use sequential processing.
	/// </summary>
	public void SetRunParallel([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool theFlag)
	{
		((global::BOPAlgo_Options*)_NativeInstance)->myRunParallel = theFlag;
		// The flag is written straight into the native field; nothing checks or forwards it.
		global::System.GC.KeepAlive(this);
	}
	
	/// <summary>
	/// Returns the processing mode.
	/// </summary>
	[return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
	public bool RunParallel()
	{
		bool ret__ = ((global::BOPAlgo_Options*)_NativeInstance)->myRunParallel;
		global::System.GC.KeepAlive(this);
		return ret__;
	}
	
	/// <summary>
	/// Sets fuzzy value theFuzz.
	/// </summary>
	public void SetFuzzyValue(double theFuzz)
	{
		// Unlike the flag setters, this goes through a native routine, so FuzzyValue returns
		// whatever that routine stored in the field.
		Module1.akkc(_NativeInstance, theFuzz);
		global::System.GC.KeepAlive(this);
	}
	
	/// <summary>
	/// Returns the fuzzy value.
	/// </summary>
	public double FuzzyValue()
	{
		double ret__ = ((global::BOPAlgo_Options*)_NativeInstance)->myFuzzyValue;
		global::System.GC.KeepAlive(this);
		return ret__;
	}
	
	/// <summary>
	/// Sets the computation mode:
	/// - TRUE to use OBB;
	/// - FALSE to use AABB
	/// </summary>
	public void SetUseOBB([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool theUseOBB)
	{
		((global::BOPAlgo_Options*)_NativeInstance)->myUseOBB = theUseOBB;
		global::System.GC.KeepAlive(this);
	}
	
	/// <summary>
	/// Returns the computation mode:
	/// - TRUE if OBB to be used;
	/// - FALSE if AABB to be used
	/// </summary>
	[return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
	public bool UseOBB()
	{
		bool ret__ = ((global::BOPAlgo_Options*)_NativeInstance)->myUseOBB;
		global::System.GC.KeepAlive(this);
		return ret__;
	}
}

/// <summary>
/// Root class for the Boolean operation algorithms. 
/// </summary>
public unsafe class BOPAlgo_Algo: BOPAlgo_Options
{
	/// <summary>
	/// The pointer is upcast and handed to the owning BOPAlgo_Options constructor, so this wrapper
	/// deletes it on release.
	/// </summary>
	public BOPAlgo_Algo(global::BOPAlgo_Algo* nativeInstance): base((global::BOPAlgo_Options*)nativeInstance)
	{
	}
	
	/// <summary>
	/// Valid only while the pointer was really created as this native type; the cast does not check
	/// it.
	/// </summary>
	public new global::BOPAlgo_Algo* NativeInstance { get { return (global::BOPAlgo_Algo*)_NativeInstance; } }
}

/// <summary>
/// Root class for the Shape Building operation.
/// </summary>
public unsafe class BOPAlgo_BuilderShape: BOPAlgo_Algo
{
	public BOPAlgo_BuilderShape(global::BOPAlgo_BuilderShape* nativeInstance): base((global::BOPAlgo_Algo*)nativeInstance)
	{
	}
	
	public new global::BOPAlgo_BuilderShape* NativeInstance { get { return (global::BOPAlgo_BuilderShape*)_NativeInstance; } }

	/// <summary>
	/// Checks if the given shape theS has been deleted.
	/// </summary>
	[return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
	public bool IsDeleted(TopoDS_Shape theS)
	{
		// A null theS throws NullReferenceException before the native call.
		bool ret__ = Module1.qbm(((global::BOPAlgo_BuilderShape*)_NativeInstance), theS.NativeInstance);
		global::System.GC.KeepAlive(this);
		return ret__;
	}
	
	/// <summary>
	/// Checks if the modifications are done by Shape Building algorithm.
	/// </summary>
	[return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
	public bool HasModified()
	{
		bool ret__ = Module1.qbl(((global::BOPAlgo_BuilderShape*)_NativeInstance));
		global::System.GC.KeepAlive(this);
		return ret__;
	}
	
	/// <summary>
	/// Checks if the new shapes are generated during the operation.
	/// </summary>
	[return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
	public bool HasGenerated()
	{
		bool ret__ = Module1.qbj(((global::BOPAlgo_BuilderShape*)_NativeInstance));
		global::System.GC.KeepAlive(this);
		return ret__;
	}
	
	/// <summary>
	/// Checks if the shapes have been deleted during the operation.
	/// </summary>
	[return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
	public bool HasDeleted()
	{
		bool ret__ = Module1.qbh(((global::BOPAlgo_BuilderShape*)_NativeInstance));
		global::System.GC.KeepAlive(this);
		return ret__;
	}
	
	/// <summary>
	/// Sets flag theHistFlag for storing the history information
	/// during the operations.
	/// </summary>
	public void SetToFillHistory([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool theHistFlag)
	{
		((global::BOPAlgo_BuilderShape*)_NativeInstance)->myFillHistory = theHistFlag;
		// Written directly into the native field; it must be set before the operation runs for
		// history to be recorded.
		global::System.GC.KeepAlive(this);
	}
	
	/// <summary>
	/// Returns the history flag.
	/// </summary>
	[return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
	public bool HasHistory()
	{
		bool ret__ = ((global::BOPAlgo_BuilderShape*)_NativeInstance)->myFillHistory;
		global::System.GC.KeepAlive(this);
		return ret__;
	}
}

/// <summary>
/// The root class for the General Fuse and Boolean operations.
/// </summary>
public unsafe class BOPAlgo_Builder: BOPAlgo_BuilderShape
{
	public BOPAlgo_Builder(global::BOPAlgo_Builder* nativeInstance): base((global::BOPAlgo_BuilderShape*)nativeInstance)
	{
	}
	
	public new global::BOPAlgo_Builder* NativeInstance { get { return (global::BOPAlgo_Builder*)_NativeInstance; } }

	/// <summary>
	/// Sets the flag defining the non-destructive mode.
	/// If the flag is TRUE, the arguments to the operation will not be modified.
	/// </summary>
	public void SetNonDestructive([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool theFlag)
	{
		((global::BOPAlgo_Builder*)_NativeInstance)->myNonDestructive = theFlag;
		global::System.GC.KeepAlive(this);
	}
	
	/// <summary>
	/// Returns the flag defining the non-destructive mode.
	/// </summary>
	[return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
	public bool NonDestructive()
	{
		bool ret__ = ((global::BOPAlgo_Builder*)_NativeInstance)->myNonDestructive;
		global::System.GC.KeepAlive(this);
		return ret__;
	}
	
	/// <summary>
	/// Sets the gluing mode.
	/// </summary>
	public void SetGlue(BOPAlgo_GlueEnum theGlue)
	{
		((global::BOPAlgo_Builder*)_NativeInstance)->myGlue = ((global::BOPAlgo_GlueEnum)theGlue);
		global::System.GC.KeepAlive(this);
	}
	
	/// <summary>
	/// Returns the gluing mode
	/// </summary>
	public BOPAlgo_GlueEnum Glue()
	{
		// Managed and native enums are converted by numeric value, so both must keep the same
		// member numbers.
		BOPAlgo_GlueEnum ret__ = (BOPAlgo_GlueEnum)(((global::BOPAlgo_Builder*)_NativeInstance)->myGlue);
		global::System.GC.KeepAlive(this);
		return ret__;
	}
	
	/// <summary>
	/// Sets the flag theCheck value that is defining if the result shape should be checked for inverted state or not.
	/// </summary>
	public void SetCheckInverted([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool theCheck)
	{
		((global::BOPAlgo_Builder*)_NativeInstance)->myCheckInverted = theCheck;
		global::System.GC.KeepAlive(this);
	}
	
	/// <summary>
	/// Returns the flag value that is defining if the result shape should be checked for inverted state or not.
	/// </summary>
	[return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
	public bool CheckInverted()
	{
		bool ret__ = ((global::BOPAlgo_Builder*)_NativeInstance)->myCheckInverted;
		global::System.GC.KeepAlive(this);
		return ret__;
	}
}

/// <summary>
/// Adds no members; it only narrows the native pointer type for the classes below.
/// </summary>
public unsafe class BOPAlgo_ToolsProvider: BOPAlgo_Builder
{
	public BOPAlgo_ToolsProvider(global::BOPAlgo_ToolsProvider* nativeInstance): base((global::BOPAlgo_Builder*)nativeInstance)
	{
	}
	
	public new global::BOPAlgo_ToolsProvider* NativeInstance { get { return (global::BOPAlgo_ToolsProvider*)_NativeInstance; } }
}

/// <summary>
/// The class to provide Boolean Operations on the shapes -
/// COMMON, CUT, CUT21, FUSE and SECTION.
/// </summary>
public unsafe class BOPAlgo_BOP: BOPAlgo_ToolsProvider
{
	public BOPAlgo_BOP(global::BOPAlgo_BOP* nativeInstance): base((global::BOPAlgo_ToolsProvider*)nativeInstance)
	{
	}
	
	public new global::BOPAlgo_BOP* NativeInstance { get { return (global::BOPAlgo_BOP*)_NativeInstance; } }

	/// <summary>
	/// Setting boolean operation theOperation
	/// </summary>
	public void SetOperation(BOPAlgo_Operation theOperation)
	{
		// Converted by numeric value; BOPAlgo_Operation must keep the same numbers as its native
		// counterpart.
		Module1.akju((global::BOPAlgo_BOP*)_NativeInstance, ((global::BOPAlgo_Operation)theOperation));
		global::System.GC.KeepAlive(this);
	}
	
	/// <summary>
	/// Returns boolean operation
	/// </summary>
	public BOPAlgo_Operation Operation()
	{
		BOPAlgo_Operation ret__ = (BOPAlgo_Operation)Module1.akjt((global::BOPAlgo_BOP*)_NativeInstance);
		global::System.GC.KeepAlive(this);
		return ret__;
	}
}

/// <summary>
/// The class to support the operation SPLIT - the division of input
/// shapes by the faces of the specified tools.
/// </summary>
public sealed unsafe class BOPAlgo_Splitter: BOPAlgo_ToolsProvider
{
	public BOPAlgo_Splitter(global::BOPAlgo_Splitter* nativeInstance): base((global::BOPAlgo_ToolsProvider*)nativeInstance)
	{
	}
	
	public new global::BOPAlgo_Splitter* NativeInstance { get { return (global::BOPAlgo_Splitter*)_NativeInstance; } }
}

/// <summary>
/// Wrapper base for BOPAlgo_Tools; deletion uses Module1.delete rather than the routine the
/// bounding wrappers call.
/// </summary>
public abstract unsafe class ToolsBase: object, global::System.IDisposable
{
	protected global::BOPAlgo_Tools* _NativeInstance;
	
	protected bool _DeleteOnFinalize;
	
	protected virtual void DeleteInstance()
	{
		global::BOPAlgo_Tools* d = _NativeInstance;
		if (d != null)
		{
			Module1.delete(d, 1u);
			// Nulled after deletion so a repeated release is a no-op.
			_NativeInstance = null;
		}
	}
	
	public ToolsBase(global::BOPAlgo_Tools* instance, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool deleteOnFinalize): base()
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
		_NativeInstance = instance;
		_DeleteOnFinalize = deleteOnFinalize;
	}
	
	public ToolsBase(InitMode init): base()
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	}
	
	~ToolsBase()
	{
		Dispose(false);
	}
	
	private void ReleaseNativeInstance()
	{
		if ((this != null) && _NativeInstance != null)
		{
		}
		else
		{
			return;
		}
		if (_DeleteOnFinalize)
		{
			DeleteInstance();
		}
		_NativeInstance = null;
	}
	
	[return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
	public bool IsDisposed()
	{
		return (this == null) || (_NativeInstance == null);
	}
	
	[return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
	public override bool Equals(object obj)
	{
		bool ret__;
		if (this.GetType().IsInstanceOfType(obj))
		{
			// Same pointer-identity equality as the other wrapper bases.
			ret__ = _NativeInstance == ((ToolsBase)obj)._NativeInstance;
			global::System.GC.KeepAlive(this);
			return ret__;
		}
		else
		{
			return false;
		}
	}
	
	public override int GetHashCode()
	{
		return unchecked((int)(_NativeInstance));
	}
	
	protected virtual void Dispose([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
	{
		if (disposing)
		{
			ReleaseNativeInstance();
		}
		else
		{
			ReleaseNativeInstance();
		}
	}
	
	public void Dispose()
	{
		Dispose(true);
		global::System.GC.SuppressFinalize(this);
		global::System.GC.KeepAlive(this);
	}
	
	public enum InitMode: int
	{
		Uninitialized = 0
	}
}

/// <summary>
/// All useful members are static; an instance only carries ownership of the native pointer.
/// </summary>
public sealed unsafe class BOPAlgo_Tools: ToolsBase
{
	/// <summary>
	/// Borrowing constructor: the native object is never deleted here.
	/// </summary>
	public BOPAlgo_Tools(ref global::BOPAlgo_Tools nativeInstance): base((global::BOPAlgo_Tools*)global::System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), false)
	{
	}
	
	public BOPAlgo_Tools(global::BOPAlgo_Tools* nativeInstance): base(nativeInstance, true)
	{
	}
	
	public new global::BOPAlgo_Tools* NativeInstance { get { return (global::BOPAlgo_Tools*)_NativeInstance; } }

	/// <summary>
	/// Makes wires from the given set of edges theEdges.
	/// Returns 0 if succeeded, 1 if some Topology operation failed.
	/// </summary>
	public static int EdgesToWires(TopoDS_Shape theEdges, TopoDS_Shape theWires)
	{
		// Equivalent to passing theShared = false and theAngTol = 1E-08; returns 0 on success and
		// 1 on a topology failure.
		return Module1.akjr(theEdges.NativeInstance, theWires.NativeInstance, false, 1E-08);
	}
	
	/// <summary>
	/// Makes wires from the given set of edges theEdges.
	/// Returns 0 if succeeded, 1 if some Topology operation failed.
	/// The flag theShared effects output wires only.
	/// </summary>
	public static int EdgesToWires(TopoDS_Shape theEdges, TopoDS_Shape theWires, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool theShared)
	{
		// Uses the default angular tolerance 1E-08.
		return Module1.akjr(theEdges.NativeInstance, theWires.NativeInstance, theShared, 1E-08);
	}
	
	/// <summary>
	/// Makes wires from the given set of edges theEdges.
	/// Returns 0 if succeeded, 1 if some Topology operation failed.
	/// The flag theShared effects output wires only.
	/// </summary>
	public static int EdgesToWires(TopoDS_Shape theEdges, TopoDS_Shape theWires, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool theShared, double theAngTol)
	{
		return Module1.akjr(theEdges.NativeInstance, theWires.NativeInstance, theShared, theAngTol);
	}
	
	/// <summary>
	/// Makes planar faces from the given set of planar wires theWires.
	/// Returns FALSE if some Topology operation failed.
	/// </summary>
	[return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
	public static bool WiresToFaces(TopoDS_Shape theWires, TopoDS_Shape theFaces)
	{
		// Uses the default angular tolerance 1E-08, the same default as EdgesToWires.
		return Module1.akjq(theWires.NativeInstance, theFaces.NativeInstance, 1E-08);
	}
	
	/// <summary>
	/// Makes planar faces from the given set of planar wires theWires.
	/// Returns FALSE if some Topology operation failed.
	/// </summary>
	[return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
	public static bool WiresToFaces(TopoDS_Shape theWires, TopoDS_Shape theFaces, double theAngTol)
	{
		return Module1.akjq(theWires.NativeInstance, theFaces.NativeInstance, theAngTol);
	}
	
	/// <summary>
	/// Makes chains of sequent vertices in tolerance
	/// </summary>
	public static void IntersectVertices(TopTools_IndexedDataMapOfShapeReal theVertices, double theFuzzyValue, TopTools_ListOfListOfShape theChains)
	{
		// A null argument throws NullReferenceException before the native call.
		Module1.akjp(theVertices.NativeInstance, theFuzzyValue, theChains.NativeInstance);
	}
}
}
