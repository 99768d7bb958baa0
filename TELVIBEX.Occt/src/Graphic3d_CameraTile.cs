/*
 * Defines a managed holder for a native camera tile pointer that may own or only borrow it, plus
 * the tile class built on it. The holder frees the native object only when its flag marks it as
 * owned, from Dispose or the finalizer, and clears the pointer either way so later release calls
 * do nothing. Graphic3d_CameraTile always borrows, reads and writes IsTopDown directly in native
 * memory, and asks native code for IsValid.
 */
using System;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt
{
public abstract class NativeTileWrapper : IDisposable
{
protected unsafe global::Graphic3d_CameraTile* _NativeInstance;
protected bool _DeleteOnFinalize;
protected virtual unsafe void DeleteInstance()
{
global::Graphic3d_CameraTile* value = _NativeInstance;
if (value != null)
{
Module1.delete(value, 28u);
_NativeInstance = null;
}
}
public unsafe NativeTileWrapper(global::Graphic3d_CameraTile* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
{
_NativeInstance = null;
_DeleteOnFinalize = true;
_NativeInstance = instance;
_DeleteOnFinalize = deleteOnFinalize;
}
~NativeTileWrapper()
{
FinalizeInstance();
}
private void FinalizeInstance()
{
ReleaseInstance();
}
private unsafe void ReleaseInstance()
{
if (_NativeInstance != null)
{
// Borrowed pointers are only forgotten, not freed; every Graphic3d_CameraTile is in this case
// because it passes deleteOnFinalize false.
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
return _NativeInstance == null;
}
[return: MarshalAs(UnmanagedType.U1)]
public override unsafe bool Equals(object obj)
{
if (GetType().IsInstanceOfType(obj))
{
global::System.GC.KeepAlive(this);
return (global::System.IntPtr)_NativeInstance == (global::System.IntPtr)((NativeTileWrapper)obj)._NativeInstance;
}
return false;
}
public override unsafe int GetHashCode()
{
// The hash is the pointer value cast to int, so wrappers that Equals treats as equal also hash
// equal.
return (int)_NativeInstance;
}
protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
{
ReleaseInstance();
}
public void Dispose()
{
Dispose(true);
global::System.GC.SuppressFinalize(this);
global::System.GC.KeepAlive(this);
}
/// <summary>
/// Leaves the pointer null, so IsDisposed reports true from the start.
/// </summary>
public unsafe NativeTileWrapper(InitMode init)
{
_NativeInstance = null;
_DeleteOnFinalize = true;
}
public enum InitMode : int
{
Uninitialized = 0
}
}public sealed class Graphic3d_CameraTile : NativeTileWrapper
{
public unsafe Graphic3d_CameraTile(global::Graphic3d_CameraTile* nativeInstance)
: base(nativeInstance, deleteOnFinalize: false)
{
}
public unsafe global::Graphic3d_CameraTile* NativeInstance
{
get
{
return _NativeInstance;
}
}
public unsafe bool IsTopDown
{
[return: MarshalAs(UnmanagedType.U1)]
get
{
// Byte at offset 24 of the native tile; any nonzero byte reads as true.
return *((byte*)_NativeInstance + 24) != 0;
}
[param: MarshalAs(UnmanagedType.U1)]
set
{
*(bool*)((byte*)_NativeInstance + 24) = value;
}
}
[return: MarshalAs(UnmanagedType.U1)]
public unsafe bool IsValid()
{
bool result = Module1.xbs(_NativeInstance);
global::System.GC.KeepAlive(this);
return result;
}
}}
