using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System;

namespace TELVIBEX.Occt {
    /// <summary>
    /// An acceleration structure (BVH trees) for hierarchical selection of 3D objects based on a view volume.
    ///  The registered objects are split into subsets, see <see cref="BVHSubset"/>.
    /// </summary>
    public sealed unsafe class SelectMgr_SelectableObjectSet : NativeSelectableObjectSetBase {
        /// <summary>
        /// Borrows the native set; disposing this wrapper never frees it.
        /// </summary>
        public SelectMgr_SelectableObjectSet(global::SelectMgr_SelectableObjectSet* nativeInstance)
            : base(nativeInstance, false)
        {
        }
        
        public SelectMgr_SelectableObjectSet(global::SelectMgr_SelectableObjectSet* nativeInstance, bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
        }
        
        public new global::SelectMgr_SelectableObjectSet* NativeInstance
        {
            get
            {
                return (global::SelectMgr_SelectableObjectSet*)_NativeInstance;
            }
        }
        
        /// <summary>
        /// External method to manage BVH tree.
        ///  Marks tree as dirty. Has to be called if BVH was changed manually (addition or removal).
        /// </summary>
        public void MarkDirty()
        {
            Module1.apqy((global::SelectMgr_SelectableObjectSet*)_NativeInstance);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Returns True if subset not contains any item
        /// </summary>
        /// <param name="theSubset">Subset type</param>
        /// <returns>True or false</returns>
        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public bool IsEmpty(SelectMgr_SelectableObjectSet.BVHSubset theSubset)
        {
            // theSubset indexes myBVHSets directly with no range check, so it must be one of the
            // five real subsets, never BVHSubsetNb.
            bool ret = ((global::SelectMgr_SelectableObjectSet*)_NativeInstance)->myBVHSets[(int)(theSubset)].myObjects.myNbItems == 0;
            GC.KeepAlive(this);
            return ret;
        }
        
        /// <summary>
        /// Returns True if nothing is registered in BVH tree
        /// </summary>
        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public bool IsEmpty()
        {
            // Asks native code about every subset, while the overload above reads a single
            // counter.
            bool ret = Module1.zzb((global::SelectMgr_SelectableObjectSet*)_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }
        
        /// <summary>
        /// Iterator over the registered selectable objects.
        /// </summary>
        public sealed unsafe class Iterator : NativeIteratorBase5 {
            public Iterator(global::SelectMgr_SelectableObjectSet.Iterator* nativeInstance)
                : base(nativeInstance, false)
            {
            }
            
            public Iterator(global::SelectMgr_SelectableObjectSet.Iterator* nativeInstance, bool deleteOnFinalize)
                : base(nativeInstance, deleteOnFinalize)
            {
            }
            
            public global::SelectMgr_SelectableObjectSet.Iterator* NativeInstance
            {
                get
                {
                    return _NativeInstance;
                }
            }
            
            /// <summary>
            /// Initializes the iterator on the given set.
            /// </summary>
            public void Init(SelectMgr_SelectableObjectSet theSet)
            {
                // theSet must not be null; its NativeInstance is read before the native call.
                Module1.zyy(_NativeInstance, theSet.NativeInstance);
                GC.KeepAlive(this);
            }
            
            /// <summary>
            /// Returns true if there is a current object.
            /// </summary>
            [return: MarshalAsAttribute(UnmanagedType.U1)]
            public bool More()
            {
                bool ret = Module1.zyv(_NativeInstance);
                GC.KeepAlive(this);
                return ret;
            }
            
            /// <summary>
            /// Moves to the next object.
            /// </summary>
            public void Next()
            {
                // Advances by bumping the int 4 bytes into the set iterator held at offset 8; both
                // offsets must match the native layout. No end check is made here, so call only
                // while More is true.
                global::NativeSetIterator.Iterator* __iter = (global::NativeSetIterator.Iterator*)((byte*)_NativeInstance + 8);
                *(int*)((byte*)__iter + 4) = *(int*)((byte*)__iter + 4) + 1;
                GC.KeepAlive(this);
            }
        }
        
        /// <summary>
        /// Subsets of the registered objects.
        /// </summary>
        public enum BVHSubset {
            BVHSubset_3d = 0,
            BVHSubset_3dPersistent = 1,
            BVHSubset_2dPersistent = 2,
            ortho3dPersistent = 3,
            ortho2dPersistent = 4,
            /// <summary>
            /// Number of subsets and the length of myBVHSets; not a subset to pass to IsEmpty.
            /// </summary>
            BVHSubsetNb = 5,
        }
    }
}
