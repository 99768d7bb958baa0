/*
 * Wraps three native sequence types, holding int, double and Standard_Transient elements, in
 * managed classes that keep a raw pointer and offer 1-based indexing, size queries, reordering and
 * enumeration. Each element type has a sequence base class and an iterator base class that share
 * one lifetime scheme: a pointer plus a _DeleteOnFinalize flag decides whether Dispose or the
 * finalizer hands the memory to DeleteInstance or only forgets it. The sealed TColStd_SequenceOf
 * classes read the element count straight from native memory and send reordering and (for int and
 * double) element access through Module1 routines. Most members end with GC.KeepAlive(this), so
 * the wrapper cannot be finalized while its pointer is in use. Wrappers built from a ref borrow
 * their memory and never free it; wrappers built from a pointer own it. Equality and hashing go by
 * native address, not by contents.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using opencascade;

namespace TELVIBEX.Occt
{
    public abstract partial class NativeIntegerSequenceBase : IDisposable
    {
        /// <summary>
        /// Marker type that selects the constructor overload creating a wrapper with no native
        /// instance.
        /// </summary>
        public enum InitMode
        {
            Uninitialized
        }

        /// <summary>
        /// Address of the wrapped native sequence. It is null after release, and also when the
        /// wrapper is built through the InitMode constructor; IsDisposed reports both cases as
        /// disposed.
        /// </summary>
        protected unsafe IntegerSequenceNative* _NativeInstance;

        /// <summary>
        /// When true, releasing the wrapper calls DeleteInstance on the pointer. When false, the
        /// wrapper only borrows the memory and just drops the pointer.
        /// </summary>
        protected bool _DeleteOnFinalize;

        public unsafe NativeIntegerSequenceBase(IntegerSequenceNative* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            // These null/true defaults are overwritten by the arguments on the next two lines, so
            // the final state is exactly what the caller passed.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Leaves _NativeInstance null, so IsDisposed returns true. Any member that dereferences
        /// the pointer would read through null until a pointer is assigned.
        /// </summary>
        public unsafe NativeIntegerSequenceBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        /// <summary>
        /// Performs the same release as Dispose, without suppressing finalization.
        /// </summary>
        private void Destroy()
        {
            ReleaseNative();
        }

        private unsafe void ReleaseNative()
        {
            // DeleteInstance runs only for owned instances, but the pointer is cleared in both
            // cases. A repeated Dispose therefore finds null and does nothing.
            if ((this != null && _NativeInstance != null) ? true : false)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            // Returns true both for a wrapper that never had a pointer and for one already
            // released; the two cases cannot be told apart.
            return (this == null || _NativeInstance == null) ? true : false;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            // IsInstanceOfType is false for null and for unrelated types, and true for the same
            // type or a subclass. Matching wrappers are equal only when they hold the same native
            // address, so two distinct sequences with equal contents compare unequal.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeIntegerSequenceBase)obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            // Casts the native address to int, keeping only its low 32 bits. On a 64-bit process
            // two addresses that differ only in their high bits share a hash, and Equals still
            // tells them apart. A released wrapper hashes to 0.
            return (int)(nint)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // The disposing flag is ignored. An explicit Dispose and the finalizer release the
            // native instance the same way, because the garbage collector does not track that
            // native memory.
            ReleaseNative();
        }

        public void Dispose()
        {
            // Releases first, then suppresses the finalizer so it cannot run ReleaseNative a
            // second time. KeepAlive keeps the object reachable until both steps have finished.
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Frees owned native memory for wrappers that were never disposed. For a borrowed wrapper
        /// it only drops the pointer.
        /// </summary>
        ~NativeIntegerSequenceBase()
        {
            Dispose(disposing: false);
        }
    }

    /// <summary>
    /// Uses the same ownership scheme as the sequence base, applied to a native iterator, and
    /// supplies its own DeleteInstance.
    /// </summary>
    public abstract class NativeIntegerIteratorBase : IDisposable
    {
        public enum InitMode
        {
            Uninitialized
        }

        /// <summary>
        /// Address of the wrapped native iterator. Iterator.More and IsEqual read the 32-bit value
        /// at its start.
        /// </summary>
        protected unsafe IntegerSequenceNative.Iterator* _NativeInstance;

        protected bool _DeleteOnFinalize;

        protected virtual unsafe void DeleteInstance()
        {
            // Copies the address before testing it, passes it to Module1.delete with a size
            // argument of 8, then nulls the field. ReleaseNative nulls it again, which has no
            // further effect.
            nint nativeInstance = (nint)_NativeInstance;
            if ((nint)_NativeInstance != 0)
            {
                Module1.delete((void*)nativeInstance, 8u);
                _NativeInstance = null;
            }
        }

        public unsafe NativeIntegerIteratorBase(IntegerSequenceNative.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            // As in the sequence base, the interim defaults are replaced by the arguments right
            // away.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public unsafe NativeIntegerIteratorBase(InitMode init)
        {
            // Creates an iterator wrapper with no native instance; IsDisposed reports true.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        private unsafe void ReleaseNative()
        {
            // Calls DeleteInstance only when the wrapper owns the iterator, then forgets the
            // pointer, so a second release is a no-op.
            if ((this != null && _NativeInstance != null) ? true : false)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            // Returns true for both a never-assigned wrapper and a released one.
            return (this == null || _NativeInstance == null) ? true : false;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            // Same-type or subclass operands are equal only when they wrap the same iterator
            // address; null and other types give false.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeIntegerIteratorBase)obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            // Uses the low 32 bits of the iterator address, so different iterators can collide; a
            // released wrapper hashes to 0.
            return (int)(nint)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // The release is the same whether the call comes from Dispose or from the finalizer.
            ReleaseNative();
        }

        public void Dispose()
        {
            // Suppressing finalization after the release stops the finalizer from repeating it.
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Releases an owned iterator that was never disposed.
        /// </summary>
        ~NativeIntegerIteratorBase()
        {
            Dispose(disposing: false);
        }
    }

    /// <summary>
    /// Integer sequence wrapper implementing IIntList. Indices run from Lower() = 1 to Upper() =
    /// count, and every accessor reads or writes the native memory directly.
    /// </summary>
    public sealed class TColStd_SequenceOfInteger : NativeIntegerSequenceBase, IIntList
    {
        /// <summary>
        /// Iterator wrapper whose state lives entirely in native memory; More and IsEqual inspect
        /// that memory directly.
        /// </summary>
        public sealed class Iterator : NativeIntegerIteratorBase
        {
            /// <summary>
            /// Returns the raw iterator address without transferring ownership. The address stays
            /// usable only while the memory behind it is alive.
            /// </summary>
            public unsafe IntegerSequenceNative.Iterator* NativeInstance => _NativeInstance;

            /// <summary>
            /// Borrows the iterator: its address is taken with Unsafe.AsPointer, so the caller must
            /// keep that storage alive and unmoved while the wrapper is used. Disposal never frees
            /// it.
            /// </summary>
            public unsafe Iterator(ref IntegerSequenceNative.Iterator nativeInstance)
                : base((IntegerSequenceNative.Iterator*)Unsafe.AsPointer(ref nativeInstance), deleteOnFinalize: false)
            {
            }

            /// <summary>
            /// Takes ownership of the iterator: disposing or finalizing this wrapper passes the
            /// pointer to Module1.delete.
            /// </summary>
            public unsafe Iterator(IntegerSequenceNative.Iterator* nativeInstance)
                : base(nativeInstance, deleteOnFinalize: true)
            {
            }

            [return: MarshalAs(UnmanagedType.U1)]
            public unsafe bool More()
            {
                int more;
                // The first 32-bit value of the native iterator decides the result: zero gives
                // false, any other value gives true.
                if (*(int*)_NativeInstance == 0)
                {
                    more = 0;
                }
                else
                {
                    more = 1;
                }
                GC.KeepAlive(this);
                return (byte)more != 0;
            }

            [return: MarshalAs(UnmanagedType.U1)]
            public unsafe bool IsEqual(Iterator theOther)
            {
                // Compares only the first 32-bit value of each iterator. theOther must not be
                // null, because its pointer is read without a check.
                int handle_m_Seq = *(int*)_NativeInstance;
                int handle_m_Seq2 = *(int*)((Iterator)theOther)._NativeInstance;
                bool result = handle_m_Seq == handle_m_Seq2;
                GC.KeepAlive(this);
                return result;
            }

            [return: MarshalAs(UnmanagedType.U1)]
            public sealed override unsafe bool Equals(object obj)
            {
                // Reference identity returns true at once, and null or another type returns false.
                // Because Iterator is sealed, the subclass test can only match the same type.
                if (object.ReferenceEquals(this, obj))
                {
                    return true;
                }
                if (object.ReferenceEquals(null, obj))
                {
                    GC.KeepAlive(this);
                    return false;
                }
                Type type = GetType();
                Type type2 = obj.GetType();
                if (!type.Equals(type2) && !type2.IsSubclassOf(type))
                {
                    GC.KeepAlive(this);
                    return false;
                }
                Iterator iterator = (Iterator)obj;
                // Like IsEqual, equality here rests on the first 32-bit value of each native
                // iterator. It does not use the address that the base class compares.
                int handle_m_Seq = *(int*)_NativeInstance;
                int handle_m_Seq2 = *(int*)iterator._NativeInstance;
                bool result = handle_m_Seq == handle_m_Seq2;
                GC.KeepAlive(this);
                return result;
            }
        }

        /// <summary>
        /// Returns the raw sequence address without transferring ownership.
        /// </summary>
        public unsafe IntegerSequenceNative* NativeInstance => _NativeInstance;

        /// <summary>
        /// Both accessors go through the pointer returned by Module1.aiue, so an assignment lands
        /// directly in native memory. The getter returns a copy of the value.
        /// </summary>
        public unsafe int ChangeFirst
        {
            get
            {
                int result = *Module1.aiue(_NativeInstance);
                GC.KeepAlive(this);
                return result;
            }
            set
            {
                *Module1.aiue(_NativeInstance) = value;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Works like ChangeFirst, but through the pointer returned by Module1.aiud.
        /// </summary>
        public unsafe int ChangeLast
        {
            get
            {
                int result = *Module1.aiud(_NativeInstance);
                GC.KeepAlive(this);
                return result;
            }
            set
            {
                *Module1.aiud(_NativeInstance) = value;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Borrowing constructor. The referenced native struct must stay alive and unmoved while
        /// this wrapper is used, and disposal only drops the pointer.
        /// </summary>
        public unsafe TColStd_SequenceOfInteger(ref IntegerSequenceNative nativeInstance)
            : base((IntegerSequenceNative*)Unsafe.AsPointer(ref nativeInstance), deleteOnFinalize: false)
        {
        }

        /// <summary>
        /// Owning constructor. Dispose or the finalizer passes the pointer to DeleteInstance.
        /// </summary>
        public unsafe TColStd_SequenceOfInteger(IntegerSequenceNative* nativeInstance)
            : base(nativeInstance, deleteOnFinalize: true)
        {
        }

        public unsafe int Size()
        {
            // Reads the 32-bit count at byte offset 24 of the native sequence. Length, Upper,
            // IsEmpty and both enumerator factories read the same field, so they all agree.
            int nbI = *(int*)((nint)_NativeInstance + 24);
            GC.KeepAlive(this);
            return nbI;
        }

        public unsafe int Length()
        {
            int nbI = *(int*)((nint)_NativeInstance + 24);
            GC.KeepAlive(this);
            return nbI;
        }

        public int Lower()
        {
            // Indexing is 1-based, so the lower bound is the constant 1 whatever the contents. For
            // an empty sequence Lower() is 1 and Upper() is 0, so a loop from Lower to Upper runs
            // zero times.
            GC.KeepAlive(this);
            return 1;
        }

        public unsafe int Upper()
        {
            // The upper bound equals the count; with 5 elements the valid indices are 1 through 5.
            int nbI = *(int*)((nint)_NativeInstance + 24);
            GC.KeepAlive(this);
            return nbI;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsEmpty()
        {
            // True only when the count field is 0.
            int nbI = *(int*)((nint)_NativeInstance + 24);
            bool result = nbI == 0;
            GC.KeepAlive(this);
            return result;
        }

        public unsafe void Reverse()
        {
            // Reinterprets the address as NCollection_BaseSequence* and calls Module1.aivi. The
            // real and transient wrappers call the same routine on their own sequences.
            Module1.aivi((NCollection_BaseSequence*)(nint)_NativeInstance);
            GC.KeepAlive(this);
        }

        public unsafe void Exchange(int I, int J)
        {
            Module1.aivj((NCollection_BaseSequence*)(nint)_NativeInstance, I, J);
            GC.KeepAlive(this);
        }

        public unsafe void Split(int theIndex, TColStd_SequenceOfInteger theSeq)
        {
            // Makes two native calls in order. First, Module1.joz receives theSeq's pointer and
            // the address 4 bytes into this sequence. Then Module1.aivn receives this sequence,
            // theIndex and theSeq. Both wrappers must hold live pointers, and only this wrapper is
            // kept alive across the calls.
            IntegerSequenceNative* nativeInstance = theSeq._NativeInstance;
            nint nativeInstance2 = (nint)_NativeInstance;
            Module1.joz(nativeInstance, (opencascade.NativeSequenceHeader*)(nativeInstance2 + 4));
            Module1.aivn((NCollection_BaseSequence*)(nint)_NativeInstance, theIndex, (NCollection_BaseSequence*)(nint)theSeq._NativeInstance);
            GC.KeepAlive(this);
        }

        public unsafe int First()
        {
            // Returns a copy of the value behind the pointer that Module1.arhy gives back.
            int result = *Module1.arhy(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe int Last()
        {
            // Returns a copy of the value behind the pointer that Module1.arhx gives back.
            int result = *Module1.arhx(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe int Value(int theIndex)
        {
            // theIndex is 1-based, in the range Lower() to Upper(), and goes to Module1.apbw
            // without a managed check. The element is returned by value.
            int result = *Module1.apbw(_NativeInstance, theIndex);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe int ChangeValue(int theIndex)
        {
            // Uses a different native accessor (arhw) from Value, but dereferences its result at
            // once. The caller therefore receives a copy, and changing it leaves the sequence
            // unchanged.
            int result = *Module1.arhw(_NativeInstance, theIndex);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe IEnumerator<int> GetEnumerator()
        {
            // Reads the count once and builds an IntEnumerator with start index 1 and that count;
            // a 3-element sequence gives the arguments (this, 1, 3).
            int count = *(int*)((nint)_NativeInstance + 24);
            GC.KeepAlive(this);
            GC.KeepAlive(this);
            return new IntEnumerator(this, 1, count);
        }

        public unsafe IEnumerator GetEnumerator2()
        {
            // Non-generic form, built with the same arguments as the generic enumerator.
            int count = *(int*)((nint)_NativeInstance + 24);
            GC.KeepAlive(this);
            GC.KeepAlive(this);
            return new IntEnumerator(this, 1, count);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            // Routes non-generic IEnumerable callers to GetEnumerator2.
            return GetEnumerator2();
        }
    }

    public abstract partial class NativeRealSequenceBase : IDisposable
    {
        public enum InitMode
        {
            Uninitialized
        }

        /// <summary>
        /// Address of the wrapped native real sequence; it is null after release or when built
        /// through the InitMode constructor.
        /// </summary>
        protected unsafe NativeSequenceOfReal* _NativeInstance;

        /// <summary>
        /// Chooses between freeing through DeleteInstance and only dropping the pointer on release.
        /// </summary>
        protected bool _DeleteOnFinalize;

        public unsafe NativeRealSequenceBase(NativeSequenceOfReal* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            // The interim defaults are overwritten by the arguments at once.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public unsafe NativeRealSequenceBase(InitMode init)
        {
            // Leaves the wrapper without a native instance, so IsDisposed is true.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        private void Destroy()
        {
            // Releases without suppressing finalization, the same as Dispose does.
            ReleaseNative();
        }

        private unsafe void ReleaseNative()
        {
            // Frees only owned instances and clears the pointer either way, so a repeated release
            // does nothing.
            if ((this != null && _NativeInstance != null) ? true : false)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            // A never-assigned wrapper and a released one both report true.
            return (this == null || _NativeInstance == null) ? true : false;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            // Equal only for same-type or subclass wrappers holding the same native address; the
            // contents are not compared.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeRealSequenceBase)obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            // Keeps the low 32 bits of the address, so distinct sequences may share a hash; a
            // released wrapper hashes to 0.
            return (int)(nint)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // The disposing flag is ignored, so both release paths behave the same.
            ReleaseNative();
        }

        public void Dispose()
        {
            // The finalizer is suppressed only after the release has run.
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~NativeRealSequenceBase()
        {
            // Releases an owned real sequence that was never disposed.
            Dispose(disposing: false);
        }
    }

    /// <summary>
    /// Iterator base for real sequences, with the same ownership rules as the integer iterator
    /// base.
    /// </summary>
    public abstract class NativeRealIteratorBase : IDisposable
    {
        public enum InitMode
        {
            Uninitialized
        }

        /// <summary>
        /// Address of the native real-sequence iterator; More and IsEqual read its first 32-bit
        /// value.
        /// </summary>
        protected unsafe NativeSequenceOfReal.Iterator* _NativeInstance;

        protected bool _DeleteOnFinalize;

        protected virtual unsafe void DeleteInstance()
        {
            // Hands an owned iterator address to Module1.delete with the size argument 8, then
            // nulls the field.
            nint nativeInstance = (nint)_NativeInstance;
            if ((nint)_NativeInstance != 0)
            {
                Module1.delete((void*)nativeInstance, 8u);
                _NativeInstance = null;
            }
        }

        public unsafe NativeRealIteratorBase(NativeSequenceOfReal.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            // The interim defaults give way to the arguments immediately.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public unsafe NativeRealIteratorBase(InitMode init)
        {
            // Creates an iterator wrapper with no native instance.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        private unsafe void ReleaseNative()
        {
            // Deletes only when the wrapper owns the iterator, then forgets the pointer in every
            // case.
            if ((this != null && _NativeInstance != null) ? true : false)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            // True for both a never-assigned wrapper and a released one.
            return (this == null || _NativeInstance == null) ? true : false;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            // Compares iterator addresses for same-type or subclass operands; otherwise returns
            // false.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeRealIteratorBase)obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            // Uses only the low 32 bits of the iterator address.
            return (int)(nint)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Both Dispose and the finalizer reach the same release.
            ReleaseNative();
        }

        public void Dispose()
        {
            // Releasing before SuppressFinalize keeps the finalizer from repeating it.
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~NativeRealIteratorBase()
        {
            // Frees an owned iterator left undisposed.
            Dispose(disposing: false);
        }
    }

    /// <summary>
    /// Double-valued counterpart of TColStd_SequenceOfInteger implementing IDoubleList. It shares
    /// the count field and the Reverse, Exchange and Split routine aivn, and differs in the element
    /// accessors and in the first routine Split calls.
    /// </summary>
    public sealed class TColStd_SequenceOfReal : NativeRealSequenceBase, IDoubleList
    {
        public sealed class Iterator : NativeRealIteratorBase
        {
            /// <summary>
            /// Exposes the raw iterator address without giving up ownership.
            /// </summary>
            public unsafe NativeSequenceOfReal.Iterator* NativeInstance => _NativeInstance;

            /// <summary>
            /// Borrows a caller-owned iterator through Unsafe.AsPointer; the storage must outlive
            /// and stay fixed under the wrapper.
            /// </summary>
            public unsafe Iterator(ref NativeSequenceOfReal.Iterator nativeInstance)
                : base((NativeSequenceOfReal.Iterator*)Unsafe.AsPointer(ref nativeInstance), deleteOnFinalize: false)
            {
            }

            /// <summary>
            /// Owns the iterator and deletes it when disposed or finalized.
            /// </summary>
            public unsafe Iterator(NativeSequenceOfReal.Iterator* nativeInstance)
                : base(nativeInstance, deleteOnFinalize: true)
            {
            }

            [return: MarshalAs(UnmanagedType.U1)]
            public unsafe bool More()
            {
                int more;
                // A zero first 32-bit value in the native iterator gives false; any other value
                // gives true.
                if (*(int*)_NativeInstance == 0)
                {
                    more = 0;
                }
                else
                {
                    more = 1;
                }
                GC.KeepAlive(this);
                return (byte)more != 0;
            }

            [return: MarshalAs(UnmanagedType.U1)]
            public unsafe bool IsEqual(Iterator theOther)
            {
                // Equality rests on the first 32-bit value of each iterator; theOther must be
                // non-null.
                int handle_m_Seq = *(int*)_NativeInstance;
                int handle_m_Seq2 = *(int*)((Iterator)theOther)._NativeInstance;
                bool result = handle_m_Seq == handle_m_Seq2;
                GC.KeepAlive(this);
                return result;
            }

            [return: MarshalAs(UnmanagedType.U1)]
            public sealed override unsafe bool Equals(object obj)
            {
                // Reference identity, null and type checks come first; since Iterator is sealed,
                // only the same type can pass.
                if (object.ReferenceEquals(this, obj))
                {
                    return true;
                }
                if (object.ReferenceEquals(null, obj))
                {
                    GC.KeepAlive(this);
                    return false;
                }
                Type type = GetType();
                Type type2 = obj.GetType();
                if (!type.Equals(type2) && !type2.IsSubclassOf(type))
                {
                    GC.KeepAlive(this);
                    return false;
                }
                Iterator iterator = (Iterator)obj;
                // As in IsEqual, only the first 32-bit value of each native iterator is compared.
                int handle_m_Seq = *(int*)_NativeInstance;
                int handle_m_Seq2 = *(int*)iterator._NativeInstance;
                bool result = handle_m_Seq == handle_m_Seq2;
                GC.KeepAlive(this);
                return result;
            }
        }

        /// <summary>
        /// Returns the raw native address; ownership stays with this wrapper.
        /// </summary>
        public unsafe NativeSequenceOfReal* NativeInstance => _NativeInstance;

        /// <summary>
        /// Reads and writes through the pointer from Module1.aity, so setting the value changes
        /// native memory directly.
        /// </summary>
        public unsafe double ChangeFirst
        {
            get
            {
                double result = *Module1.aity(_NativeInstance);
                GC.KeepAlive(this);
                return result;
            }
            set
            {
                *Module1.aity(_NativeInstance) = value;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Same pattern through the pointer from Module1.aitx.
        /// </summary>
        public unsafe double ChangeLast
        {
            get
            {
                double result = *Module1.aitx(_NativeInstance);
                GC.KeepAlive(this);
                return result;
            }
            set
            {
                *Module1.aitx(_NativeInstance) = value;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Borrowing constructor; disposal never frees the referenced struct.
        /// </summary>
        public unsafe TColStd_SequenceOfReal(ref NativeSequenceOfReal nativeInstance)
            : base((NativeSequenceOfReal*)Unsafe.AsPointer(ref nativeInstance), deleteOnFinalize: false)
        {
        }

        /// <summary>
        /// Owning constructor; the pointer is freed through DeleteInstance on release.
        /// </summary>
        public unsafe TColStd_SequenceOfReal(NativeSequenceOfReal* nativeInstance)
            : base(nativeInstance, deleteOnFinalize: true)
        {
        }

        public unsafe int Size()
        {
            // Reads the count at byte offset 24, the same field Length, Upper, IsEmpty and the
            // enumerators use.
            int nbI = *(int*)((nint)_NativeInstance + 24);
            GC.KeepAlive(this);
            return nbI;
        }

        public unsafe int Length()
        {
            int nbI = *(int*)((nint)_NativeInstance + 24);
            GC.KeepAlive(this);
            return nbI;
        }

        public int Lower()
        {
            // The constant 1 matches the 1-based indices that Value and the enumerators start
            // from.
            GC.KeepAlive(this);
            return 1;
        }

        public unsafe int Upper()
        {
            // Equal to the count, so Upper() is 0 when the sequence is empty.
            int nbI = *(int*)((nint)_NativeInstance + 24);
            GC.KeepAlive(this);
            return nbI;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsEmpty()
        {
            // True exactly when the count field is zero.
            int nbI = *(int*)((nint)_NativeInstance + 24);
            bool result = nbI == 0;
            GC.KeepAlive(this);
            return result;
        }

        public unsafe void Reverse()
        {
            // Calls Module1.aivi, the same routine the integer and transient wrappers use.
            Module1.aivi((NCollection_BaseSequence*)(nint)_NativeInstance);
            GC.KeepAlive(this);
        }

        public unsafe void Exchange(int I, int J)
        {
            // Indices go to Module1.aivj with no managed-side check.
            Module1.aivj((NCollection_BaseSequence*)(nint)_NativeInstance, I, J);
            GC.KeepAlive(this);
        }

        public unsafe void Split(int theIndex, TColStd_SequenceOfReal theSeq)
        {
            NativeSequenceOfReal* nativeInstance = theSeq._NativeInstance;
            nint nativeInstance2 = (nint)_NativeInstance;
            // Calls Module1.jpq with theSeq's pointer and the address 4 bytes into this sequence,
            // then Module1.aivn with this sequence, theIndex and theSeq. Only this wrapper is kept
            // alive across both calls.
            Module1.jpq(nativeInstance, (opencascade.NativeSequenceHeader*)(nativeInstance2 + 4));
            Module1.aivn((NCollection_BaseSequence*)(nint)_NativeInstance, theIndex, (NCollection_BaseSequence*)(nint)theSeq._NativeInstance);
            GC.KeepAlive(this);
        }

        public unsafe double First()
        {
            // Returns the double behind the pointer from Module1.arec.
            double result = *Module1.arec(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe double Last()
        {
            // Returns the double behind the pointer from Module1.areb.
            double result = *Module1.areb(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe double Value(int theIndex)
        {
            // 1-based theIndex goes to Module1.akwz unchecked, and the double is returned by
            // value.
            double result = *Module1.akwz(_NativeInstance, theIndex);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe double ChangeValue(int theIndex)
        {
            // Dereferences the pointer from Module1.ardz immediately, so the caller gets a copy
            // and writing to it does not reach the sequence.
            double result = *Module1.ardz(_NativeInstance, theIndex);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe IEnumerator<double> GetEnumerator()
        {
            // Captures the count now and builds a DoubleEnumerator starting at index 1; a
            // 4-element sequence gives (this, 1, 4).
            int count = *(int*)((nint)_NativeInstance + 24);
            GC.KeepAlive(this);
            GC.KeepAlive(this);
            return new DoubleEnumerator(this, 1, count);
        }

        public unsafe IEnumerator GetEnumerator2()
        {
            // Non-generic variant with the same start index and count.
            int count = *(int*)((nint)_NativeInstance + 24);
            GC.KeepAlive(this);
            GC.KeepAlive(this);
            return new DoubleEnumerator(this, 1, count);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            // Non-generic IEnumerable calls land on GetEnumerator2.
            return GetEnumerator2();
        }
    }

    public abstract partial class NativeTransientSequenceBase : IDisposable
    {
        public enum InitMode
        {
            Uninitialized
        }

        /// <summary>
        /// Address of the wrapped native transient sequence, null after release.
        /// </summary>
        protected unsafe TransientSequenceNative* _NativeInstance;

        /// <summary>
        /// Decides whether release frees the sequence through DeleteInstance or only forgets it.
        /// </summary>
        protected bool _DeleteOnFinalize;

        public unsafe NativeTransientSequenceBase(TransientSequenceNative* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            // The argument values replace these defaults right after.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public unsafe NativeTransientSequenceBase(InitMode init)
        {
            // Starts with no native instance; IsDisposed reports true.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        private void Destroy()
        {
            // Same release as Dispose, but the finalizer stays registered.
            ReleaseNative();
        }

        private unsafe void ReleaseNative()
        {
            // Owned instances go to DeleteInstance, and the pointer is cleared either way, which
            // makes release idempotent.
            if ((this != null && _NativeInstance != null) ? true : false)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            // True whether the wrapper was released or never had a pointer.
            return (this == null || _NativeInstance == null) ? true : false;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            // Identity of the native address, not element-wise comparison, decides equality for
            // compatible types.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeTransientSequenceBase)obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            // Truncates the address to 32 bits; a released wrapper gives 0.
            return (int)(nint)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Ignores the disposing flag; both paths release the same way.
            ReleaseNative();
        }

        public void Dispose()
        {
            // Release runs before the finalizer is suppressed.
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~NativeTransientSequenceBase()
        {
            // Covers owned transient sequences that were never disposed.
            Dispose(disposing: false);
        }
    }

    /// <summary>
    /// Iterator base for transient sequences, following the same ownership rules as the other
    /// iterator bases.
    /// </summary>
    public abstract class NativeTransientIteratorBase : IDisposable
    {
        public enum InitMode
        {
            Uninitialized
        }

        /// <summary>
        /// Address of the native transient-sequence iterator; its first 32-bit value drives More
        /// and IsEqual.
        /// </summary>
        protected unsafe TransientSequenceNative.Iterator* _NativeInstance;

        protected bool _DeleteOnFinalize;

        protected virtual unsafe void DeleteInstance()
        {
            // Passes an owned iterator address to Module1.delete with the size argument 8 and
            // nulls the field.
            nint nativeInstance = (nint)_NativeInstance;
            if ((nint)_NativeInstance != 0)
            {
                Module1.delete((void*)nativeInstance, 8u);
                _NativeInstance = null;
            }
        }

        public unsafe NativeTransientIteratorBase(TransientSequenceNative.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            // The arguments overwrite these defaults at once.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public unsafe NativeTransientIteratorBase(InitMode init)
        {
            // Wrapper with no native iterator yet.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        private unsafe void ReleaseNative()
        {
            // Deletes owned iterators only, then clears the pointer regardless.
            if ((this != null && _NativeInstance != null) ? true : false)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            // Reports true for released and never-assigned wrappers alike.
            return (this == null || _NativeInstance == null) ? true : false;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            // Same-type or subclass operands are equal only when they share an iterator address.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeTransientIteratorBase)obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            // Low 32 bits of the iterator address; collisions are possible.
            return (int)(nint)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // One release path for both Dispose and the finalizer.
            ReleaseNative();
        }

        public void Dispose()
        {
            // Suppressing finalization after release prevents a second release.
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~NativeTransientIteratorBase()
        {
            // Frees an owned iterator that was never disposed.
            Dispose(disposing: false);
        }
    }

    /// <summary>
    /// Transient-element sequence implementing IStandardTransientList. It shares the count field
    /// and the Reverse, Exchange and Split routines with the other wrappers. It has no First, Last
    /// or ChangeValue, and Value goes through enumeration instead of a Module1 accessor.
    /// </summary>
    public sealed class TColStd_SequenceOfTransient : NativeTransientSequenceBase, IStandardTransientList
    {
        public sealed class Iterator : NativeTransientIteratorBase
        {
            /// <summary>
            /// Raw iterator address; ownership is not transferred.
            /// </summary>
            public unsafe TransientSequenceNative.Iterator* NativeInstance => _NativeInstance;

            /// <summary>
            /// Borrows caller-owned iterator storage, which must stay alive and fixed while the
            /// wrapper is in use.
            /// </summary>
            public unsafe Iterator(ref TransientSequenceNative.Iterator nativeInstance)
                : base((TransientSequenceNative.Iterator*)Unsafe.AsPointer(ref nativeInstance), deleteOnFinalize: false)
            {
            }

            /// <summary>
            /// Owns the iterator and frees it on Dispose or finalization.
            /// </summary>
            public unsafe Iterator(TransientSequenceNative.Iterator* nativeInstance)
                : base(nativeInstance, deleteOnFinalize: true)
            {
            }

            [return: MarshalAs(UnmanagedType.U1)]
            public unsafe bool More()
            {
                int more;
                // Nonzero first 32-bit value of the native iterator means true.
                if (*(int*)_NativeInstance == 0)
                {
                    more = 0;
                }
                else
                {
                    more = 1;
                }
                GC.KeepAlive(this);
                return (byte)more != 0;
            }

            [return: MarshalAs(UnmanagedType.U1)]
            public unsafe bool IsEqual(Iterator theOther)
            {
                // Compares the first 32-bit value of both iterators; theOther is dereferenced
                // without a null check.
                int handle_m_Seq = *(int*)_NativeInstance;
                int handle_m_Seq2 = *(int*)((Iterator)theOther)._NativeInstance;
                bool result = handle_m_Seq == handle_m_Seq2;
                GC.KeepAlive(this);
                return result;
            }

            [return: MarshalAs(UnmanagedType.U1)]
            public sealed override unsafe bool Equals(object obj)
            {
                // Identity first, then null, then an exact-type check, since Iterator is sealed.
                if (object.ReferenceEquals(this, obj))
                {
                    return true;
                }
                if (object.ReferenceEquals(null, obj))
                {
                    GC.KeepAlive(this);
                    return false;
                }
                Type type = GetType();
                Type type2 = obj.GetType();
                if (!type.Equals(type2) && !type2.IsSubclassOf(type))
                {
                    GC.KeepAlive(this);
                    return false;
                }
                Iterator iterator = (Iterator)obj;
                // Equality again rests on the first 32-bit value of each native iterator.
                int handle_m_Seq = *(int*)_NativeInstance;
                int handle_m_Seq2 = *(int*)iterator._NativeInstance;
                bool result = handle_m_Seq == handle_m_Seq2;
                GC.KeepAlive(this);
                return result;
            }
        }

        /// <summary>
        /// Exposes the native sequence address without giving up ownership.
        /// </summary>
        public unsafe TransientSequenceNative* NativeInstance => _NativeInstance;

        /// <summary>
        /// Borrowing constructor; the native struct is never freed by this wrapper.
        /// </summary>
        public unsafe TColStd_SequenceOfTransient(ref TransientSequenceNative nativeInstance)
            : base((TransientSequenceNative*)Unsafe.AsPointer(ref nativeInstance), deleteOnFinalize: false)
        {
        }

        /// <summary>
        /// Owning constructor; release passes the pointer to DeleteInstance.
        /// </summary>
        public unsafe TColStd_SequenceOfTransient(TransientSequenceNative* nativeInstance)
            : base(nativeInstance, deleteOnFinalize: true)
        {
        }

        public unsafe int Size()
        {
            // Same count field at byte offset 24 as the other sequence wrappers.
            int nbI = *(int*)((nint)_NativeInstance + 24);
            GC.KeepAlive(this);
            return nbI;
        }

        public unsafe int Length()
        {
            int nbI = *(int*)((nint)_NativeInstance + 24);
            GC.KeepAlive(this);
            return nbI;
        }

        public int Lower()
        {
            // Constant 1-based lower bound, matching the start index given to TransientEnumerator.
            GC.KeepAlive(this);
            return 1;
        }

        public unsafe int Upper()
        {
            // Equal to the count; it is 0 when empty, so Lower() exceeds Upper().
            int nbI = *(int*)((nint)_NativeInstance + 24);
            GC.KeepAlive(this);
            return nbI;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsEmpty()
        {
            // True only when the count field reads 0.
            int nbI = *(int*)((nint)_NativeInstance + 24);
            bool result = nbI == 0;
            GC.KeepAlive(this);
            return result;
        }

        public unsafe void Reverse()
        {
            // Shares Module1.aivi with the integer and real wrappers through the
            // NCollection_BaseSequence* cast.
            Module1.aivi((NCollection_BaseSequence*)(nint)_NativeInstance);
            GC.KeepAlive(this);
        }

        public unsafe void Exchange(int I, int J)
        {
            Module1.aivj((NCollection_BaseSequence*)(nint)_NativeInstance, I, J);
            GC.KeepAlive(this);
        }

        public unsafe void Split(int theIndex, TColStd_SequenceOfTransient theSeq)
        {
            TransientSequenceNative* nativeInstance = theSeq._NativeInstance;
            nint nativeInstance2 = (nint)_NativeInstance;
            // Calls Module1.afgv with theSeq's pointer and the address 4 bytes into this sequence,
            // then Module1.aivn to perform the split at theIndex. Only this wrapper is kept alive.
            Module1.afgv(nativeInstance, (opencascade.NativeSequenceHeader*)(nativeInstance2 + 4));
            Module1.aivn((NCollection_BaseSequence*)(nint)_NativeInstance, theIndex, (NCollection_BaseSequence*)(nint)theSeq._NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Item theIndex (1-based), reached through the sequence's own enumerator.
        /// </summary>
        public Standard_Transient Value(int theIndex)
        {
            // Shifts to a 0-based position for ElementAt: Value(1) asks for position 0 and
            // Value(Size()) for position Size() - 1.
            return this.ElementAt(theIndex - 1);
        }

        public unsafe IEnumerator<Standard_Transient> GetEnumerator()
        {
            // Reads the count once and builds a TransientEnumerator starting at index 1 with it.
            int count = *(int*)((nint)_NativeInstance + 24);
            GC.KeepAlive(this);
            GC.KeepAlive(this);
            return new TransientEnumerator(this, 1, count);
        }

        public unsafe IEnumerator GetEnumerator2()
        {
            // Non-generic form with the same start index and count.
            int count = *(int*)((nint)_NativeInstance + 24);
            GC.KeepAlive(this);
            GC.KeepAlive(this);
            return new TransientEnumerator(this, 1, count);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            // Non-generic IEnumerable callers are routed to GetEnumerator2.
            return GetEnumerator2();
        }
    }
}
