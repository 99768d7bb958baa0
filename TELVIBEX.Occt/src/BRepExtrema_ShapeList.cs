/*
 * Wraps native extrema objects (a shape list, an element filter, solution elements, a
 * surface-to-surface distance, a shape-to-shape distance and an edge-to-edge extremum) in
 * disposable managed classes. Each wrapper holds a raw pointer in _NativeInstance and a
 * _DeleteOnFinalize flag. Its abstract base releases that pointer from Dispose or the finalizer,
 * and frees the native object only when the flag is set. Accessors either read fields at fixed
 * byte offsets of the native object or pass the pointer to Module1 functions. They then call
 * GC.KeepAlive(this), so the finalizer cannot free the object while an access is still running.
 * After release the pointer is null, so no accessor that dereferences it may be called after
 * Dispose.
 */
namespace TELVIBEX.Occt;
using System;
using System.Runtime.InteropServices;
/// <summary>
/// Base of the shape list wrapper: it stores the native pointer and decides, through
/// _DeleteOnFinalize, whether releasing the wrapper also destroys the native list or only forgets
/// it.
/// </summary>
public abstract class ShapeListBase: IDisposable
{
    protected unsafe NativeShapeList* _NativeInstance;
    /// <summary>
    /// True when this wrapper owns the native object and must destroy it on release; false when the
    /// object is borrowed and stays alive after the wrapper is released.
    /// </summary>
    protected bool _DeleteOnFinalize;
    /// <summary>
    /// Passes the pointer and the value 1 to Module1.qxl, then nulls the field, so a second call
    /// finds null and does nothing; it is virtual so a derived class can replace how the object is
    /// destroyed.
    /// </summary>
    protected virtual unsafe void DeleteInstance()
    {
        NativeShapeList* p = _NativeInstance;
        if (p != null)
        {
            Module1.qxl(p, 1);
            _NativeInstance = null;
        }
    }
    /// <summary>
    /// The fields first get null and true and are then overwritten by the arguments, so only the
    /// arguments decide the final state; passing a null instance yields a wrapper that already
    /// reports IsDisposed.
    /// </summary>
    public unsafe ShapeListBase(NativeShapeList* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }
    /// <summary>
    /// The init argument is not read; this overload only leaves the pointer null and ownership
    /// true, so IsDisposed stays true until a derived class stores a pointer.
    /// </summary>
    public unsafe ShapeListBase(InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }
    /// <summary>
    /// Reached through Dispose(bool) from both Dispose and the finalizer, so it must tolerate
    /// running twice: the null check turns the second run into a no-op.
    /// </summary>
    private unsafe void ReleaseNativeInstance()
    {
        if (!(this == null || _NativeInstance == null))
        {
            // Only an owned object is destroyed; a borrowed one (flag false) is just dropped by
            // clearing the pointer below.
            if (_DeleteOnFinalize)
            {
                DeleteInstance();
            }
            _NativeInstance = null;
        }
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDisposed()
    {
        // True once the pointer has been released, or if it was never set (InitMode constructor or
        // a null instance).
        return this == null || _NativeInstance == null;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public override unsafe bool Equals(object obj)
    {
        // Two wrappers are equal only when they hold the same native address; obj must be an
        // instance of this object's runtime type, so null or a wrapper of another type gives
        // false.
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return _NativeInstance == ((ShapeListBase)(obj))._NativeInstance;
        }
        return false;
    }
    public override unsafe int GetHashCode()
    {
        // Built from the pointer value, so wrappers that are Equal get equal hashes; on a 64-bit
        // process the cast keeps only the low 32 bits of the address.
        return (int)_NativeInstance;
    }
    /// <summary>
    /// The disposing flag is not consulted, so explicit disposal and finalization release the
    /// native object the same way.
    /// </summary>
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        ReleaseNativeInstance();
    }
    public void Dispose()
    {
        Dispose(true);
        // After an explicit release the finalizer is suppressed, so it cannot run the release
        // again later.
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }
    ~ShapeListBase()
    {
        // Runs only when Dispose was never called; it releases through the same path with
        // disposing set to false.
        Dispose(false);
    }

