/*
 * Wraps native map and sequence objects, held by raw pointer, in managed classes. Each operation
 * either calls a Module1 function or reads an integer at a fixed byte offset inside the native
 * object. Each wrapper keeps its pointer in a protected _NativeInstance field, plus a flag that
 * says whether releasing it should delete the native object. In the handle base classes, Dispose
 * and the finalizer share one release path that nulls the pointer, so a second call does nothing.
 * Methods call System.GC.KeepAlive(this) after touching native memory, so the wrapper is not
 * finalized while the call is still running. TColStd_MapOfReal also implements
 * IEnumerable<double>: it allocates a native iterator, sets it up over the map and hands it to an
 * Iterator wrapper created as its owner.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
namespace TELVIBEX.Occt {
   /// <summary>
   /// Every member dereferences or forwards the stored pointer, so none of them can be used on a
   /// wrapper built around a null pointer.
   /// </summary>
   public sealed unsafe class @TColStd_MapOfReal : NativeRealObject, IEnumerable<double> {
      /// <summary>
      /// Passes false as deleteOnFinalize, for a native map that this wrapper does not own.
      /// </summary>
      public @TColStd_MapOfReal (NativeMapReal* nativeInstance) : base(nativeInstance, false) {
      }
      public @TColStd_MapOfReal (NativeMapReal* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize) {
      }
      public NativeMapReal* NativeInstance {
         get {
            return _NativeInstance;
         }
      }
      /// <summary>
      /// Passes both native pointers, cast to NCollection_BaseMap*, to Module1.kcf.
      /// TColStd_MapOfTransient.Exchange uses the same function, so the call works on the shared
      /// base-map type.
      /// </summary>
      public unsafe void Exchange (TELVIBEX.Occt.TColStd_MapOfReal theOther) {
         Module1.kcf((NCollection_BaseMap*)_NativeInstance, (NCollection_BaseMap*)theOther._NativeInstance);
         System.GC.KeepAlive(this);
      }
      /// <summary>
      /// Returns a second native map, not this one. It allocates 32 bytes with Module1.aipf and
      /// sets them up with Module1.aduc. It then calls Module1.adua on this map and theOther, and
      /// calls Module1.adua again on the new map with the pointer the first call returned. The
      /// caller owns the returned wrapper (deleteOnFinalize true) and disposes it separately from
      /// this one.
      /// </summary>
      public unsafe TELVIBEX.Occt.TColStd_MapOfReal Assign (TELVIBEX.Occt.TColStd_MapOfReal theOther) {
         var __mem = (NativeMapReal*)Module1.aipf(32);
         NativeMapReal* __copy = null;
         if (__mem != null) {
            try {
               __copy = Module1.aduc(__mem);
            } catch {
               // If setup throws, the raw block is passed with Module1.kgk to
               // Module1.___CxxCallUnwindDelDtor and the exception is rethrown, so no wrapper is
               // made for it.
               Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>)&Module1.kgk, __mem);
               throw;
            }
         }
         var __self = Module1.adua(_NativeInstance, theOther._NativeInstance);
         Module1.adua(__copy, __self);
         System.GC.KeepAlive(this);
         // A null allocation yields null instead of a wrapper, so callers must check the result.
         return __copy == null ? null : new TColStd_MapOfReal(__copy, true);
      }
      /// <summary>
      /// N goes to Module1.adty unchanged; there is no managed range check, so zero or negative
      /// values reach native code as given.
      /// </summary>
      public unsafe void ReSize (int N) {
         Module1.adty(_NativeInstance, N);
         System.GC.KeepAlive(this);
      }
      /// <summary>
      /// Reads the 32-bit integer at byte offset 20 of the native map directly instead of calling
      /// Module1. This depends on the native layout, and TColStd_MapOfTransient.Size reads the same
      /// offset.
      /// </summary>
      public unsafe int Size () {
         var __ret = new System.Int32();
         __ret = *(int*)((byte*)_NativeInstance + 20);
         System.GC.KeepAlive(this);
         return __ret;
      }
      /// <summary>
      /// The result comes from Module1.aems, the same call Equals makes after its type checks, so
      /// IsEqual(x) and Equals(x) agree for any distinct TColStd_MapOfReal x.
      /// </summary>
      public unsafe bool IsEqual (TELVIBEX.Occt.TColStd_MapOfReal theOther) {
         var __ret = new System.Boolean();
         __ret = Module1.aems(_NativeInstance, theOther._NativeInstance);
         System.GC.KeepAlive(this);
         return __ret;
      }
      /// <summary>
      /// Two-operand form: passes this map's pointer first, then theLeft and theRight, to
      /// Module1.aemr, and returns nothing. Intersection, Subtraction and Difference have the same
      /// shape with their own Module1 functions.
      /// </summary>
      public unsafe void Union (TELVIBEX.Occt.TColStd_MapOfReal theLeft, TELVIBEX.Occt.TColStd_MapOfReal theRight) {
         Module1.aemr(_NativeInstance, theLeft._NativeInstance, theRight._NativeInstance);
         System.GC.KeepAlive(this);
      }
      /// <summary>
      /// One-operand form: passes this map and theOther to Module1.aemq and returns its bool.
      /// HasIntersection, Intersect, Subtract and Differ have the same shape.
      /// </summary>
      public unsafe bool Unite (TELVIBEX.Occt.TColStd_MapOfReal theOther) {
         var __ret = new System.Boolean();
         __ret = Module1.aemq(_NativeInstance, theOther._NativeInstance);
         System.GC.KeepAlive(this);
         return __ret;
      }
      public unsafe bool HasIntersection (TELVIBEX.Occt.TColStd_MapOfReal theMap) {
         var __ret = new System.Boolean();
         __ret = Module1.aemp(_NativeInstance, theMap._NativeInstance);
         System.GC.KeepAlive(this);
         return __ret;
      }
      public unsafe void Intersection (TELVIBEX.Occt.TColStd_MapOfReal theLeft, TELVIBEX.Occt.TColStd_MapOfReal theRight) {
         Module1.aemo(_NativeInstance, theLeft._NativeInstance, theRight._NativeInstance);
         System.GC.KeepAlive(this);
      }
      public unsafe bool Intersect (TELVIBEX.Occt.TColStd_MapOfReal theOther) {
         var __ret = new System.Boolean();
         __ret = Module1.aemn(_NativeInstance, theOther._NativeInstance);
         System.GC.KeepAlive(this);
         return __ret;
      }
      public unsafe void Subtraction (TELVIBEX.Occt.TColStd_MapOfReal theLeft, TELVIBEX.Occt.TColStd_MapOfReal theRight) {
         Module1.aemm(_NativeInstance, theLeft._NativeInstance, theRight._NativeInstance);
         System.GC.KeepAlive(this);
      }
      public unsafe bool Subtract (TELVIBEX.Occt.TColStd_MapOfReal theOther) {
         var __ret = new System.Boolean();
         __ret = Module1.aeml(_NativeInstance, theOther._NativeInstance);
         System.GC.KeepAlive(this);
         return __ret;
      }
      public unsafe void Difference (TELVIBEX.Occt.TColStd_MapOfReal theLeft, TELVIBEX.Occt.TColStd_MapOfReal theRight) {
         Module1.aemk(_NativeInstance, theLeft._NativeInstance, theRight._NativeInstance);
         System.GC.KeepAlive(this);
      }
      public unsafe bool Differ (TELVIBEX.Occt.TColStd_MapOfReal theOther) {
         var __ret = new System.Boolean();
         __ret = Module1.aemj(_NativeInstance, theOther._NativeInstance);
         System.GC.KeepAlive(this);
         return __ret;
      }
      /// <summary>
      /// The same instance gives true with no native call, and null gives false. Otherwise obj must
      /// be this exact type or a subclass of it before its pointer goes to Module1.aems.
      /// </summary>
      public unsafe override bool Equals (object obj) {
         if (ReferenceEquals(this, obj)) {
            return true;
         }
         if (ReferenceEquals(null, obj)) {
            System.GC.KeepAlive(this);
            return false;
         }
         var type = this.GetType();
         var other = obj.GetType();
         // The class is sealed, so the subclass test cannot pass for another type and only a
         // TColStd_MapOfReal reaches the cast below. For example, a TColStd_MapOfTransient
         // argument returns false here.
         if (!type.Equals(other) && !other.IsSubclassOf(type)) {
            System.GC.KeepAlive(this);
            return false;
         }
         var __ret = new System.Boolean();
         __ret = Module1.aems(_NativeInstance, ((TELVIBEX.Occt.TColStd_MapOfReal)obj)._NativeInstance);
         System.GC.KeepAlive(this);
         return __ret;
      }
      /// <summary>
      /// Allocates 16 bytes with Module1.@new and sets them up over this map with Module1.kbd. It
      /// returns them inside an Iterator created with deleteOnFinalize true, so the enumerator, not
      /// the map, is recorded as owner of that block.
      /// </summary>
      public unsafe IEnumerator<double> GetEnumerator () {
         var __mem = (NativeMapReal.Iterator*)Module1.@new(16);
         NativeMapReal.Iterator* __iter = null;
         if (__mem != null) {
            try {
               Module1.kbd((NCollection_BaseMap.Iterator*)__mem, (NCollection_BaseMap*)_NativeInstance);
            } catch {
               // If kbd throws, the block is freed with Module1.delete using the same size of 16,
               // and the exception is rethrown.
               Module1.delete((void*)__mem, 16);
               throw;
            }
            // __iter is set only after kbd succeeds; if @new returned null, the Iterator below
            // wraps a null pointer.
            __iter = __mem;
         }
         TELVIBEX.Occt.TColStd_MapOfReal.Iterator __result0 = new TELVIBEX.Occt.TColStd_MapOfReal.Iterator(__iter, true);
         // Keeps this map reachable until kbd has finished reading its pointer.
         System.GC.KeepAlive(this);
         return __result0;
      }
      /// <summary>
      /// Same body as GetEnumerator but typed as the non-generic IEnumerator, for the explicit
      /// IEnumerable.GetEnumerator below.
      /// </summary>
      public IEnumerator GetEnumerator2 () {
         var __mem = (NativeMapReal.Iterator*)Module1.@new(16);
         NativeMapReal.Iterator* __iter = null;
         if (__mem != null) {
            try {
               Module1.kbd((NCollection_BaseMap.Iterator*)__mem, (NCollection_BaseMap*)_NativeInstance);
            } catch {
               Module1.delete((void*)__mem, 16);
               throw;
            }
            __iter = __mem;
         }
         TELVIBEX.Occt.TColStd_MapOfReal.Iterator __result0 = new TELVIBEX.Occt.TColStd_MapOfReal.Iterator(__iter, true);
         System.GC.KeepAlive(this);
         return __result0;
      }
      IEnumerator IEnumerable.GetEnumerator () {
         return GetEnumerator2();
      }
      /// <summary>
      /// Wraps the 16-byte native iterator made by GetEnumerator. More, Next and Value override
      /// RealIteratorBase members, and Key is an extra accessor.
      /// </summary>
      public sealed unsafe class Iterator : RealIteratorBase {
         public Iterator (NativeMapReal.Iterator* nativeInstance) : base(nativeInstance, false) {
         }
         public Iterator (NativeMapReal.Iterator* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize) {
         }
         public NativeMapReal.Iterator* NativeInstance {
            get {
               return _NativeInstance;
            }
         }
         public unsafe override bool More () {
            var __ret = new System.Boolean();
            // Reads the 32-bit integer at byte offset 12 of the native iterator; zero gives false
            // and any other value gives true.
            __ret = *(int*)((byte*)_NativeInstance + 12) == 0 ? false : true;
            System.GC.KeepAlive(this);
            return __ret;
         }
         public unsafe override void Next () {
            Module1.kcq((NCollection_BaseMap.Iterator*)_NativeInstance);
            System.GC.KeepAlive(this);
         }
         /// <summary>
         /// Dereferences the double pointer returned by Module1.ardi. Key does the same through
         /// Module1.ardh, so both return a copied double rather than the pointer.
         /// </summary>
         public unsafe override double Value () {
            var __ret = new System.Double();
            __ret = *Module1.ardi(_NativeInstance);
            System.GC.KeepAlive(this);
            return __ret;
         }
         public unsafe double Key () {
            var __ret = new System.Double();
            __ret = *Module1.ardh(_NativeInstance);
            System.GC.KeepAlive(this);
            return __ret;
         }
      }
   }
   public unsafe abstract partial class NativeHandle : IDisposable {
      /// <summary>
      /// Raw native pointer; null means released or never set, which IsDisposed reports and
      /// ReleaseInstance checks first.
      /// </summary>
      protected unsafe NativeMapTransient* _NativeInstance;
      /// <summary>
      /// True when this wrapper must delete the native object on release; false for pointers it
      /// only borrows.
      /// </summary>
      protected bool _DeleteOnFinalize;
      public unsafe NativeHandle (NativeMapTransient* instance, bool deleteOnFinalize) {
         _NativeInstance = null;
         _DeleteOnFinalize = true;
         _NativeInstance = instance;
         _DeleteOnFinalize = deleteOnFinalize;
      }
      /// <summary>
      /// Runs only if Dispose was not called, because Dispose suppresses finalization; it takes the
      /// same release path with disposing false.
      /// </summary>
      ~NativeHandle () {
         Dispose(false);
      }
      /// <summary>
      /// Calls DeleteInstance only for owned pointers but nulls the pointer in both cases. A second
      /// Dispose or a later finalizer therefore finds null and does nothing.
      /// </summary>
      private unsafe void ReleaseInstance () {
         if (_NativeInstance != null) {
            if (_DeleteOnFinalize) {
               DeleteInstance();
            }
            _NativeInstance = null;
         }
      }
      /// <summary>
      /// True after release, and also for a wrapper built with a null pointer or through the
      /// InitMode constructor.
      /// </summary>
      public unsafe bool IsDisposed () {
         return _NativeInstance == null ? true : false;
      }
      /// <summary>
      /// Compares native addresses, not contents: true when obj is an instance of this object's
      /// runtime type or a type derived from it, and holds the same pointer. Two wrappers around
      /// one native object are equal even if only one owns it.
      /// </summary>
      public unsafe override bool Equals (object obj) {
         if (GetType().IsInstanceOfType(obj)) {
            System.GC.KeepAlive(this);
            return _NativeInstance == ((TELVIBEX.Occt.NativeHandle)obj)._NativeInstance ? true : false;
         }
         return false;
      }
      /// <summary>
      /// The hash is the native address cast to int, matching the pointer comparison in Equals, so
      /// equal pointers give equal hashes.
      /// </summary>
      public unsafe override int GetHashCode () {
         return (int)_NativeInstance;
      }
      protected virtual void Dispose (bool disposing) {
         ReleaseInstance();
      }
      /// <summary>
      /// Releases first, then suppresses finalization so the finalizer cannot repeat the work.
      /// KeepAlive holds this reachable until both steps have run.
      /// </summary>
      public void Dispose () {
         Dispose(true);
         System.GC.SuppressFinalize(this);
         System.GC.KeepAlive(this);
      }
      /// <summary>
      /// Leaves the pointer null with the ownership flag set, so IsDisposed reports true for an
      /// object made this way.
      /// </summary>
      public unsafe NativeHandle (InitMode init) {
         _NativeInstance = null;
         _DeleteOnFinalize = true;
      }
      public enum InitMode {
         Uninitialized = 0,
      }
   }
   /// <summary>
   /// Lifetime base for native map iterators, with the same release pattern as NativeHandle but its
   /// own DeleteInstance.
   /// </summary>
   public unsafe abstract class NativeIteratorHandle : IDisposable {
      protected unsafe NativeMapTransient.Iterator* _NativeInstance;
      protected bool _DeleteOnFinalize;
      /// <summary>
      /// Frees the block with Module1.delete at size 16, the size GetEnumerator allocates with
      /// Module1.@new, then clears the pointer; a null pointer is skipped.
      /// </summary>
      protected virtual unsafe void DeleteInstance () {
         var __ptr = _NativeInstance;
         if (__ptr != null) {
            Module1.delete((void*)__ptr, 16);
            _NativeInstance = null;
         }
      }
      public unsafe NativeIteratorHandle (NativeMapTransient.Iterator* instance, bool deleteOnFinalize) {
         _NativeInstance = null;
         _DeleteOnFinalize = true;
         _NativeInstance = instance;
         _DeleteOnFinalize = deleteOnFinalize;
      }
      ~NativeIteratorHandle () {
         Dispose(false);
      }
      private unsafe void ReleaseInstance () {
         if (_NativeInstance != null) {
            if (_DeleteOnFinalize) {
               DeleteInstance();
            }
            _NativeInstance = null;
         }
      }
      public unsafe bool IsDisposed () {
         return _NativeInstance == null ? true : false;
      }
      public unsafe override bool Equals (object obj) {
         if (GetType().IsInstanceOfType(obj)) {
            System.GC.KeepAlive(this);
            return _NativeInstance == ((TELVIBEX.Occt.NativeIteratorHandle)obj)._NativeInstance ? true : false;
         }
         return false;
      }
      public unsafe override int GetHashCode () {
         return (int)_NativeInstance;
      }
      protected virtual void Dispose (bool disposing) {
         ReleaseInstance();
      }
      public void Dispose () {
         Dispose(true);
         System.GC.SuppressFinalize(this);
         System.GC.KeepAlive(this);
      }
      public unsafe NativeIteratorHandle (InitMode init) {
         _NativeInstance = null;
         _DeleteOnFinalize = true;
      }
      public enum InitMode {
         Uninitialized = 0,
      }
   }
   /// <summary>
   /// Counterpart of TColStd_MapOfReal over NativeMapTransient, built on NativeHandle. It uses the
   /// same call shapes through different Module1 functions, has no IEnumerable support, and its
   /// Iterator offers only More and Next.
   /// </summary>
   public sealed unsafe class @TColStd_MapOfTransient : NativeHandle {
      public @TColStd_MapOfTransient (NativeMapTransient* nativeInstance) : base(nativeInstance, false) {
      }
      public @TColStd_MapOfTransient (NativeMapTransient* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize) {
      }
      public NativeMapTransient* NativeInstance {
         get {
            return _NativeInstance;
         }
      }
      public unsafe void Exchange (TELVIBEX.Occt.TColStd_MapOfTransient theOther) {
         Module1.kcf((NCollection_BaseMap*)_NativeInstance, (NCollection_BaseMap*)theOther._NativeInstance);
         System.GC.KeepAlive(this);
      }
      /// <summary>
      /// Same two-step pattern as TColStd_MapOfReal.Assign: Module1.adtf sets up the 32-byte block
      /// and Module1.adtd is called twice. The returned wrapper owns the new map.
      /// </summary>
      public unsafe TELVIBEX.Occt.TColStd_MapOfTransient Assign (TELVIBEX.Occt.TColStd_MapOfTransient theOther) {
         var __mem = (NativeMapTransient*)Module1.aipf(32);
         NativeMapTransient* __copy = null;
         if (__mem != null) {
            try {
               __copy = Module1.adtf(__mem);
            } catch {
               Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>)&Module1.kgk, __mem);
               throw;
            }
         }
         var __self = Module1.adtd(_NativeInstance, theOther._NativeInstance);
         Module1.adtd(__copy, __self);
         System.GC.KeepAlive(this);
         return __copy == null ? null : new TColStd_MapOfTransient(__copy, true);
      }
      public unsafe void ReSize (int N) {
         Module1.adtb(_NativeInstance, N);
         System.GC.KeepAlive(this);
      }
      /// <summary>
      /// Reads the int at byte offset 20, as TColStd_MapOfReal.Size does.
      /// </summary>
      public unsafe int Size () {
         var __ret = new System.Int32();
         __ret = *(int*)((byte*)_NativeInstance + 20);
         System.GC.KeepAlive(this);
         return __ret;
      }
      public unsafe bool IsEqual (TELVIBEX.Occt.TColStd_MapOfTransient theOther) {
         var __ret = new System.Boolean();
         __ret = Module1.aemh(_NativeInstance, theOther._NativeInstance);
         System.GC.KeepAlive(this);
         return __ret;
      }
      public unsafe void Union (TELVIBEX.Occt.TColStd_MapOfTransient theLeft, TELVIBEX.Occt.TColStd_MapOfTransient theRight) {
         Module1.aemg(_NativeInstance, theLeft._NativeInstance, theRight._NativeInstance);
         System.GC.KeepAlive(this);
      }
      public unsafe bool Unite (TELVIBEX.Occt.TColStd_MapOfTransient theOther) {
         var __ret = new System.Boolean();
         __ret = Module1.aemf(_NativeInstance, theOther._NativeInstance);
         System.GC.KeepAlive(this);
         return __ret;
      }
      public unsafe bool HasIntersection (TELVIBEX.Occt.TColStd_MapOfTransient theMap) {
         var __ret = new System.Boolean();
         __ret = Module1.aeme(_NativeInstance, theMap._NativeInstance);
         System.GC.KeepAlive(this);
         return __ret;
      }
      public unsafe void Intersection (TELVIBEX.Occt.TColStd_MapOfTransient theLeft, TELVIBEX.Occt.TColStd_MapOfTransient theRight) {
         Module1.aemd(_NativeInstance, theLeft._NativeInstance, theRight._NativeInstance);
         System.GC.KeepAlive(this);
      }
      public unsafe bool Intersect (TELVIBEX.Occt.TColStd_MapOfTransient theOther) {
         var __ret = new System.Boolean();
         __ret = Module1.aemc(_NativeInstance, theOther._NativeInstance);
         System.GC.KeepAlive(this);
         return __ret;
      }
      public unsafe void Subtraction (TELVIBEX.Occt.TColStd_MapOfTransient theLeft, TELVIBEX.Occt.TColStd_MapOfTransient theRight) {
         Module1.aemb(_NativeInstance, theLeft._NativeInstance, theRight._NativeInstance);
         System.GC.KeepAlive(this);
      }
      public unsafe bool Subtract (TELVIBEX.Occt.TColStd_MapOfTransient theOther) {
         var __ret = new System.Boolean();
         __ret = Module1.aema(_NativeInstance, theOther._NativeInstance);
         System.GC.KeepAlive(this);
         return __ret;
      }
      public unsafe void Difference (TELVIBEX.Occt.TColStd_MapOfTransient theLeft, TELVIBEX.Occt.TColStd_MapOfTransient theRight) {
         Module1.aelz(_NativeInstance, theLeft._NativeInstance, theRight._NativeInstance);
         System.GC.KeepAlive(this);
      }
      public unsafe bool Differ (TELVIBEX.Occt.TColStd_MapOfTransient theOther) {
         var __ret = new System.Boolean();
         __ret = Module1.aely(_NativeInstance, theOther._NativeInstance);
         System.GC.KeepAlive(this);
         return __ret;
      }
      /// <summary>
      /// Same checks as TColStd_MapOfReal.Equals, ending in Module1.aemh, the call IsEqual uses.
      /// Unlike NativeHandle.Equals, it compares through native code rather than by address.
      /// </summary>
      public unsafe override bool Equals (object obj) {
         if (ReferenceEquals(this, obj)) {
            return true;
         }
         if (ReferenceEquals(null, obj)) {
            System.GC.KeepAlive(this);
            return false;
         }
         var type = this.GetType();
         var other = obj.GetType();
         if (!type.Equals(other) && !other.IsSubclassOf(type)) {
            System.GC.KeepAlive(this);
            return false;
         }
         var __ret = new System.Boolean();
         __ret = Module1.aemh(_NativeInstance, ((TELVIBEX.Occt.TColStd_MapOfTransient)obj)._NativeInstance);
         System.GC.KeepAlive(this);
         return __ret;
      }
      /// <summary>
      /// Built on NativeIteratorHandle, so releasing an owned instance frees 16 bytes; More reads
      /// offset 12 as the real-map iterator does.
      /// </summary>
      public sealed unsafe class Iterator : TELVIBEX.Occt.NativeIteratorHandle {
         public Iterator (NativeMapTransient.Iterator* nativeInstance) : base(nativeInstance, false) {
         }
         public Iterator (NativeMapTransient.Iterator* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize) {
         }
         public NativeMapTransient.Iterator* NativeInstance {
            get {
               return _NativeInstance;
            }
         }
         public unsafe bool More () {
            var __ret = new System.Boolean();
            __ret = *(int*)((byte*)_NativeInstance + 12) == 0 ? false : true;
            System.GC.KeepAlive(this);
            return __ret;
         }
         public unsafe void Next () {
            Module1.kcq((NCollection_BaseMap.Iterator*)_NativeInstance);
            System.GC.KeepAlive(this);
         }
      }
   }
   public unsafe abstract partial class NativeSequenceHandle : IDisposable {
      /// <summary>
      /// Pointer to the native sequence; Size, Length, Upper and IsEmpty read it directly at a
      /// fixed offset.
      /// </summary>
      protected unsafe NativeSequenceAddress* _NativeInstance;
      protected bool _DeleteOnFinalize;
      public unsafe NativeSequenceHandle (NativeSequenceAddress* instance, bool deleteOnFinalize) {
         _NativeInstance = null;
         _DeleteOnFinalize = true;
         _NativeInstance = instance;
         _DeleteOnFinalize = deleteOnFinalize;
      }
      ~NativeSequenceHandle () {
         Dispose(false);
      }
      private unsafe void ReleaseInstance () {
         if (_NativeInstance != null) {
            if (_DeleteOnFinalize) {
               DeleteInstance();
            }
            _NativeInstance = null;
         }
      }
      public unsafe bool IsDisposed () {
         return _NativeInstance == null ? true : false;
      }
      public unsafe override bool Equals (object obj) {
         if (GetType().IsInstanceOfType(obj)) {
            System.GC.KeepAlive(this);
            return _NativeInstance == ((TELVIBEX.Occt.NativeSequenceHandle)obj)._NativeInstance ? true : false;
         }
         return false;
      }
      public unsafe override int GetHashCode () {
         return (int)_NativeInstance;
      }
      protected virtual void Dispose (bool disposing) {
         ReleaseInstance();
      }
      public void Dispose () {
         Dispose(true);
         System.GC.SuppressFinalize(this);
         System.GC.KeepAlive(this);
      }
      public unsafe NativeSequenceHandle (InitMode init) {
         _NativeInstance = null;
         _DeleteOnFinalize = true;
      }
      public enum InitMode {
         Uninitialized = 0,
      }
   }
   /// <summary>
   /// Lifetime base for sequence iterators, with the same release rule as the other handles.
   /// </summary>
   public unsafe abstract class NativeSequenceIteratorHandle : IDisposable {
      protected unsafe NativeSequenceAddress.Iterator* _NativeInstance;
      protected bool _DeleteOnFinalize;
      /// <summary>
      /// Frees with a size of 8, not the 16 used for map iterators, so each native iterator kind
      /// must be released through its own base.
      /// </summary>
      protected virtual unsafe void DeleteInstance () {
         var __ptr = _NativeInstance;
         if (__ptr != null) {
            Module1.delete((void*)__ptr, 8);
            _NativeInstance = null;
         }
      }
      public unsafe NativeSequenceIteratorHandle (NativeSequenceAddress.Iterator* instance, bool deleteOnFinalize) {
         _NativeInstance = null;
         _DeleteOnFinalize = true;
         _NativeInstance = instance;
         _DeleteOnFinalize = deleteOnFinalize;
      }
      ~NativeSequenceIteratorHandle () {
         Dispose(false);
      }
      private unsafe void ReleaseInstance () {
         if (_NativeInstance != null) {
            if (_DeleteOnFinalize) {
               DeleteInstance();
            }
            _NativeInstance = null;
         }
      }
      public unsafe bool IsDisposed () {
         return _NativeInstance == null ? true : false;
      }
      public unsafe override bool Equals (object obj) {
         if (GetType().IsInstanceOfType(obj)) {
            System.GC.KeepAlive(this);
            return _NativeInstance == ((TELVIBEX.Occt.NativeSequenceIteratorHandle)obj)._NativeInstance ? true : false;
         }
         return false;
      }
      public unsafe override int GetHashCode () {
         return (int)_NativeInstance;
      }
      protected virtual void Dispose (bool disposing) {
         ReleaseInstance();
      }
      public void Dispose () {
         Dispose(true);
         System.GC.SuppressFinalize(this);
         System.GC.KeepAlive(this);
      }
      public unsafe NativeSequenceIteratorHandle (InitMode init) {
         _NativeInstance = null;
         _DeleteOnFinalize = true;
      }
      public enum InitMode {
         Uninitialized = 0,
      }
   }
   /// <summary>
   /// Exposes size queries, reordering and splitting of a native sequence, plus an iterator type;
   /// it has no element access.
   /// </summary>
   public sealed unsafe class @TColStd_SequenceOfAddress : NativeSequenceHandle {
      public @TColStd_SequenceOfAddress (NativeSequenceAddress* nativeInstance) : base(nativeInstance, false) {
      }
      public @TColStd_SequenceOfAddress (NativeSequenceAddress* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize) {
      }
      public NativeSequenceAddress* NativeInstance {
         get {
            return _NativeInstance;
         }
      }
      /// <summary>
      /// Size, Length and Upper all read the int at byte offset 24, so they always return the same
      /// number.
      /// </summary>
      public unsafe int Size () {
         var __ret = new System.Int32();
         __ret = *(int*)((byte*)_NativeInstance + 24);
         System.GC.KeepAlive(this);
         return __ret;
      }
      public unsafe int Length () {
         var __ret = new System.Int32();
         __ret = *(int*)((byte*)_NativeInstance + 24);
         System.GC.KeepAlive(this);
         return __ret;
      }
      /// <summary>
      /// A constant 1 with no native read. Since Upper returns the length, indices run from 1 to
      /// Length(), for example 1 to 3 for three items. An empty sequence has Upper 0, below Lower
      /// 1.
      /// </summary>
      public int Lower () {
         var __ret = new System.Int32();
         __ret = 1;
         System.GC.KeepAlive(this);
         return __ret;
      }
      public unsafe int Upper () {
         var __ret = new System.Int32();
         __ret = *(int*)((byte*)_NativeInstance + 24);
         System.GC.KeepAlive(this);
         return __ret;
      }
      /// <summary>
      /// Compares the same offset-24 field with zero, so IsEmpty() equals Length() == 0.
      /// </summary>
      public unsafe bool IsEmpty () {
         var __ret = new System.Boolean();
         __ret = *(int*)((byte*)_NativeInstance + 24) == 0;
         System.GC.KeepAlive(this);
         return __ret;
      }
      public unsafe void Reverse () {
         Module1.aivi((NCollection_BaseSequence*)_NativeInstance);
         System.GC.KeepAlive(this);
      }
      public unsafe void Exchange (int I, int J) {
         Module1.aivj((NCollection_BaseSequence*)_NativeInstance, I, J);
         System.GC.KeepAlive(this);
      }
      /// <summary>
      /// Runs two native steps in order. First, Module1.adsa receives theSeq's pointer and the
      /// address at byte offset 4 of this sequence. Then Module1.aivn receives this sequence,
      /// theIndex and theSeq. theSeq must wrap a live pointer, because both steps use it.
      /// </summary>
      public unsafe void Split (int theIndex, TELVIBEX.Occt.TColStd_SequenceOfAddress theSeq) {
         var __f = theSeq._NativeInstance;
         var __t = _NativeInstance;
         Module1.adsa(__f, (NativeSequenceNode*)((byte*)__t + 4));
         Module1.aivn((NCollection_BaseSequence*)__t, theIndex, (NCollection_BaseSequence*)__f);
         System.GC.KeepAlive(this);
      }
      /// <summary>
      /// Its native block is 8 bytes, and NativeSequenceIteratorHandle frees it at that size when
      /// owned.
      /// </summary>
      public sealed unsafe class Iterator : TELVIBEX.Occt.NativeSequenceIteratorHandle {
         public Iterator (NativeSequenceAddress.Iterator* nativeInstance) : base(nativeInstance, false) {
         }
         public Iterator (NativeSequenceAddress.Iterator* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize) {
         }
         public NativeSequenceAddress.Iterator* NativeInstance {
            get {
               return _NativeInstance;
            }
         }
         public unsafe bool More () {
            var __ret = new System.Boolean();
            // Tests the first 32-bit int of the native iterator; nonzero makes More return true.
            __ret = *(int*)_NativeInstance == 0 ? false : true;
            System.GC.KeepAlive(this);
            return __ret;
         }
         /// <summary>
         /// Compares that first int in both iterators, not their addresses, so two separate
         /// iterator objects can be equal.
         /// </summary>
         public unsafe bool IsEqual (TELVIBEX.Occt.TColStd_SequenceOfAddress.Iterator theOther) {
            var __ret = new System.Boolean();
            __ret = *(int*)_NativeInstance == *(int*)theOther._NativeInstance;
            System.GC.KeepAlive(this);
            return __ret;
         }
         /// <summary>
         /// After the usual reference, null and type checks, it uses the same first-int comparison
         /// as IsEqual in place of the pointer comparison of NativeSequenceIteratorHandle.Equals.
         /// </summary>
         public unsafe override bool Equals (object obj) {
            if (ReferenceEquals(this, obj)) {
               return true;
            }
            if (ReferenceEquals(null, obj)) {
               System.GC.KeepAlive(this);
               return false;
            }
            var type = this.GetType();
            var other = obj.GetType();
            if (!type.Equals(other) && !other.IsSubclassOf(type)) {
               System.GC.KeepAlive(this);
               return false;
            }
            var __ret = new System.Boolean();
            __ret = *(int*)_NativeInstance == *(int*)((TELVIBEX.Occt.TColStd_SequenceOfAddress.Iterator)obj)._NativeInstance;
            System.GC.KeepAlive(this);
            return __ret;
         }
      }
   }
   public unsafe abstract partial class NativeHandleBase2 : IDisposable {
      /// <summary>
      /// NativeBaseObject pointer, released by the same delete-only-if-owned rule as the other
      /// handles.
      /// </summary>
      protected unsafe NativeBaseObject* _NativeInstance;
      protected bool _DeleteOnFinalize;
      public unsafe NativeHandleBase2 (NativeBaseObject* instance, bool deleteOnFinalize) {
         _NativeInstance = null;
         _DeleteOnFinalize = true;
         _NativeInstance = instance;
         _DeleteOnFinalize = deleteOnFinalize;
      }
      ~NativeHandleBase2 () {
         Dispose(false);
      }
      private unsafe void ReleaseInstance () {
         if (_NativeInstance != null) {
            if (_DeleteOnFinalize) {
               DeleteInstance();
            }
            _NativeInstance = null;
         }
      }
      public unsafe bool IsDisposed () {
         return _NativeInstance == null ? true : false;
      }
      public unsafe override bool Equals (object obj) {
         if (GetType().IsInstanceOfType(obj)) {
            System.GC.KeepAlive(this);
            return _NativeInstance == ((TELVIBEX.Occt.NativeHandleBase2)obj)._NativeInstance ? true : false;
         }
         return false;
      }
      public unsafe override int GetHashCode () {
         return (int)_NativeInstance;
      }
      protected virtual void Dispose (bool disposing) {
         ReleaseInstance();
      }
      public void Dispose () {
         Dispose(true);
         System.GC.SuppressFinalize(this);
         System.GC.KeepAlive(this);
      }
      public unsafe NativeHandleBase2 (InitMode init) {
         _NativeInstance = null;
         _DeleteOnFinalize = true;
      }
      public enum InitMode {
         Uninitialized = 0,
      }
   }
}
