/*
 * Wraps a native indexed map whose keys are shapes and whose items are shape lists, and forwards
 * each operation to a Module1 function on the map pointer held by NativeHandleBase16. A wrapper
 * made with the one-argument constructor only borrows its map. Assign returns a new wrapper that
 * owns a freshly allocated copy. Each call ends with GC.KeepAlive(this), so the finalizer cannot
 * free the native map while a native call is still using it.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    // Declaration of BRepFill_IndexedDataMapOfOrientedShapeListOfShape
    public sealed partial class BRepFill_IndexedDataMapOfOrientedShapeListOfShape : NativeHandleBase16
    {
        /// <summary>
        /// Borrows the native map: deleteOnFinalize is false, so disposing or finalizing this
        /// wrapper never frees it.
        /// </summary>
        public unsafe BRepFill_IndexedDataMapOfOrientedShapeListOfShape(NativeOrientedShapeDataMap* nativeInstance) : base(nativeInstance, false)
        {
        }

        public unsafe BRepFill_IndexedDataMapOfOrientedShapeListOfShape(NativeOrientedShapeDataMap* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
        {
        }

        public unsafe NativeOrientedShapeDataMap* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }

        public unsafe void Exchange(BRepFill_IndexedDataMapOfOrientedShapeListOfShape @theOther)
        {
            // Swaps the whole contents of the two native maps through the base-map exchange;
            // neither wrapper's pointer changes.
            Module1.BaseMapExchange((NCollection_BaseMap*) _NativeInstance, (NCollection_BaseMap*) @theOther.@NativeInstance);
            GC.KeepAlive(this);
        }

        public unsafe BRepFill_IndexedDataMapOfOrientedShapeListOfShape Assign(BRepFill_IndexedDataMapOfOrientedShapeListOfShape @theOther)
        {
            NativeOrientedShapeDataMap* __retval;
            // Allocates and constructs an empty 32-byte native map for the result. If construction
            // throws, the finally block frees the raw block through DataMapDelete. A null
            // allocation makes the method return null.
            NativeOrientedShapeDataMap* __allocated = (NativeOrientedShapeDataMap*) Module1.Allocate(32u);
            bool __allocationSuccess = false;
            try
            {
                if (__allocated != null)
                {
                    __retval = Module1.DataMapConstruct(__allocated);
                    __allocationSuccess = true;
                }
                else
                {
                    __retval = null;
                    __allocationSuccess = true;
                }
            }
            finally
            {
                if (!__allocationSuccess)
                {
                    Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>) (&Module1.DataMapDelete), (void*) __allocated);
                }
            }

            NativeOrientedShapeDataMap* arg1 = @theOther.@NativeInstance;
            // Copies theOther into this map, then copies the map this call returns into the new
            // one, which the returned wrapper owns (deleteOnFinalize true).
            NativeOrientedShapeDataMap* __ret = Module1.DataMapAssign(_NativeInstance, arg1);
            Module1.DataMapAssign(__retval, __ret);
            GC.KeepAlive(this);
            return __retval != null ? new BRepFill_IndexedDataMapOfOrientedShapeListOfShape(__retval, true) : null;
        }

        public unsafe void ReSize(int @N)
        {
            Module1.DataMapReSize(_NativeInstance, @N);
            GC.KeepAlive(this);
        }

        public unsafe int Add(TopoDS_Shape theKey1, TopoDS_ListOfShape @theItem)
        {
            // Passes the key shape and the item list as native pointers, and returns the int that
            // the native add gives back.
            int __ret = Module1.DataMapAdd(_NativeInstance, theKey1.NativeInstance, @theItem.NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }

        public unsafe void Substitute(int @theIndex, TopoDS_Shape theKey1, TopoDS_ListOfShape @theItem)
        {
            Module1.DataMapSubstitute(_NativeInstance, @theIndex, theKey1.NativeInstance, @theItem.NativeInstance);
            GC.KeepAlive(this);
        }

        public unsafe void Swap(int theIndex1, int theIndex2)
        {
            Module1.DataMapSwap(_NativeInstance, theIndex1, theIndex2);
            GC.KeepAlive(this);
        }

        public unsafe void RemoveLast()
        {
            Module1.DataMapRemoveLast(_NativeInstance);
            GC.KeepAlive(this);
        }

        public unsafe void RemoveFromIndex(int @theIndex)
        {
            Module1.DataMapRemoveFromIndex(_NativeInstance, @theIndex);
            GC.KeepAlive(this);
        }

        public unsafe void RemoveKey(TopoDS_Shape theKey1)
        {
            Module1.DataMapRemoveKey(_NativeInstance, theKey1.NativeInstance);
            GC.KeepAlive(this);
        }

        public unsafe int Size()
        {
            // Reads the element count straight from the int at byte offset 20 of the native map,
            // with no native call.
            int __ret = *(int*) ((IntPtr) (void*) _NativeInstance + 20);
            GC.KeepAlive(this);
            return __ret;
        }
    }
}