    /// <summary>
    /// Has a single value and serves only to pick the constructor that leaves the pointer null.
    /// </summary>
    public enum InitMode
    {
        Uninitialized,
    }
};
public abstract partial class ResourceBase: IDisposable
{
    protected unsafe NativeResource* _NativeInstance;
    protected bool _DeleteOnFinalize;
    /// <summary>
    /// Same two-step field setup as the other bases: defaults first, then the arguments decide
    /// pointer and ownership.
    /// </summary>
    public unsafe ResourceBase(NativeResource* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }
    /// <summary>
    /// Clears the pointer in every case, but calls DeleteInstance only for an owned object, so
    /// borrowed resources outlive this wrapper.
    /// </summary>
    private unsafe void ReleaseNativeInstance()
    {
        if (!(this == null || _NativeInstance == null))
        {
            if (_DeleteOnFinalize)
            {
                DeleteInstance();
            }
            _NativeInstance = null;
        }
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDisposed()
    {
        return this == null || _NativeInstance == null;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public override unsafe bool Equals(object obj)
    {
        // Equality is by native address, restricted to objects of this wrapper's runtime type.
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return _NativeInstance == ((ResourceBase)(obj))._NativeInstance;
        }
        return false;
    }
    public override unsafe int GetHashCode()
    {
        // Hash from the pointer value, consistent with Equals comparing the same pointer.
        return (int)_NativeInstance;
    }
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        ReleaseNativeInstance();
    }
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }
    ~ResourceBase()
    {
        Dispose(false);
    }

    protected enum InitMode
    {
        Uninitialized,
    }
};
/// <summary>
/// Defines a list of shapes
/// </summary>
public sealed partial class BRepExtrema_ShapeList : ShapeListBase, ITopoDSShapeList
{
    /// <summary>
    /// Item theIndex (from 0), found in its block of the vector. It is copied into a new native
    /// block of its own, so the wrapper does not point into this list.
    /// </summary>
    public unsafe TopoDS_Shape Value(int theIndex)
    {
        // Fetches the address of item theIndex inside the native vector; the index is passed on
        // unchecked, so it must lie between Lower() and Upper().
        byte* __item = Module1.NCollection_Vector_Value(_NativeInstance, theIndex);
        // The 12 bytes allocated here must match the 12 bytes copied below; changing one size
        // without the other would overrun or under-fill the block.
        var __copy = (global::TopoDS_Shape*)Module1.@new(12u);
        Buffer.MemoryCopy(__item, __copy, 12, 12);
        GC.KeepAlive(this);
        // The new TopoDS_Shape wraps the copied block, not the list's storage, so it stays valid
        // after the list changes or is disposed.
        return new TopoDS_Shape(__copy);
    }

