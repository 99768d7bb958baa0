/*
 * Wraps a native map from integers to integer lists, plus an iterator over it.
 * IntegerListMapHandle holds the map pointer, and both Dispose and the finalizer go through
 * ReleaseNativeInstance, which calls DeleteInstance only when deleteOnFinalize was true and then
 * nulls the pointer. Each method other than the constructors and NativeInstance ends with
 * GC.KeepAlive(this), so the finalizer cannot run while a native call is still using the pointer.
 * The iterator exposes keys only, and no member here reads the list values.
 */
using System;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt
{
    /// TColStd_DataMapOfIntegerListOfInteger
    /// Define a Map based on NCollection_DataMap template class.
    /// template maps "TheKeyType" to "TheItemType". "TheKeyType" and "TheItemType" can be any data type, a basic type, a class, a
    /// pointer or a reference.
    /// - if data types are class, they must have defined
    /// - default constructor and destructor
    /// - copy constructor
    /// - operator =
    /// - operator == for the TheKeyType
    public sealed unsafe class TColStd_DataMapOfIntegerListOfInteger : IntegerListMapHandle
    {
        /// <summary>
        /// Passes false, so ReleaseNativeInstance only nulls the pointer and never calls
        /// DeleteInstance, leaving the native map to its creator.
        /// </summary>
        public TColStd_DataMapOfIntegerListOfInteger(NativeIntegerListMap* nativeInstance) : base(nativeInstance, false)
        {
        }

        public TColStd_DataMapOfIntegerListOfInteger(NativeIntegerListMap* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
        {
        }

        /// <summary>
        /// Returns the raw pointer, which is null once ReleaseNativeInstance has run.
        /// </summary>
        public NativeIntegerListMap* NativeInstance { get { return _NativeInstance; } }

        /// TColStd_DataMapOfIntegerListOfInteger& TColStd_DataMapOfIntegerListOfInteger::Exchange(TColStd_DataMapOfIntegerListOfInteger& theOther)
        public void Exchange(TColStd_DataMapOfIntegerListOfInteger theOther)
        {
            // Casts both pointers to NCollection_BaseMap* for the same Module1.kcf entry point the
            // other map wrappers use; a null theOther throws before the native call.
            Module1.kcf(((NCollection_BaseMap*)(_NativeInstance)), ((NCollection_BaseMap*)(theOther._NativeInstance)));
            System.GC.KeepAlive(this);
        }

        /// TColStd_DataMapOfIntegerListOfInteger& TColStd_DataMapOfIntegerListOfInteger::Assign(TColStd_DataMapOfIntegerListOfInteger& theOther)
        public TColStd_DataMapOfIntegerListOfInteger Assign(TColStd_DataMapOfIntegerListOfInteger theOther)
        {
            NativeIntegerListMap* __ret;
            // Allocates 32 native bytes; if Module1.aipf returns null, construction is skipped and
            // __ret stays null.
            NativeIntegerListMap* mem_11 = ((NativeIntegerListMap*)(Module1.aipf(32)));
            bool mem_11_constructed = false;
            try
            {
                if (!(mem_11 == null))
                {
                    __ret = Module1.aedd(mem_11);
                }
                else
                {
                    __ret = null;
                }
                // Set only after construction has returned; if Module1.aedd throws, the finally
                // block passes mem_11 and Module1.kgk to ___CxxCallUnwindDelDtor.
                mem_11_constructed = true;
            }
            finally
            {
                if (!mem_11_constructed)
                {
                    Module1.___CxxCallUnwindDelDtor(((delegate*<void*, void>)(&Module1.kgk)), ((void*)(mem_11)));
                }
            }
            NativeIntegerListMap* __op_Assignment_result;
            NativeIntegerListMap* arg_TColStd_DataMapOfIntegerListOfInteger_on__op_Equals_11 = theOther._NativeInstance;
            // This map is the target of the first Module1.aedb call, and that call's returned
            // pointer is the source for the second call on __ret, so the order decides what __ret
            // receives.
            __op_Assignment_result = Module1.aedb(_NativeInstance, arg_TColStd_DataMapOfIntegerListOfInteger_on__op_Equals_11);
            Module1.aedb(__ret, __op_Assignment_result);
            System.GC.KeepAlive(this);
            // Wrapped with delete-on-finalize, so releasing the result frees __ret.
            return (__ret == null ? null : new TColStd_DataMapOfIntegerListOfInteger(__ret, true));
        }

        /// virtual void TColStd_DataMapOfIntegerListOfInteger::ReSize(const Standard_Integer N)
        public void ReSize(int N)
        {
            // N goes to Module1.aecz without any managed check.
            Module1.aecz(_NativeInstance, N);
            System.GC.KeepAlive(this);
        }

        /// Standard_Integer NCollection_BaseMap::Size() const
        public int Size()
        {
            // Reads the int at a fixed byte offset of the native map rather than calling native
            // code, the same offset the other map wrappers read, so it depends on the native
            // layout.
            int __ret = *(int*)(((byte*)(_NativeInstance)) + 20);
            System.GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// When built with deleteOnFinalize true, disposal makes
        /// IntegerListMapIteratorHandle.DeleteInstance pass the pointer and 16 to Module1.delete.
        /// </summary>
        public sealed class Iterator : IntegerListMapIteratorHandle
        {
            public Iterator(NativeIntegerListMap.Iterator* nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeIntegerListMap.Iterator* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
            {
            }

            public NativeIntegerListMap.Iterator* NativeInstance { get { return _NativeInstance; } }

            /// bool NCollection_BaseMap::Iterator::More() const
            [return: MarshalAs(UnmanagedType.U1)]
            public bool More()
            {
                int __ret;
                // A nonzero int at this fixed offset of the native iterator means true and zero
                // means false; for example, 1 gives true.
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
                // Advances through Module1.kcq, with the iterator cast to
                // NCollection_BaseMap.Iterator*.
                Module1.kcq(((NCollection_BaseMap.Iterator*)(_NativeInstance)));
                System.GC.KeepAlive(this);
            }

            public int Key()
            {
                // Copies the key out of the pointer Module1.arft returns.
                int __ret = *(Module1.arft(_NativeInstance));
                System.GC.KeepAlive(this);
                return __ret;
            }
        }
    }
}
