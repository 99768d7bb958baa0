/*
 * Wraps a native map whose keys are integers and whose items are transient objects, plus an
 * iterator over it. IntegerTransientMapHandle keeps the pointer and, through Dispose or the
 * finalizer, calls DeleteInstance only when deleteOnFinalize was true, then sets the pointer to
 * null. Each method other than the constructors and NativeInstance finishes with
 * GC.KeepAlive(this), which stops that finalizer from running while native code still uses the
 * pointer. The iterator reports keys only, and no member here returns the stored items.
 */
using System;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt
{
    /// TColStd_DataMapOfIntegerTransient
    /// Define a Map based on NCollection_DataMap template class.
    /// template maps "TheKeyType" to "TheItemType". "TheKeyType" and "TheItemType" can be any data type, a basic type, a class, a
    /// pointer or a reference.
    /// - if data types are class, they must have defined
    /// - default constructor and destructor
    /// - copy constructor
    /// - operator =
    /// - operator == for the TheKeyType
    public sealed unsafe class TColStd_DataMapOfIntegerTransient : IntegerTransientMapHandle
    {
        /// <summary>
        /// Borrowing constructor: false means ReleaseNativeInstance skips DeleteInstance and only
        /// clears the pointer.
        /// </summary>
        public TColStd_DataMapOfIntegerTransient(NativeIntegerTransientMap* nativeInstance) : base(nativeInstance, false)
        {
        }

        public TColStd_DataMapOfIntegerTransient(NativeIntegerTransientMap* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
        {
        }

        /// <summary>
        /// Returns the raw native pointer; the base GetHashCode casts it to int and Equals compares
        /// it, so equality follows the native object rather than the wrapper.
        /// </summary>
        public NativeIntegerTransientMap* NativeInstance { get { return _NativeInstance; } }

        /// TColStd_DataMapOfIntegerTransient& TColStd_DataMapOfIntegerTransient::Exchange(TColStd_DataMapOfIntegerTransient& theOther)
        public void Exchange(TColStd_DataMapOfIntegerTransient theOther)
        {
            // Casts both pointers to NCollection_BaseMap* for Module1.kcf; a null theOther throws
            // NullReferenceException before any native call.
            Module1.kcf(((NCollection_BaseMap*)(_NativeInstance)), ((NCollection_BaseMap*)(theOther._NativeInstance)));
            System.GC.KeepAlive(this);
        }

        /// TColStd_DataMapOfIntegerTransient& TColStd_DataMapOfIntegerTransient::Assign(TColStd_DataMapOfIntegerTransient& theOther)
        public TColStd_DataMapOfIntegerTransient Assign(TColStd_DataMapOfIntegerTransient theOther)
        {
            NativeIntegerTransientMap* __ret;
            // Takes 32 native bytes from Module1.aipf; a null result leaves __ret null and skips
            // Module1.aecd.
            NativeIntegerTransientMap* mem_2 = ((NativeIntegerTransientMap*)(Module1.aipf(32)));
            bool mem_2_constructed = false;
            try
            {
                if (!(mem_2 == null))
                {
                    __ret = Module1.aecd(mem_2);
                }
                else
                {
                    __ret = null;
                }
                // Reached only when construction did not throw; otherwise the finally block passes
                // mem_2 and Module1.kgk to ___CxxCallUnwindDelDtor.
                mem_2_constructed = true;
            }
            finally
            {
                if (!mem_2_constructed)
                {
                    Module1.___CxxCallUnwindDelDtor(((delegate*<void*, void>)(&Module1.kgk)), ((void*)(mem_2)));
                }
            }
            NativeIntegerTransientMap* __op_Assignment_result;
            NativeIntegerTransientMap* arg_TColStd_DataMapOfIntegerTransient_on__op_Equals_2 = theOther._NativeInstance;
            // The first Module1.aecb call works on this map with theOther, and its returned
            // pointer is the source for the second call on __ret, so this line must stay first.
            __op_Assignment_result = Module1.aecb(_NativeInstance, arg_TColStd_DataMapOfIntegerTransient_on__op_Equals_2);
            Module1.aecb(__ret, __op_Assignment_result);
            System.GC.KeepAlive(this);
            // Wrapped with delete-on-finalize, so releasing the result frees __ret.
            return (__ret == null ? null : new TColStd_DataMapOfIntegerTransient(__ret, true));
        }

        /// virtual void TColStd_DataMapOfIntegerTransient::ReSize(const Standard_Integer N)
        public void ReSize(int N)
        {
            // N passes to Module1.aebz with no managed validation.
            Module1.aebz(_NativeInstance, N);
            System.GC.KeepAlive(this);
        }

        /// Standard_Integer NCollection_BaseMap::Size() const
        public int Size()
        {
            // Uses the same fixed-offset read as the other map wrappers, taken straight from
            // native memory, so a change in the native layout would break it.
            int __ret = *(int*)(((byte*)(_NativeInstance)) + 20);
            System.GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Iterator wrapper; when it owns its native iterator, disposal sends it with 16 to
        /// Module1.delete through IntegerTransientMapIteratorHandle.
        /// </summary>
        public sealed class Iterator : IntegerTransientMapIteratorHandle
        {
            public Iterator(NativeIntegerTransientMap.Iterator* nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeIntegerTransientMap.Iterator* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
            {
            }

            public NativeIntegerTransientMap.Iterator* NativeInstance { get { return _NativeInstance; } }

            /// bool NCollection_BaseMap::Iterator::More() const
            [return: MarshalAs(UnmanagedType.U1)]
            public bool More()
            {
                int __ret;
                // Zero at this fixed offset of the native iterator gives false and any other value
                // gives true; for example, 7 gives true.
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
                // Copies the int key from the pointer Module1.arfk returns; this iterator offers
                // no way to read the transient item.
                int __ret = *(Module1.arfk(_NativeInstance));
                System.GC.KeepAlive(this);
                return __ret;
            }
        }
    }
}