    /// <summary>
    /// Ownership is chosen by the caller; pass false when the native list belongs to someone else.
    /// </summary>
    public unsafe BRepExtrema_ShapeList(NativeShapeList* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
    {
    }
    /// <summary>
    /// This overload always owns the list, so disposing the wrapper destroys the native list.
    /// </summary>
    public unsafe BRepExtrema_ShapeList(NativeShapeList* nativeInstance) : base(nativeInstance, true)
    {
    }
    /// <summary>
    /// Exposes the raw pointer without transferring ownership; when the wrapper owns the list, the
    /// pointer dangles once the wrapper is disposed.
    /// </summary>
    public unsafe NativeShapeList* NativeInstance
    {
        get
        {
            return _NativeInstance;
        }
    }
    /// <summary>
    /// Returns the number of items in the list.
    /// </summary>
    public unsafe int Length()
    {
        // The item count sits as an int at byte offset 24 of the native list; Size, Upper, IsEmpty
        // and SetIncrement read the same field.
        int returnVal = *(int*)((nint)_NativeInstance + 24);
        GC.KeepAlive(this);
        return returnVal;
    }
    /// <summary>
    /// Returns the number of items in the list.
    /// </summary>
    public unsafe int Size()
    {
        int returnVal = *(int*)((nint)_NativeInstance + 24);
        GC.KeepAlive(this);
        return returnVal;
    }
    /// <summary>
    /// Return lower bound index
    /// </summary>
    public int Lower()
    {
        GC.KeepAlive(this);
        // The list is indexed from 0, matching the index Value expects.
        return 0;
    }
    /// <summary>
    /// Return upper bound index,
    /// also is the index of last item
    /// </summary>
    public unsafe int Upper()
    {
        // Derived as count minus one: 3 items give 2, and an empty list gives -1, so the range
        // 0..Upper is empty.
        int returnVal = *(int*)((nint)_NativeInstance + 24) - 1;
        GC.KeepAlive(this);
        return returnVal;
    }
    /// <summary>
    /// Return true if the list is empty.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsEmpty()
    {
        // Same count field compared with zero, so it agrees with Length() == 0.
        bool returnVal = *(int*)((nint)_NativeInstance + 24) == 0;
        GC.KeepAlive(this);
        return returnVal;
    }
    /// <summary>
    /// Assignment operator.
    /// </summary>
    public unsafe BRepExtrema_ShapeList Assign(BRepExtrema_ShapeList theOther)
    {
        NativeShapeList* ret;
        // The result list is built in a fresh native block before anything is assigned. constructed
        // becomes true only after construction returns, so the finally block can tell whether
        // construction threw.
        NativeShapeList* voidptr0 = (NativeShapeList*)Module1.aipf(28);
        bool constructed = false;
        try
        {
            if (voidptr0 != null)
            {
                // The fresh block is constructed with the value 256 before it is used as the
                // assignment target below.
                ret = Module1.quj(voidptr0, 256);
                constructed = true;
            }
            else
            {
                ret = null;
                constructed = true;
            }
        }
        finally
        {
            if (!constructed)
            {
                // On an exception from the constructor call, the block is handed to the unwind
                // helper together with Module1.quk, so the partly built object is not left behind.
                delegate*<void*, void> destructor = &Module1.quk;
                Module1.___CxxCallUnwindDelDtor(destructor, (void*)voidptr0);
            }
        }
        // theOther is dereferenced directly, so a null argument throws NullReferenceException at
        // this point.
        NativeShapeList* nativeInstance = theOther._NativeInstance;
        // The assignment runs first with this list as target, and its result is then passed as the
        // source for the fresh list; this overload passes true where the other passes
        // theOwnAllocator.
        NativeShapeList* returnVal = Module1.qud(_NativeInstance, nativeInstance, true);
        Module1.qud(ret, returnVal, false);
        GC.KeepAlive(this);
        // The fresh list is wrapped with the one-argument constructor, so the returned wrapper
        // owns it; null is returned only when the native allocation gave null.
        return ret == null ? null : new BRepExtrema_ShapeList(ret);
    }
    /// <summary>
    /// Assignment operator.
    /// </summary>
    public unsafe BRepExtrema_ShapeList Assign(BRepExtrema_ShapeList theOther, [MarshalAs(UnmanagedType.U1)] bool theOwnAllocator)
    {
        NativeShapeList* ret;
        NativeShapeList* voidptr0 = (NativeShapeList*)Module1.aipf(28);
        bool constructed = false;
        try
        {
            if (voidptr0 != null)
            {
                ret = Module1.quj(voidptr0, 256);
                constructed = true;
            }
            else
            {
                ret = null;
                constructed = true;
            }
        }
        finally
        {
            if (!constructed)
            {
                delegate*<void*, void> destructor = &Module1.quk;
                Module1.___CxxCallUnwindDelDtor(destructor, (void*)voidptr0);
            }
        }
        NativeShapeList* nativeInstance = theOther._NativeInstance;
        // Identical to the overload above except that theOwnAllocator is forwarded instead of the
        // fixed true.
        NativeShapeList* returnVal = Module1.qud(_NativeInstance, nativeInstance, theOwnAllocator);
        Module1.qud(ret, returnVal, false);
        GC.KeepAlive(this);
        return ret == null ? null : new BRepExtrema_ShapeList(ret);
    }
    /// <summary>
    /// Removes the last item in the list.
    /// </summary>
    public unsafe void EraseLast()
    {
        // Forwards to the native removal; nothing here checks for an empty list before the call.
        Module1.qua(_NativeInstance);
        GC.KeepAlive(this);
    }
    /// <summary>
    /// Clear sequence
    /// </summary>
    public unsafe void Clear()
    {
        // Passes false for the release-memory argument, the same as calling Clear(false).
        Module1.qts(_NativeInstance, false);
        GC.KeepAlive(this);
    }
    /// <summary>
    /// Clear sequence
    /// </summary>
    public unsafe void Clear([MarshalAs(UnmanagedType.U1)] bool theReleaseMemory)
    {
        // theReleaseMemory is forwarded unchanged to the same native call that Clear() uses.
        Module1.qts(_NativeInstance, theReleaseMemory);
        GC.KeepAlive(this);
    }
    /// <summary>
    /// Sets a new increment number of items for the sequence. In order to
    /// decrease the number of allocations when using large sequences, you can assign
    /// a special increment for the sequence.
    /// Only works if the sequence is empty.
    /// </summary>
    public unsafe void SetIncrement(int theIncrement)
    {
        NativeShapeList* item = _NativeInstance;
        // The increment at offset 20 is written only while the count at offset 24 is zero; on a
        // non-empty list the call returns without any change or error.
        if (*(int*)((nint)item + 24) == 0)
        {
            *(int*)((nint)item + 20) = theIncrement;
        }
        GC.KeepAlive(this);
    }
    /// <summary>
    /// Returns an enumerator that can be used to enumerate the items contained in this instance.
    /// Implements the System.Collections.Generic.IEnumerable{TopoDS_Shape} interface.
    /// </summary>
    public System.Collections.Generic.IEnumerator<TopoDS_Shape> GetEnumerator()
    {
        GC.KeepAlive(this);
        // Upper() is read once, when the enumerator is made, and passed as the last index; for an
        // empty list that bound is -1.
        return new ShapeEnumerator(this, 0, Upper());
    }
    /// <summary>
    /// Returns an enumerator that can be used to enumerate the items contained in this instance.
    /// Implements the System.Collections.IEnumerable interface.
    /// </summary>
    public System.Collections.IEnumerator GetEnumerator2()
    {
        GC.KeepAlive(this);
        // Same enumerator and bounds as GetEnumerator, returned through the non-generic interface
        // type.
        return new ShapeEnumerator(this, 0, Upper());
    }
    /// <summary>
    /// Returns an enumerator that can be used to enumerate the items contained in this instance.
    /// Implements the System.Collections.IEnumerable interface.
    /// </summary>
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        // The explicit non-generic interface member delegates to GetEnumerator2, so both
        // enumeration paths yield the same items.
        return GetEnumerator2();
    }
};
public abstract partial class ElementFilterBase: IDisposable
{
    /// <summary>
    /// Native filter pointer, released by the same rules as the other bases: destroyed only when
    /// _DeleteOnFinalize is true.
    /// </summary>
    protected unsafe global::BRepExtrema_ElementFilter* _NativeInstance;
    protected bool _DeleteOnFinalize;
    public unsafe ElementFilterBase(global::BRepExtrema_ElementFilter* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }
    /// <summary>
    /// The init argument only selects this overload; the wrapper starts with no native object and
    /// reports IsDisposed.
    /// </summary>
    public unsafe ElementFilterBase(InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }
    private unsafe void ReleaseNativeInstance()
    {
        // Guarded by the pointer check, so repeated Dispose or a finalizer after Dispose does
        // nothing.
        if (!(this == null || _NativeInstance == null))
        {
            if (_DeleteOnFinalize)
            {
                DeleteInstance();
            }
            _NativeInstance = null;
        }
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDisposed()
    {
        return this == null || _NativeInstance == null;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public override unsafe bool Equals(object obj)
    {
        // Equality compares native addresses among wrappers of this runtime type only.
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return _NativeInstance == ((ElementFilterBase)(obj))._NativeInstance;
        }
        return false;
    }
    public override unsafe int GetHashCode()
    {
        return (int)_NativeInstance;
    }
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        ReleaseNativeInstance();
    }
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }
    ~ElementFilterBase()
    {
        Dispose(false);
    }

    public enum InitMode
    {
        Uninitialized,
    }
};
/// <summary>
/// Defines a criterion to filter result of BRepExtrema_DistShapeShape algorithm.
/// Returns the status of two elements during overlapping detection.
/// The following values are possible:
///    NoCheck - using criterion, elements can have no overlapping and does not require calculation of distance between them;
///    Overlap - elements overlaps, and should be excluded from the calculation;
///    DoCheck - elements has no overlapping and can take part in BRepExtrema_DistShapeShape calculation.
/// </summary>
public sealed class BRepExtrema_ElementFilter : ElementFilterBase
{
    /// <summary>
    /// Enumerates the flag values the BRepExtrema_ElementFilter is initialized with.
    /// </summary>
    public enum FilterResult
    {
        /// <summary>
        /// Values take default numbering: NoCheck is 0, Overlap is 1 and DoCheck is 2.
        /// </summary>
        NoCheck,
        Overlap,
        DoCheck,
    }
    public unsafe BRepExtrema_ElementFilter(global::BRepExtrema_ElementFilter* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
    {
    }
    /// <summary>
    /// This overload always takes ownership of the native filter.
    /// </summary>
    public unsafe BRepExtrema_ElementFilter(global::BRepExtrema_ElementFilter* nativeInstance) : base(nativeInstance, true)
    {
    }
    public unsafe global::BRepExtrema_ElementFilter* NativeInstance
    {
        get
        {
            return _NativeInstance;
        }
    }
};
public abstract class SolutionElemBase: IDisposable
{
    protected unsafe global::BRepExtrema_SolutionElem* _NativeInstance;
    protected bool _DeleteOnFinalize;
    /// <summary>
    /// Makes two Module1 calls on the same pointer, rkp and then aiop, and then nulls the field, so
    /// a later release finds nothing to free.
    /// </summary>
    protected virtual unsafe void DeleteInstance()
    {
        global::BRepExtrema_SolutionElem* instance;
        global::BRepExtrema_SolutionElem* p = _NativeInstance;
        if (p != null)
        {
            instance = p;
            Module1.rkp(instance);
            Module1.aiop((void*)instance);
            _NativeInstance = null;
        }
    }
    public unsafe SolutionElemBase(global::BRepExtrema_SolutionElem* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }
    /// <summary>
    /// Leaves the pointer null; until a derived class sets it, every accessor below would
    /// dereference null.
    /// </summary>
    public unsafe SolutionElemBase(InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }
    private unsafe void ReleaseNativeInstance()
    {
        if (!(this == null || _NativeInstance == null))
        {
            if (_DeleteOnFinalize)
            {
                DeleteInstance();
            }
            _NativeInstance = null;
        }
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDisposed()
    {
        return this == null || _NativeInstance == null;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public override unsafe bool Equals(object obj)
    {
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return _NativeInstance == ((SolutionElemBase)(obj))._NativeInstance;
        }
        return false;
    }
    public override unsafe int GetHashCode()
    {
        return (int)_NativeInstance;
    }
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        ReleaseNativeInstance();
    }
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }
    ~SolutionElemBase()
    {
        Dispose(false);
    }

