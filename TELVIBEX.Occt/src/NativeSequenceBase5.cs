/*
 * Wraps a raw pointer to a native sequence object and ties the object's lifetime to the managed
 * wrapper through the dispose pattern. A wrapper either owns the pointer, and releasing it calls
 * DeleteInstance, or only borrows it. In both cases the field is then nulled, so later releases do
 * nothing and IsDisposed reports true. Equality and hashing go by the native address, so two
 * wrappers around one object compare equal.
 */
using System;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt {
public abstract partial class NativeSequenceBase5 : System.IDisposable {
    protected unsafe global::TELVIBEX.Occt.NativeSequence4 * _NativeInstance;
    protected bool _DeleteOnFinalize;
    /// <summary>
    /// The defaults written first are overwritten by the arguments. A caller passing
    /// deleteOnFinalize false keeps ownership of the native object.
    /// </summary>
    public unsafe NativeSequenceBase5(global::TELVIBEX.Occt.NativeSequence4 * instance, [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@U1)] global::System.Boolean deleteOnFinalize) {
        _NativeInstance = default(global::TELVIBEX.Occt.NativeSequence4 *);
        _DeleteOnFinalize = true;
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }
    private void Destruct() {
        ReleaseNative();
    }
    /// <summary>
    /// Runs from explicit Dispose and from the finalizer. Nulling the pointer after the optional
    /// delete makes a second call a no-op.
    /// </summary>
    private unsafe void ReleaseNative() {
        if (((this != null) && (_NativeInstance != null))) {
            if (_DeleteOnFinalize) {
                DeleteInstance();
            }
            _NativeInstance = default(global::TELVIBEX.Occt.NativeSequence4 *);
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
            return _NativeInstance == ((global::TELVIBEX.Occt.NativeSequenceBase5)obj)._NativeInstance;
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
    /// SuppressFinalize stops the finalizer from releasing again, and KeepAlive keeps this object
    /// reachable until the release has finished.
    /// </summary>
    public void Dispose() {
        Dispose(true);
        global::System.GC.SuppressFinalize(this);
        global::System.GC.KeepAlive(this);
    }
    ~NativeSequenceBase5() {
        Dispose(false);
    }
    /// <summary>
    /// Leaves the pointer null, so the wrapper counts as disposed until a derived constructor
    /// stores an instance.
    /// </summary>
    public unsafe NativeSequenceBase5(global::TELVIBEX.Occt.NativeSequenceBase5.InitMode init) {
        _NativeInstance = default(global::TELVIBEX.Occt.NativeSequence4 *);
        _DeleteOnFinalize = true;
    }
    public enum InitMode {
        @Uninitialized = 0,
    }
} // end of class NativeSequenceBase5
} // end of namespace TELVIBEX.Occt
