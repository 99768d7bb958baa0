/*
 * Wraps a pointer to a native sequence iterator with the same ownership rules as the sequence
 * wrapper. The instance is freed through Module1.delete only when the wrapper was built with
 * deleteOnFinalize true, and the pointer is cleared on every release. Disposal may come from
 * Dispose or from the finalizer, and both end in ReleaseNative.
 */
using System;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt {
public abstract class NativeSequenceIteratorBase4 : System.IDisposable {
    protected unsafe global::TELVIBEX.Occt.NativeSequence4.Iterator * _NativeInstance;
    protected bool _DeleteOnFinalize;
    /// <summary>
    /// Copies the pointer to a local before freeing and nulls the field afterwards, so a repeated
    /// call finds null and frees nothing.
    /// </summary>
    protected virtual unsafe void DeleteInstance() {
        global::TELVIBEX.Occt.NativeSequence4.Iterator * __local__ = _NativeInstance;
        if (__local__ != null) {
            Module1.delete((void *)__local__, (global::System.UInt32)(8));
            _NativeInstance = default(global::TELVIBEX.Occt.NativeSequence4.Iterator *);
        }
    }
    public unsafe NativeSequenceIteratorBase4(global::TELVIBEX.Occt.NativeSequence4.Iterator * instance, [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@U1)] global::System.Boolean deleteOnFinalize) {
        _NativeInstance = default(global::TELVIBEX.Occt.NativeSequence4.Iterator *);
        _DeleteOnFinalize = true;
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }
    private void Destruct() {
        ReleaseNative();
    }
    private unsafe void ReleaseNative() {
        // A borrowed pointer (deleteOnFinalize false) is only forgotten, never freed.
        if (((this != null) && (_NativeInstance != null))) {
            if (_DeleteOnFinalize) {
                DeleteInstance();
            }
            _NativeInstance = default(global::TELVIBEX.Occt.NativeSequence4.Iterator *);
        }
    }
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@U1)]
    public unsafe global::System.Boolean IsDisposed() {
        return !(((this != null) && (_NativeInstance != null)));
    }
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@U1)]
    public override unsafe global::System.Boolean Equals(global::System.Object obj) {
        if (GetType().IsInstanceOfType(obj)) {
            global::System.GC.KeepAlive((global::System.Object)this);
            return _NativeInstance == ((global::TELVIBEX.Occt.NativeSequenceIteratorBase4)obj)._NativeInstance;
        }
        return false;
    }
    /// <summary>
    /// Uses the native address as the hash, so wrappers that Equals treats as equal hash alike.
    /// After disposal the pointer is null and the hash is 0.
    /// </summary>
    public override unsafe global::System.Int32 GetHashCode() {
        return (int)_NativeInstance;
    }
    protected virtual void Dispose([global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@U1)] global::System.Boolean disposing) {
        ReleaseNative();
    }
    /// <summary>
    /// Dispose(false) takes the same path as Dispose(true), because the flag is not consulted in
    /// this class.
    /// </summary>
    ~NativeSequenceIteratorBase4() {
        Dispose(false);
    }
    public void Dispose() {
        Dispose(true);
        global::System.GC.SuppressFinalize(this);
        global::System.GC.KeepAlive(this);
    }
    /// <summary>
    /// Builds an empty wrapper whose IsDisposed stays true until a pointer is assigned.
    /// </summary>
    public unsafe NativeSequenceIteratorBase4(global::TELVIBEX.Occt.NativeSequenceIteratorBase4.InitMode init) {
        _NativeInstance = default(global::TELVIBEX.Occt.NativeSequence4.Iterator *);
        _DeleteOnFinalize = true;
    }
    public enum InitMode {
        @Uninitialized = 0,
    }
} // end of class NativeSequenceIteratorBase4
} // end of namespace TELVIBEX.Occt
