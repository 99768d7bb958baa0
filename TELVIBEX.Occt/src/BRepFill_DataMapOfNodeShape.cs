/*
 * Wraps a native map pointer with exchange, assign, resize and size operations and nests an
 * Iterator over a native iterator. The public constructor passes false, while the private one,
 * used by Assign, passes the caller's ownership flag. After each native call, GC.KeepAlive(this)
 * keeps the wrapper from being finalized in the middle of the call.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace TELVIBEX.Occt
{
    public sealed class BRepFill_DataMapOfNodeShape : NativeNodeMapBase
    {
        public unsafe BRepFill_DataMapOfNodeShape(NativeNodeMap* nativeInstance) : base(nativeInstance, false)
        {
        }

        private unsafe BRepFill_DataMapOfNodeShape(NativeNodeMap* nativeInstance, bool ownsInstance) : base(nativeInstance, ownsInstance)
        {
        }

        public unsafe new NativeNodeMap* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }

        public unsafe void Exchange(BRepFill_DataMapOfNodeShape theOther)
        {
            Module1.kcf((global::NCollection_BaseMap*)_NativeInstance, (global::NCollection_BaseMap*)theOther._NativeInstance);
            GC.KeepAlive(this);
        }

        public unsafe BRepFill_DataMapOfNodeShape Assign(BRepFill_DataMapOfNodeShape theOther)
        {
            NativeNodeMap* created;
            // The 32 bytes come from Module1.aipf and are set up by kph. A null block gives a null
            // created, and if kph throws, kgk receives the block before the rethrow.
            NativeNodeMap* p = (NativeNodeMap*)Module1.aipf(32u);
            try
            {
                if (p != null)
                {
                    created = Module1.kph(p);
                }
                else
                {
                    created = null;
                }
            }
            catch
            {
                Module1.kgk(p);
                throw;
            }
            // The first kpf call, on this map and theOther, yields the pointer that the second
            // call applies to the new map.
            NativeNodeMap* value = Module1.kpf(_NativeInstance, theOther._NativeInstance);
            Module1.kpf(created, value);
            GC.KeepAlive(this);
            // Null when no storage came back; otherwise a wrapper that owns the new map.
            return created != null ? new BRepFill_DataMapOfNodeShape(created, true) : null;
        }

        public unsafe void ReSize(int N)
        {
            // N goes to Module1.kpd without any check here.
            Module1.kpd(_NativeInstance, N);
            GC.KeepAlive(this);
        }

        public unsafe int Size()
        {
            // Size is the int stored at byte offset 20 of the native map, read directly rather
            // than through a call.
            int result = *(int*)((nint)_NativeInstance + 20);
            GC.KeepAlive(this);
            return result;
        }

        public sealed class Iterator : NativeNodeMapIteratorBase
        {
            /// <summary>
            /// false means disposing the Iterator leaves the native iterator allocated.
            /// </summary>
            public unsafe Iterator(NativeNodeMap.Iterator* nativeInstance) : base(nativeInstance, false)
            {
            }

            public unsafe new NativeNodeMap.Iterator* NativeInstance
            {
                get
                {
                    return _NativeInstance;
                }
            }

            [return: MarshalAs(UnmanagedType.U1)]
            public unsafe bool More()
            {
                bool result;
                // Zero at byte offset 12 gives false; any other value, such as 1, gives true.
                if (*(int*)((nint)_NativeInstance + 12) == 0)
                {
                    result = false;
                }
                else
                {
                    result = true;
                }
                GC.KeepAlive(this);
                return result;
            }

            public unsafe void Next()
            {
                Module1.kcq((global::NCollection_BaseMap.Iterator*)_NativeInstance);
                GC.KeepAlive(this);
            }
        }
    }
}