    public enum InitMode
    {
        Uninitialized,
    }
};
/// <summary>
/// This class describes the structure used to keep information about
/// solutions found in the computation of extremum distance
/// between two shapes
/// </summary>
public sealed class BRepExtrema_SolutionElem : SolutionElemBase
{
    public unsafe BRepExtrema_SolutionElem(global::BRepExtrema_SolutionElem* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
    {
    }
    public unsafe BRepExtrema_SolutionElem(global::BRepExtrema_SolutionElem* nativeInstance) : base(nativeInstance, true)
    {
    }
    public unsafe global::BRepExtrema_SolutionElem* NativeInstance
    {
        get
        {
            return _NativeInstance;
        }
    }
    /// <summary>
    /// Returns the distance value of the solution.
    /// </summary>
    public unsafe double Dist()
    {
        // The distance is the double stored at offset 0 of the native element.
        double returnVal = *(double*)_NativeInstance;
        GC.KeepAlive(this);
        return returnVal;
    }
    /// <summary>
    /// Gets the type of support element of the solution.
    /// </summary>
    public unsafe BRepExtrema_SupportType SupportKind()
    {
        // The int at offset 32 is cast straight to BRepExtrema_SupportType with no range check.
        int returnVal = *(int*)((nint)_NativeInstance + 32);
        GC.KeepAlive(this);
        return (BRepExtrema_SupportType)returnVal;
    }
};
public abstract class DistanceSSBase: IDisposable
{
    protected unsafe global::BRepExtrema_DistanceSS* _NativeInstance;
    protected bool _DeleteOnFinalize;
    protected virtual unsafe void DeleteInstance()
    {
        global::BRepExtrema_DistanceSS* p = _NativeInstance;
        if (p != null)
        {
            // Destroys through Module1.qxi with the value 1, then nulls the field, following the
            // same pattern as the shape list base.
            Module1.qxi(p, 1);
            _NativeInstance = null;
        }
    }
    public unsafe DistanceSSBase(global::BRepExtrema_DistanceSS* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }
    public unsafe DistanceSSBase(InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }
    private unsafe void ReleaseNativeInstance()
    {
        if (!(this == null || _NativeInstance == null))
        {
            if (_DeleteOnFinalize)
            {
                DeleteInstance();
            }
            _NativeInstance = null;
        }
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDisposed()
    {
        return this == null || _NativeInstance == null;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public override unsafe bool Equals(object obj)
    {
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return _NativeInstance == ((DistanceSSBase)(obj))._NativeInstance;
        }
        return false;
    }
    public override unsafe int GetHashCode()
    {
        return (int)_NativeInstance;
    }
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        ReleaseNativeInstance();
    }
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }
    ~DistanceSSBase()
    {
        Dispose(false);
    }

