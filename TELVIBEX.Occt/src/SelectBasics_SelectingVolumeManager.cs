/*
 * Wraps a native selecting volume manager pointer. The base class owns the pointer, its ownership
 * flag and the release path, which calls DeleteInstance only for owning wrappers and then clears
 * the pointer. The derived class only forwards pointers and exposes them. Its parameterless
 * constructor never yields an object: it throws after building an empty base.
 */
using System;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt {
public abstract partial class SelectingVolumeManagerBase : System.IDisposable {
    protected unsafe global::SelectBasics_SelectingVolumeManager * _NativeInstance;
    protected bool _DeleteOnFinalize;
    /// <summary>
    /// Ownership comes from deleteOnFinalize. The one-argument derived constructor passes false, so
    /// that wrapper only borrows.
    /// </summary>
    public unsafe SelectingVolumeManagerBase(global::SelectBasics_SelectingVolumeManager * instance, [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@U1)] global::System.Boolean deleteOnFinalize) {
        _NativeInstance = default(global::SelectBasics_SelectingVolumeManager *);
        _DeleteOnFinalize = true;
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }
    public unsafe SelectingVolumeManagerBase(global::TELVIBEX.Occt.SelectingVolumeManagerBase.InitMode init) {
        _NativeInstance = default(global::SelectBasics_SelectingVolumeManager *);
        _DeleteOnFinalize = true;
    }
    private unsafe void Destruct() {
        ReleaseNative();
    }
    /// <summary>
    /// Guarded by the null check, so a release on an empty or already released wrapper does
    /// nothing.
    /// </summary>
    private unsafe void ReleaseNative() {
        if (((this != null) && (_NativeInstance != null))) {
            if (_DeleteOnFinalize) {
                DeleteInstance();
            }
            _NativeInstance = default(global::SelectBasics_SelectingVolumeManager *);
        }
    }
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@U1)]
    public unsafe global::System.Boolean IsDisposed() {
        return !(((this != null) && (_NativeInstance != null)));
    }
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@U1)]
    public override unsafe global::System.Boolean Equals(global::System.Object obj) {
        // Compares addresses, not contents, so two wrappers around distinct native objects with
        // the same state are unequal.
        if (GetType().IsInstanceOfType(obj)) {
            global::System.GC.KeepAlive((global::System.Object)this);
            return _NativeInstance == ((global::TELVIBEX.Occt.SelectingVolumeManagerBase)obj)._NativeInstance;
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
    /// KeepAlive after SuppressFinalize keeps the object reachable until the release has run, so
    /// the finalizer cannot race it.
    /// </summary>
    public void Dispose() {
        Dispose(true);
        global::System.GC.SuppressFinalize(this);
        global::System.GC.KeepAlive(this);
    }
    ~SelectingVolumeManagerBase() {
        Dispose(false);
    }
    public enum InitMode {
        @Uninitialized = 0,
    }
} // end of class SelectingVolumeManagerBase
public class SelectBasics_SelectingVolumeManager : global::TELVIBEX.Occt.SelectingVolumeManagerBase {
    /// <summary>
    /// The base call leaves the pointer null, so the finally block's Dispose(true) finds nothing to
    /// free, and only the NotImplementedException reaches the caller. __o__hasException keeps its
    /// default of false, so the finally branch always runs. Because SuppressFinalize is not called
    /// here, the finalizer may still run later, and its Dispose(false) also finds null.
    /// </summary>
    public SelectBasics_SelectingVolumeManager() : base ( InitMode.@Uninitialized ) {
        System.Boolean __o__hasException = default(global::System.Boolean);
        try {
            throw new global::System.NotImplementedException("Native class is abstract");
        }
        finally {
            if (!__o__hasException) {
                Dispose(true);
            }
        }
    }
    public unsafe SelectBasics_SelectingVolumeManager(global::SelectBasics_SelectingVolumeManager * nativeInstance) : base ( nativeInstance , false) {
    }
    public unsafe SelectBasics_SelectingVolumeManager(global::SelectBasics_SelectingVolumeManager * nativeInstance, [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@U1)] global::System.Boolean deleteOnFinalize) : base ( nativeInstance , deleteOnFinalize) {
    }
    /// <summary>
    /// Null after release. An owning wrapper frees the object this pointer names, so copies of the
    /// pointer must not outlive the wrapper.
    /// </summary>
    public unsafe global::SelectBasics_SelectingVolumeManager * NativeInstance {
        get {
            return _NativeInstance;
        }
    }
} // end of class SelectBasics_SelectingVolumeManager
} // end of namespace TELVIBEX.Occt
