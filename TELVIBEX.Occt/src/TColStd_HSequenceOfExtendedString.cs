/*
 * Exposes a native sequence of extended strings to .NET. A wrapper holds a pointer to the native
 * object, reads the item count straight from native memory, and forwards edits such as append,
 * prepend, insert, reverse and split to Module1 routines. The reading methods (Value, ChangeValue,
 * ChangeFirst, ChangeLast and the iterator's ChangeValue) each build a new native string and
 * assign the stored item into it, so callers get copies. SetValue is the path that writes into the
 * sequence. Indexes run from Lower() to Upper(), and the nested Iterator works from the first 4
 * bytes of a native iterator.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Wrapper for the native TColStd_HSequenceOfExtendedString.
    /// </summary>
    public sealed unsafe class TColStd_HSequenceOfExtendedString : Standard_Transient, ITCollectionExtendedStringList
    {
        /// <summary>
        /// Same item as ChangeValue: a copy of the item at theIndex.
        /// </summary>
        public TCollection_ExtendedString Value(int theIndex)
        {
            // The returned string is a separate copy, so changing it leaves the sequence as it
            // was; use SetValue to change an item.
            return ChangeValue(theIndex);
        }

        /// <summary>
        /// The base keeps a pointer 28 bytes past the native object as its Standard_Transient part.
        /// NativeInstance subtracts the same 28, so a pointer p passed here is read back as p, and
        /// both places must keep this offset.
        /// </summary>
        public TColStd_HSequenceOfExtendedString(global::TColStd_HSequenceOfExtendedString* nativeInstance) : base((global::Standard_Transient*)((IntPtr)nativeInstance + 28))
        {
        }

        public new global::TColStd_HSequenceOfExtendedString* NativeInstance
        {
            get
            {
                // A null base pointer maps to null rather than to an address 28 bytes below zero.
                return ((global::TColStd_HSequenceOfExtendedString*)(base._NativeInstance != null ? ((IntPtr)base._NativeInstance - 28) : 0));
            }
        }

        public void Append(TColStd_SequenceOfExtendedString theSequence)
        {
            // theSequence's native sequence is read here, so theSequence must not be null.
            Module1.ExtStringSequence_Append((NativeExtStringSequence*)NativeInstance, theSequence.NativeInstance);
            // Keeps this wrapper reachable until the native call has returned; every native access
            // below ends the same way.
            GC.KeepAlive(this);
        }

        public void Append(TCollection_ExtendedString theItem)
        {
            Module1.ExtStringSequence_Append((NativeExtStringSequence*)NativeInstance, theItem.NativeInstance);
            GC.KeepAlive(this);
        }

        public int Size()
        {
            // The item count is the int stored 24 bytes into the native object. Size, Length,
            // Upper and IsEmpty all read this same field, so they always agree.
            var __ret = *(int*)((IntPtr)NativeInstance + 24);
            GC.KeepAlive(this);
            return __ret;
        }

        public int Length()
        {
            var __ret = *(int*)((IntPtr)NativeInstance + 24);
            GC.KeepAlive(this);
            return __ret;
        }

        public int Lower()
        {
            GC.KeepAlive(this);
            // Indexes start at 1 for every sequence, empty or not, so an empty sequence has Lower
            // 1 and Upper 0.
            return 1;
        }

        public int Upper()
        {
            var __ret = *(int*)((IntPtr)NativeInstance + 24);
            GC.KeepAlive(this);
            return __ret;
        }

        public bool IsEmpty()
        {
            bool __ret = *(int*)((IntPtr)NativeInstance + 24) == 0;
            GC.KeepAlive(this);
            return __ret;
        }

        public void Reverse()
        {
            // Reverse and Exchange call the native base-sequence routines on this object directly,
            // the same calls the other sequence wrappers make.
            Module1.BaseSequence_Reverse((NCollection_BaseSequence*)NativeInstance);
            GC.KeepAlive(this);
        }

        public void Exchange(int I, int J)
        {
            Module1.BaseSequence_Exchange((NCollection_BaseSequence*)NativeInstance, I, J);
            GC.KeepAlive(this);
        }

        public void Prepend(TCollection_ExtendedString theItem)
        {
            // theItem is read through its NativeInstance, so it must not be null; Append,
            // InsertBefore and SetValue have the same precondition.
            Module1.ExtStringSequence_Prepend((NativeExtStringSequence*)NativeInstance, theItem.NativeInstance);
            GC.KeepAlive(this);
        }

        public void InsertBefore(int theIndex, TCollection_ExtendedString theItem)
        {
            // The native InsertAfter gets theIndex - 1. For example, InsertBefore(3, x) becomes
            // InsertAfter(2, x), which places x at index 3.
            Module1.ExtStringSequence_InsertAfter((NativeExtStringSequence*)NativeInstance, theIndex - 1, theItem.NativeInstance);
            GC.KeepAlive(this);
        }

        public void InsertAfter(TColStd_HSequenceOfExtendedString.Iterator thePosition, TCollection_ExtendedString theItem)
        {
            // This overload passes thePosition's native iterator to the native insert, so
            // thePosition must not be null.
            Module1.ExtStringSequence_InsertAfter((NativeExtStringSequence*)NativeInstance, thePosition.NativeInstance, theItem.NativeInstance);
            GC.KeepAlive(this);
        }

        public void Split(int theIndex, TColStd_HSequenceOfExtendedString theSeq)
        {
            var __seq = (NativeExtStringSequence*)theSeq.NativeInstance;
            // The native clear runs on theSeq first, with a pointer 4 bytes into this sequence,
            // and only then the base split at theIndex with theSeq as target. theSeq must not be
            // null.
            Module1.ExtStringSequence_Clear(__seq, (opencascade.NativeSequenceHeader*)((IntPtr)NativeInstance + 4));
            Module1.BaseSequence_Split((NCollection_BaseSequence*)NativeInstance, theIndex, (NCollection_BaseSequence*)__seq);
            GC.KeepAlive(this);
        }

        public TCollection_ExtendedString ChangeFirst()
        {
            global::TCollection_ExtendedString* __ret = null;
            // An 8-byte native block is allocated and a default string is built in it. If
            // construction throws, the block is freed before the exception goes on, so it does not
            // leak.
            var __block = (global::TCollection_ExtendedString*)Module1.AllocateBlock(8u);
            if (__block != null)
            {
                try
                {
                    __ret = Module1.ExtendedString_Construct(__block);
                }
                catch
                {
                    Module1.FreeBlock(__block);
                    throw;
                }
            }
            // The first item is assigned into the new string, so the result is a copy and not a
            // view of the stored item.
            Module1.ExtendedString_Assign(__ret, Module1.ExtStringSequence_ChangeFirst((NativeExtStringSequence*)NativeInstance));
            GC.KeepAlive(this);
            TCollection_ExtendedString __result0;
            if (__ret == null) __result0 = null;
            else __result0 = new TCollection_ExtendedString(__ret);
            return __result0;
        }

        public TCollection_ExtendedString ChangeLast()
        {
            global::TCollection_ExtendedString* __ret = null;
            // This follows the same steps as ChangeFirst but reads the last item.
            var __block = (global::TCollection_ExtendedString*)Module1.AllocateBlock(8u);
            if (__block != null)
            {
                try
                {
                    __ret = Module1.ExtendedString_Construct(__block);
                }
                catch
                {
                    Module1.FreeBlock(__block);
                    throw;
                }
            }
            Module1.ExtendedString_Assign(__ret, Module1.ExtStringSequence_ChangeLast((NativeExtStringSequence*)NativeInstance));
            GC.KeepAlive(this);
            TCollection_ExtendedString __result0;
            if (__ret == null) __result0 = null;
            else __result0 = new TCollection_ExtendedString(__ret);
            return __result0;
        }

        public TCollection_ExtendedString ChangeValue(int theIndex)
        {
            global::TCollection_ExtendedString* __ret = null;
            var __block = (global::TCollection_ExtendedString*)Module1.AllocateBlock(8u);
            if (__block != null)
            {
                try
                {
                    __ret = Module1.ExtendedString_Construct(__block);
                }
                catch
                {
                    Module1.FreeBlock(__block);
                    throw;
                }
            }
            // The native ChangeValue yields the stored item at theIndex, which is copied into the
            // new string as in ChangeFirst. Value goes through this path.
            Module1.ExtendedString_Assign(__ret, Module1.ExtStringSequence_ChangeValue((NativeExtStringSequence*)NativeInstance, theIndex));
            GC.KeepAlive(this);
            TCollection_ExtendedString __result0;
            if (__ret == null) __result0 = null;
            else __result0 = new TCollection_ExtendedString(__ret);
            return __result0;
        }

        public void SetValue(int theIndex, TCollection_ExtendedString theItem)
        {
            // Unlike ChangeValue, this assigns theItem straight into the slot returned by the
            // native ChangeValue, so the sequence itself changes.
            Module1.ExtendedString_Assign(Module1.ExtStringSequence_ChangeValue((NativeExtStringSequence*)NativeInstance, theIndex), theItem.NativeInstance);
            GC.KeepAlive(this);
        }

        public static new TColStd_HSequenceOfExtendedString CreateDowncasted(global::TColStd_HSequenceOfExtendedString* instance)
        {
            // This builds a plain wrapper with no type check, so instance must already point to
            // this native type.
            return new TColStd_HSequenceOfExtendedString(instance);
        }

        public IEnumerator<TCollection_ExtendedString> GetEnumerator()
        {
            // The range is fixed when the enumerator is made. With 3 items it covers 1 to 3; with
            // an empty sequence it covers 1 to 0.
            return new ExtendedStringEnumerator(this, Lower(), Upper());
        }

        public System.Collections.IEnumerator GetEnumerator2()
        {
            // Returns the same kind of enumerator for non-generic callers; the explicit
            // IEnumerable member below delegates here.
            return new ExtendedStringEnumerator(this, Lower(), Upper());
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator2();
        }

        /// <summary>
        /// Wrapper for the native sequence iterator.
        /// </summary>
        public sealed unsafe class Iterator : NativeExtStringIteratorBase
        {
            /// <summary>
            /// Passes false to the base, as the ref overload below does.
            /// </summary>
            public Iterator(NativeExtStringSequence.Iterator* nativeInstance) : base(nativeInstance, false)
            {
            }

            /// <summary>
            /// The struct's address is taken with Unsafe.AsPointer. The pointer holds only while
            /// that storage stays in place and in scope.
            /// </summary>
            public Iterator(ref NativeExtStringSequence.Iterator nativeInstance) : base((NativeExtStringSequence.Iterator*)Unsafe.AsPointer(ref nativeInstance), false)
            {
            }

            public new NativeExtStringSequence.Iterator* NativeInstance
            {
                get
                {
                    return ((NativeExtStringSequence.Iterator*)_NativeInstance);
                }
            }

            public bool More()
            {
                int __ret;
                // The first 4 bytes of the native iterator are its position. Zero means iteration
                // has ended.
                if (*(int*)_NativeInstance == 0) __ret = 0; else __ret = 1;
                GC.KeepAlive(this);
                return __ret != 0;
            }

            public TCollection_ExtendedString ChangeValue()
            {
                global::TCollection_ExtendedString* __ret = null;
                var __block = (global::TCollection_ExtendedString*)Module1.AllocateBlock(8u);
                if (__block != null)
                {
                    try
                    {
                        __ret = Module1.ExtendedString_Construct(__block);
                    }
                    catch
                    {
                        Module1.FreeBlock(__block);
                        throw;
                    }
                }
                // The current item lies 8 bytes past the position value. It is copied into a new
                // string that is built, and freed on failure, as in ChangeFirst.
                Module1.ExtendedString_Assign(__ret, (global::TCollection_ExtendedString*)(*(int*)_NativeInstance + 8));
                GC.KeepAlive(this);
                TCollection_ExtendedString __result0;
                if (__ret == null) __result0 = null;
                else __result0 = new TCollection_ExtendedString(__ret);
                return __result0;
            }

            public sealed override bool Equals(object obj)
            {
                if (ReferenceEquals(this, obj))
                    return true;
                if (ReferenceEquals(null, obj))
                    {
                        GC.KeepAlive(this);

                        return false;
                    }
                // obj must be of this type or a subclass. Two iterators are then equal when the
                // first 4 bytes of their native iterators match, so both are at the same position.
                if ((!(GetType().Equals(obj.GetType())) && !(obj.GetType().IsSubclassOf(GetType()))))
                    {
                        GC.KeepAlive(this);

                        return false;
                    }
                var __slot = ((Iterator)obj);
                bool __ret = *(int*)_NativeInstance == *(int*)__slot._NativeInstance;
                GC.KeepAlive(this);
                return __ret;
            }

            public bool IsEqual(TColStd_HSequenceOfExtendedString.Iterator theOther)
            {
                // This is the same position test as Equals but without the type or null checks, so
                // theOther must not be null.
                bool __ret = *(int*)_NativeInstance == *(int*)theOther._NativeInstance;
                GC.KeepAlive(this);
                return __ret;
            }
        }
    }
}