    public enum InitMode
    {
        Uninitialized,
    }
};
public sealed class BRepExtrema_DistanceSS : DistanceSSBase
{
    public unsafe BRepExtrema_DistanceSS(global::BRepExtrema_DistanceSS* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
    {
    }
    public unsafe BRepExtrema_DistanceSS(global::BRepExtrema_DistanceSS* nativeInstance) : base(nativeInstance, true)
    {
    }
    public unsafe global::BRepExtrema_DistanceSS* NativeInstance
    {
        get
        {
            return _NativeInstance;
        }
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDone()
    {
        // A nonzero byte at offset 64 counts as done.
        bool returnVal = *(byte*)((nint)_NativeInstance + 64) != 0;
        GC.KeepAlive(this);
        return returnVal;
    }
    public unsafe double DistValue()
    {
        // Reads the double at offset 56; nothing here checks IsDone first.
        double returnVal = *(double*)((nint)_NativeInstance + 56);
        GC.KeepAlive(this);
        return returnVal;
    }
};
public sealed partial class BRepExtrema_DistShapeShape : DistShapeBase
{
    /// <summary>
    /// Internal constructors, so only code in this assembly can wrap a native distance object.
    /// </summary>
    internal unsafe BRepExtrema_DistShapeShape(global::BRepExtrema_DistShapeShape* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
    {
    }
    internal unsafe BRepExtrema_DistShapeShape(global::BRepExtrema_DistShapeShape* nativeInstance) : base(nativeInstance, true)
    {
    }
    internal unsafe global::BRepExtrema_DistShapeShape* NativeInstance
    {
        get
        {
            return _NativeInstance;
        }
    }
    /// <summary>
    /// Writes the double at offset 72 directly; the value is not range-checked.
    /// </summary>
    public unsafe void SetDeflection(double theDeflection)
    {
        *(double*)((nint)_NativeInstance + 72) = theDeflection;
        GC.KeepAlive(this);
    }
    public unsafe void LoadS1(TopoDS_Shape Shape1)
    {
        // Passes the shape's native pointer to Module1.akya; a null Shape1 throws
        // NullReferenceException before the call.
        Module1.akya(_NativeInstance, Shape1.NativeInstance);
        GC.KeepAlive(this);
    }
    public unsafe void LoadS2(TopoDS_Shape Shape1)
    {
        // Same as LoadS1, but through Module1.akxz, so it loads the second shape.
        Module1.akxz(_NativeInstance, Shape1.NativeInstance);
        GC.KeepAlive(this);
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool Perform(Message_ProgressRange theRange)
    {
        // Forwards the progress range's native pointer, and the native call returns the success
        // flag.
        bool returnVal = Module1.akxy(_NativeInstance, theRange.NativeInstance);
        GC.KeepAlive(this);
        return returnVal;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDone()
    {
        // Done when the byte at offset 8 is nonzero.
        bool returnVal = *(byte*)((nint)_NativeInstance + 8) != 0;
        GC.KeepAlive(this);
        return returnVal;
    }
    public unsafe int NbSolution()
    {
        // The solution count is the int at offset 36.
        int returnVal = *(int*)((nint)_NativeInstance + 36);
        GC.KeepAlive(this);
        return returnVal;
    }
    public unsafe double Value()
    {
        // Computed by a native call rather than read from a field.
        double returnVal = Module1.akxx(_NativeInstance);
        GC.KeepAlive(this);
        return returnVal;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool InnerSolution()
    {
        // True when the byte at offset 68 is nonzero.
        bool returnVal = *(byte*)((nint)_NativeInstance + 68) != 0;
        GC.KeepAlive(this);
        return returnVal;
    }
    public unsafe BRepExtrema_SupportType SupportTypeShape1(int N)
    {
        // Looks up element N in the sequence at offset 12, then reads the int at offset 32 of that
        // element, the same offset SupportKind reads in a solution element.
        int returnVal = *(int*)((nint)Module1.akye((NativeSequence7*)((nint)_NativeInstance + 12), N) + 32);
        GC.KeepAlive(this);
        return (BRepExtrema_SupportType)returnVal;
    }
    public unsafe BRepExtrema_SupportType SupportTypeShape2(int N)
    {
        // Same lookup as SupportTypeShape1, but in the sequence at offset 40, which holds the
        // second shape's solutions.
        int returnVal = *(int*)((nint)Module1.akye((NativeSequence7*)((nint)_NativeInstance + 40), N) + 32);
        GC.KeepAlive(this);
        return (BRepExtrema_SupportType)returnVal;
    }
    /// <summary>
    /// Stores the flag's integer value at offset 300.
    /// </summary>
    public unsafe void SetFlag(Extrema_ExtFlag F)
    {
        *(int*)((nint)_NativeInstance + 300) = (int)F;
        GC.KeepAlive(this);
    }
    /// <summary>
    /// Stores the algorithm's integer value at offset 304.
    /// </summary>
    public unsafe void SetAlgo(Extrema_ExtAlgo A)
    {
        *(int*)((nint)_NativeInstance + 304) = (int)A;
        GC.KeepAlive(this);
    }
    /// <summary>
    /// Writes 1 or 0 to the byte at offset 428, which IsMultiThread reads back, so a set followed
    /// by a get returns the same value.
    /// </summary>
    public unsafe void SetMultiThread([MarshalAs(UnmanagedType.U1)] bool theIsMultiThread)
    {
        *(byte*)((nint)_NativeInstance + 428) = theIsMultiThread ? (byte)1 : (byte)0;
        GC.KeepAlive(this);
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsMultiThread()
    {
        bool returnVal = *(byte*)((nint)_NativeInstance + 428) != 0;
        GC.KeepAlive(this);
        return returnVal;
    }
};
public abstract class DistShapeBase: IDisposable
{
    /// <summary>
    /// private protected, so only derived classes in this assembly can reach the raw pointer.
    /// </summary>
    private protected unsafe global::BRepExtrema_DistShapeShape* _NativeInstance;
    protected bool _DeleteOnFinalize;
    /// <summary>
    /// Calls Module1.qyf and then Module1.aiop on the pointer, in that order, and then clears the
    /// field.
    /// </summary>
    protected virtual unsafe void DeleteInstance()
    {
        global::BRepExtrema_DistShapeShape* instance;
        global::BRepExtrema_DistShapeShape* p = _NativeInstance;
        if (p != null)
        {
            instance = p;
            Module1.qyf(instance);
            Module1.aiop((void*)instance);
            _NativeInstance = null;
        }
    }
    /// <summary>
    /// Internal, matching the internal constructors of BRepExtrema_DistShapeShape that chain to it.
    /// </summary>
    internal unsafe DistShapeBase(global::BRepExtrema_DistShapeShape* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }
    public unsafe DistShapeBase(InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }
    private unsafe void ReleaseNativeInstance()
    {
        if (!(this == null || _NativeInstance == null))
        {
            if (_DeleteOnFinalize)
            {
                DeleteInstance();
            }
            _NativeInstance = null;
        }
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDisposed()
    {
        return this == null || _NativeInstance == null;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public override unsafe bool Equals(object obj)
    {
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return _NativeInstance == ((DistShapeBase)(obj))._NativeInstance;
        }
        return false;
    }
    public override unsafe int GetHashCode()
    {
        return (int)_NativeInstance;
    }
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        ReleaseNativeInstance();
    }
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }
    ~DistShapeBase()
    {
        Dispose(false);
    }

    public enum InitMode
    {
        Uninitialized,
    }
};
public abstract class ExtCCBase: IDisposable
{
    protected unsafe global::BRepExtrema_ExtCC* _NativeInstance;
    protected bool _DeleteOnFinalize;
    /// <summary>
    /// Calls Module1.qye and then Module1.aiop on the pointer, then clears the field so a later
    /// release is a no-op.
    /// </summary>
    protected virtual unsafe void DeleteInstance()
    {
        global::BRepExtrema_ExtCC* instance;
        global::BRepExtrema_ExtCC* p = _NativeInstance;
        if (p != null)
        {
            instance = p;
            Module1.qye(instance);
            Module1.aiop((void*)instance);
            _NativeInstance = null;
        }
    }
    public unsafe ExtCCBase(global::BRepExtrema_ExtCC* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }
    /// <summary>
    /// Starts with a null pointer and ownership true; the init argument is not read.
    /// </summary>
    public unsafe ExtCCBase(InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }
    private unsafe void ReleaseNativeInstance()
    {
        if (!(this == null || _NativeInstance == null))
        {
            if (_DeleteOnFinalize)
            {
                DeleteInstance();
            }
            _NativeInstance = null;
        }
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDisposed()
    {
        return this == null || _NativeInstance == null;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public override unsafe bool Equals(object obj)
    {
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return _NativeInstance == ((ExtCCBase)(obj))._NativeInstance;
        }
        return false;
    }
    public override unsafe int GetHashCode()
    {
        return (int)_NativeInstance;
    }
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        ReleaseNativeInstance();
    }
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }
    ~ExtCCBase()
    {
        Dispose(false);
    }

    public enum InitMode
    {
        Uninitialized,
    }
};
public sealed class BRepExtrema_ExtCC : ExtCCBase
{
    public unsafe BRepExtrema_ExtCC(global::BRepExtrema_ExtCC* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
    {
    }
    public unsafe BRepExtrema_ExtCC(global::BRepExtrema_ExtCC* nativeInstance) : base(nativeInstance, true)
    {
    }
    public unsafe global::BRepExtrema_ExtCC* NativeInstance
    {
        get
        {
            return _NativeInstance;
        }
    }
    /// <summary>
    /// Takes the second edge, while Perform takes the first; each passes the edge's native pointer.
    /// </summary>
    public unsafe void Initialize(TopoDS_Edge E2)
    {
        Module1.akxo(_NativeInstance, E2.NativeInstance);
        GC.KeepAlive(this);
    }
    public unsafe void Perform(TopoDS_Edge E1)
    {
        // Forwards the first edge to the native object set up through Initialize.
        Module1.akxn(_NativeInstance, E1.NativeInstance);
        GC.KeepAlive(this);
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDone()
    {
        // The same native address is reinterpreted as an Extrema_ExtCC, so this query and NbExt,
        // IsParallel and SquareDistance treat the wrapped object as that type at offset 0.
        bool returnVal = Module1.akxm((global::Extrema_ExtCC*)_NativeInstance);
        GC.KeepAlive(this);
        return returnVal;
    }
    public unsafe int NbExt()
    {
        // The count is returned as the native call gives it; N below should stay within it.
        int returnVal = Module1.akxl((global::Extrema_ExtCC*)_NativeInstance);
        GC.KeepAlive(this);
        return returnVal;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsParallel()
    {
        // A parallel result is reported by the native call; N-based queries are not checked
        // against it here.
        bool returnVal = Module1.akxk((global::Extrema_ExtCC*)_NativeInstance);
        GC.KeepAlive(this);
        return returnVal;
    }
    /// <summary>
    /// Returns the square distance for the point
    /// of range N.
    /// </summary>
    public unsafe double SquareDistance(int N)
    {
        // The result is a squared length, so the distance is its square root: 9.0 gives 3.0.
        double returnVal = Module1.akxj((global::Extrema_ExtCC*)_NativeInstance, N);
        GC.KeepAlive(this);
        return returnVal;
    }
    public unsafe double ParameterOnE1(int N)
    {
        // Unlike the queries above, passes the pointer without a cast; N is forwarded unchecked.
        double returnVal = Module1.akxi(_NativeInstance, N);
        GC.KeepAlive(this);
        return returnVal;
    }
    public unsafe double ParameterOnE2(int N)
    {
        // Same as ParameterOnE1, but gives the parameter on the second edge.
        double returnVal = Module1.akxg(_NativeInstance, N);
        GC.KeepAlive(this);
        return returnVal;
    }
};
