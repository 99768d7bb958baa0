/*
 * Wraps a native container addressed by integer index, forwarding exchange, resizing, swapping,
 * removal and key lookup to Module1 routines and reading its size directly from offset 20. Each
 * call is followed by GC.KeepAlive so the wrapper stays reachable until the native call returns.
 */
using System;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt {
  public sealed unsafe partial class Aspect_TouchMap : NativeContainerBase {

    /// <summary>
    /// Borrows the referenced container; this wrapper will not delete it.
    /// </summary>
    public Aspect_TouchMap(ref NativeContainer nativeInstance)
      : base((NativeContainer*)Unsafe.AsPointer(ref nativeInstance), false) {

    }

    public Aspect_TouchMap(NativeContainer* nativeInstance)
      : base(nativeInstance, true) {

    }
    public NativeContainer* NativeInstance {
      get {
        return this._NativeInstance;
      }
    }

    public void Exchange(Aspect_TouchMap theOther) {
      Module1.kcf((NCollection_BaseMap*)this._NativeInstance, (NCollection_BaseMap*)theOther._NativeInstance);
      GC.KeepAlive(this);
    }

    public Aspect_TouchMap Assign(Aspect_TouchMap theOther) {
      NativeContainer* result;
      // Reserves 32 bytes for a new container; if initialising it with Module1.owy throws,
      // retValue stays false and the finally block releases the block through the unwind helper.
      NativeContainer* memory = (NativeContainer*)Module1.aipf(32U);
      bool retValue = false;
      try {
        if (memory != null) {
          result = Module1.owy(memory);
          retValue = true;
        } else {
          result = null;
          retValue = true;
        }
      } finally {
        if (!retValue) {
          Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>)&Module1.kgk, memory);
        }
      }
      NativeContainer* otherInstance = theOther._NativeInstance;
      // Calls Module1.oww with this container and theOther, then again with the new container and
      // that call's result; the returned wrapper owns the new container.
      NativeContainer* assigned = Module1.oww(this._NativeInstance, otherInstance);
      Module1.oww(result, assigned);
      GC.KeepAlive(this);
      Aspect_TouchMap retVal;
      if (result == null) {
        retVal = null;
      } else {
        retVal = new Aspect_TouchMap(result);
      }
      return retVal;
    }

    public void ReSize(int N) {
      Module1.owu(this._NativeInstance, N);
      GC.KeepAlive(this);
    }

    public void Swap(int theIndex1, int theIndex2) {
      Module1.akao(this._NativeInstance, theIndex1, theIndex2);
      GC.KeepAlive(this);
    }

    public void RemoveLast() {
      Module1.akan(this._NativeInstance);
      GC.KeepAlive(this);
    }

    public void RemoveFromIndex(int theIndex) {
      Module1.akam(this._NativeInstance, theIndex);
      GC.KeepAlive(this);
    }

    public ulong FindKey(int theIndex) {
      // The int at the returned address is widened through uint, so -1 comes back as 4294967295,
      // not as a 64-bit all-ones value.
      ulong retVal = (uint)(*(int*)Module1.akal(this._NativeInstance, theIndex));
      GC.KeepAlive(this);
      return retVal;
    }

    public int Size() {
      int retVal = *(int*)((IntPtr)this._NativeInstance + 20);
      GC.KeepAlive(this);
      return retVal;
    }
  }
}
