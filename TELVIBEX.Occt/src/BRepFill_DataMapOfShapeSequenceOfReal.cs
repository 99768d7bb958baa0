/*
 * Wraps a native map whose Bind takes a TopoDS_Shape key and a TColStd_SequenceOfReal item. Each
 * operation is forwarded to a Module1 entry point using the pointer held by NativeHandleBase15,
 * and the entry count is read straight from native memory. A wrapper built from a reference
 * borrows the native map; one built from a pointer owns it and frees it through the base class on
 * Dispose or finalization. Each method ends with GC.KeepAlive(this), so the wrapper and its native
 * block cannot be finalized while a native call is still running. The nested Iterator steps
 * through the map with More and Next.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// 映射 BRepFill_DataMapOfShapeSequenceOfReal 类型
    /// </summary>
    public sealed unsafe class BRepFill_DataMapOfShapeSequenceOfReal : NativeHandleBase15
    {
        /// <summary>
        /// Takes the address of the referenced native map and passes deleteOnFinalize false, so
        /// disposing this wrapper leaves that memory alone.
        /// </summary>
        public BRepFill_DataMapOfShapeSequenceOfReal(ref NativeDataMap nativeInstance):base((NativeDataMap*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }
        
        /// <summary>
        /// Passes deleteOnFinalize true, so the wrapper owns the block and the base DeleteInstance
        /// frees it on Dispose or finalization.
        /// </summary>
        public BRepFill_DataMapOfShapeSequenceOfReal(NativeDataMap* nativeInstance):base(nativeInstance, true)
        {
        }
        
        public NativeDataMap* NativeInstance => _NativeInstance;
        
        
        /// <summary>
        /// 交换映射
        /// </summary>
        /// <param name="theOther"></param>
        public void Exchange (BRepFill_DataMapOfShapeSequenceOfReal theOther)
        {
            Module1.kcf(((NCollection_BaseMap*)(_NativeInstance)), ((NCollection_BaseMap*)(theOther._NativeInstance)));
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// 分配
        /// </summary>
        /// <param name="theOther"></param>
        public BRepFill_DataMapOfShapeSequenceOfReal Assign (BRepFill_DataMapOfShapeSequenceOfReal theOther)
        {
            // Assign passes a fresh 32-byte native block through Module1.kmt. It then hands that
            // block and the value Module1.kmr returns for this map and theOther to Module1.kmr
            // again. The returned wrapper owns the new block.
            var __allocated = (NativeDataMap*)Module1.aipf(32u);
            NativeDataMap* result_nativeInstance = __allocated == null ? null : Module1.kmt(__allocated);
            var __result__ = Module1.kmr(_NativeInstance, theOther._NativeInstance);
            Module1.kmr(result_nativeInstance, __result__);

            GC.KeepAlive(this);
            // A null allocation gives a null result instead of a wrapper.
            return result_nativeInstance == null ? null : new BRepFill_DataMapOfShapeSequenceOfReal(result_nativeInstance);
            
        }
        
        /// <summary>
        /// 调整映射大小
        /// </summary>
        /// <param name="N"></param>
        public void ReSize (int N)
        {
            Module1.kmp(_NativeInstance, N);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// 添加方法
        /// </summary>
        /// <param name="theKey"></param>
        /// <param name="theItem"></param>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool Bind (TopoDS_Shape theKey, TColStd_SequenceOfReal theItem)
        {
            var ____result = Module1.kmo(_NativeInstance, theKey.NativeInstance, theItem.NativeInstance);
            GC.KeepAlive(this);
            return ____result;
        }
        
        public TColStd_SequenceOfReal Bound (TopoDS_Shape theKey, TColStd_SequenceOfReal theItem)
        {
            NativeSequenceOfReal* ____result = Module1.kmn(_NativeInstance, theKey.NativeInstance, theItem.NativeInstance);
            GC.KeepAlive(this);
            // A null pointer from the native call gives null; any other pointer is wrapped as
            // borrowed, since the sequence lives in the map's storage.
            return ____result == null ? null : new TColStd_SequenceOfReal(ref *____result);
        }
        
        /// <summary>
        /// Unbind方法
        /// </summary>
        /// <param name="theKey"></param>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool UnBind (TopoDS_Shape theKey)
        {
            var ____result = Module1.kml(_NativeInstance, theKey.NativeInstance);
            GC.KeepAlive(this);
            return ____result;
        }
        
        /// <summary>
        /// 返回映射大小
        /// </summary>
        public int Size ()
        {
            // The entry count is an int at byte offset 20 of the native map, read directly without
            // a native call.
            var ____result = *(int*)((long)_NativeInstance + 20);
            GC.KeepAlive(this);
            return ____result;
        }
        
        /// <summary>
        /// Wraps a native map iterator; as with the map, the ref constructor borrows the native
        /// block and the pointer constructor owns it.
        /// </summary>
        public sealed unsafe class Iterator : NativeMapIteratorBase8
        {
            public Iterator(ref NativeDataMap.Iterator nativeInstance):base((NativeDataMap.Iterator*)Unsafe.AsPointer(ref nativeInstance), false)
            {
            }
            
            public Iterator(NativeDataMap.Iterator* nativeInstance):base(nativeInstance, true)
            {
            }
            
            public NativeDataMap.Iterator* NativeInstance => _NativeInstance;
            
            
            [return: MarshalAs(UnmanagedType.U1)]
            public bool More ()
            {
                // More is true while the int at byte offset 12 of the native iterator is nonzero.
                var ____result = ((*(int*)((long)_NativeInstance + 12) == 0) ? 0 : 1);
                GC.KeepAlive(this);
                return ____result != 0;
            }
            
            public void Next ()
            {
                // Next casts the pointer to the NCollection_BaseMap iterator type before the
                // native call.
                Module1.kcq(((NCollection_BaseMap.Iterator*)(_NativeInstance)));
                GC.KeepAlive(this);
            }
        }
    }
}
