/*
 * Wraps native one-dimensional arrays of integers, reals and transient objects, and supplies the
 * lifetime and enumeration bases they share with other wrappers. Each array reads its bounds
 * straight from the native block: the lower bound at byte offset 4, the element count at offset 8
 * and a deletable flag byte at offset 16. Element access and resizing go through Module1 calls.
 * Every native access is followed by GC.KeepAlive(this), so a finalizer cannot release the block
 * while it is in use. NativeObject holds a pointer and frees it on Dispose or finalization when it
 * owns it, and NativeIterator turns a More/Value/Next cursor into an IEnumerator<int> whose first
 * MoveNext does not advance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed partial class TColStd_Array1OfInteger : NativeBoundedBase, IIntList
    {
        /// <summary>
        /// Passes false to the base as its second argument; the IntPtr overload below passes true,
        /// so the two overloads differ only in that flag.
        /// </summary>
        public unsafe TColStd_Array1OfInteger(NativeIntArrayHandle* nativeInstance)
        : base((IntegerArrayData*)(nativeInstance), false)
        {
        }

        /// <summary>
        /// Converts the IntPtr to a raw pointer and passes true as the base's second argument,
        /// unlike the pointer overload above.
        /// </summary>
        public unsafe TColStd_Array1OfInteger(System.IntPtr nativeInstance)
        : base((IntegerArrayData*)nativeInstance.ToPointer(), true)
        {
        }

        /// <summary>
        /// Returns the stored base pointer cast to NativeIntArrayHandle*, the same type the pointer
        /// constructor accepts.
        /// </summary>
        public unsafe NativeIntArrayHandle* NativeInstance
        {
            get
            {
                return (NativeIntArrayHandle*)_NativeInstance;
            }
        }

        /// <summary>
        /// Reads the element count straight from the 32-bit field at byte offset 8 of the native
        /// block; Length and IsEmpty read the same field.
        /// </summary>
        public int Size ()
        {
            int ret_val;
            unsafe
            {
                ret_val = ((int)(*(int*)((nint)_NativeInstance + (nint)8)));
            }
            // Keeps the wrapper reachable until the raw read above is done, so its finalizer
            // cannot free the native block mid-read; every accessor in these classes ends the same
            // way.
            GC.KeepAlive(this);
            return ret_val;
        }

        public int Length ()
        {
            int ret_val;
            unsafe
            {
                ret_val = ((int)(*(int*)((nint)_NativeInstance + (nint)8)));
            }
            GC.KeepAlive(this);
            return ret_val;
        }

        [return: MarshalAs (UnmanagedType.U1)]
        public bool IsEmpty ()
        {
            bool ret_val;
            unsafe
            {
                // True exactly when the count at offset 8 is zero; the lower bound is not
                // consulted.
                ret_val = ((bool)(*(int*)((nint)_NativeInstance + (nint)8) == 0));
            }
            GC.KeepAlive(this);
            return ret_val;
        }

        /// <summary>
        /// The lower bound is stored at byte offset 4; Upper is derived from it and the count
        /// rather than stored.
        /// </summary>
        public int Lower ()
        {
            int ret_val;
            unsafe
            {
                ret_val = ((int)(*(int*)((nint)_NativeInstance + (nint)4)));
            }
            GC.KeepAlive(this);
            return ret_val;
        }

        public int Upper ()
        {
            int ret_val;
            unsafe
            {
                // Upper = lower + count - 1, e.g. lower 1 and count 5 give 5; an empty array gives
                // lower - 1, so a Lower..Upper loop runs zero times.
                ret_val = ((int)(*(int*)((nint)_NativeInstance + (nint)4) + *(int*)((nint)_NativeInstance + (nint)8) - 1));
            }
            GC.KeepAlive(this);
            return ret_val;
        }

        public int Value (int theIndex)
        {
            int ret_val;
            unsafe
            {
                // Module1.arjx returns a pointer to the element for theIndex; it is dereferenced
                // at once and the int value is returned.
                ret_val = ((int)(*Module1.arjx(_NativeInstance, theIndex)));
            }
            GC.KeepAlive(this);
            return ret_val;
        }

        public int ChangeValue (int theIndex)
        {
            int ret_val;
            unsafe
            {
                // Like Value, dereferences the pointer from Module1.argu at once and returns the
                // int it holds at this moment.
                ret_val = ((int)(*Module1.argu(_NativeInstance, theIndex)));
            }
            GC.KeepAlive(this);
            return ret_val;
        }

        /// <summary>
        /// Only the lower-bound field changes and the count at offset 8 stays, so the whole range
        /// shifts, e.g. lower 1, count 5 and theLower 0 move Upper from 5 to 4.
        /// </summary>
        public void UpdateLowerBound (int theLower)
        {
            unsafe
            {
                *(int*)((nint)_NativeInstance + (nint)4) = theLower;
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Keeps the count and back-computes the lower bound as theUpper - count + 1, e.g. count 5
        /// and theUpper 10 store lower 6, so Upper() then returns 10.
        /// </summary>
        public void UpdateUpperBound (int theUpper)
        {
            unsafe
            {
                *(int*)((nint)_NativeInstance + (nint)4) = theUpper - *(int*)((nint)_NativeInstance + (nint)8) + 1;
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Delegates to Module1.argt with the new bounds and the copy flag; Lower, Upper and Size
        /// read the native fields afresh, so they reflect whatever bounds that call leaves.
        /// </summary>
        public void Resize (int theLower, int theUpper, [MarshalAs (UnmanagedType.U1)] bool theToCopyData)
        {
            unsafe
            {
                Module1.argt(_NativeInstance, theLower, theUpper, theToCopyData);
            }
            GC.KeepAlive(this);
        }

        [return: MarshalAs (UnmanagedType.U1)]
        public bool IsDeletable ()
        {
            bool ret_val;
            unsafe
            {
                // Reads a single byte at offset 16; any non-zero value counts as true.
                ret_val = ((bool)(*(Byte*)((nint)_NativeInstance + (nint)16) != 0));
            }
            GC.KeepAlive(this);
            return ret_val;
        }

        /// <summary>
        /// Reads the lower bound directly and the upper bound through Upper(), both at this moment,
        /// and hands them to IntEnumerator as plain int values; an empty array passes lower and
        /// lower - 1.
        /// </summary>
        public IEnumerator<int> GetEnumerator ()
        {
            int lowerBound;
            unsafe
            {
                lowerBound = *(int*)((nint)_NativeInstance + (nint)4);
            }
            GC.KeepAlive(this);
            return new IntEnumerator(this, lowerBound, Upper());
        }

        /// <summary>
        /// Non-generic twin of GetEnumerator that builds the same IntEnumerator; the explicit
        /// IEnumerable.GetEnumerator below routes here.
        /// </summary>
        public IEnumerator GetEnumerator2 ()
        {
            int lowerBound;
            unsafe
            {
                lowerBound = *(int*)((nint)_NativeInstance + (nint)4);
            }
            GC.KeepAlive(this);
            return new IntEnumerator(this, lowerBound, Upper());
        }

        IEnumerator IEnumerable.GetEnumerator ()
        {
            return GetEnumerator2();
        }

    }

    /// <summary>
    /// Base for wrappers over a NativeListHandle pointer; _DeleteOnFinalize decides whether
    /// releasing the wrapper also frees the native memory or only drops the pointer.
    /// </summary>
    public abstract class NativeObject : IDisposable
    {
        protected unsafe NativeListHandle* _NativeInstance;

        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Frees the block through Module1.delete with a size of 8 bytes, matching the 8-byte
        /// cursors TColStd_ListOfInteger.CreateIterator allocates, then nulls the pointer so a
        /// repeated call does nothing.
        /// </summary>
        protected virtual unsafe void DeleteInstance ()
        {
            NativeListHandle* ptr = _NativeInstance;
            if (ptr != null)
            {
                Module1.delete((void*)ptr, 8u);
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// The defaults assigned first are overwritten at once by the arguments; pass
        /// deleteOnFinalize true only when this wrapper owns the pointer.
        /// </summary>
        public unsafe NativeObject(NativeListHandle* instance, [MarshalAs (UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// n1 is 0 only while a pointer is held; the block is then deleted if owned, and in either
        /// case the pointer is cleared, so a second release is a no-op and a borrowed pointer is
        /// simply dropped.
        /// </summary>
        private unsafe void ReleaseNativeInstance ()
        {
            int n1;
            if (this != null && _NativeInstance != null)
            {
                n1 = 0;
            }
            else
            {
                n1 = 1;
            }
            if ((Byte)n1 == 0)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// True whenever no pointer is held, which includes wrappers built with
        /// InitMode.Uninitialized and not only disposed ones.
        /// </summary>
        [return: MarshalAs (UnmanagedType.U1)]
        public unsafe bool IsDisposed ()
        {
            int n1;
            if (this != null && _NativeInstance != null)
            {
                n1 = 0;
            }
            else
            {
                n1 = 1;
            }
            return (Byte)n1 != 0;
        }

        [return: MarshalAs (UnmanagedType.U1)]
        public override unsafe bool Equals (object obj)
        {
            // Equality is by native address, not contents: obj must be an instance of this
            // object's runtime type, or derived from it, and hold the same pointer.
            if (GetType().IsInstanceOfType(obj))
            {
                bool result = (IntPtr)_NativeInstance == (IntPtr)((NativeObject)obj)._NativeInstance;
                GC.KeepAlive(this);
                return result;
            }
            return false;
        }

        /// <summary>
        /// Truncates the pointer to int; equal pointers give equal hashes, matching Equals, and a
        /// released wrapper hashes to 0.
        /// </summary>
        public override unsafe int GetHashCode ()
        {
            return (int)_NativeInstance;
        }

        /// <summary>
        /// disposing is not consulted, so the finalizer and Dispose() take the same release path.
        /// </summary>
        protected virtual void Dispose ([MarshalAs (UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose ()
        {
            Dispose(true);
            // After an explicit release the finalizer is suppressed, so ReleaseNativeInstance is
            // not run again from finalization.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~NativeObject()
        {
            Dispose(false);
        }

        /// <summary>
        /// Leaves the pointer null while marked as owning, so IsDisposed reports true until a
        /// derived class stores a pointer.
        /// </summary>
        public unsafe NativeObject(NativeObject.InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }

    }

    /// <summary>
    /// Adapts a native cursor to IEnumerator&lt;int&gt;; derived classes supply More, Value and
    /// Next, and this class only tracks whether iteration has started.
    /// </summary>
    public abstract class NativeIterator : NativeObject, IEnumerator<int>
    {
        private bool _Started;

        public abstract int Value ();

        [return: MarshalAs (UnmanagedType.U1)]
        public abstract bool More ();

        public abstract void Next ();

        public unsafe NativeIterator(NativeListHandle* nativeInstance, [MarshalAs (UnmanagedType.U1)] bool deleteOnFinalize)
        : base(nativeInstance, deleteOnFinalize)
        {
            // disposeOnThrow becomes true only once the field is set; if anything before that
            // throws, the finally block releases the native instance through base.Dispose(true) so
            // a half-built iterator does not keep it.
            bool disposeOnThrow = false;
            try
            {
                _Started = false;
                disposeOnThrow = true;
            }
            finally
            {
                if (!disposeOnThrow)
                {
                    base.Dispose(true);
                }
            }
        }

        /// <summary>
        /// The first call tests the cursor where it starts, without calling Next, so the starting
        /// element is yielded; each later call advances first. For a two-element cursor the calls
        /// return true, true, false.
        /// </summary>
        [return: MarshalAs (UnmanagedType.U1)]
        public virtual bool MoveNext ()
        {
            if (_Started)
            {
                Next();
            }
            _Started = true;
            return More();
        }

        public virtual void Reset ()
        {
            // Rewinding is not supported; request a fresh enumerator instead.
            throw new NotSupportedException();
        }

        public virtual int Current
        {
            get
            {
                // Calls Value() on every access instead of caching, so it reflects the cursor's
                // position at the time of reading.
                return Value();
            }
        }

        object IEnumerator.Current
        {
            get
            {
                // The non-generic Current boxes the same int that Value() returns.
                return Value();
            }
        }

    }

    public sealed partial class TColStd_Array1OfReal : NativeRealArrayBase, IDoubleList
    {
        /// <summary>
        /// Borrowed pointer: false goes to NativeRealArrayBase as deleteOnFinalize, so disposing
        /// this wrapper only drops the pointer.
        /// </summary>
        public unsafe TColStd_Array1OfReal(NativeRealArrayHandle* nativeInstance)
        : base((NativeRealArrayHandle*)(nativeInstance), false)
        {
        }

        /// <summary>
        /// Owned pointer: true as deleteOnFinalize makes release call DeleteInstance.
        /// </summary>
        public unsafe TColStd_Array1OfReal(System.IntPtr nativeInstance)
        : base((NativeRealArrayHandle*)nativeInstance.ToPointer(), true)
        {
        }

        public unsafe NativeRealArrayHandle* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }

        /// <summary>
        /// Same layout as the integer array: count at offset 8, lower bound at offset 4, deletable
        /// byte at offset 16.
        /// </summary>
        public int Size ()
        {
            int ret_val;
            unsafe
            {
                ret_val = ((int)(*(int*)((nint)_NativeInstance + (nint)8)));
            }
            GC.KeepAlive(this);
            return ret_val;
        }

        public int Length ()
        {
            int ret_val;
            unsafe
            {
                ret_val = ((int)(*(int*)((nint)_NativeInstance + (nint)8)));
            }
            GC.KeepAlive(this);
            return ret_val;
        }

        [return: MarshalAs (UnmanagedType.U1)]
        public bool IsEmpty ()
        {
            bool ret_val;
            unsafe
            {
                ret_val = ((bool)(*(int*)((nint)_NativeInstance + (nint)8) == 0));
            }
            GC.KeepAlive(this);
            return ret_val;
        }

        public int Lower ()
        {
            int ret_val;
            unsafe
            {
                ret_val = ((int)(*(int*)((nint)_NativeInstance + (nint)4)));
            }
            GC.KeepAlive(this);
            return ret_val;
        }

        public int Upper ()
        {
            int ret_val;
            unsafe
            {
                // Upper = lower + count - 1, e.g. lower 0 and count 3 give 2.
                ret_val = ((int)(*(int*)((nint)_NativeInstance + (nint)4) + *(int*)((nint)_NativeInstance + (nint)8) - 1));
            }
            GC.KeepAlive(this);
            return ret_val;
        }

        public double Value (int theIndex)
        {
            double ret_val;
            unsafe
            {
                // Element access goes through Module1.alxp, whose returned pointer is dereferenced
                // to a double at once.
                ret_val = ((double)(*Module1.alxp(_NativeInstance, theIndex)));
            }
            GC.KeepAlive(this);
            return ret_val;
        }

        public double ChangeValue (int theIndex)
        {
            double ret_val;
            unsafe
            {
                // The pointer from Module1.arjv is dereferenced the same way, yielding the
                // double's current value.
                ret_val = ((double)(*Module1.arjv(_NativeInstance, theIndex)));
            }
            GC.KeepAlive(this);
            return ret_val;
        }

        public void UpdateLowerBound (int theLower)
        {
            unsafe
            {
                *(int*)((nint)_NativeInstance + (nint)4) = theLower;
            }
            GC.KeepAlive(this);
        }

        public void UpdateUpperBound (int theUpper)
        {
            // As for the integer array, the lower bound is recomputed from theUpper and the
            // unchanged count, e.g. count 3 and theUpper 4 store lower 2.
            unsafe
            {
                *(int*)((nint)_NativeInstance + (nint)4) = theUpper - *(int*)((nint)_NativeInstance + (nint)8) + 1;
            }
            GC.KeepAlive(this);
        }

        public void Resize (int theLower, int theUpper, [MarshalAs (UnmanagedType.U1)] bool theToCopyData)
        {
            unsafe
            {
                // Resizing is left to Module1.arhs; the bound accessors reread the native fields
                // afterwards.
                Module1.arhs(_NativeInstance, theLower, theUpper, theToCopyData);
            }
            GC.KeepAlive(this);
        }

        [return: MarshalAs (UnmanagedType.U1)]
        public bool IsDeletable ()
        {
            bool ret_val;
            unsafe
            {
                ret_val = ((bool)(*(Byte*)((nint)_NativeInstance + (nint)16) != 0));
            }
            GC.KeepAlive(this);
            return ret_val;
        }

        public IEnumerator<double> GetEnumerator ()
        {
            int lowerBound;
            unsafe
            {
                lowerBound = *(int*)((nint)_NativeInstance + (nint)4);
            }
            GC.KeepAlive(this);
            // The bounds are read at this call and passed by value to DoubleEnumerator; an empty
            // array passes lower and lower - 1.
            return new DoubleEnumerator(this, lowerBound, Upper());
        }

        public IEnumerator GetEnumerator2 ()
        {
            int lowerBound;
            unsafe
            {
                lowerBound = *(int*)((nint)_NativeInstance + (nint)4);
            }
            GC.KeepAlive(this);
            return new DoubleEnumerator(this, lowerBound, Upper());
        }

        IEnumerator IEnumerable.GetEnumerator ()
        {
            return GetEnumerator2();
        }

    }

    public sealed partial class TColStd_Array1OfTransient : NativeTransientArrayBase, IStandardTransientList
    {
        /// <summary>
        /// Borrowed-pointer overload, passing false as the base's second argument; the IntPtr
        /// overload below passes true.
        /// </summary>
        public unsafe TColStd_Array1OfTransient(NativeTransientArrayHandle* nativeInstance)
        : base((NativeTransientArrayHandle*)(nativeInstance), false)
        {
        }

        public unsafe TColStd_Array1OfTransient(System.IntPtr nativeInstance)
        : base((NativeTransientArrayHandle*)nativeInstance.ToPointer(), true)
        {
        }

        public unsafe NativeTransientArrayHandle* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }

        public int Size ()
        {
            int ret_val;
            unsafe
            {
                // Same field layout as the other Array1 wrappers, with the count at offset 8.
                ret_val = ((int)(*(int*)((nint)_NativeInstance + (nint)8)));
            }
            GC.KeepAlive(this);
            return ret_val;
        }

        public int Length ()
        {
            int ret_val;
            unsafe
            {
                ret_val = ((int)(*(int*)((nint)_NativeInstance + (nint)8)));
            }
            GC.KeepAlive(this);
            return ret_val;
        }

        [return: MarshalAs (UnmanagedType.U1)]
        public bool IsEmpty ()
        {
            bool ret_val;
            unsafe
            {
                ret_val = ((bool)(*(int*)((nint)_NativeInstance + (nint)8) == 0));
            }
            GC.KeepAlive(this);
            return ret_val;
        }

        public int Lower ()
        {
            int ret_val;
            unsafe
            {
                ret_val = ((int)(*(int*)((nint)_NativeInstance + (nint)4)));
            }
            GC.KeepAlive(this);
            return ret_val;
        }

        public int Upper ()
        {
            int ret_val;
            unsafe
            {
                // Upper = lower + count - 1, e.g. lower 1 and count 4 give 4.
                ret_val = ((int)(*(int*)((nint)_NativeInstance + (nint)4) + *(int*)((nint)_NativeInstance + (nint)8) - 1));
            }
            GC.KeepAlive(this);
            return ret_val;
        }

        public void UpdateLowerBound (int theLower)
        {
            unsafe
            {
                *(int*)((nint)_NativeInstance + (nint)4) = theLower;
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Keeps the count and shifts the range so it ends at theUpper, e.g. count 4 and theUpper 7
        /// store lower 4.
        /// </summary>
        public void UpdateUpperBound (int theUpper)
        {
            unsafe
            {
                *(int*)((nint)_NativeInstance + (nint)4) = theUpper - *(int*)((nint)_NativeInstance + (nint)8) + 1;
            }
            GC.KeepAlive(this);
        }

        public void Resize (int theLower, int theUpper, [MarshalAs (UnmanagedType.U1)] bool theToCopyData)
        {
            unsafe
            {
                // Resizing for transient arrays goes through Module1.argl with the same arguments
                // as the other Array1 wrappers.
                Module1.argl(_NativeInstance, theLower, theUpper, theToCopyData);
            }
            GC.KeepAlive(this);
        }

        [return: MarshalAs (UnmanagedType.U1)]
        public bool IsDeletable ()
        {
            bool ret_val;
            unsafe
            {
                ret_val = ((bool)(*(Byte*)((nint)_NativeInstance + (nint)16) != 0));
            }
            GC.KeepAlive(this);
            return ret_val;
        }

        /// <summary>
        /// The enumerator gets the bounds as they are now; later bound changes are not seen.
        /// </summary>
        /// <summary>
        /// Item theIndex (from Lower()), reached through the array's own enumerator.
        /// </summary>
        public Standard_Transient Value (int theIndex)
        {
            // Converts theIndex to a zero-based position by subtracting Lower(), e.g. Lower 1 and
            // theIndex 3 give position 2; Lower is reread on every call.
            return this.ElementAt(theIndex - Lower());
        }

        public IEnumerator<Standard_Transient> GetEnumerator ()
        {
            int lowerBound;
            unsafe
            {
                lowerBound = *(int*)((nint)_NativeInstance + (nint)4);
            }
            GC.KeepAlive(this);
            // Hands TransientEnumerator the bounds as they are read at this call.
            return new TransientEnumerator(this, lowerBound, Upper());
        }

        public IEnumerator GetEnumerator2 ()
        {
            int lowerBound;
            unsafe
            {
                lowerBound = *(int*)((nint)_NativeInstance + (nint)4);
            }
            GC.KeepAlive(this);
            return new TransientEnumerator(this, lowerBound, Upper());
        }

        IEnumerator IEnumerable.GetEnumerator ()
        {
            return GetEnumerator2();
        }

    }

}
