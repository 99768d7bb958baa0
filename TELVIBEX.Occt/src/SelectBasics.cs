/*
 * Holds a managed handle on a native SelectBasics object and exposes two owner priority bounds.
 * SelectBasicsBase carries the pointer, its ownership flag and the release logic, while the sealed
 * SelectBasics adds the raw pointer accessor and the static bounds. Release frees the object
 * through Module1.delete only for owning wrappers and always clears the pointer.
 */
using System;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt {
public abstract class SelectBasicsBase : System.IDisposable {
    protected unsafe global::SelectBasics * _NativeInstance;
    protected bool _DeleteOnFinalize;
    /// <summary>
    /// Frees through Module1.delete and clears the field, so ReleaseNative and any repeat call see
    /// null.
    /// </summary>
    protected virtual unsafe void DeleteInstance() {
        global::SelectBasics * __local__ = _NativeInstance;
        if (__local__ != null) {
            Module1.delete((void *)__local__, (global::System.UInt32)(1));
            _NativeInstance = default(global::SelectBasics *);
        }
    }
    public unsafe SelectBasicsBase(global::SelectBasics * instance, [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@U1)] global::System.Boolean deleteOnFinalize) {
        _NativeInstance = default(global::SelectBasics *);
        _DeleteOnFinalize = true;
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }
    /// <summary>
    /// Runs only if Dispose was never called, since Dispose suppresses finalization.
    /// </summary>
    ~SelectBasicsBase() {
        Dispose(false);
    }
    private unsafe void Destruct() {
        ReleaseNative();
    }
    private unsafe void ReleaseNative() {
        if (((this != null) && (_NativeInstance != null))) {
            if (_DeleteOnFinalize) {
                DeleteInstance();
            }
            _NativeInstance = default(global::SelectBasics *);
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
            return _NativeInstance == ((global::TELVIBEX.Occt.SelectBasicsBase)obj)._NativeInstance;
        }
        return false;
    }
    /// <summary>
    /// Two equal wrappers share a native address and therefore a hash. A disposed wrapper hashes to
    /// 0.
    /// </summary>
    public override unsafe global::System.Int32 GetHashCode() {
        return (int)_NativeInstance;
    }
    protected virtual void Dispose([global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@U1)] global::System.Boolean disposing) {
        ReleaseNative();
    }
    public void Dispose() {
        Dispose(true);
        global::System.GC.SuppressFinalize(this);
        global::System.GC.KeepAlive(this);
    }
    public unsafe SelectBasicsBase(global::TELVIBEX.Occt.SelectBasicsBase.InitMode init) {
        _NativeInstance = default(global::SelectBasics *);
        _DeleteOnFinalize = true;
    }
    public enum InitMode {
        @Uninitialized = 0,
    }
} // end of class SelectBasicsBase
public sealed class SelectBasics : global::TELVIBEX.Occt.SelectBasicsBase {
    /// <summary>
    /// Borrowing form: the wrapper never frees this pointer, so whoever created the native object
    /// must keep it alive and delete it.
    /// </summary>
    public unsafe SelectBasics(global::SelectBasics * nativeInstance) : base ( nativeInstance , false) {
    }
    public unsafe SelectBasics(global::SelectBasics * nativeInstance, [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@U1)] global::System.Boolean deleteOnFinalize) : base ( nativeInstance , deleteOnFinalize) {
    }
    /// <summary>
    /// Returns the pointer as stored, which is null once released. Callers must not keep it past
    /// Dispose of an owning wrapper.
    /// </summary>
    public unsafe global::SelectBasics * NativeInstance {
        get {
            return _NativeInstance;
        }
    }
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@I4)]
    public static global::System.Int32 MaxOwnerPriority() {
        return (int)(9);
    }
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.@I4)]
    public static global::System.Int32 MinOwnerPriority() {
        return (int)(0);
    }
} // end of class SelectBasics
} // end of namespace TELVIBEX.Occt
