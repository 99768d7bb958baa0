/*
 * Wraps a native list of filters and its iterator. ListIteratorBase holds the iterator pointer
 * with the usual ownership flag and release path. SelectMgr_ListOfFilter reads the list's size
 * straight from native memory and delegates reversal to Module1, and its nested Iterator tests for
 * a current item by reading the native iterator's first field. Each method that touches native
 * memory ends with GC.KeepAlive, so the wrapper and its finalizer cannot release the native object
 * mid-call.
 */
using System;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt {
public abstract class ListIteratorBase : System.IDisposable {
    protected unsafe global::TELVIBEX.Occt.NativeListIterator * _NativeInstance;
    protected bool _DeleteOnFinalize;
    /// <summary>
    /// Frees with Module1.delete and nulls the field, so a second call is harmless.
    /// </summary>
    protected virtual unsafe void DeleteInstance() {
        global::TELVIBEX.Occt.NativeListIterator * __local__ = _NativeInstance;
        if (__local__ != null) {
            Module1.delete((void *)__local__, (global::System.UInt32)(8));
            _NativeInstance = default(global::TELVIBEX.Occt.NativeListIterator *);
        }
    }
    public unsafe ListIteratorBase(global::TELVIBEX.Occt.NativeListIterator * instance, [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@U1)] global::System.Boolean deleteOnFinalize) {
        _NativeInstance = default(global::TELVIBEX.Occt.NativeListIterator *);
        _DeleteOnFinalize = true;
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }
    private unsafe void Destruct() {
        ReleaseNative();
    }
    /// <summary>
    /// Non-owning wrappers skip DeleteInstance but still drop the pointer.
    /// </summary>
    private unsafe void ReleaseNative() {
        if (((this != null) && (_NativeInstance != null))) {
            if (_DeleteOnFinalize) {
                DeleteInstance();
            }
            _NativeInstance = default(global::TELVIBEX.Occt.NativeListIterator *);
        }
    }
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@U1)]
    public unsafe global::System.Boolean IsDisposed() {
        return !(((this != null) && (_NativeInstance != null)));
    }
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@U1)]
    public override unsafe global::System.Boolean Equals(global::System.Object obj) {
        // Compares addresses. obj must be of this runtime type or a subtype, otherwise the result
        // is false.
        if (GetType().IsInstanceOfType(obj)) {
            global::System.GC.KeepAlive((global::System.Object)this);
            return _NativeInstance == ((global::TELVIBEX.Occt.ListIteratorBase)obj)._NativeInstance;
        }
        return false;
    }
    public override unsafe global::System.Int32 GetHashCode() {
        return (int)_NativeInstance;
    }
    protected virtual void Dispose([global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@U1)] global::System.Boolean disposing) {
        ReleaseNative();
    }
    /// <summary>
    /// Runs the release once and suppresses the finalizer so the release is not repeated.
    /// </summary>
    public void Dispose() {
        Dispose(true);
        global::System.GC.SuppressFinalize(this);
        global::System.GC.KeepAlive(this);
    }
    ~ListIteratorBase() {
        Dispose(false);
    }
    /// <summary>
    /// Leaves the wrapper empty, with IsDisposed true.
    /// </summary>
    public unsafe ListIteratorBase(global::TELVIBEX.Occt.ListIteratorBase.InitMode init) {
        _NativeInstance = default(global::TELVIBEX.Occt.NativeListIterator *);
        _DeleteOnFinalize = true;
    }
    public enum InitMode {
        @Uninitialized = 0,
    }
} // end of class ListIteratorBase
public sealed class SelectMgr_ListOfFilter : global::TELVIBEX.Occt.NCollection_BaseList {
    /// <summary>
    /// Reinterprets the base list pointer as the filter list type. This is only a pointer cast;
    /// nothing is converted.
    /// </summary>
    public unsafe global::TELVIBEX.Occt.NativeFilterList * NativeInstance {
        get {
            return (global::TELVIBEX.Occt.NativeFilterList *)_NativeInstance;
        }
    }
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@I4)]
    public unsafe global::System.Int32 Size() {
        global::System.Int32 __ret = *(int *)((byte *)_NativeInstance + 16);
        global::System.GC.KeepAlive((global::System.Object)this);
        return __ret;
    }
    public unsafe void Reverse() {
        // Reverses the native list in place through Module1.aivh.
        Module1.aivh(_NativeInstance);
        global::System.GC.KeepAlive((global::System.Object)this);
    }
    public sealed class Iterator : global::TELVIBEX.Occt.ListIteratorBase {
        /// <summary>
        /// Borrowing form, so this wrapper never frees the iterator.
        /// </summary>
        public unsafe Iterator(global::TELVIBEX.Occt.NativeListIterator * nativeInstance) : base ( nativeInstance , false) {
        }
        public unsafe Iterator(global::TELVIBEX.Occt.NativeListIterator * nativeInstance, [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@U1)] global::System.Boolean deleteOnFinalize) : base ( nativeInstance , deleteOnFinalize) {
        }
        public unsafe global::TELVIBEX.Occt.NativeListIterator * NativeInstance {
            get {
                return _NativeInstance;
            }
        }
        [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@U1)]
        public unsafe global::System.Boolean More() {
            global::System.Boolean __ret = *(int *)_NativeInstance != 0;
            global::System.GC.KeepAlive((global::System.Object)this);
            return __ret;
        }
    } // end of class Iterator
} // end of class SelectMgr_ListOfFilter
} // end of namespace TELVIBEX.Occt
