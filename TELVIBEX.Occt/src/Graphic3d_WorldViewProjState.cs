/*
 * Defines the same owning-or-borrowing holder for a native world-view-projection state record, and
 * a class that works on that record in place. The record is read and written by offset: a validity
 * byte at 0, a camera pointer stored as an int at 4, and 32-bit projection and world-view counters
 * at 8 and 12. Reset and the Initialize overloads overwrite all four fields. IsProjectionChanged
 * and IsWorldViewChanged compare three of those fields with another state, while IsChanged leaves
 * the comparison to native code.
 */
using System;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt
{
public abstract class NativeWrapper : IDisposable
{
protected unsafe global::Graphic3d_WorldViewProjState* _NativeInstance;
protected bool _DeleteOnFinalize;
protected virtual unsafe void DeleteInstance()
{
global::Graphic3d_WorldViewProjState* value = _NativeInstance;
if (value != null)
{
// Reached only from ReleaseInstance when _DeleteOnFinalize is set, so borrowed records are never
// passed here.
Module1.delete(value, 16u);
_NativeInstance = null;
}
}
public unsafe NativeWrapper(global::Graphic3d_WorldViewProjState* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
{
_NativeInstance = null;
_DeleteOnFinalize = true;
_NativeInstance = instance;
_DeleteOnFinalize = deleteOnFinalize;
}
~NativeWrapper()
{
FinalizeInstance();
}
private void FinalizeInstance()
{
ReleaseInstance();
}
private unsafe void ReleaseInstance()
{
// The pointer is cleared even when not owned, so a second Dispose does nothing and IsDisposed
// turns true.
if (_NativeInstance != null)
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
return _NativeInstance == null;
}
[return: MarshalAs(UnmanagedType.U1)]
public override unsafe bool Equals(object obj)
{
// Equal only when obj is of this runtime type or a subtype and wraps the same native address, so
// separate wrapper objects over one record compare equal.
if (GetType().IsInstanceOfType(obj))
{
global::System.GC.KeepAlive(this);
return (global::System.IntPtr)_NativeInstance == (global::System.IntPtr)((NativeWrapper)obj)._NativeInstance;
}
return false;
}
public override unsafe int GetHashCode()
{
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
public unsafe NativeWrapper(InitMode init)
{
_NativeInstance = null;
_DeleteOnFinalize = true;
}
public enum InitMode : int
{
Uninitialized = 0
}
}public sealed class Graphic3d_WorldViewProjState : NativeWrapper
{
/// <summary>
/// Always borrows: this wrapper never frees the native record.
/// </summary>
public unsafe Graphic3d_WorldViewProjState(global::Graphic3d_WorldViewProjState* nativeInstance)
: base(nativeInstance, deleteOnFinalize: false)
{
}
public unsafe global::Graphic3d_WorldViewProjState* NativeInstance
{
get
{
return _NativeInstance;
}
}
public unsafe ulong ProjectionState
{
get
{
// Zero-extends the stored 32-bit counter, so a stored -1 reads as 4294967295.
ulong result = (uint)(*(int*)((byte*)_NativeInstance + 8));
global::System.GC.KeepAlive(this);
return result;
}
set
{
*(uint*)((byte*)_NativeInstance + 8) = (uint)value;
global::System.GC.KeepAlive(this);
}
}
public unsafe ulong WorldViewState
{
get
{
ulong result = (uint)(*(int*)((byte*)_NativeInstance + 12));
global::System.GC.KeepAlive(this);
return result;
}
set
{
*(uint*)((byte*)_NativeInstance + 12) = (uint)value;
global::System.GC.KeepAlive(this);
}
}
[return: MarshalAs(UnmanagedType.U1)]
public unsafe bool IsValid()
{
bool result = *(byte*)_NativeInstance != 0;
global::System.GC.KeepAlive(this);
return result;
}
public unsafe void Reset()
{
// Clears the validity byte as well as the other fields, so IsValid turns false afterwards.
global::Graphic3d_WorldViewProjState* nativeInstance = _NativeInstance;
*(sbyte*)nativeInstance = 0;
*(int*)((byte*)nativeInstance + 4) = 0;
*(int*)((byte*)nativeInstance + 8) = 0;
*(int*)((byte*)nativeInstance + 12) = 0;
global::System.GC.KeepAlive(this);
}
public unsafe void Initialize()
{
// Marks the record valid but zeroes the camera field and both counters.
global::Graphic3d_WorldViewProjState* nativeInstance = _NativeInstance;
*(sbyte*)nativeInstance = 1;
*(int*)((byte*)nativeInstance + 4) = 0;
*(int*)((byte*)nativeInstance + 8) = 0;
*(int*)((byte*)nativeInstance + 12) = 0;
global::System.GC.KeepAlive(this);
}
public unsafe void Initialize(Standard_Transient theCamera)
{
global::Graphic3d_WorldViewProjState* nativeInstance;
// theCamera is read before any write, so a null camera throws and leaves the record untouched.
global::Standard_Transient* nativeInstance2 = theCamera.NativeInstance;
nativeInstance = _NativeInstance;
*(sbyte*)nativeInstance = 1;
*(int*)((byte*)nativeInstance + 4) = (int)nativeInstance2;
*(int*)((byte*)nativeInstance + 8) = 0;
*(int*)((byte*)nativeInstance + 12) = 0;
global::System.GC.KeepAlive(this);
}
public unsafe void Initialize(ulong theProjectionState, ulong theWorldViewState)
{
// Stores the counters' low 32 bits and zero for the camera, so this state counts as changed
// against one initialized with a camera even when the counters match.
global::Graphic3d_WorldViewProjState* nativeInstance = _NativeInstance;
*(sbyte*)nativeInstance = 1;
*(int*)((byte*)nativeInstance + 4) = 0;
*(uint*)((byte*)nativeInstance + 8) = (uint)theProjectionState;
*(uint*)((byte*)nativeInstance + 12) = (uint)theWorldViewState;
global::System.GC.KeepAlive(this);
}
public unsafe void Initialize(ulong theProjectionState, ulong theWorldViewState, Standard_Transient theCamera)
{
global::Graphic3d_WorldViewProjState* nativeInstance;
global::Standard_Transient* nativeInstance2 = theCamera.NativeInstance;
nativeInstance = _NativeInstance;
*(sbyte*)nativeInstance = 1;
*(int*)((byte*)nativeInstance + 4) = (int)nativeInstance2;
*(uint*)((byte*)nativeInstance + 8) = (uint)theProjectionState;
*(uint*)((byte*)nativeInstance + 12) = (uint)theWorldViewState;
global::System.GC.KeepAlive(this);
}
[return: MarshalAs(UnmanagedType.U1)]
public unsafe bool IsProjectionChanged(Graphic3d_WorldViewProjState theState)
{
global::Graphic3d_WorldViewProjState* nativeInstance;
global::Graphic3d_WorldViewProjState* nativeInstance2 = theState._NativeInstance;
nativeInstance = _NativeInstance;
int result;
// False only when the validity flag, camera and projection counter all match; the world-view
// counter is not compared. Counters (5,7) against (5,9) give false here but true in
// IsWorldViewChanged.
if (*(byte*)nativeInstance == *(byte*)nativeInstance2 && *(int*)((byte*)nativeInstance + 4) == *(int*)((byte*)nativeInstance2 + 4) && *(int*)((byte*)nativeInstance + 8) == *(int*)((byte*)nativeInstance2 + 8))
{
result = 0;
}
else
{
result = 1;
}
global::System.GC.KeepAlive(this);
return (byte)result != 0;
}
[return: MarshalAs(UnmanagedType.U1)]
public unsafe bool IsWorldViewChanged(Graphic3d_WorldViewProjState theState)
{
global::Graphic3d_WorldViewProjState* nativeInstance;
global::Graphic3d_WorldViewProjState* nativeInstance2 = theState._NativeInstance;
nativeInstance = _NativeInstance;
int result;
// Mirrors IsProjectionChanged but compares offset 12 instead of 8, ignoring the projection
// counter.
if (*(byte*)nativeInstance == *(byte*)nativeInstance2 && *(int*)((byte*)nativeInstance + 4) == *(int*)((byte*)nativeInstance2 + 4) && *(int*)((byte*)nativeInstance + 12) == *(int*)((byte*)nativeInstance2 + 12))
{
result = 0;
}
else
{
result = 1;
}
global::System.GC.KeepAlive(this);
return (byte)result != 0;
}
[return: MarshalAs(UnmanagedType.U1)]
public unsafe bool IsChanged(Graphic3d_WorldViewProjState theState)
{
bool result;
global::Graphic3d_WorldViewProjState* other = theState._NativeInstance;
// Unlike the two tests above, this comparison runs in native code on both record pointers.
result = Module1.xdh(_NativeInstance, other);
global::System.GC.KeepAlive(this);
return result;
}
}}
