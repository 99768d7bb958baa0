/*
 * Wraps native Open CASCADE collections and small value records in disposable managed classes,
 * each holding a raw pointer and a flag for whether the wrapper owns it. Map methods either pass
 * the pointer straight to an `__Extern` entry point or read an int at a fixed byte offset of the
 * native object. The abstract bases hold the lifetime rules: `Dispose` and the finalizer both go
 * through one release step that frees the native object only when it is owned, then nulls the
 * pointer. Each native call is followed by `GC.KeepAlive(this)`, so the finalizer cannot free the
 * native object while the call is still running.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Managed view of a native indexed map of structures. The one-argument constructor wraps a
    /// pointer without owning it; the two-argument one lets the caller hand over ownership so
    /// disposal frees the native map.
    /// </summary>
    public sealed unsafe class Graphic3d_IndexedMapOfStructure
        : NativeMapBase2
    {
        public Graphic3d_IndexedMapOfStructure(NativeMap* nativeInstance)
            : base(nativeInstance, false) { }
        public Graphic3d_IndexedMapOfStructure(NativeMap* nativeInstance, bool ownNativeInstance)
            : base(nativeInstance, ownNativeInstance) { }

        public NativeMap* NativeInstance => _NativeInstance;

        /// <summary>
        /// Hands both native pointers, cast to the common base-map type, to the native exchange
        /// routine, which swaps the contents of the two maps in place. Both wrappers keep their own
        /// pointers; only what those pointers hold changes.
        /// </summary>
        public void Exchange(Graphic3d_IndexedMapOfStructure theOther)
        {
            {
                __Extern.NCollection_BaseMap_Exchange((NCollection_BaseMap*)_NativeInstance, (NCollection_BaseMap*)theOther._NativeInstance);
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Runs the native assignment operator with this map as the target and `theOther` as the
        /// source, so this map's contents change. It then builds a fresh native map and assigns the
        /// result into it, so the caller gets an independent owned copy rather than a second
        /// wrapper around this map's pointer.
        /// </summary>
        public Graphic3d_IndexedMapOfStructure Assign(Graphic3d_IndexedMapOfStructure theOther)
        {
            {
                NativeMap* copy;
                // Asks the native allocator for 32 bytes of storage, which the native constructor
                // on the next step turns into an empty map.
                NativeMap* storage = (NativeMap*)__Extern.OperatorNew(32);
                try
                {
                    // If the native constructor throws, the catch block releases the raw storage
                    // and rethrows, so a failed construction does not leak the allocation.
                    copy = storage != null ? __Extern.Graphic3d_IndexedMapOfStructure_Ctor(storage) : null;
                }
                catch
                {
                    __Extern.OperatorDelete(storage);
                    throw;
                }
                // The native operator returns a pointer to its target, here this wrapper's own
                // map, which now holds the same contents as `theOther`.
                NativeMap* assigned = __Extern.Graphic3d_IndexedMapOfStructure_OperatorEqual(_NativeInstance, theOther._NativeInstance);
                // Copies the just-assigned contents into the newly built map, so `copy` and this
                // map hold equal contents but separate storage.
                __Extern.Graphic3d_IndexedMapOfStructure_OperatorEqual(copy, assigned);
                GC.KeepAlive(this);
                // The returned wrapper is made with ownership, so disposing or finalizing it
                // releases the native map.
                return copy == null ? null : new Graphic3d_IndexedMapOfStructure(copy, true);
            }
        }

        /// <summary>
        /// Passes the requested extent straight to native code; the managed side does no range
        /// checking on `theExtent`.
        /// </summary>
        public void ReSize(int theExtent)
        {
            {
                __Extern.Graphic3d_IndexedMapOfStructure_ReSize(_NativeInstance, theExtent);
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// `Swap`, `RemoveLast` and `RemoveFromIndex` forward their indices unchanged to the native
        /// indexed-map routines. Index validity is therefore the native map's concern, with no
        /// managed check before the call.
        /// </summary>
        public void Swap(int theIndex1, int theIndex2)
        {
            {
                __Extern.NCollection_IndexedMap_Swap(_NativeInstance, theIndex1, theIndex2);
                GC.KeepAlive(this);
            }
        }

        public void RemoveLast()
        {
            {
                __Extern.NCollection_IndexedMap_RemoveLast(_NativeInstance);
                GC.KeepAlive(this);
            }
        }

        public void RemoveFromIndex(int theIndex)
        {
            {
                __Extern.NCollection_IndexedMap_RemoveFromIndex(_NativeInstance, theIndex);
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Reads the int at byte offset 20 of the native map directly, with no native call, and
        /// returns it. This depends on the native layout being fixed.
        /// </summary>
        public int Size()
        {
            {
                int __ret = *(int*)((byte*)_NativeInstance + 20);
                GC.KeepAlive(this);
                return __ret;
            }
        }

        /// <summary>
        /// Wrapper for a native iterator over this map. Like the map, it owns the native iterator
        /// only when constructed with `ownNativeInstance` set to true.
        /// </summary>
        public sealed class Iterator : NativeMapIteratorBase2
        {
            public Iterator(NativeMap.Iterator* nativeInstance)
                : base(nativeInstance, false) { }
            public Iterator(NativeMap.Iterator* nativeInstance, bool ownNativeInstance)
                : base(nativeInstance, ownNativeInstance) { }

            public NativeMap.Iterator* NativeInstance => _NativeInstance;

            /// <summary>
            /// Advances the iterator by adding one to the int at byte offset 4 of the native
            /// iterator, directly in memory, without calling native code.
            /// </summary>
            public void Next()
            {
                {
                    NativeMap.Iterator* iter = _NativeInstance;
                    *(int*)((byte*)iter + 4) = *(int*)((byte*)iter + 4) + 1;
                    GC.KeepAlive(this);
                }
            }

            /// <summary>
            /// Two iterators are equal when both the int at offset 0 and the int at offset 4 of
            /// their native objects match. This compares the native state, not the pointers, so two
            /// wrappers around distinct native iterators can still be equal.
            /// </summary>
            [return: MarshalAs(UnmanagedType.U1)]
            public bool IsEqual(Graphic3d_IndexedMapOfStructure.Iterator theOther)
            {
                {
                    byte __ret;
                    NativeMap.Iterator* other = theOther._NativeInstance;
                    NativeMap.Iterator* self = _NativeInstance;
                    if (*(int*)self == *(int*)other && *(int*)((byte*)self + 4) == *(int*)((byte*)other + 4))
                    {
                        __ret = 1;
                    }
                    else
                    {
                        __ret = 0;
                    }
                    GC.KeepAlive(this);
                    return __ret != 0;
                }
            }

            /// <summary>
            /// Returns true at once for the same reference and false for null or an unrelated type.
            /// Otherwise it does the same two-field comparison as `IsEqual`.
            /// </summary>
            [return: MarshalAs(UnmanagedType.U1)]
            public sealed override bool Equals(object obj)
            {
                {
                    if (ReferenceEquals(this, obj))
                        return true;
                    if (ReferenceEquals(null, obj))
                    {
                        GC.KeepAlive(this);
                        return false;
                    }
                    Type t0 = GetType();
                    Type t1 = obj.GetType();
                    // The object passes only if its type equals this one or derives from it, so
                    // the cast to `Iterator` below is safe for anything that gets this far.
                    if (!t0.Equals(t1) && !t1.IsSubclassOf(t0))
                    {
                        GC.KeepAlive(this);
                        return false;
                    }
                    byte __ret;
                    NativeMap.Iterator* other = ((Graphic3d_IndexedMapOfStructure.Iterator)obj)._NativeInstance;
                    NativeMap.Iterator* self = _NativeInstance;
                    if (*(int*)self == *(int*)other && *(int*)((byte*)self + 4) == *(int*)((byte*)other + 4))
                    {
                        __ret = 1;
                    }
                    else
                    {
                        __ret = 0;
                    }
                    GC.KeepAlive(this);
                    return __ret != 0;
                }
            }
        }
    }

    public abstract unsafe partial class NativeObjectMap
        : IDisposable
    {
        /// <summary>
        /// Pointer to the native map; set to null once released, and `IsDisposed` reports on that.
        /// </summary>
        protected UnmanagedObjectMap* _NativeInstance;
        /// <summary>
        /// When true, releasing the wrapper also deletes the native object. When false, the wrapper
        /// only forgets the pointer and the native object lives on.
        /// </summary>
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// The first two assignments are overwritten at once, so the pointer and ownership flag end
        /// up exactly as passed in.
        /// </summary>
        public NativeObjectMap(UnmanagedObjectMap* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Runs only when `Dispose` was not called, because `Dispose` suppresses finalization.
        /// Passes false to mark the finalizer path.
        /// </summary>
        ~NativeObjectMap()
        {
            Dispose(false);
        }

        /// <summary>
        /// Idempotent: after the first call the pointer is null, so a second `Dispose` or a later
        /// finalizer does nothing. `DeleteInstance` runs only for owned instances; the pointer is
        /// cleared either way.
        /// </summary>
        private void ReleaseNativeInstance()
        {
            if (_NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                    DeleteInstance();
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// True after release or for an instance built with the uninitialized constructor, since
        /// both leave the pointer null.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDisposed()
        {
            return _NativeInstance == null;
        }

        /// <summary>
        /// Equality is identity of the native object: two wrappers are equal exactly when they hold
        /// the same pointer. `IsInstanceOfType` returns false for null, so a null argument gives
        /// false.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeObjectMap)obj)._NativeInstance;
            }
            return false;
        }

        /// <summary>
        /// Casts the pointer to int, so wrappers that compare equal under `Equals` (same pointer)
        /// always give the same hash.
        /// </summary>
        public override int GetHashCode()
        {
            return (int)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        /// <summary>
        /// Releases the native object, then tells the GC to skip the finalizer, since there is
        /// nothing left for it to free.
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Leaves the pointer null with ownership set to true. The wrapper reports as disposed
        /// until a derived class stores a pointer.
        /// </summary>
        public NativeObjectMap(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        public enum InitMode
        {
            Uninitialized,
        }
    }

    /// <summary>
    /// Base for wrappers of native map iterators. It follows the same lifetime pattern as
    /// `NativeObjectMap` and supplies its own `DeleteInstance`.
    /// </summary>
    public abstract unsafe class NativeObjectMapIterator
        : IDisposable
    {
        protected UnmanagedObjectMap.Iterator* _NativeInstance;
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Frees the native iterator with a sized delete of 16 bytes, then nulls the pointer so the
        /// release step cannot free it twice.
        /// </summary>
        protected virtual void DeleteInstance()
        {
            UnmanagedObjectMap.Iterator* instance = _NativeInstance;
            if (instance != null)
            {
                __Extern.OperatorDelete(instance, 16);
                _NativeInstance = null;
            }
        }

        public NativeObjectMapIterator(UnmanagedObjectMap.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        ~NativeObjectMapIterator()
        {
            Dispose(false);
        }

        private void ReleaseNativeInstance()
        {
            if (_NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                    DeleteInstance();
                _NativeInstance = null;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDisposed()
        {
            return _NativeInstance == null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeObjectMapIterator)obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return (int)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        public NativeObjectMapIterator(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        public enum InitMode
        {
            Uninitialized,
        }
    }

    /// <summary>
    /// Managed view of a native map of transient objects, without index-based operations. Its
    /// iterator is used as `More`/`Key`/`Next`.
    /// </summary>
    public sealed unsafe class Graphic3d_MapOfObject
        : NativeObjectMap
    {
        public Graphic3d_MapOfObject(UnmanagedObjectMap* nativeInstance)
            : base(nativeInstance, false) { }
        public Graphic3d_MapOfObject(UnmanagedObjectMap* nativeInstance, bool ownNativeInstance)
            : base(nativeInstance, ownNativeInstance) { }

        public UnmanagedObjectMap* NativeInstance => _NativeInstance;

        public void Exchange(Graphic3d_MapOfObject theOther)
        {
            {
                __Extern.NCollection_BaseMap_Exchange((NCollection_BaseMap*)_NativeInstance, (NCollection_BaseMap*)theOther._NativeInstance);
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Same sequence as the structure map's `Assign`: this map is assigned from `theOther` in
        /// native code, then a newly constructed native map receives a copy of the result.
        /// </summary>
        public Graphic3d_MapOfObject Assign(Graphic3d_MapOfObject theOther)
        {
            {
                UnmanagedObjectMap* copy;
                UnmanagedObjectMap* storage = (UnmanagedObjectMap*)__Extern.OperatorNew(32);
                try
                {
                    copy = storage != null ? __Extern.Graphic3d_MapOfObject_Ctor(storage) : null;
                }
                catch
                {
                    __Extern.OperatorDelete(storage);
                    throw;
                }
                UnmanagedObjectMap* assigned = __Extern.Graphic3d_MapOfObject_OperatorEqual(_NativeInstance, theOther._NativeInstance);
                __Extern.Graphic3d_MapOfObject_OperatorEqual(copy, assigned);
                GC.KeepAlive(this);
                // The returned wrapper takes ownership of the new native map.
                return copy == null ? null : new Graphic3d_MapOfObject(copy, true);
            }
        }

        public void ReSize(int N)
        {
            {
                __Extern.Graphic3d_MapOfObject_ReSize(_NativeInstance, N);
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Like the indexed map, it reads the int at byte offset 20 of the native object rather
        /// than calling native code.
        /// </summary>
        public int Size()
        {
            {
                int __ret = *(int*)((byte*)_NativeInstance + 20);
                GC.KeepAlive(this);
                return __ret;
            }
        }

        /// <summary>
        /// Walk the map by checking `More()`, reading `Key()`, then calling `Next()`, repeating
        /// until `More()` returns false.
        /// </summary>
        public sealed class Iterator : NativeObjectMapIterator
        {
            public Iterator(UnmanagedObjectMap.Iterator* nativeInstance)
                : base(nativeInstance, false) { }
            public Iterator(UnmanagedObjectMap.Iterator* nativeInstance, bool ownNativeInstance)
                : base(nativeInstance, ownNativeInstance) { }

            public UnmanagedObjectMap.Iterator* NativeInstance => _NativeInstance;

            /// <summary>
            /// Reads the int at byte offset 12 of the native iterator; any nonzero value means
            /// there is a current element.
            /// </summary>
            [return: MarshalAs(UnmanagedType.U1)]
            public bool More()
            {
                {
                    byte __ret = *(int*)((byte*)_NativeInstance + 12) == 0 ? (byte)0 : (byte)1;
                    GC.KeepAlive(this);
                    return __ret != 0;
                }
            }

            /// <summary>
            /// Advances through the native base-map iterator routine, not by editing memory
            /// directly as the indexed map's iterator does.
            /// </summary>
            public void Next()
            {
                {
                    __Extern.NCollection_BaseMap_Iterator_Next((NCollection_BaseMap.Iterator*)_NativeInstance);
                    GC.KeepAlive(this);
                }
            }

            /// <summary>
            /// The native call returns the address where the key is stored, and dereferencing it
            /// gives the object pointer. Each call makes a new `Standard_Transient` wrapper, so two
            /// calls on the same element return distinct managed objects. A null stored pointer
            /// yields null.
            /// </summary>
            public Standard_Transient Key()
            {
                {
                    global::Standard_Transient* ret = *(global::Standard_Transient**)__Extern.NCollection_Map_Iterator_Key(_NativeInstance);
                    GC.KeepAlive(this);
                    return ret == null ? null : new Standard_Transient(ret);
                }
            }
        }
    }

    public abstract unsafe partial class NativeViewMap
        : IDisposable
    {
        /// <summary>
        /// Pointer to the native indexed map of views. The release, equality and hash rules match
        /// `NativeObjectMap`.
        /// </summary>
        protected NativeViewIndexedMap* _NativeInstance;
        protected bool _DeleteOnFinalize;

        public NativeViewMap(NativeViewIndexedMap* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        ~NativeViewMap()
        {
            Dispose(false);
        }

        private void ReleaseNativeInstance()
        {
            if (_NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                    DeleteInstance();
                _NativeInstance = null;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDisposed()
        {
            return _NativeInstance == null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeViewMap)obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return (int)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        public NativeViewMap(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        public enum InitMode
        {
            Uninitialized,
        }
    }

    /// <summary>
    /// Lifetime base for native view-map iterators, with the same release and equality pattern as
    /// the other bases.
    /// </summary>
    public abstract unsafe class NativeViewMapIterator
        : IDisposable
    {
        protected NativeViewIndexedMap.Iterator* _NativeInstance;
        protected bool _DeleteOnFinalize;

        protected virtual void DeleteInstance()
        {
            NativeViewIndexedMap.Iterator* instance = _NativeInstance;
            if (instance != null)
            {
                // Sized delete of 8 bytes for the native iterator, followed by nulling the pointer
                // to prevent a double free.
                __Extern.OperatorDelete(instance, 8);
                _NativeInstance = null;
            }
        }

        public NativeViewMapIterator(NativeViewIndexedMap.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        ~NativeViewMapIterator()
        {
            Dispose(false);
        }

        private void ReleaseNativeInstance()
        {
            if (_NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                    DeleteInstance();
                _NativeInstance = null;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDisposed()
        {
            return _NativeInstance == null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeViewMapIterator)obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return (int)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        protected enum InitMode
        {
            Uninitialized,
        }
    }

    public sealed unsafe partial class Graphic3d_IndexedMapOfView
        : NativeViewMap
    {
        /// <summary>
        /// Indexed map of views with the same operation set as the structure map. Its `Swap` and
        /// removal calls go to separate `_2` native entry points.
        /// </summary>
        public Graphic3d_IndexedMapOfView(NativeViewIndexedMap* nativeInstance)
            : base(nativeInstance, false) { }
        public Graphic3d_IndexedMapOfView(NativeViewIndexedMap* nativeInstance, bool ownNativeInstance)
            : base(nativeInstance, ownNativeInstance) { }

        public NativeViewIndexedMap* NativeInstance => _NativeInstance;

        public void Exchange(Graphic3d_IndexedMapOfView theOther)
        {
            {
                __Extern.NCollection_BaseMap_Exchange((NCollection_BaseMap*)_NativeInstance, (NCollection_BaseMap*)theOther._NativeInstance);
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Assigns `theOther` into this map natively, then returns an owned copy built in a fresh
        /// 32-byte native allocation. If construction throws, that storage is released before the
        /// exception propagates.
        /// </summary>
        public Graphic3d_IndexedMapOfView Assign(Graphic3d_IndexedMapOfView theOther)
        {
            {
                NativeViewIndexedMap* copy;
                NativeViewIndexedMap* storage = (NativeViewIndexedMap*)__Extern.OperatorNew(32);
                try
                {
                    copy = storage != null ? __Extern.Graphic3d_IndexedMapOfView_Ctor(storage) : null;
                }
                catch
                {
                    __Extern.OperatorDelete(storage);
                    throw;
                }
                NativeViewIndexedMap* assigned = __Extern.Graphic3d_IndexedMapOfView_OperatorEqual(_NativeInstance, theOther._NativeInstance);
                __Extern.Graphic3d_IndexedMapOfView_OperatorEqual(copy, assigned);
                GC.KeepAlive(this);
                // The returned wrapper owns the native map it points to.
                return copy == null ? null : new Graphic3d_IndexedMapOfView(copy, true);
            }
        }

        public void ReSize(int theExtent)
        {
            {
                __Extern.Graphic3d_IndexedMapOfView_ReSize(_NativeInstance, theExtent);
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Indices pass straight to the native routine; the managed side does no bounds checking.
        /// </summary>
        public void Swap(int theIndex1, int theIndex2)
        {
            {
                __Extern.NCollection_IndexedMap_Swap_2(_NativeInstance, theIndex1, theIndex2);
                GC.KeepAlive(this);
            }
        }

        public void RemoveLast()
        {
            {
                __Extern.NCollection_IndexedMap_RemoveLast_2(_NativeInstance);
                GC.KeepAlive(this);
            }
        }

        public void RemoveFromIndex(int theIndex)
        {
            {
                __Extern.NCollection_IndexedMap_RemoveFromIndex_2(_NativeInstance, theIndex);
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Reads the int at byte offset 20 of the native map, the same offset used by the other two
        /// maps' `Size`.
        /// </summary>
        public int Size()
        {
            {
                int __ret = *(int*)((byte*)_NativeInstance + 20);
                GC.KeepAlive(this);
                return __ret;
            }
        }
    }

    /// <summary>
    /// Lifetime base for the buffer-range wrapper, following the shared release, equality and hash
    /// pattern.
    /// </summary>
    public abstract unsafe class NativeBufferRange
            : IDisposable
    {
        protected global::Graphic3d_BufferRange* _NativeInstance;
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Frees the native range with a sized delete of 8 bytes, matching the two ints the derived
        /// wrapper reads at offsets 0 and 4.
        /// </summary>
        protected virtual void DeleteInstance()
        {
            global::Graphic3d_BufferRange* instance = _NativeInstance;
            if (instance != null)
            {
                __Extern.OperatorDelete(instance, 8);
                _NativeInstance = null;
            }
        }

        public NativeBufferRange(global::Graphic3d_BufferRange* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        ~NativeBufferRange()
        {
            Dispose(false);
        }

        private void ReleaseNativeInstance()
        {
            if (_NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                    DeleteInstance();
                _NativeInstance = null;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDisposed()
        {
            return _NativeInstance == null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeBufferRange)obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return (int)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        public NativeBufferRange(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        public enum InitMode
        {
            Uninitialized,
        }
    }

    /// <summary>
    /// A range is two ints in native memory, start at offset 0 and length at offset 4. Property
    /// setters write through the pointer, so changes are seen by native code that shares the same
    /// object.
    /// </summary>
    public sealed unsafe class Graphic3d_BufferRange
        : NativeBufferRange
    {
        public Graphic3d_BufferRange(global::Graphic3d_BufferRange* nativeInstance)
            : base(nativeInstance, false) { }
        public Graphic3d_BufferRange(global::Graphic3d_BufferRange* nativeInstance, bool ownNativeInstance)
            : base(nativeInstance, ownNativeInstance) { }

        public global::Graphic3d_BufferRange* NativeInstance => _NativeInstance;

        /// <summary>
        /// Reads and writes the int at offset 0 directly, with no `KeepAlive` after the access.
        /// </summary>
        public int Start
        {
            get => *(int*)_NativeInstance;
            set => *(int*)_NativeInstance = value;
        }

        /// <summary>
        /// Reads and writes the int at offset 4; `IsEmpty`, `Upper` and `Clear` all use this same
        /// field.
        /// </summary>
        public int Length
        {
            get => *(int*)((byte*)_NativeInstance + 4);
            set => *(int*)((byte*)_NativeInstance + 4) = value;
        }

        /// <summary>
        /// Empty means the length is zero, whatever the start. For example, start 7 with length 0
        /// is empty.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsEmpty()
        {
            {
                byte __ret = *(int*)((byte*)_NativeInstance + 4) == 0 ? (byte)1 : (byte)0;
                GC.KeepAlive(this);
                return __ret != 0;
            }
        }

        /// <summary>
        /// Last index covered is start + length − 1. For example, start 10 and length 5 gives 14,
        /// covering 10 through 14. For an empty range it gives start − 1, so start 10 and length 0
        /// returns 9.
        /// </summary>
        public int Upper()
        {
            {
                global::Graphic3d_BufferRange* arg_0 = _NativeInstance;
                int __ret = *(int*)arg_0 + *(int*)((byte*)arg_0 + 4) - 1;
                GC.KeepAlive(this);
                return __ret;
            }
        }

        /// <summary>
        /// Sets both start and length to zero, so afterwards `IsEmpty` is true and `Upper` returns
        /// −1.
        /// </summary>
        public void Clear()
        {
            {
                global::Graphic3d_BufferRange* arg_0 = _NativeInstance;
                *(int*)arg_0 = 0;
                *(int*)((byte*)arg_0 + 4) = 0;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Merging is done entirely in native code; this range is the one changed, and `theRange`
        /// is only read.
        /// </summary>
        public void Unite(Graphic3d_BufferRange theRange)
        {
            {
                __Extern.Graphic3d_BufferRange_Unite(_NativeInstance, theRange._NativeInstance);
                GC.KeepAlive(this);
            }
        }
    }

    /// <summary>
    /// Lifetime base for the vertex-attribute wrapper, with the shared release, equality and hash
    /// rules.
    /// </summary>
    public abstract unsafe class NativeAttribute
        : IDisposable
    {
        protected global::Graphic3d_Attribute* _NativeInstance;
        protected bool _DeleteOnFinalize;

        protected virtual void DeleteInstance()
        {
            global::Graphic3d_Attribute* instance = _NativeInstance;
            if (instance != null)
            {
                __Extern.OperatorDelete(instance, 8);
                _NativeInstance = null;
            }
        }

        public NativeAttribute(global::Graphic3d_Attribute* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        ~NativeAttribute()
        {
            Dispose(false);
        }

        private void ReleaseNativeInstance()
        {
            if (_NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                    DeleteInstance();
                _NativeInstance = null;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDisposed()
        {
            return _NativeInstance == null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeAttribute)obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return (int)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        public NativeAttribute(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        public enum InitMode
        {
            Uninitialized,
        }
    }

    /// <summary>
    /// An attribute is two enum values stored as ints: the id at offset 0 and the data type at
    /// offset 4. Stride is worked out on the managed side from the data type.
    /// </summary>
    public sealed unsafe class Graphic3d_Attribute
        : NativeAttribute
    {
        public Graphic3d_Attribute(global::Graphic3d_Attribute* nativeInstance)
            : base(nativeInstance, false) { }
        public Graphic3d_Attribute(global::Graphic3d_Attribute* nativeInstance, bool ownNativeInstance)
            : base(nativeInstance, ownNativeInstance) { }

        public global::Graphic3d_Attribute* NativeInstance => _NativeInstance;

        /// <summary>
        /// Casts the int at offset 0 to the attribute-type enum; the setter stores the enum's int
        /// value back.
        /// </summary>
        public Graphic3d_TypeOfAttribute Id
        {
            get => (Graphic3d_TypeOfAttribute)(*(int*)_NativeInstance);
            set => *(int*)_NativeInstance = (int)value;
        }

        /// <summary>
        /// Stored at offset 4; the instance `Stride` reads this same field directly rather than
        /// going through the property.
        /// </summary>
        public Graphic3d_TypeOfData DataType
        {
            get => (Graphic3d_TypeOfData)(*(int*)((byte*)_NativeInstance + 4));
            set => *(int*)((byte*)_NativeInstance + 4) = (int)value;
        }

        /// <summary>
        /// Maps a data type to its per-element size in bytes. For example, VEC3 gives 12, so 100
        /// VEC3 elements need 1200 bytes; USHORT gives 2, and UINT, VEC4UB and FLOAT each give 4.
        /// </summary>
        public static int Stride(Graphic3d_TypeOfData theType)
        {
            int stride;
            switch (theType)
            {
                case Graphic3d_TypeOfData.USHORT:
                    stride = 2;
                    break;
                case Graphic3d_TypeOfData.UINT:
                    stride = 4;
                    break;
                case Graphic3d_TypeOfData.VEC2:
                    stride = 8;
                    break;
                case Graphic3d_TypeOfData.VEC3:
                    stride = 12;
                    break;
                case Graphic3d_TypeOfData.VEC4:
                    stride = 16;
                    break;
                case Graphic3d_TypeOfData.VEC4UB:
                    stride = 4;
                    break;
                case Graphic3d_TypeOfData.FLOAT:
                    stride = 4;
                    break;
                // Any data type not listed above yields 0, so callers that multiply by the stride
                // get a size of 0 for it.
                default:
                    stride = 0;
                    break;
            }
            return stride;
        }

        /// <summary>
        /// Repeats the static table but reads the type from this attribute's native memory. If
        /// either switch is changed, the other needs the same change to keep the two results equal.
        /// </summary>
        public int Stride()
        {
            int stride;
            switch ((Graphic3d_TypeOfData)(*(int*)((byte*)_NativeInstance + 4)))
            {
                case Graphic3d_TypeOfData.USHORT:
                    stride = 2;
                    break;
                case Graphic3d_TypeOfData.UINT:
                    stride = 4;
                    break;
                case Graphic3d_TypeOfData.VEC2:
                    stride = 8;
                    break;
                case Graphic3d_TypeOfData.VEC3:
                    stride = 12;
                    break;
                case Graphic3d_TypeOfData.VEC4:
                    stride = 16;
                    break;
                case Graphic3d_TypeOfData.VEC4UB:
                    stride = 4;
                    break;
                case Graphic3d_TypeOfData.FLOAT:
                    stride = 4;
                    break;
                default:
                    stride = 0;
                    break;
            }
            GC.KeepAlive(this);
            return stride;
        }
    }

    /// <summary>
    /// Lifetime base for polygon-offset wrappers, following the same ownership and release pattern
    /// as the other bases.
    /// </summary>
    public abstract unsafe class NativePolygonOffset
        : IDisposable
    {
        protected global::Graphic3d_PolygonOffset* _NativeInstance;
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Sized delete of 12 bytes for the native record, then the pointer is nulled so a later
        /// release does nothing.
        /// </summary>
        protected virtual void DeleteInstance()
        {
            global::Graphic3d_PolygonOffset* instance = _NativeInstance;
            if (instance != null)
            {
                __Extern.OperatorDelete(instance, 12);
                _NativeInstance = null;
            }
        }

        public NativePolygonOffset(global::Graphic3d_PolygonOffset* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        ~NativePolygonOffset()
        {
            Dispose(false);
        }

        private void ReleaseNativeInstance()
        {
            if (_NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                    DeleteInstance();
                _NativeInstance = null;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDisposed()
        {
            return _NativeInstance == null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativePolygonOffset)obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return (int)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Starts with a null pointer and ownership set, so the wrapper reports as disposed until a
        /// derived class assigns a native instance.
        /// </summary>
        public NativePolygonOffset(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        public enum InitMode
        {
            Uninitialized,
        }
    }
}
