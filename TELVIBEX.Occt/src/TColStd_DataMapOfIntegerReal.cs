/*
 * Wraps a native map from integer keys to double values and an iterator over it, reading and
 * writing through raw native pointers. IntegerRealMapHandle holds the map pointer; Dispose and the
 * finalizer both go through ReleaseNativeInstance, which deletes the native object only when
 * deleteOnFinalize was true and then nulls the pointer, so a second Dispose does nothing. Assign
 * builds a new native map that the returned wrapper owns, while the one-argument constructors only
 * borrow. The iterator reads keys and values and can write values in place.
 */
using System;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt
{
    /// TColStd_DataMapOfIntegerReal
    /// Define a Map based on NCollection_DataMap template class.
    /// template maps "TheKeyType" to "TheItemType". "TheKeyType" and "TheItemType" can be any data type, a basic type, a class, a
    /// pointer or a reference.
    /// - if data types are class, they must have defined
    /// - default constructor and destructor
    /// - copy constructor
    /// - operator =
    /// - operator == for the TheKeyType
    public sealed unsafe class TColStd_DataMapOfIntegerReal : IntegerRealMapHandle
    {
        /// <summary>
        /// Borrows the map: with false, disposal or finalization only clears the pointer and leaves
        /// the native map alive.
        /// </summary>
        public TColStd_DataMapOfIntegerReal(NativeIntegerRealMap* nativeInstance) : base(nativeInstance, false)
        {
        }

        public TColStd_DataMapOfIntegerReal(NativeIntegerRealMap* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
        {
        }

        /// <summary>
        /// Returns the raw pointer, null after ReleaseNativeInstance; the base Equals compares
        /// these pointers, so two wrappers around the same native map are equal.
        /// </summary>
        public NativeIntegerRealMap* NativeInstance { get { return _NativeInstance; } }

        /// TColStd_DataMapOfIntegerReal& TColStd_DataMapOfIntegerReal::Exchange(TColStd_DataMapOfIntegerReal& theOther)
        public void Exchange(TColStd_DataMapOfIntegerReal theOther)
        {
            // Passes both maps to Module1.kcf as NCollection_BaseMap*, the same entry point used
            // for the other map types.
            Module1.kcf(((NCollection_BaseMap*)(_NativeInstance)), ((NCollection_BaseMap*)(theOther._NativeInstance)));
            System.GC.KeepAlive(this);
        }

        /// TColStd_DataMapOfIntegerReal& TColStd_DataMapOfIntegerReal::Assign(TColStd_DataMapOfIntegerReal& theOther)
        public TColStd_DataMapOfIntegerReal Assign(TColStd_DataMapOfIntegerReal theOther)
        {
            NativeIntegerRealMap* __ret;
            // Allocates 32 bytes through Module1.aipf; on null, construction is skipped and __ret
            // is null.
            NativeIntegerRealMap* mem_3 = ((NativeIntegerRealMap*)(Module1.aipf(32)));
            bool mem_3_constructed = false;
            try
            {
                if (!(mem_3 == null))
                {
                    __ret = Module1.aeco(mem_3);
                }
                else
                {
                    __ret = null;
                }
                // If Module1.aeco throws, this line is not reached, and the finally block passes
                // mem_3 and Module1.kgk to ___CxxCallUnwindDelDtor.
                mem_3_constructed = true;
            }
            finally
            {
                if (!mem_3_constructed)
                {
                    Module1.___CxxCallUnwindDelDtor(((delegate*<void*, void>)(&Module1.kgk)), ((void*)(mem_3)));
                }
            }
            NativeIntegerRealMap* __op_Assignment_result;
            NativeIntegerRealMap* arg_TColStd_DataMapOfIntegerReal_on__op_Equals_3 = theOther._NativeInstance;
            // Module1.aecm runs first with this map and theOther, and its returned pointer feeds
            // the second aecm call on __ret, so swapping the two lines would change what __ret is
            // built from.
            __op_Assignment_result = Module1.aecm(_NativeInstance, arg_TColStd_DataMapOfIntegerReal_on__op_Equals_3);
            Module1.aecm(__ret, __op_Assignment_result);
            System.GC.KeepAlive(this);
            // Wrapped with delete-on-finalize, so releasing the result frees __ret.
            return (__ret == null ? null : new TColStd_DataMapOfIntegerReal(__ret, true));
        }

        /// virtual void TColStd_DataMapOfIntegerReal::ReSize(const Standard_Integer N)
        public void ReSize(int N)
        {
            // N is forwarded to Module1.aeck without any managed check.
            Module1.aeck(_NativeInstance, N);
            System.GC.KeepAlive(this);
        }

        /// Standard_Integer NCollection_BaseMap::Size() const
        public int Size()
        {
            // Reads the int at a fixed byte offset directly from native memory rather than through
            // a call, so it depends on the native layout.
            int __ret = *(int*)(((byte*)(_NativeInstance)) + 20);
            System.GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Iterator wrapper; with deleteOnFinalize true, its base frees the native iterator through
        /// Module1.delete on disposal.
        /// </summary>
        public sealed class Iterator : IntegerRealMapIteratorHandle
        {
            public Iterator(NativeIntegerRealMap.Iterator* nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeIntegerRealMap.Iterator* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
            {
            }

            public NativeIntegerRealMap.Iterator* NativeInstance { get { return _NativeInstance; } }

            /// TheItemType& TColStd_DataMapOfIntegerReal::Iterator::ChangeValue() const 
            public double ChangeValue
            {
                get
                {
                    // Copies out the double that Module1.aiua points at.
                    double __ret = *(Module1.aiua(_NativeInstance));
                    System.GC.KeepAlive(this);
                    return __ret;
                }
                // Writes value through the Module1.aiua pointer into native memory; for example,
                // setting 2.5 and then reading this getter returns 2.5 from the same location.
                set
                {
                    *(Module1.aiua(_NativeInstance)) = value;
                    System.GC.KeepAlive(this);
                }
            }

            /// bool NCollection_BaseMap::Iterator::More() const
            [return: MarshalAs(UnmanagedType.U1)]
            public bool More()
            {
                int __ret;
                // A nonzero int at this offset means true and zero means false: 0 gives false, 3
                // gives true.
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

            /// const TheItemType& TColStd_DataMapOfIntegerReal::Iterator::Value() const 
            public double Value()
            {
                // A read-only path through Module1.arfq, separate from the aiua pointer that
                // ChangeValue uses.
                double __ret = *(Module1.arfq(_NativeInstance));
                System.GC.KeepAlive(this);
                return __ret;
            }

            public int Key()
            {
                // Copies the int key from the pointer Module1.arfp returns.
                int __ret = *(Module1.arfp(_NativeInstance));
                System.GC.KeepAlive(this);
                return __ret;
            }
        }
    }
}
