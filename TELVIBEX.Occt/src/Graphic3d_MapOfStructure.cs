/*
 * Wraps a native map of structures, owned or borrowed through NativeObjectBase4. Queries and set
 * operations pass this map's native block, and each operand's block, to Module1 calls; only Size
 * reads memory directly. Iterator steps through a map with More and Next. After each native call,
 * GC.KeepAlive(this) holds the wrapper so its finalizer cannot free the block while native code
 * still uses it. Assign returns a new owning wrapper, not this one.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed class Graphic3d_MapOfStructure : NativeObjectBase4
    {
        public unsafe NativeObject *NativeInstance
        {
            get
            {
                return this._NativeInstance;
            }
        }

        /// <summary>
        /// Borrows caller-owned storage: false is passed for deletion, so disposing this wrapper
        /// only detaches it.
        /// </summary>
        public unsafe Graphic3d_MapOfStructure(ref NativeObject nativeInstance)
          : base((NativeObject *) Unsafe.AsPointer(ref nativeInstance), false)
        {
        }

        /// <summary>
        /// Takes ownership: the block is freed when the wrapper is disposed or finalized.
        /// </summary>
        public unsafe Graphic3d_MapOfStructure(NativeObject *nativeInstance)
          : base(nativeInstance, true)
        {
        }

        public unsafe void Exchange(Graphic3d_MapOfStructure theOther)
        {
          // Both maps' blocks are passed to Module1.kcf as NCollection_BaseMap pointers.
          Module1.kcf((NCollection_BaseMap *) this._NativeInstance, (NCollection_BaseMap *) theOther._NativeInstance);
          GC.KeepAlive(this);
        }

        public unsafe Graphic3d_MapOfStructure Assign(Graphic3d_MapOfStructure theOther)
        {
          // A 32-byte block comes from Module1.aipf and is set up by Module1.vgm; if the
          // allocation gives null, instance stays null and the method returns null instead of a
          // wrapper.
          NativeObject *memory = (NativeObject *) Module1.aipf(32U);
          NativeObject *instance;
          if (memory != null)
          {
            instance = Module1.vgm(memory);
          }
          else
          {
            instance = null;
          }
          NativeObject *nativeInstance = theOther._NativeInstance;
          // Module1.vgk runs first on this map with theOther, then its returned pointer and the
          // new block go to a second Module1.vgk call, so the result is a separate native object.
          NativeObject *assigned = Module1.vgk(this._NativeInstance, nativeInstance);
          Module1.vgk(instance, assigned);
          GC.KeepAlive(this);
          Graphic3d_MapOfStructure mapOfStructure;
          if (instance != null)
          {
            // The pointer constructor marks the new block as owned, so the returned wrapper frees
            // it on dispose.
            mapOfStructure = new Graphic3d_MapOfStructure(instance);
          }
          else
          {
            mapOfStructure = (Graphic3d_MapOfStructure) null;
          }
          return mapOfStructure;
        }

        public unsafe void ReSize(int N)
        {
          Module1.vgi(this._NativeInstance, N);
          GC.KeepAlive(this);
        }

        public unsafe int Size()
        {
          // The count is an int read at a fixed byte offset into the native block, with no native
          // call.
          int size = *(int *) ((nint) this._NativeInstance + 20);
          GC.KeepAlive(this);
          return size;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsEqual(Graphic3d_MapOfStructure theOther)
        {
          NativeObject *pParameter = theOther._NativeInstance;
          // Compares through Module1.wbj; Equals makes the same call, so the two agree.
          bool isEqual = Module1.wbj(this._NativeInstance, pParameter);
          GC.KeepAlive(this);
          return isEqual;
        }

        public unsafe void Union(Graphic3d_MapOfStructure theLeft, Graphic3d_MapOfStructure theRight)
        {
          // The three-argument forms return nothing and pass this map first, then both operands,
          // to one Module1 call; the one-argument forms pass this map and theOther and return that
          // call's bool.
          Module1.wbi(this._NativeInstance, theLeft._NativeInstance, theRight._NativeInstance);
          GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool Unite(Graphic3d_MapOfStructure theOther)
        {
          NativeObject *pParameter = theOther._NativeInstance;
          bool changed = Module1.wbh(this._NativeInstance, pParameter);
          GC.KeepAlive(this);
          return changed;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool HasIntersection(Graphic3d_MapOfStructure theMap)
        {
          NativeObject *pParameter = theMap._NativeInstance;
          bool hasIntersection = Module1.wbg(this._NativeInstance, pParameter);
          GC.KeepAlive(this);
          return hasIntersection;
        }

        public unsafe void Intersection(Graphic3d_MapOfStructure theLeft, Graphic3d_MapOfStructure theRight)
        {
          Module1.wbf(this._NativeInstance, theLeft._NativeInstance, theRight._NativeInstance);
          GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool Intersect(Graphic3d_MapOfStructure theOther)
        {
          NativeObject *pParameter = theOther._NativeInstance;
          bool changed = Module1.wbe(this._NativeInstance, pParameter);
          GC.KeepAlive(this);
          return changed;
        }

        public unsafe void Subtraction(Graphic3d_MapOfStructure theLeft, Graphic3d_MapOfStructure theRight)
        {
          Module1.wbd(this._NativeInstance, theLeft._NativeInstance, theRight._NativeInstance);
          GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool Subtract(Graphic3d_MapOfStructure theOther)
        {
          NativeObject *pParameter = theOther._NativeInstance;
          bool changed = Module1.wbc(this._NativeInstance, pParameter);
          GC.KeepAlive(this);
          return changed;
        }

        public unsafe void Difference(Graphic3d_MapOfStructure theLeft, Graphic3d_MapOfStructure theRight)
        {
          Module1.wbb(this._NativeInstance, theLeft._NativeInstance, theRight._NativeInstance);
          GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool Differ(Graphic3d_MapOfStructure theOther)
        {
          NativeObject *pParameter = theOther._NativeInstance;
          bool changed = Module1.wba(this._NativeInstance, pParameter);
          GC.KeepAlive(this);
          return changed;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
          // The same reference is equal without any native call; null is unequal.
          if (ReferenceEquals(this, obj))
            return true;
          if (ReferenceEquals(null, obj))
          {
            GC.KeepAlive(this);
            return false;
          }
          Type type1 = this.GetType();
          Type type2 = obj.GetType();
          // A different type is accepted only if it derives from this one; otherwise the result is
          // false before any native access.
          if (!type1.Equals(type2))
          {
            if (!type2.IsSubclassOf(type1))
            {
              GC.KeepAlive(this);
              return false;
            }
          }
          // Reaching here means obj has this type or a subtype, so the cast succeeds and both
          // blocks go to Module1.wbj as in IsEqual.
          NativeObject *pParameter = ((Graphic3d_MapOfStructure) obj)._NativeInstance;
          bool isEqual = Module1.wbj(this._NativeInstance, pParameter);
          GC.KeepAlive(this);
          return isEqual;
        }

        /// <summary>
        /// Wraps a native iterator over a map, owned or borrowed as the map is; loop while More
        /// returns true and call Next each pass.
        /// </summary>
        public sealed class Iterator : NativeIteratorBase
        {
          public unsafe global::NativeObject.Iterator *NativeInstance
          {
            get
            {
                return this._NativeInstance;
            }
          }

          public unsafe Iterator(ref global::NativeObject.Iterator nativeInstance)
            : base((global::NativeObject.Iterator *) Unsafe.AsPointer(ref nativeInstance), false)
          {
          }

          public unsafe Iterator(global::NativeObject.Iterator *nativeInstance)
            : base(nativeInstance, true)
          {
          }

          [return: MarshalAs(UnmanagedType.U1)]
          public unsafe bool More()
          {
            // Reports whether an int at a fixed offset in the iterator block is nonzero, without a
            // native call.
            bool more = *(int*)((nint) this._NativeInstance + 12) != 0;
            GC.KeepAlive(this);
            return more;
          }

          public unsafe void Next()
          {
            // Passes the iterator block, as an NCollection_BaseMap.Iterator pointer, to
            // Module1.kcq.
            Module1.kcq((NCollection_BaseMap.Iterator *) this._NativeInstance);
            GC.KeepAlive(this);
          }
        }
    }
}
