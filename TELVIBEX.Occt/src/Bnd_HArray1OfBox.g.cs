using System;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed partial class Bnd_HArray1OfBox : Standard_Transient, IBndBoxList
    {
        /// <summary>
        /// The item at theIndex, read through the native collection.
        /// </summary>
        public unsafe Bnd_Box Value(int theIndex)
        {
            var __item = Module1.Bnd_HArray1OfBox_Value(_NativeInstance, theIndex);
            GC.KeepAlive(this);
            return __item == null ? null : new Bnd_Box(__item);
        }

        /// <summary>
        /// Tries to cast a pointer of an unmanaged object to its managed representation.
        /// </summary>
        internal unsafe Bnd_HArray1OfBox (global::Bnd_HArray1OfBox* nativeInstance) : base ((global::Standard_Transient*)((byte*)nativeInstance + 20))
        {
        }

        /// <summary>
        /// Gives a pointer to an underlaying unmanaged object.
        /// </summary>
        internal new unsafe global::Bnd_HArray1OfBox* NativeInstance
        {
            get
            {
                return _NativeInstance == null ? (global::Bnd_HArray1OfBox*)0 : (global::Bnd_HArray1OfBox*)((byte*)_NativeInstance - 20);
            }
        }

        /// <summary>
        /// returns the number of elements of an array.
        /// </summary>
        public unsafe int Size ()
        {
            var __native = (_NativeInstance == null ? (global::Bnd_HArray1OfBox*)0 : (global::Bnd_HArray1OfBox*)((byte*)_NativeInstance - 20));
            var __result0 = __native->Length;
            GC.KeepAlive (this);
            return __result0;
        }

        /// <summary>
        /// returns the number of elements of an array.
        /// </summary>
        public unsafe int Length ()
        {
            var __native = (_NativeInstance == null ? (global::Bnd_HArray1OfBox*)0 : (global::Bnd_HArray1OfBox*)((byte*)_NativeInstance - 20));
            var __result0 = __native->Length;
            GC.KeepAlive (this);
            return __result0;
        }

        /// <summary>
        /// Queries on array size.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsEmpty ()
        {
            var __native = (_NativeInstance == null ? (global::Bnd_HArray1OfBox*)0 : (global::Bnd_HArray1OfBox*)((byte*)_NativeInstance - 20));
            var __result0 = __native->Length == 0;
            GC.KeepAlive (this);
            return __result0;
        }

        /// <summary>
        /// returns the index of the lower bound of the array.
        /// </summary>
        public unsafe int Lower ()
        {
            var __native = (_NativeInstance == null ? (global::Bnd_HArray1OfBox*)0 : (global::Bnd_HArray1OfBox*)((byte*)_NativeInstance - 20));
            var __result0 = __native->Lower;
            GC.KeepAlive (this);
            return __result0;
        }

        /// <summary>
        /// returns the index of the upper bound of the array.
        /// </summary>
        public unsafe int Upper ()
        {
            var __native = (_NativeInstance == null ? (global::Bnd_HArray1OfBox*)0 : (global::Bnd_HArray1OfBox*)((byte*)_NativeInstance - 20));
            var __result0 = __native->Lower + __native->Length - 1;
            GC.KeepAlive (this);
            return __result0;
        }

        /// <summary>
        /// Changes the value of the item of index <p>Index</p> to the value <p>Value</p>.
        /// Warnings : it is forbidden to use this function to modify values in an Array1 in use by another object.
        /// For example, if <p>A</p> is a Handle(Array1), A->ChangeValue(i) cannot be used.
        /// Raises an exception if <p>Index</p> is not in the bounds ofthe array.
        /// </summary>
        public unsafe void SetValue (int theIndex, Bnd_Box theItem)
        {
            var __native0 = (_NativeInstance == null ? (global::Bnd_HArray1OfBox*)0 : (global::Bnd_HArray1OfBox*)((byte*)_NativeInstance - 20));
            global::Module1.SetValue ((NativeBoxArrayData*)__native0, theIndex, theItem.NativeInstance);
            GC.KeepAlive (this);
        }

        /// <summary>
        /// changes the index of the lower bound of the array.
        /// </summary>
        public unsafe void UpdateLowerBound (int theLower)
        {
            var __native = (_NativeInstance == null ? (global::Bnd_HArray1OfBox*)0 : (global::Bnd_HArray1OfBox*)((byte*)_NativeInstance - 20));
            __native->Lower = theLower;
            GC.KeepAlive (this);
        }

        /// <summary>
        /// changes the index of the upper bound of the array.
        /// </summary>
        public unsafe void UpdateUpperBound (int theUpper)
        {
            var __native = (_NativeInstance == null ? (global::Bnd_HArray1OfBox*)0 : (global::Bnd_HArray1OfBox*)((byte*)_NativeInstance - 20));
            __native->Lower = theUpper - __native->Length + 1;
            GC.KeepAlive (this);
        }

        /// <summary>
        /// Resizes array. Lower and Upper bounds can be changed as you want,
        /// but the number of elements should be the same.
        /// If does not, an exception will be thrown.
        /// theToCopyData true, if you want all your data to be copied to the new
        /// bounds.
        /// </summary>
        public unsafe void Resize (int theLower, int theUpper, [MarshalAs(UnmanagedType.U1)] bool theToCopyData)
        {
            var __native0 = (_NativeInstance == null ? (global::Bnd_HArray1OfBox*)0 : (global::Bnd_HArray1OfBox*)((byte*)_NativeInstance - 20));
            global::Module1.Resize ((NativeBoxArrayData*)__native0, theLower, theUpper, theToCopyData);
            GC.KeepAlive (this);
        }

        /// <summary>
        /// Memory allocation
        /// </summary>
        [return: MarshalAs (UnmanagedType.U1)]
        public unsafe new bool IsDeletable ()
        {
            var __result0 = (_NativeInstance == null ? (global::Bnd_HArray1OfBox*)0 : (global::Bnd_HArray1OfBox*)((byte*)_NativeInstance - 20))->DeleteFlag != 0;
            GC.KeepAlive (this);
            return __result0;
        }
        internal static unsafe Bnd_HArray1OfBox CreateDowncasted (global::Bnd_HArray1OfBox* instance)
        {
            return new Bnd_HArray1OfBox (instance);
        }

        /// <summary>
        /// Gets an enumerator for a given array. Intended for internal use only (ForEach loop). Could not be used for implementing IEnumerable.
        /// </summary>
        public IEnumerator<Bnd_Box> GetEnumerator ()
        {
            return new BndBoxEnumerator (this, Lower (), Upper ());
        }

        /// <summary>
        /// Gets an enumerator for a given array. Intended to implement IEnumerable.
        /// </summary>
        public IEnumerator GetEnumerator2 ()
        {
            return new BndBoxEnumerator (this, Lower (), Upper ());
        }
        IEnumerator IEnumerable.GetEnumerator ()
        {
            return this.GetEnumerator2 ();
        }
    }
}
