/*
 * Wraps a native integer-to-integer map and an iterator over it for managed code. Each method
 * works through the held native pointer, either by calling a Module1 entry point or by reading an
 * int at a fixed byte offset of the native object. The one-argument constructors pass false for
 * deleteOnFinalize, while Assign wraps its new native map with true. Each method other than the
 * constructors and NativeInstance ends with GC.KeepAlive(this), so the wrapper stays reachable
 * until the native access has finished.
 */
using System;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt
{
    /// TColStd_DataMapOfIntegerInteger
    /// Define a Map based on NCollection_DataMap template class.
    /// template maps "TheKeyType" to "TheItemType". "TheKeyType" and "TheItemType" can be any data type, a basic type, a class, a
    /// pointer or a reference.
    /// - if data types are class, they must have defined
    /// - default constructor and destructor
    /// - copy constructor
    /// - operator =
    /// - operator == for the TheKeyType
    public sealed unsafe class TColStd_DataMapOfIntegerInteger : TransientCollectionBase
    {
        /// <summary>
        /// Passes false for deleteOnFinalize, so this wrapper is not marked as the owner of the
        /// native map it is given.
        /// </summary>
        public TColStd_DataMapOfIntegerInteger(NativeIntegerMap2* nativeInstance) : base(nativeInstance, false)
        {
        }

        public TColStd_DataMapOfIntegerInteger(NativeIntegerMap2* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
        {
        }

        public NativeIntegerMap2* NativeInstance { get { return _NativeInstance; } }

        /// TColStd_DataMapOfIntegerInteger& TColStd_DataMapOfIntegerInteger::Exchange(TColStd_DataMapOfIntegerInteger& theOther)
        public void Exchange(TColStd_DataMapOfIntegerInteger theOther)
        {
            // Both native pointers are cast to NCollection_BaseMap* before Module1.kcf receives
            // them; a null theOther throws NullReferenceException when its field is read, before
            // any native call.
            Module1.kcf(((NCollection_BaseMap*)(_NativeInstance)), ((NCollection_BaseMap*)(theOther._NativeInstance)));
            System.GC.KeepAlive(this);
        }

        /// TColStd_DataMapOfIntegerInteger& TColStd_DataMapOfIntegerInteger::Assign(TColStd_DataMapOfIntegerInteger& theOther)
        public TColStd_DataMapOfIntegerInteger Assign(TColStd_DataMapOfIntegerInteger theOther)
        {
            NativeIntegerMap2* __ret;
            // Allocates 32 native bytes through Module1.aipf; if that returns null, construction
            // is skipped and __ret stays null.
            NativeIntegerMap2* mem_22 = ((NativeIntegerMap2*)(Module1.aipf(32)));
            bool mem_22_constructed = false;
            try
            {
                if (!(mem_22 == null))
                {
                    __ret = Module1.aedo(mem_22);
                }
                else
                {
                    __ret = null;
                }
                // Reached only when the branch above finished without throwing; if Module1.aedo
                // throws, the flag stays false and the finally block passes mem_22 and Module1.kgk
                // to ___CxxCallUnwindDelDtor before the exception continues.
                mem_22_constructed = true;
            }
            finally
            {
                if (!mem_22_constructed)
                {
                    Module1.___CxxCallUnwindDelDtor(((delegate*<void*, void>)(&Module1.kgk)), ((void*)(mem_22)));
                }
            }
            NativeIntegerMap2* __op_Assignment_result;
            NativeIntegerMap2* arg_TColStd_DataMapOfIntegerInteger_on__op_Equals_22 = theOther._NativeInstance;
            // The first Module1.aedm call takes this map and theOther's pointer, and the pointer
            // it returns is the source for the second call on __ret, so these two lines cannot be
            // swapped without changing what __ret receives.
            __op_Assignment_result = Module1.aedm(_NativeInstance, arg_TColStd_DataMapOfIntegerInteger_on__op_Equals_22);
            Module1.aedm(__ret, __op_Assignment_result);
            System.GC.KeepAlive(this);
            // The result is wrapped with delete-on-finalize, so the wrapper owns and frees __ret.
            return (__ret == null ? null : new TColStd_DataMapOfIntegerInteger(__ret, true));
        }

        /// virtual void TColStd_DataMapOfIntegerInteger::ReSize(const Standard_Integer N)
        public void ReSize(int N)
        {
            // N is forwarded to Module1.aedk as is; the managed side applies no range check.
            Module1.aedk(_NativeInstance, N);
            System.GC.KeepAlive(this);
        }

        /// Standard_Integer NCollection_BaseMap::Size() const
        public int Size()
        {
            // Reads the result directly from the native object's memory at a fixed byte offset
            // instead of calling native code, so it depends on that layout staying the same.
            int __ret = *(int*)(((byte*)(_NativeInstance)) + 20);
            System.GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Iterator over a native map iterator; its members only read or advance the native
        /// iterator they are given and never create one.
        /// </summary>
        public sealed class Iterator : TransientCollectionIteratorBase
        {
            public Iterator(NativeIntegerMap2.Iterator* nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeIntegerMap2.Iterator* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
            {
            }

            public NativeIntegerMap2.Iterator* NativeInstance { get { return _NativeInstance; } }

            /// TheItemType& TColStd_DataMapOfIntegerInteger::Iterator::ChangeValue() const 
            public int ChangeValue
            {
                get
                {
                    // Dereferences the int pointer returned by Module1.aiub, so the getter hands
                    // back a copy of the current value.
                    int __ret = *(Module1.aiub(_NativeInstance));
                    System.GC.KeepAlive(this);
                    return __ret;
                }
                // Writes value through the same Module1.aiub pointer, so the new int is stored in
                // native memory rather than in a managed copy.
                set
                {
                    *(Module1.aiub(_NativeInstance)) = value;
                    System.GC.KeepAlive(this);
                }
            }

            /// bool NCollection_BaseMap::Iterator::More() const
            [return: MarshalAs(UnmanagedType.U1)]
            public bool More()
            {
                int __ret;
                // Any nonzero int at this fixed offset of the native iterator makes More return
                // true and zero makes it false; for example, 0 gives false and 5 gives true.
                if ((*(int*)(((byte*)(_NativeInstance)) + 12) == 0))
                {
                    __ret = 0;
                }
                else
                {
                    __ret = 1;
                }
                System.GC.KeepAlive(this);
                return (__ret != 0);
            }

            /// void NCollection_BaseMap::Iterator::Next()
            public void Next()
            {
                // The cast to NCollection_BaseMap.Iterator* is needed because Module1.kcq takes
                // that type, and the Next of every map iterator in these files goes through it.
                Module1.kcq(((NCollection_BaseMap.Iterator*)(_NativeInstance)));
                System.GC.KeepAlive(this);
            }

            /// const TheItemType& TColStd_DataMapOfIntegerInteger::Iterator::Value() const 
            public int Value()
            {
                // A read-only counterpart to ChangeValue, going through Module1.arfz rather than
                // the aiub pointer that ChangeValue uses.
                int __ret = *(Module1.arfz(_NativeInstance));
                System.GC.KeepAlive(this);
                return __ret;
            }

            public int Key()
            {
                // The key is copied out of the pointer Module1.arfy returns, and there is no
                // setter for it.
                int __ret = *(Module1.arfy(_NativeInstance));
                System.GC.KeepAlive(this);
                return __ret;
            }
        }
    }
}
