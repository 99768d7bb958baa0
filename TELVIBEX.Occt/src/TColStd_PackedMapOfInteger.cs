/*
 * Wraps a native packed set of integers, covering membership operations, set operations against
 * other maps and an iterator over keys. Wrappers built from a ref pass false as the base ownership
 * flag, and those built from a pointer pass true. Counters are read straight from native memory:
 * the bucket count at offset 4, the field IsEmpty tests at offset 8, and the extent at offset 12.
 * The two-operand set methods pass this map as the target with both operands. The one-operand
 * methods call native code with this map and the operand and return its bool.
 */
namespace TELVIBEX.Occt
{
    using cs = global::System;
    using cr = global::System.Runtime;
    using cri = global::System.Runtime.InteropServices;
    using ci = global::System.Runtime.CompilerServices;
    using csc = global::System.Collections.Generic;
    using scg = global::System.Collections.Generic;
    using cio = global::System.IO;
    public sealed unsafe class TColStd_PackedMapOfInteger : NativeObject4
    {
        /// <summary>
        /// Passes false to the base as the ownership flag, where the pointer constructor passes
        /// true.
        /// </summary>
        public TColStd_PackedMapOfInteger(ref global::TColStd_PackedMapOfInteger nativeInstance) : base((global::TColStd_PackedMapOfInteger*) ci::Unsafe.AsPointer(ref nativeInstance), false)
        {
        }
        public TColStd_PackedMapOfInteger(global::TColStd_PackedMapOfInteger* nativeInstance) : base(nativeInstance, true)
        {
        }
        public global::TColStd_PackedMapOfInteger* NativeInstance
        {
            get
            {
                return (global::TColStd_PackedMapOfInteger*) _NativeInstance;
            }
        }
        public TColStd_PackedMapOfInteger Assign(TColStd_PackedMapOfInteger parameter1)
        {
            // Allocates a fresh 16-byte map and sets its fields by hand. It writes 0 at offset 0
            // and 1 bucket at offset 4. It writes 0 at offset 8, so IsEmpty reads true, and 0 at
            // offset 12, so Extent reads 0.
            global::TColStd_PackedMapOfInteger* copy = (global::TColStd_PackedMapOfInteger*) global::Module1.aipf(16u);
            if (copy != null)
            {
                *(int*) copy = 0;
                *(int*) ((nuint) copy + 4u) = 1;
                *(int*) ((nuint) copy + 8u) = 0;
                *(int*) ((nuint) copy + 12u) = 0;
            }
            // akyd first runs with this map and parameter1, and its returned pointer is then
            // passed together with the new block, so the result is built from what the first call
            // returned.
            global::TColStd_PackedMapOfInteger* assigned = global::Module1.akyd(this._NativeInstance, parameter1._NativeInstance);
            global::Module1.akyd(copy, assigned);
            global::System.GC.KeepAlive(this);
            // A failed allocation gives null; otherwise the caller gets an owning wrapper around
            // the new block, separate from this one.
            return copy == null ? null : new TColStd_PackedMapOfInteger(copy);
        }
        public void ReSize(int NbBuckets)
        {
            // NbBuckets is handed to native code as given; no range check happens here.
            global::Module1.arjf(this._NativeInstance, NbBuckets);
            global::System.GC.KeepAlive(this);
        }
        public void Clear()
        {
            global::Module1.aivb(this._NativeInstance);
            // Each call ends with KeepAlive so the wrapper cannot be finalized while native code
            // still uses its pointer.
            global::System.GC.KeepAlive(this);
        }
        public bool Add(int aKey)
        {
            // Returns the native call's bool unchanged; Contains and Remove follow the same
            // pattern with their own native entries.
            bool result = global::Module1.arje(this._NativeInstance, aKey);
            global::System.GC.KeepAlive(this);
            return result;
        }
        public bool Contains(int aKey)
        {
            bool result = global::Module1.arjd(this._NativeInstance, aKey);
            global::System.GC.KeepAlive(this);
            return result;
        }
        public bool Remove(int aKey)
        {
            bool result = global::Module1.arjc(this._NativeInstance, aKey);
            global::System.GC.KeepAlive(this);
            return result;
        }
        public int NbBuckets()
        {
            // A plain read from native memory with no call; the value at offset 4 starts at 1 in a
            // map built by Assign.
            int result = *(int*) ((nuint) this._NativeInstance + 4u);
            global::System.GC.KeepAlive(this);
            return result;
        }
        public int Extent()
        {
            int result = *(int*) ((nuint) this._NativeInstance + 12u);
            global::System.GC.KeepAlive(this);
            return result;
        }
        /// <summary>
        /// Tests the field at offset 8, not the Extent field at offset 12.
        /// </summary>
        public bool IsEmpty()
        {
            bool result = *(int*) ((nuint) this._NativeInstance + 8u) == 0;
            global::System.GC.KeepAlive(this);
            return result;
        }
        /// <summary>
        /// GetMinimalMapped and GetMaximalMapped return native results with no empty-map check
        /// here.
        /// </summary>
        public int GetMinimalMapped()
        {
            int result = global::Module1.arjb(this._NativeInstance);
            global::System.GC.KeepAlive(this);
            return result;
        }
        public int GetMaximalMapped()
        {
            int result = global::Module1.arja(this._NativeInstance);
            global::System.GC.KeepAlive(this);
            return result;
        }
        /// <summary>
        /// This map is the target and parameter1, parameter2 are the two inputs; Intersection,
        /// Subtraction and Difference pass their arguments in the same order.
        /// </summary>
        public void Union(TELVIBEX.Occt.TColStd_PackedMapOfInteger parameter1, TELVIBEX.Occt.TColStd_PackedMapOfInteger parameter2)
        {
            global::Module1.ariy((global::TColStd_PackedMapOfInteger*) this._NativeInstance, (global::TColStd_PackedMapOfInteger*) parameter1._NativeInstance, (global::TColStd_PackedMapOfInteger*) parameter2._NativeInstance);
            global::System.GC.KeepAlive(this);
        }
        /// <summary>
        /// Passes this map and parameter1 to arix and returns its bool; Intersect, Subtract and
        /// Differ follow the same shape.
        /// </summary>
        public bool Unite(TELVIBEX.Occt.TColStd_PackedMapOfInteger parameter1)
        {
            bool result;
            global::TColStd_PackedMapOfInteger* ref_parameter1 = (global::TColStd_PackedMapOfInteger*) parameter1._NativeInstance;
            result = global::Module1.arix(this._NativeInstance, ref_parameter1);
            global::System.GC.KeepAlive(this);
            return result;
        }
        public void Intersection(TELVIBEX.Occt.TColStd_PackedMapOfInteger parameter1, TELVIBEX.Occt.TColStd_PackedMapOfInteger parameter2)
        {
            global::Module1.ariw((global::TColStd_PackedMapOfInteger*) this._NativeInstance, (global::TColStd_PackedMapOfInteger*) parameter1._NativeInstance, (global::TColStd_PackedMapOfInteger*) parameter2._NativeInstance);
            global::System.GC.KeepAlive(this);
        }
        public bool Intersect(TELVIBEX.Occt.TColStd_PackedMapOfInteger parameter1)
        {
            bool result;
            global::TColStd_PackedMapOfInteger* ref_parameter1 = (global::TColStd_PackedMapOfInteger*) parameter1._NativeInstance;
            result = global::Module1.ariv(this._NativeInstance, ref_parameter1);
            global::System.GC.KeepAlive(this);
            return result;
        }
        public void Subtraction(TELVIBEX.Occt.TColStd_PackedMapOfInteger parameter1, TELVIBEX.Occt.TColStd_PackedMapOfInteger parameter2)
        {
            global::Module1.ariu((global::TColStd_PackedMapOfInteger*) this._NativeInstance, (global::TColStd_PackedMapOfInteger*) parameter1._NativeInstance, (global::TColStd_PackedMapOfInteger*) parameter2._NativeInstance);
            global::System.GC.KeepAlive(this);
        }
        public bool Subtract(TELVIBEX.Occt.TColStd_PackedMapOfInteger parameter1)
        {
            bool result;
            global::TColStd_PackedMapOfInteger* ref_parameter1 = (global::TColStd_PackedMapOfInteger*) parameter1._NativeInstance;
            result = global::Module1.arit(this._NativeInstance, ref_parameter1);
            global::System.GC.KeepAlive(this);
            return result;
        }
        public void Difference(TELVIBEX.Occt.TColStd_PackedMapOfInteger parameter1, TELVIBEX.Occt.TColStd_PackedMapOfInteger parameter2)
        {
            global::Module1.aris((global::TColStd_PackedMapOfInteger*) this._NativeInstance, (global::TColStd_PackedMapOfInteger*) parameter1._NativeInstance, (global::TColStd_PackedMapOfInteger*) parameter2._NativeInstance);
            global::System.GC.KeepAlive(this);
        }
        public bool Differ(TELVIBEX.Occt.TColStd_PackedMapOfInteger parameter1)
        {
            bool result;
            global::TColStd_PackedMapOfInteger* ref_parameter1 = (global::TColStd_PackedMapOfInteger*) parameter1._NativeInstance;
            result = global::Module1.arir(this._NativeInstance, ref_parameter1);
            global::System.GC.KeepAlive(this);
            return result;
        }
        /// <summary>
        /// ariq here is the same native comparison that Equals uses.
        /// </summary>
        public bool IsEqual(TELVIBEX.Occt.TColStd_PackedMapOfInteger parameter1)
        {
            bool result;
            global::TColStd_PackedMapOfInteger* ref_parameter1 = (global::TColStd_PackedMapOfInteger*) parameter1._NativeInstance;
            result = global::Module1.ariq(this._NativeInstance, ref_parameter1);
            global::System.GC.KeepAlive(this);
            return result;
        }
        public bool IsSubset(TELVIBEX.Occt.TColStd_PackedMapOfInteger parameter1)
        {
            bool result;
            global::TColStd_PackedMapOfInteger* ref_parameter1 = (global::TColStd_PackedMapOfInteger*) parameter1._NativeInstance;
            result = global::Module1.arip(this._NativeInstance, ref_parameter1);
            global::System.GC.KeepAlive(this);
            return result;
        }
        public bool HasIntersection(TELVIBEX.Occt.TColStd_PackedMapOfInteger parameter1)
        {
            bool result;
            global::TColStd_PackedMapOfInteger* ref_parameter1 = (global::TColStd_PackedMapOfInteger*) parameter1._NativeInstance;
            result = global::Module1.ario(this._NativeInstance, ref_parameter1);
            global::System.GC.KeepAlive(this);
            return result;
        }
        /// <summary>
        /// Equality goes by contents through ariq, not by native address, so two distinct maps
        /// compare equal when ariq says so.
        /// </summary>
        public sealed override bool Equals(object? obj)
        {
            bool result;
            global::System.Type type0, type1;
            if (global::System.Object.ReferenceEquals(this, obj))
            {
                return true;
            }
            if (global::System.Object.ReferenceEquals(null, obj))
            {
                global::System.GC.KeepAlive(this);
                return false;
            }
            type0 = base.GetType();
            type1 = obj.GetType();
            // The types must match exactly or obj must derive from this type; otherwise false is
            // returned before any native call.
            if (!type0.Equals(type1) && !type1.IsSubclassOf(type0))
            {
                global::System.GC.KeepAlive(this);
                return false;
            }
            global::TColStd_PackedMapOfInteger* ref_obj2 = ((TColStd_PackedMapOfInteger) obj)._NativeInstance;
            result = global::Module1.ariq(this._NativeInstance, ref_obj2);
            global::System.GC.KeepAlive(this);
            return result;
        }
        /// <summary>
        /// Inherits NativeHandle2, so an owning iterator frees its 24-byte native cursor on Dispose
        /// or finalization, while one built from a ref does not.
        /// </summary>
        public sealed class Iterator : NativeHandle2
        {
            public Iterator(ref global::TColStd_PackedMapOfInteger.Iterator nativeInstance) : base((global::TColStd_PackedMapOfInteger.Iterator*) ci::Unsafe.AsPointer(ref nativeInstance), false)
            {
            }
            public Iterator(global::TColStd_PackedMapOfInteger.Iterator* nativeInstance) : base(nativeInstance, true)
            {
            }
            public global::TColStd_PackedMapOfInteger.Iterator* NativeInstance
            {
                get
                {
                    return (global::TColStd_PackedMapOfInteger.Iterator*) _NativeInstance;
                }
            }
            public void Initialize(TColStd_PackedMapOfInteger theMap)
            {
                // Binds the cursor to theMap's native map; only its address is passed, so theMap
                // must stay alive while the cursor is used.
                global::Module1.aeyk(this._NativeInstance, (global::TColStd_PackedMapOfInteger*) theMap.NativeInstance);
                global::System.GC.KeepAlive(this);
            }
            public void Reset()
            {
                global::Module1.aeyj(this._NativeInstance);
                global::System.GC.KeepAlive(this);
            }
            public int Key()
            {
                int result = global::Module1.arim(this._NativeInstance);
                global::System.GC.KeepAlive(this);
                return result;
            }
            public bool More()
            {
                // A non-zero int at cursor offset 4 means a current key is available for Key.
                bool result = *(int*) ((nuint) this._NativeInstance + 4u) != 0;
                global::System.GC.KeepAlive(this);
                return result;
            }
            public void Next()
            {
                // Advances through aeyh; the next call to More reads offset 4 again.
                global::Module1.aeyh(this._NativeInstance);
                global::System.GC.KeepAlive(this);
            }
        }
    }
}
