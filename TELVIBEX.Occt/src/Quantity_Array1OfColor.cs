using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
namespace TELVIBEX.Occt
{
    public abstract unsafe partial class NativeCollectionBase3 : IDisposable
    {
        /// <summary>
        /// Null once the wrapper is disposed. Every accessor dereferences it without a check.
        /// </summary>
        protected unsafe ArrayBlock* _NativeInstance;

        /// <summary>
        /// True only when this wrapper owns the native block and must free it; false for wrappers
        /// over borrowed memory.
        /// </summary>
        protected bool _DeleteOnFinalize;

        public NativeCollectionBase3(ArrayBlock* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        ~NativeCollectionBase3()
        {
            // The finalizer passes false, but DisposeInternal ignores the flag, so finalization
            // and Dispose release the block the same way.
            Dispose(false);
        }

        public bool IsDisposed()
        {
            return this == null || _NativeInstance == (void*)IntPtr.Zero;
        }

        public override bool Equals(Object obj)
        {
            // Equality means the same native address, not equal contents. Two wrappers over one
            // block are equal, while separate arrays holding the same colors are not. A null obj
            // fails the type test and gives false.
            if (GetType().IsInstanceOfType(obj))
                return _NativeInstance == ((NativeCollectionBase3)obj)._NativeInstance;
            return false;
        }

        public override int GetHashCode()
        {
            // Truncates the address to 32 bits. Equal addresses still give equal hashes, which is
            // all Equals requires; an address of 0x100000010 hashes to 16.
            return (int)(long)_NativeInstance;
        }

        protected virtual void Dispose(bool disposing)
        {
            DisposeInternal();
        }

        void DisposeInternal()
        {
            // Clearing the pointer below makes a second Dispose, or a later finalizer run, do
            // nothing.
            if (this != null && _NativeInstance != (void*)IntPtr.Zero)
            {
                // Borrowing wrappers only drop the pointer, and the memory stays with its owner.
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // After an explicit Dispose the finalizer has nothing left to do.
            GC.SuppressFinalize(this);
        }

        public enum InitMode
        {
            Uninitialized = 0
        }

        public NativeCollectionBase3(InitMode init)
        {
            // There is no native block yet, but the wrapper is marked as owner so a block attached
            // later is freed on dispose.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
    }

    public abstract unsafe partial class NativeObjectBase13 : IDisposable
    {
        protected unsafe NativeColorArrayIterator* _NativeInstance;

        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Same ownership rules as NativeCollectionBase3, for a color array iterator pointer.
        /// </summary>
        public NativeObjectBase13(NativeColorArrayIterator* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        ~NativeObjectBase13()
        {
            Dispose(false);
        }

        public bool IsDisposed()
        {
            return this == null || _NativeInstance == (void*)IntPtr.Zero;
        }

        public override bool Equals(Object obj)
        {
            if (GetType().IsInstanceOfType(obj))
                return _NativeInstance == ((NativeObjectBase13)obj)._NativeInstance;
            return false;
        }

        public override int GetHashCode()
        {
            return (int)(long)_NativeInstance;
        }

        protected virtual void Dispose(bool disposing)
        {
            DisposeInternal();
        }

        void DisposeInternal()
        {
            if (this != null && _NativeInstance != (void*)IntPtr.Zero)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected enum InitMode
        {
            Uninitialized = 0
        }
    }

    /// <summary>
    /// this Array1 is used to hold Colors from the Quantity Package.
    /// </summary>
    public sealed unsafe partial class Quantity_Array1OfColor : NativeCollectionBase3, IQuantityColorList
    {
        /// <summary>
        /// Borrowing constructor. The pointer refers to the caller's storage, which is never freed
        /// here and must stay at the same address for the wrapper's lifetime.
        /// </summary>
        public Quantity_Array1OfColor(ref ArrayBlock nativeInstance) : base((ArrayBlock*)System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), false)
        {
        }

        /// <summary>
        /// Owning constructor. The block is freed when this wrapper is disposed or finalized.
        /// </summary>
        public Quantity_Array1OfColor(ArrayBlock* nativeInstance) : base(nativeInstance, true)
        {
        }

        public ArrayBlock* NativeInstance
        {
            get { return (ArrayBlock*)_NativeInstance; }
        }

        /// <summary>
        /// Returns the number of items in this array
        /// </summary>
        public int Size()
        {
            // The native block keeps the lower bound at offset 4, the item count at offset 8 and
            // the deletable flag at offset 16.
            var ret = *(int*)((byte*)_NativeInstance + 8);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Returns the number of items in this array.
        /// </summary>
        public int Length()
        {
            var ret = *(int*)((byte*)_NativeInstance + 8);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Returns TRUE if Length() == 0;
        /// </summary>
        public bool IsEmpty()
        {
            var ret = *(int*)((byte*)_NativeInstance + 8) == 0;
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Returns the index value of the first item in this array. This is a constant. Example -
        /// Assume that we have declared Index, LowValue and UpValue as integer variables and our
        /// array is defined using NCollection_Array1<TheMapArray,Standard_Integer> A;
        ///
        /// Standard_Integer Index = A.Lower(); A.UpdateLowerBound(Index+1); Standard_Integer
        /// LowValue = A.Lower(); Standard_Integer UpValue = A.Upper();
        /// </summary>
        public int Lower()
        {
            var ret = *(int*)((byte*)_NativeInstance + 4);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Returns the index value of the last item in this array. This is a constant because each
        /// array can hold a only a fixed number of items. Example - Assume that we have declared
        /// Index, LowValue and UpValue as integer variables and our array is defined using
        /// NCollection_Array1<TheMapArray,Standard_Integer> A; Standard_Integer
        /// Index = A.Lower(); A.UpdateLowerBound(Index+1); Standard_Integer LowValue = A.Lower();
        /// Standard_Integer UpValue = A.Upper();
        /// </summary>
        public int Upper()
        {
            // Upper is derived from the lower bound and the count: lower 1 with 10 items gives 10,
            // and an empty array with lower 1 gives 0, below Lower.
            var ret = *(int*)((byte*)_NativeInstance + 4) + *(int*)((byte*)_NativeInstance + 8) - 1;
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Defines (or redefines) an item in this array, where theItem defines the object to be
        /// stored and theIndex defines the index value of the stored item. Example - This example
        /// shows how an Array1 container can be used to hold points. NCollection_Array1<
        /// TheMapArray,gp_Pnt1d> aPointsArray ( 1, 300 ); gp_Pnt1d aPoint ( 2.0 ); for (
        /// Standard_Integer I = 1; I <= 300; I++ ) aPointsArray.SetValue ( 1, aPoint );
        /// </summary>
        public void SetValue(int theIndex, TELVIBEX.Occt.Quantity_Color theItem)
        {
            Quantity_Array1OfColor_SetValue(NativeInstance, theIndex,theItem.NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Modifies the array to accept a new lower index bound. Every index value which had
        /// previously been defined for this array remains valid. Example - Assume that we have
        /// declared Index, LowValue and UpValue as integer variables and our array is defined using
        /// NCollection_Array1<TheMapArray,Standard_Integer> A; Standard_Integer Index =
        /// A.Lower(); A.UpdateLowerBound(Index+1); Standard_Integer LowValue = A.Lower();
        /// Standard_Integer UpValue = A.Upper();
        /// </summary>
        public void UpdateLowerBound(Int32 theLower)
        {
            *(int*)((byte*)_NativeInstance + 4) = theLower;
            // Only the lower bound changes and the count stays, so the whole range shifts: 1..10
            // becomes 0..9 after UpdateLowerBound(0).
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Modifies the array to accept a new upper index bound. Every index value which had
        /// previously been defined for this array remains valid.
        /// </summary>
        public void UpdateUpperBound(Int32 theUpper)
        {
            *(int*)((byte*)_NativeInstance + 4) = theUpper - *(int*)((byte*)_NativeInstance + 8) + 1;
            // Keeps the count and moves the lower bound so the range ends at theUpper: 10 items
            // with theUpper 20 gives lower 11 and the range 11..20.
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Modifies the array to accept new bounds. If theToCopyData == FALSE, every index value
        /// which had previously been defined in the specified range becomes invalid. Warning: This
        /// function generates new memory allocation if the new bounds define a bigger array than
        /// the current one. Example - Assume that we have declared Index, LowValue and UpValue as
        /// integer variables and our array is defined using
        /// NCollection_Array1<TheMapArray,Standard_Integer> A ( 1, 10 ); for ( Standard_Integer
        /// I = 1; I <= 10; I++ ) A.SetValue ( I, 2 * I ); A.Resize ( 3, 12, true ); // A(3) ... A(10)
        /// will keep old values
        /// </summary>
        public void Resize(Int32 theLower, Int32 theUpper, bool theToCopyData)
        {
            // Goes through the native call because resizing can reallocate the item storage.
            Quantity_Array1OfColor_Resize(NativeInstance, theLower, theUpper, theToCopyData);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns TRUE if a Move operation has been applied to the array from which an array is
        /// made. This operation is usually for local/temporary use of an array resulting from a
        /// Move operation used for the purpose of optimization.
        /// </summary>
        public bool IsDeletable()
        {
            var ret = *((byte*)_NativeInstance + 16) != 0;
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Returns an enumerator over the colors of this array.
        /// </summary>
        public IEnumerator<TELVIBEX.Occt.Quantity_Color> GetEnumerator()
        {
            // The bounds are passed by value, so the enumerator keeps the range as it is now.
            // Later bound changes or a resize do not adjust it.
            var lower = *(int*)((byte*)_NativeInstance + 4);
            GC.KeepAlive(this);
            return new ColorEnumerator(this, lower, Upper());
        }

        /// <summary>
        /// Returns an enumerator over the colors of this array.
        /// </summary>
        public IEnumerator GetEnumerator2()
        {
            var lower = *(int*)((byte*)_NativeInstance + 4);
            GC.KeepAlive(this);
            return new ColorEnumerator(this, lower, Upper());
        }

        /// <summary>
        /// Returns an enumerator over the colors of this array.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            // The non-generic interface delegates to GetEnumerator2, which captures the bounds the
            // same way.
            return GetEnumerator2();
        }
    }
}
