/*
 * Exposes a native NCollection_BaseList and its iterator to managed code by reading and writing
 * their memory directly at fixed byte offsets, without calling native functions. The list wrapper
 * reads 32-bit values from the native object. The nested Iterator copies the list's value at
 * offset 8 into its own first slot on Init, and More, IsEqual and Equals all test that first slot.
 * Ownership and disposal come from BaseListHandle and BaseListIteratorHandle. The constructors
 * taking an extra bool make an owning wrapper; the others borrow.
 */
namespace TELVIBEX.Occt
{
    /// <summary>
    /// <para>Purpose:     Definition of basic list to link together allocated items </para>
    /// </summary>
    public unsafe class NCollection_BaseList : global::TELVIBEX.Occt.BaseListHandle
    {
        /// <summary>
        /// Chains to the base's uninitialized state: null pointer, ownership on.
        /// </summary>
        protected NCollection_BaseList() { }

        /// <summary>
        /// Borrowing wrapper: disposing it leaves the native list alive.
        /// </summary>
        public NCollection_BaseList(global::NCollection_BaseList* nativeInstance):base((global::NCollection_BaseList*)nativeInstance, false)
        {
        }
        
        /// <summary>
        /// Owning wrapper: the bool's value is ignored, and ownership is always taken.
        /// </summary>
        public NCollection_BaseList(global::NCollection_BaseList* nativeInstance, bool ignored):base((global::NCollection_BaseList*)nativeInstance, true)
        {
        }
        public  global::NCollection_BaseList* NativeInstance
        {
            get
            {
                return (global::NCollection_BaseList*)_NativeInstance;
            }
        }
        
        /// <summary>
        /// <para>Extent. </para>
        /// </summary>
        public int Extent()
        {
            // Reads a 32-bit integer at byte offset 16 of the native list. It needs a live handle,
            // because a disposed one holds null and the read would touch address 16.
            int __ret = *(global::System.Int32*)((global::System.IntPtr)_NativeInstance + 16);
            // Comes after the read so the finalizer cannot free the native list while it is being
            // read.
            System.GC.KeepAlive(this);
            return __ret;
        }
        /// <summary>
        /// <para>Returns true if the list is empty. </para>
        /// </summary>
        [return:  global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.U1)]
        public bool IsEmpty()
        {
            // Emptiness is decided by the 32-bit value at offset 8 being zero, which is a
            // different offset from the one Extent reads.
            bool __ret = *(global::System.Int32*)((global::System.IntPtr)_NativeInstance + 8) == 0;
            System.GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// <para>Purpose:     Basic list Iterator </para>
        /// </summary>
        public sealed unsafe class Iterator : global::TELVIBEX.Occt.BaseListIteratorHandle
        {
            /// <summary>
            /// Borrowing iterator wrapper; the native iterator is not deleted on disposal.
            /// </summary>
            public Iterator(global::NCollection_BaseList.Iterator* nativeInstance):base((global::NCollection_BaseList.Iterator*)nativeInstance, false)
            {
            }
            
            /// <summary>
            /// Owning iterator wrapper regardless of the bool's value.
            /// </summary>
            public Iterator(global::NCollection_BaseList.Iterator* nativeInstance, bool ignored):base((global::NCollection_BaseList.Iterator*)nativeInstance, true)
            {
            }
            public  global::NCollection_BaseList.Iterator* NativeInstance
            {
                get
                {
                    return (global::NCollection_BaseList.Iterator*)_NativeInstance;
                }
            }
            
            /// <summary>
            /// <para>Initialize an iteration and move the iterator to the first item </para>
            /// </summary>
            public void Init(TELVIBEX.Occt.NCollection_BaseList theList)
            {
                // theList must not be null, or this throws NullReferenceException, and both
                // handles must be live. The iterator's first slot gets the list's value at offset
                // 8, and its slot at offset 4 is reset to zero; calling it again restarts the
                // iteration.
                global::NCollection_BaseList *__native_theList = theList.NativeInstance;
                global::NCollection_BaseList.Iterator *__ret = _NativeInstance;
                *(global::System.Int32*)__ret = *(global::System.Int32*)((global::System.IntPtr)__native_theList + 8);
                *(global::System.Int32*)((global::System.IntPtr)__ret + 4) = 0;
                System.GC.KeepAlive(this);
            }
            /// <summary>
            /// <para>Initialize an iteration and move the iterator to the first item </para>
            /// </summary>
            public void Initialize(TELVIBEX.Occt.NCollection_BaseList theList)
            {
                // Same steps as Init; either name can be used.
                global::NCollection_BaseList *__native_theList = theList.NativeInstance;
                global::NCollection_BaseList.Iterator *__ret = _NativeInstance;
                *(global::System.Int32*)__ret = *(global::System.Int32*)((global::System.IntPtr)__native_theList + 8);
                *(global::System.Int32*)((global::System.IntPtr)__ret + 4) = 0;
                System.GC.KeepAlive(this);
            }
            /// <summary>
            /// <para>Decides if iteration is within the bounds (is over?). </para>
            /// </summary>
            [return:  global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.U1)]
            public bool More()
            {
                global::System.Boolean __ret;
                // Iteration continues while the first slot is nonzero. After Init on a list whose
                // offset-8 value is zero, More returns false at once.
                if (*(global::System.Int32*)_NativeInstance == 0) {
                    __ret = false;
                } else {
                    __ret = true;
                }
                System.GC.KeepAlive(this);
                return __ret;
            }
            /// <summary>
            /// <para>Comparison of iterators </para>
            /// </summary>
            [return:  global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.U1)]
            public bool IsEqual(TELVIBEX.Occt.NCollection_BaseList.Iterator theOther)
            {
                global::NCollection_BaseList.Iterator *__native_theOther = theOther._NativeInstance;
                // Only the first slot is compared, and the slot at offset 4 is ignored; theOther
                // must not be null.
                bool __ret = *(global::System.Int32*)_NativeInstance == *(global::System.Int32*)__native_theOther;
                System.GC.KeepAlive(this);
                return __ret;
            }
            [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
            public sealed override bool Equals(object obj)
            {
                // Identity short-circuits before any native read, so it holds even for a disposed
                // iterator.
                if (object.ReferenceEquals(this, obj))
                {
                    return true;
                }
                if (object.ReferenceEquals(null, obj))
                {
                    System.GC.KeepAlive(this);
                    return false;
                }
                System.Type thisType = this.GetType();
                System.Type otherType = obj.GetType();
                // obj must be exactly this type or derive from it; since Iterator is sealed, this
                // amounts to the same type.
                if (!(thisType.Equals(otherType)) && !(otherType.IsSubclassOf(thisType)))
                {
                    System.GC.KeepAlive(this);
                    return false;
                }

                Iterator item = (Iterator)obj;
                // Same test as IsEqual: equal when both first slots hold the same value.
                bool __ret = *(global::System.Int32*)_NativeInstance == *(global::System.Int32*)item._NativeInstance;
                
                System.GC.KeepAlive(this);
                return __ret;
            }
        }
    }
}
