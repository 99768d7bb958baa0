using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract partial class PointSequenceBase : IDisposable
    {
        /// <summary>
        /// Null once released, or after construction with InitMode.Uninitialized until a subclass
        /// sets it. IsDisposed reports exactly this state.
        /// </summary>
        protected unsafe NativePntSequence* _NativeInstance;

        /// <summary>
        /// When true, release deletes the native object. When false, release only drops the pointer
        /// and the native object stays with its owner.
        /// </summary>
        protected bool _DeleteOnFinalize = true;

        /// <summary>
        /// The flag set here decides ownership for the wrapper's whole life. The one-argument
        /// TColgp_SequenceOfPnt constructor passes false.
        /// </summary>
        public unsafe PointSequenceBase(NativePntSequence* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Reached only when Dispose was never called, because Dispose suppresses finalization. It
        /// takes the same release path.
        /// </summary>
        ~PointSequenceBase()
        {
            Dispose(false);
        }

        /// <summary>
        /// disposing is ignored, so explicit disposal and finalization release the native object in
        /// exactly the same way.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            ReleaseNativeInstance();
        }

        private unsafe void ReleaseNativeInstance()
        {
            // The null check makes release repeatable: a second Dispose call finds the pointer
            // cleared and does nothing.
            if (this != null && _NativeInstance != null)
            {
                // DeleteInstance runs only for an owning wrapper.
                if (_DeleteOnFinalize)
                    DeleteInstance();
                // Cleared for owners and non-owners alike, so both read as disposed afterwards and
                // neither touches the native object again.
                _NativeInstance = (NativePntSequence*)0;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            // Also true for a wrapper built with InitMode.Uninitialized or handed a null pointer.
            return (object)this == null || _NativeInstance == null;
        }

        /// <inheritdoc />
        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            // IsInstanceOfType is false for null and for any object that is neither this runtime
            // type nor derived from it, so those compare unequal.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                // Equality means holding the same native pointer, regardless of either wrapper's
                // ownership flag.
                return _NativeInstance == ((PointSequenceBase)obj)._NativeInstance;
            }

            return false;
        }

        public override unsafe int GetHashCode()
        {
            // Equal pointers give equal hashes, which keeps this consistent with Equals. Once
            // released, the pointer is null and the hash becomes 0.
            return (int)_NativeInstance;
        }

        /// <summary>
        /// Releases all resources used by this <see cref="PointSequenceBase" />.
        /// </summary>
        public void Dispose()
        {
            // Release comes first; finalization is then suppressed so the finalizer never runs for
            // this wrapper.
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PointSequenceBase" /> class for subclass.
        /// </summary>
        /// <param name="init">Unused.</param>
        public unsafe PointSequenceBase(PointSequenceBase.InitMode init)
        {
            // Leaves the pointer null for the subclass to assign. Until then IsDisposed is true
            // and release does nothing.
            _NativeInstance = (NativePntSequence*)0;
            // Ownership defaults to true, so a pointer assigned later is deleted on release unless
            // the subclass changes this flag.
            _DeleteOnFinalize = true;
        }

        public enum InitMode { Uninitialized }
    }

    /// <summary>
    /// Base for native iterator wrappers. Ownership, release and equality follow the same rules as
    /// PointSequenceBase.
    /// </summary>
    public abstract class PointSequenceIteratorBase : IDisposable
    {
        protected unsafe NativePntSequence.Iterator* _NativeInstance;

        protected bool _DeleteOnFinalize = true;

        protected virtual unsafe void DeleteInstance()
        {
            // Copied to a local so the check and the delete act on the same pointer.
            var _inst = _NativeInstance;
            if (_inst != null)
            {
                Module1.delete(_inst, (uint)8);
                // Cleared at once so no later release path can delete the same iterator a second
                // time.
                _NativeInstance = (NativePntSequence.Iterator*)0;
            }
        }

        public unsafe PointSequenceIteratorBase(NativePntSequence.Iterator* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Runs only when Dispose was not called, and releases through the same path.
        /// </summary>
        ~PointSequenceIteratorBase()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            ReleaseNativeInstance();
        }

        private unsafe void ReleaseNativeInstance()
        {
            // A cleared pointer turns every further release into a no-op.
            if (this != null && _NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                    DeleteInstance();
                // Cleared even when not owned, leaving the native iterator to its owner.
                _NativeInstance = (NativePntSequence.Iterator*)0;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            return (object)this == null || _NativeInstance == null;
        }

        /// <inheritdoc />
        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                // Pointer equality. The sealed TColgp_SequenceOfPnt.Iterator replaces this with a
                // comparison of the native iterators' first field.
                return _NativeInstance == ((PointSequenceIteratorBase)obj)._NativeInstance;
            }

            return false;
        }

        public override unsafe int GetHashCode()
        {
            // Consistent with the pointer comparison above; 0 after release.
            return (int)_NativeInstance;
        }

        /// <summary>
        /// Releases all resources used by this <see cref="PointSequenceIteratorBase" />.
        /// </summary>
        public void Dispose()
        {
            // Releases first, then suppresses the finalizer so the iterator is not released again
            // on collection.
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PointSequenceIteratorBase" /> class for subclass.
        /// </summary>
        /// <param name="init">Unused.</param>
        public unsafe PointSequenceIteratorBase(PointSequenceIteratorBase.InitMode init)
        {
            // No native iterator yet; IsDisposed stays true until a subclass assigns one.
            _NativeInstance = (NativePntSequence.Iterator*)0;
            _DeleteOnFinalize = true;
        }

        public enum InitMode { Uninitialized }
    }

    /// <inheritdoc />
    public sealed class TColgp_SequenceOfPnt :
        PointSequenceBase,
        IPntList
    {
        /// <summary>
        /// Items are stored by value in the node; the point is copied out.
        /// </summary>
        public unsafe Pnt Value(int theIndex)
        {
            byte* __item = Module1.NCollection_Sequence_Value(_NativeInstance, theIndex);
            Pnt __ret = __item == null ? default : *(Pnt*)__item;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Initializes a managed wrapper for a native <c>TColgp_SequenceOfPnt</c> instance.
        /// <para>
        /// This constructor is for internal use only. Do not use it in your code.
        /// </para>
        /// </summary>
        /// <param name="nativeInstance">
        /// A pointer to the native <c>TColgp_SequenceOfPnt</c> instance to wrap.
        /// </param>
        public unsafe TColgp_SequenceOfPnt(NativePntSequence* nativeInstance) : base(nativeInstance, false) { }

        /// <summary>
        /// Initializes a managed wrapper for a native <c>TColgp_SequenceOfPnt</c> instance.
        /// </summary>
        /// <param name="nativeInstance">
        /// A pointer to the native <c>TColgp_SequenceOfPnt</c> instance to wrap.
        /// </param>
        /// <param name="isOwner">
        /// If <c>true</c>, this instance owns the native object and will delete it when disposed.
        /// If <c>false</c>, the caller retains ownership.
        /// </param>
        public unsafe TColgp_SequenceOfPnt(NativePntSequence* nativeInstance, bool isOwner) : base(nativeInstance, isOwner) { }

        /// <summary>
        /// Gets the pointer to the native OCCT instance.
        /// <para>
        /// This member is for internal use only. Do not use it in your code.
        /// </para>
        /// </summary>
        public unsafe NativePntSequence* NativeInstance => _NativeInstance;

        /// <summary>
        /// Returns the size of the sequence.
        /// <para>
        /// (Inherited from <c>NCollection_BaseSequence</c>)
        /// </para>
        /// </summary>
        public unsafe int Size()
        {
            // The count sits 24 bytes into the native object, the same offset the Dir2d and Pnt2d
            // wrappers read. Size, Length and Upper must stay in step if the layout changes.
            var _ret = *(int*)((byte*)_NativeInstance + 24);
            // Keeps the wrapper reachable past the raw read, so the finalizer cannot delete an
            // owned native object mid-call.
            GC.KeepAlive(this);
            return _ret;
        }

        /// <summary>
        /// Returns the size of the sequence.
        /// <para>
        /// (Inherited from <c>NCollection_BaseSequence</c>)
        /// </para>
        /// </summary>
        public unsafe int Length()
        {
            var _ret = *(int*)((byte*)_NativeInstance + 24);
            GC.KeepAlive(this);
            return _ret;
        }

        /// <summary>
        /// Returns the lower boundary of the sequence.
        /// <para>
        /// (Inherited from <c>NCollection_BaseSequence</c>)
        /// </para>
        /// </summary>
        public int Lower()
        {
            // Fixed at 1 with no native read. For 4 points Lower..Upper is 1..4; for none it is
            // 1..0, an empty range.
            var _ret = 1;
            GC.KeepAlive(this);
            return _ret;
        }

        /// <summary>
        /// Returns the upper boundary of the sequence.
        /// <para>
        /// (Inherited from <c>NCollection_BaseSequence</c>)
        /// </para>
        /// </summary>
        public unsafe int Upper()
        {
            // Upper equals the count because indexing starts at 1.
            var _ret = *(int*)((byte*)_NativeInstance + 24);
            GC.KeepAlive(this);
            return _ret;
        }

        /// <summary>
        /// Returns <c>true</c> if the sequence is empty.
        /// <para>
        /// (Inherited from <c>NCollection_BaseSequence</c>)
        /// </para>
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsEmpty()
        {
            // True only for a count of 0; the byte conversion below leaves the result unchanged.
            var _ret = *(int*)((byte*)_NativeInstance + 24) == 0;
            GC.KeepAlive(this);
            return (byte)(_ret ? 1 : 0) != 0;
        }

        /// <summary>
        /// Reverts this sequence by swapping top and bottom items.
        /// <para>
        /// (Inherited from <c>NCollection_BaseSequence</c>)
        /// </para>
        /// </summary>
        public unsafe void Reverse()
        {
            Module1.aivi((NCollection_BaseSequence*)_NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Exchanges two items in the sequence.
        /// <para>
        /// (Inherited from <c>NCollection_BaseSequence</c>)
        /// </para>
        /// </summary>
        public unsafe void Exchange(int I, int J)
        {
            Module1.aivj((NCollection_BaseSequence*)_NativeInstance, I, J);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Splits the sequence in two at the given index.
        /// <para>
        /// (Inherited from <c>NCollection_BaseSequence</c>)
        /// </para>
        /// </summary>
        public unsafe void Split(int theIndex, TColgp_SequenceOfPnt theSeq)
        {
            // A null theSeq throws here, before any native call is made.
            var theSeq2 = theSeq._NativeInstance;
            var _NativeInstance2 = _NativeInstance;
            // This call comes first and receives theSeq's native object and the address 4 bytes
            // into this one; the split follows.
            Module1.lra(theSeq2, (opencascade.NativeSequenceHeader*)((byte*)_NativeInstance2 + 4));
            // theIndex reaches the native split without any managed range check.
            Module1.aivn((NCollection_BaseSequence*)_NativeInstance2, theIndex, (NCollection_BaseSequence*)theSeq2);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        public unsafe System.Collections.Generic.IEnumerator<Pnt> GetEnumerator()
        {
            // The count is read once and passed as the range end. 4 points give
            // PntEnumerator(this, 1, 4); an empty sequence gives (this, 1, 0).
            var _ret2 = *(int*)((byte*)_NativeInstance + 24);
            GC.KeepAlive(this);
            GC.KeepAlive(this);
            return new PntEnumerator(this, 1, _ret2);
        }

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        public unsafe System.Collections.IEnumerator GetEnumerator2()
        {
            // Same snapshot, returned as the non-generic interface.
            var _ret2 = *(int*)((byte*)_NativeInstance + 24);
            GC.KeepAlive(this);
            GC.KeepAlive(this);
            return new PntEnumerator(this, 1, _ret2);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            // Routes non-generic enumeration through GetEnumerator2 so both interfaces cover the
            // same range.
            return GetEnumerator2();
        }


        /// <inheritdoc />
        public sealed class Iterator : PointSequenceIteratorBase
        {
            /// <summary>
            /// Initializes a managed wrapper for a native <c>TColgp_SequenceOfPnt_Iterator</c> instance.
            /// <para>
            /// This constructor is for internal use only. Do not use it in your code.
            /// </para>
            /// </summary>
            /// <param name="nativeInstance">
            /// A pointer to the native <c>TColgp_SequenceOfPnt_Iterator</c> instance to wrap.
            /// </param>
            public unsafe Iterator(NativePntSequence.Iterator* nativeInstance) : base(nativeInstance, false) { }

            /// <summary>
            /// Initializes a managed wrapper for a native <c>TColgp_SequenceOfPnt_Iterator</c> instance.
            /// </summary>
            /// <param name="nativeInstance">
            /// A pointer to the native <c>TColgp_SequenceOfPnt_Iterator</c> instance to wrap.
            /// </param>
            /// <param name="isOwner">
            /// If <c>true</c>, this instance owns the native object and will delete it when disposed.
            /// If <c>false</c>, the caller retains ownership.
            /// </param>
            public unsafe Iterator(NativePntSequence.Iterator* nativeInstance, bool isOwner) : base(nativeInstance, isOwner) { }

            /// <summary>
            /// Gets the pointer to the native OCCT instance.
            /// <para>
            /// This member is for internal use only. Do not use it in your code.
            /// </para>
            /// </summary>
            public unsafe NativePntSequence.Iterator* NativeInstance => _NativeInstance;

            /// <summary>
            /// Returns <c>true</c> if there is a current item in the sequence.
            /// <para>
            /// (Inherited from <c>NCollection_BaseSequence_Iterator</c>)
            /// </para>
            /// </summary>
            [return: MarshalAs(UnmanagedType.U1)]
            public unsafe bool More()
            {
                // More is true while the native iterator's first int is non-zero.
                var _ret = (*(int*)_NativeInstance != 0 ? 1 : 0) != 0;
                GC.KeepAlive(this);
                return (byte)(_ret ? 1 : 0) != 0;
            }

            /// <summary>
            /// Compares two iterators for equality.
            /// <para>
            /// (Inherited from <c>NCollection_BaseSequence_Iterator</c>)
            /// </para>
            /// </summary>
            [return: MarshalAs(UnmanagedType.U1)]
            public unsafe bool IsEqual(TColgp_SequenceOfPnt.Iterator theOther)
            {
                // Compares that same first field rather than pointers, so two separate iterators
                // at one position are equal. A null theOther throws.
                var _ret = *(int*)_NativeInstance == *(int*)theOther._NativeInstance;
                GC.KeepAlive(this);
                return (byte)(_ret ? 1 : 0) != 0;
            }

            /// <inheritdoc />
            [return: MarshalAs(UnmanagedType.U1)]
            public sealed override unsafe bool Equals(object obj)
            {
                if (object.ReferenceEquals(this, obj))
                    return true;
                if (object.ReferenceEquals(null, obj))
                {
                    GC.KeepAlive(this);
                    return false;
                }
                var _type1 = this.GetType();
                var _type2 = obj.GetType();
                // Iterator is sealed, so only another Iterator gets past this check.
                if (!_type1.Equals(_type2) && !_type2.IsSubclassOf(_type1))
                {
                    GC.KeepAlive(this);
                    return false;
                }

                var _other = (Iterator)obj;
                // Replaces the base class's pointer comparison with the field comparison used by
                // IsEqual.
                var _ret = *(int*)_NativeInstance == *(int*)_other._NativeInstance;
                GC.KeepAlive(this);
                return (byte)(_ret ? 1 : 0) != 0;
            }

            /// <inheritdoc />
            public sealed override unsafe int GetHashCode()
            {
                // Follows the field that Equals compares; 0 after release.
                var _ret = _NativeInstance == null ? 0 : *(int*)_NativeInstance;
                GC.KeepAlive(this);
                return _ret;
            }
        }
    }


    /// <inheritdoc />
    public abstract partial class Point2dSequenceBase : IDisposable
    {
        /// <summary>
        /// Same lifecycle as PointSequenceBase: null once released, or before a subclass sets it.
        /// </summary>
        protected unsafe NativePnt2dSequence* _NativeInstance;

        protected bool _DeleteOnFinalize = true;

        /// <summary>
        /// deleteOnFinalize fixes ownership. The one-argument TColgp_SequenceOfPnt2d constructor
        /// passes false.
        /// </summary>
        public unsafe Point2dSequenceBase(NativePnt2dSequence* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        ~Point2dSequenceBase()
        {
            Dispose(false);
        }

        /// <summary>
        /// disposing is ignored; both paths release alike.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            ReleaseNativeInstance();
        }

        private unsafe void ReleaseNativeInstance()
        {
            // A repeated release finds a null pointer and does nothing.
            if (this != null && _NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                    DeleteInstance();
                // Cleared whether or not the native object was deleted.
                _NativeInstance = (NativePnt2dSequence*)0;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            return (object)this == null || _NativeInstance == null;
        }

        /// <inheritdoc />
        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            // Null and unrelated types compare unequal; otherwise equal means the same native
            // pointer.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((Point2dSequenceBase)obj)._NativeInstance;
            }

            return false;
        }

        public override unsafe int GetHashCode()
        {
            return (int)_NativeInstance;
        }

        /// <summary>
        /// Releases all resources used by this <see cref="Point2dSequenceBase" />.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Point2dSequenceBase" /> class for subclass.
        /// </summary>
        /// <param name="init">Unused.</param>
        public unsafe Point2dSequenceBase(Point2dSequenceBase.InitMode init)
        {
            _NativeInstance = (NativePnt2dSequence*)0;
            _DeleteOnFinalize = true;
        }

        public enum InitMode { Uninitialized }
    }

    /// <inheritdoc />
    public sealed class TColgp_SequenceOfPnt2d :
        Point2dSequenceBase,
        IPnt2dList
    {
        /// <summary>
        /// Items are stored by value in the node; the point is copied out.
        /// </summary>
        public unsafe Pnt2d Value(int theIndex)
        {
            byte* __item = Module1.NCollection_Sequence_Value(_NativeInstance, theIndex);
            Pnt2d __ret = __item == null ? default : *(Pnt2d*)__item;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Initializes a managed wrapper for a native <c>TColgp_SequenceOfPnt2d</c> instance.
        /// <para>
        /// This constructor is for internal use only. Do not use it in your code.
        /// </para>
        /// </summary>
        /// <param name="nativeInstance">
        /// A pointer to the native <c>TColgp_SequenceOfPnt2d</c> instance to wrap.
        /// </param>
        public unsafe TColgp_SequenceOfPnt2d(NativePnt2dSequence* nativeInstance) : base(nativeInstance, false) { }

        /// <summary>
        /// Initializes a managed wrapper for a native <c>TColgp_SequenceOfPnt2d</c> instance.
        /// </summary>
        /// <param name="nativeInstance">
        /// A pointer to the native <c>TColgp_SequenceOfPnt2d</c> instance to wrap.
        /// </param>
        /// <param name="isOwner">
        /// If <c>true</c>, this instance owns the native object and will delete it when disposed.
        /// If <c>false</c>, the caller retains ownership.
        /// </param>
        public unsafe TColgp_SequenceOfPnt2d(NativePnt2dSequence* nativeInstance, bool isOwner) : base(nativeInstance, isOwner) { }

        /// <summary>
        /// Gets the pointer to the native OCCT instance.
        /// <para>
        /// This member is for internal use only. Do not use it in your code.
        /// </para>
        /// </summary>
        public unsafe NativePnt2dSequence* NativeInstance => _NativeInstance;

        /// <summary>
        /// Returns the size of the sequence.
        /// <para>
        /// (Inherited from <c>NCollection_BaseSequence</c>)
        /// </para>
        /// </summary>
        public unsafe int Size()
        {
            // Same count field at byte 24 as the other sequence wrappers.
            var _ret = *(int*)((byte*)_NativeInstance + 24);
            GC.KeepAlive(this);
            return _ret;
        }

        /// <summary>
        /// Returns the size of the sequence.
        /// <para>
        /// (Inherited from <c>NCollection_BaseSequence</c>)
        /// </para>
        /// </summary>
        public unsafe int Length()
        {
            var _ret = *(int*)((byte*)_NativeInstance + 24);
            GC.KeepAlive(this);
            return _ret;
        }

        /// <summary>
        /// Returns the lower boundary of the sequence.
        /// <para>
        /// (Inherited from <c>NCollection_BaseSequence</c>)
        /// </para>
        /// </summary>
        public int Lower()
        {
            // Lower is always 1, so Upper equals the count; for 2 points the range is 1..2.
            var _ret = 1;
            GC.KeepAlive(this);
            return _ret;
        }

        /// <summary>
        /// Returns the upper boundary of the sequence.
        /// <para>
        /// (Inherited from <c>NCollection_BaseSequence</c>)
        /// </para>
        /// </summary>
        public unsafe int Upper()
        {
            var _ret = *(int*)((byte*)_NativeInstance + 24);
            GC.KeepAlive(this);
            return _ret;
        }

        /// <summary>
        /// Returns <c>true</c> if the sequence is empty.
        /// <para>
        /// (Inherited from <c>NCollection_BaseSequence</c>)
        /// </para>
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsEmpty()
        {
            var _ret = *(int*)((byte*)_NativeInstance + 24) == 0;
            GC.KeepAlive(this);
            return (byte)(_ret ? 1 : 0) != 0;
        }

        /// <summary>
        /// Reverts this sequence by swapping top and bottom items.
        /// <para>
        /// (Inherited from <c>NCollection_BaseSequence</c>)
        /// </para>
        /// </summary>
        public unsafe void Reverse()
        {
            Module1.aivi((NCollection_BaseSequence*)_NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Exchanges two items in the sequence.
        /// <para>
        /// (Inherited from <c>NCollection_BaseSequence</c>)
        /// </para>
        /// </summary>
        public unsafe void Exchange(int I, int J)
        {
            Module1.aivj((NCollection_BaseSequence*)_NativeInstance, I, J);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Splits the sequence in two at the given index.
        /// <para>
        /// (Inherited from <c>NCollection_BaseSequence</c>)
        /// </para>
        /// </summary>
        public unsafe void Split(int theIndex, TColgp_SequenceOfPnt2d theSeq)
        {
            var theSeq2 = theSeq._NativeInstance;
            var _NativeInstance2 = _NativeInstance;
            // Module1.sgn runs first with theSeq's native object and the address 4 bytes into this
            // one, and the split follows. A null theSeq throws before either call.
            Module1.sgn(theSeq2, (opencascade.NativeSequenceHeader*)((byte*)_NativeInstance2 + 4));
            Module1.aivn((NCollection_BaseSequence*)_NativeInstance2, theIndex, (NCollection_BaseSequence*)theSeq2);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        public unsafe System.Collections.Generic.IEnumerator<Pnt2d> GetEnumerator()
        {
            // The count is read once: 6 points give Pnt2dEnumerator(this, 1, 6).
            var _ret2 = *(int*)((byte*)_NativeInstance + 24);
            GC.KeepAlive(this);
            GC.KeepAlive(this);
            return new Pnt2dEnumerator(this, 1, _ret2);
        }

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        public unsafe System.Collections.IEnumerator GetEnumerator2()
        {
            var _ret2 = *(int*)((byte*)_NativeInstance + 24);
            GC.KeepAlive(this);
            GC.KeepAlive(this);
            return new Pnt2dEnumerator(this, 1, _ret2);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator2();
        }


        /// <inheritdoc />
        public sealed class Iterator : Point2dSequenceIteratorBase
        {
            /// <summary>
            /// Initializes a managed wrapper for a native <c>TColgp_SequenceOfPnt2d_Iterator</c> instance.
            /// <para>
            /// This constructor is for internal use only. Do not use it in your code.
            /// </para>
            /// </summary>
            /// <param name="nativeInstance">
            /// A pointer to the native <c>TColgp_SequenceOfPnt2d_Iterator</c> instance to wrap.
            /// </param>
            public unsafe Iterator(NativePnt2dSequence.Iterator* nativeInstance) : base(nativeInstance, false) { }

            /// <summary>
            /// Initializes a managed wrapper for a native <c>TColgp_SequenceOfPnt2d_Iterator</c> instance.
            /// </summary>
            /// <param name="nativeInstance">
            /// A pointer to the native <c>TColgp_SequenceOfPnt2d_Iterator</c> instance to wrap.
            /// </param>
            /// <param name="isOwner">
            /// If <c>true</c>, this instance owns the native object and will delete it when disposed.
            /// If <c>false</c>, the caller retains ownership.
            /// </param>
            public unsafe Iterator(NativePnt2dSequence.Iterator* nativeInstance, bool isOwner) : base(nativeInstance, isOwner) { }

            /// <summary>
            /// Gets the pointer to the native OCCT instance.
            /// <para>
            /// This member is for internal use only. Do not use it in your code.
            /// </para>
            /// </summary>
            public unsafe NativePnt2dSequence.Iterator* NativeInstance => _NativeInstance;

            /// <summary>
            /// Returns <c>true</c> if there is a current item in the sequence.
            /// <para>
            /// (Inherited from <c>NCollection_BaseSequence_Iterator</c>)
            /// </para>
            /// </summary>
            [return: MarshalAs(UnmanagedType.U1)]
            public unsafe bool More()
            {
                // A non-zero first int in the native iterator means an item is current.
                var _ret = (*(int*)_NativeInstance != 0 ? 1 : 0) != 0;
                GC.KeepAlive(this);
                return (byte)(_ret ? 1 : 0) != 0;
            }

            /// <summary>
            /// Compares two iterators for equality.
            /// <para>
            /// (Inherited from <c>NCollection_BaseSequence_Iterator</c>)
            /// </para>
            /// </summary>
            [return: MarshalAs(UnmanagedType.U1)]
            public unsafe bool IsEqual(TColgp_SequenceOfPnt2d.Iterator theOther)
            {
                // Compares position through the first field, not pointer identity. A null theOther
                // throws.
                var _ret = *(int*)_NativeInstance == *(int*)theOther._NativeInstance;
                GC.KeepAlive(this);
                return (byte)(_ret ? 1 : 0) != 0;
            }

            /// <inheritdoc />
            [return: MarshalAs(UnmanagedType.U1)]
            public sealed override unsafe bool Equals(object obj)
            {
                if (object.ReferenceEquals(this, obj))
                    return true;
                if (object.ReferenceEquals(null, obj))
                {
                    GC.KeepAlive(this);
                    return false;
                }
                var _type1 = this.GetType();
                var _type2 = obj.GetType();
                if (!_type1.Equals(_type2) && !_type2.IsSubclassOf(_type1))
                {
                    GC.KeepAlive(this);
                    return false;
                }

                var _other = (Iterator)obj;
                // Same field comparison as IsEqual; it overrides the pointer equality of
                // Point2dSequenceIteratorBase.
                var _ret = *(int*)_NativeInstance == *(int*)_other._NativeInstance;
                GC.KeepAlive(this);
                return (byte)(_ret ? 1 : 0) != 0;
            }

            /// <inheritdoc />
            public sealed override unsafe int GetHashCode()
            {
                // Follows the field that Equals compares; 0 after release.
                var _ret = _NativeInstance == null ? 0 : *(int*)_NativeInstance;
                GC.KeepAlive(this);
                return _ret;
            }
        }
    }

    /// <summary>
    /// Iterator base for TColgp_SequenceOfPnt2d. Its release rules match PointSequenceIteratorBase.
    /// </summary>
    public abstract class Point2dSequenceIteratorBase : IDisposable
    {
        protected unsafe NativePnt2dSequence.Iterator* _NativeInstance;

        protected bool _DeleteOnFinalize = true;

        protected virtual unsafe void DeleteInstance()
        {
            // Local copy so the check and the delete use one pointer.
            var _inst = _NativeInstance;
            if (_inst != null)
            {
                Module1.delete(_inst, (uint)8);
                // Cleared at once so the iterator cannot be deleted twice.
                _NativeInstance = (NativePnt2dSequence.Iterator*)0;
            }
        }

        public unsafe Point2dSequenceIteratorBase(NativePnt2dSequence.Iterator* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        ~Point2dSequenceIteratorBase()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            ReleaseNativeInstance();
        }

        private unsafe void ReleaseNativeInstance()
        {
            // Once the pointer is cleared, further release calls do nothing.
            if (this != null && _NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                    DeleteInstance();
                _NativeInstance = (NativePnt2dSequence.Iterator*)0;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            return (object)this == null || _NativeInstance == null;
        }

        /// <inheritdoc />
        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((Point2dSequenceIteratorBase)obj)._NativeInstance;
            }

            return false;
        }

        public override unsafe int GetHashCode()
        {
            return (int)_NativeInstance;
        }

        /// <summary>
        /// Releases all resources used by this <see cref="Point2dSequenceIteratorBase" />.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Point2dSequenceIteratorBase" /> class for subclass.
        /// </summary>
        /// <param name="init">Unused.</param>
        public unsafe Point2dSequenceIteratorBase(Point2dSequenceIteratorBase.InitMode init)
        {
            // No iterator yet; IsDisposed is true until a subclass assigns one.
            _NativeInstance = (NativePnt2dSequence.Iterator*)0;
            _DeleteOnFinalize = true;
        }

        public enum InitMode { Uninitialized }
    }

    /// <inheritdoc />
    public abstract partial class NativeSequenceBase13 : IDisposable
    {
        /// <summary>
        /// Null once released or before a subclass assigns it; IsDisposed reports this.
        /// </summary>
        protected unsafe NativeVecSequence* _NativeInstance;

        protected bool _DeleteOnFinalize = true;

        public unsafe NativeSequenceBase13(NativeVecSequence* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        ~NativeSequenceBase13()
        {
            Dispose(false);
        }

        /// <summary>
        /// disposing is ignored; the finalizer and Dispose release alike.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            ReleaseNativeInstance();
        }

        private unsafe void ReleaseNativeInstance()
        {
            // The null check makes a second release a no-op.
            if (this != null && _NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                    DeleteInstance();
                _NativeInstance = (NativeVecSequence*)0;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            return (object)this == null || _NativeInstance == null;
        }

        /// <inheritdoc />
        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeSequenceBase13)obj)._NativeInstance;
            }

            return false;
        }

        public override unsafe int GetHashCode()
        {
            // The hash follows the pointer, matching Equals; it is 0 after release.
            return (int)_NativeInstance;
        }

        /// <summary>
        /// Releases all resources used by this <see cref="NativeSequenceBase13" />.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NativeSequenceBase13" /> class for subclass.
        /// </summary>
        /// <param name="init">Unused.</param>
        public unsafe NativeSequenceBase13(NativeSequenceBase13.InitMode init)
        {
            _NativeInstance = (NativeVecSequence*)0;
            // Owner by default, so a pointer assigned later is deleted on release unless the flag
            // is changed.
            _DeleteOnFinalize = true;
        }

        public enum InitMode { Uninitialized }
    }

    /// <inheritdoc />
    public abstract class NativeSequenceIteratorBase9 : IDisposable
    {
        /// <summary>
        /// Same ownership and release rules as the other iterator bases, over a NativeVecSequence
        /// iterator.
        /// </summary>
        protected unsafe NativeVecSequence.Iterator* _NativeInstance;

        protected bool _DeleteOnFinalize = true;

        protected virtual unsafe void DeleteInstance()
        {
            var _inst = _NativeInstance;
            if (_inst != null)
            {
                Module1.delete(_inst, (uint)8);
                // Cleared at once so no later path deletes this iterator again.
                _NativeInstance = (NativeVecSequence.Iterator*)0;
            }
        }

        public unsafe NativeSequenceIteratorBase9(NativeVecSequence.Iterator* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        ~NativeSequenceIteratorBase9()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            ReleaseNativeInstance();
        }

        private unsafe void ReleaseNativeInstance()
        {
            // A release after a release does nothing.
            if (this != null && _NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                    DeleteInstance();
                _NativeInstance = (NativeVecSequence.Iterator*)0;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            return (object)this == null || _NativeInstance == null;
        }

        /// <inheritdoc />
        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeSequenceIteratorBase9)obj)._NativeInstance;
            }

            return false;
        }

        public override unsafe int GetHashCode()
        {
            return (int)_NativeInstance;
        }

        /// <summary>
        /// Releases all resources used by this <see cref="NativeSequenceIteratorBase9" />.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Suppressed after release so the finalizer does not run for this iterator.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NativeSequenceIteratorBase9" /> class for subclass.
        /// </summary>
        /// <param name="init">Unused.</param>
        public unsafe NativeSequenceIteratorBase9(NativeSequenceIteratorBase9.InitMode init)
        {
            _NativeInstance = (NativeVecSequence.Iterator*)0;
            _DeleteOnFinalize = true;
        }

        public enum InitMode { Uninitialized }
    }
}
