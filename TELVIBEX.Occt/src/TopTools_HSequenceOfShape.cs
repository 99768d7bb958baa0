/*
 * Exposes a native sequence of shapes whose header lies 28 bytes before the pointer the base class
 * keeps. The item count sits at offset 24 of that header, and indexes run from 1 to that count, so
 * Lower is fixed and Upper equals Size. Appending, inserting, reversing, exchanging, splitting and
 * setting are handed to NativeMethods with the header start. Value reads an item through Module1
 * and returns a copy. A nested Iterator wraps a native sequence position and compares positions by
 * their first 4 bytes.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

namespace TELVIBEX.Occt
{
    public sealed class TopTools_HSequenceOfShape : Standard_Transient, ITopoDSShapeList
    {
        /// <summary>
        /// Item theIndex (1-based), found by walking the sequence nodes from the first one. No
        /// range check is made.
        /// The item is copied into a new native block of its own, so the wrapper does not point into
        /// this collection.
        /// </summary>
        public unsafe TopoDS_Shape Value(int theIndex)
        {
            // NativeInstance hands Module1 the header start, not the shifted pointer.
            byte* __item = Module1.NCollection_Sequence_Value(NativeInstance, theIndex);
            var __copy = (global::TopoDS_Shape*)Module1.@new(12u);
            Buffer.MemoryCopy(__item, __copy, 12, 12);
            GC.KeepAlive(this);
            return new TopoDS_Shape(__copy);
        }

        /// <summary>
        /// Shifts the pointer forward by 28 so the base class holds the transient part;
        /// NativeInstance and every member subtract it again.
        /// </summary>
        public unsafe TopTools_HSequenceOfShape(global::TopTools_HSequenceOfShape* nativeInstance) : base((global::Standard_Transient*) (((IntPtr) nativeInstance) + 28))
        {
        }
        
        public unsafe global::TopTools_HSequenceOfShape* NativeInstance
        {
            get
            {
                var nativeThis = (global::Standard_Transient*) _NativeInstance;
                return(global::TopTools_HSequenceOfShape*)((void *) (((IntPtr) nativeThis) != IntPtr.Zero ? ((IntPtr) nativeThis) - 28 : IntPtr.Zero));
            }
        }
        
        public unsafe void Append(TopTools_SequenceOfShape theSequence)
        {
            var __nativeThis = (global::Standard_Transient*) _NativeInstance;
            var __arg0 = theSequence.NativeInstance;
            // Both Append overloads call AppendToSequence with the header start. This overload
            // passes a whole sequence; the other passes a single shape.
            NativeMethods.AppendToSequence((NativeShapeSequence*) (((IntPtr) __nativeThis) != IntPtr.Zero ? ((IntPtr) __nativeThis) - 28 : IntPtr.Zero), __arg0);
            GC.KeepAlive(this);
        }
        
        public unsafe void Append(TopoDS_Shape theItem)
        {
            var __nativeThis = (global::Standard_Transient*) _NativeInstance;
            var __arg0 = theItem.NativeInstance;
            NativeMethods.AppendToSequence((NativeShapeSequence*) (((IntPtr) __nativeThis) != IntPtr.Zero ? ((IntPtr) __nativeThis) - 28 : IntPtr.Zero), __arg0);
            GC.KeepAlive(this);
        }
        
        public unsafe int Size()
        {
            var __nativeThis = (global::Standard_Transient*) _NativeInstance;
            // The count at offset 24, which Length, Upper and IsEmpty also read.
            int __ret = *(int*)((((IntPtr) __nativeThis) != IntPtr.Zero ? ((IntPtr) __nativeThis) - 28 : IntPtr.Zero) + 24);
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe int Length()
        {
            var __nativeThis = (global::Standard_Transient*) _NativeInstance;
            int __ret = *(int*)((((IntPtr) __nativeThis) != IntPtr.Zero ? ((IntPtr) __nativeThis) - 28 : IntPtr.Zero) + 24);
            GC.KeepAlive(this);
            return __ret;
        }
        
        public int Lower()
        {
            // Indexes always start at 1, whatever the contents. An empty sequence has Lower 1 and
            // Upper 0.
            int __ret = 1;
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe int Upper()
        {
            var __nativeThis = (global::Standard_Transient*) _NativeInstance;
            // The last index equals the count, so 5 items give Upper 5.
            int __ret = *(int*)((((IntPtr) __nativeThis) != IntPtr.Zero ? ((IntPtr) __nativeThis) - 28 : IntPtr.Zero) + 24);
            GC.KeepAlive(this);
            return __ret;
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsEmpty()
        {
            var __nativeThis = (global::Standard_Transient*) _NativeInstance;
            byte __ret = (0 == *(int*)((((IntPtr) __nativeThis) != IntPtr.Zero ? ((IntPtr) __nativeThis) - 28 : IntPtr.Zero) + 24)) ? (byte) 1 : (byte) 0;
            GC.KeepAlive(this);
            return __ret != 0;
        }
        
        public unsafe void Reverse()
        {
            var __nativeThis = (global::Standard_Transient*) _NativeInstance;
            // Reverse and Exchange both work on the base-sequence part found at the header start.
            NativeMethods.ReverseSequence((global::NCollection_BaseSequence*) (((IntPtr) __nativeThis) != IntPtr.Zero ? ((IntPtr) __nativeThis) - 28 : IntPtr.Zero));
            GC.KeepAlive(this);
        }
        
        public unsafe void Exchange(int I, int J)
        {
            var __nativeThis = (global::Standard_Transient*) _NativeInstance;
            NativeMethods.ExchangeInSequence((global::NCollection_BaseSequence*) (((IntPtr) __nativeThis) != IntPtr.Zero ? ((IntPtr) __nativeThis) - 28 : IntPtr.Zero), I, J);
            GC.KeepAlive(this);
        }
        
        public unsafe void Prepend(TopoDS_Shape theItem)
        {
            var __nativeThis = (global::Standard_Transient*) _NativeInstance;
            var __arg0 = theItem.NativeInstance;
            NativeMethods.PrependToSequence((NativeShapeSequence*) (((IntPtr) __nativeThis) != IntPtr.Zero ? ((IntPtr) __nativeThis) - 28 : IntPtr.Zero), __arg0);
            GC.KeepAlive(this);
        }
        
        public unsafe void InsertBefore(int theIndex, TopoDS_Shape theItem)
        {
            var __nativeThis = (global::Standard_Transient*) _NativeInstance;
            var __arg1 = theItem.NativeInstance;
            // Inserting before theIndex is done as inserting after theIndex - 1. InsertBefore(3,
            // x) passes 2, and InsertBefore(1, x) passes 0.
            NativeMethods.InsertAfterInSequence((NativeShapeSequence*) (((IntPtr) __nativeThis) != IntPtr.Zero ? ((IntPtr) __nativeThis) - 28 : IntPtr.Zero), (int) (theIndex - 1), __arg1);
            GC.KeepAlive(this);
        }
        
        public unsafe void InsertAfter(TopTools_HSequenceOfShape.Iterator thePosition, TopoDS_Shape theItem)
        {
            var __nativeThis = (global::Standard_Transient*) _NativeInstance;
            var __arg0 = thePosition.NativeInstance;
            var __arg1 = theItem.NativeInstance;
            // Here the position comes from an iterator rather than an index, and the iterator's
            // native pointer is passed on.
            NativeMethods.InsertAfterInSequence((NativeShapeSequence*) (((IntPtr) __nativeThis) != IntPtr.Zero ? ((IntPtr) __nativeThis) - 28 : IntPtr.Zero), __arg0, __arg1);
            GC.KeepAlive(this);
        }
        
        public unsafe void Split(int theIndex, TopTools_HSequenceOfShape theSeq)
        {
            var __nativeThis = (global::Standard_Transient*) _NativeInstance;
            var __nativeThis1 = (global::Standard_Transient*) ((void *) (((IntPtr) __nativeThis) != IntPtr.Zero ? ((IntPtr) __nativeThis) - 28 : IntPtr.Zero));
            // theSeq's stored pointer is shifted back by 28, the same way as this object's.
            var __arg1 = (global::Standard_Transient*) theSeq._NativeInstance;
            var __seq = (global::TopTools_HSequenceOfShape*) (((IntPtr) __arg1) != IntPtr.Zero ? ((IntPtr) __arg1) - 28 : IntPtr.Zero);
            // ClearSequence runs on theSeq before SplitSequence, with the address 4 bytes into
            // this header as its second argument.
            NativeMethods.ClearSequence((NativeShapeSequence*) __seq, (NativeSequenceNode*) (((IntPtr) __nativeThis1) + 4));
            NativeMethods.SplitSequence((global::NCollection_BaseSequence*) __nativeThis1, theIndex, (global::NCollection_BaseSequence*) __seq);
            GC.KeepAlive(this);
        }
        
        public unsafe void SetValue(int theIndex, TopoDS_Shape theItem)
        {
            var __nativeThis = (global::Standard_Transient*) _NativeInstance;
            var __arg1 = theItem.NativeInstance;
            // ChangeSequenceValue locates slot theIndex, and AssignShape writes into that slot in
            // place.
            NativeMethods.AssignShape(NativeMethods.ChangeSequenceValue((NativeShapeSequence*) (((IntPtr) __nativeThis) != IntPtr.Zero ? ((IntPtr) __nativeThis) - 28 : IntPtr.Zero), theIndex), __arg1);
            GC.KeepAlive(this);
        }
        
        public static unsafe TopTools_HSequenceOfShape CreateDowncasted(global::TopTools_HSequenceOfShape* instance)
        {
            var ret = new TopTools_HSequenceOfShape(instance);
            return ret;
        }
        
        public global::System.Collections.Generic.IEnumerator<TopoDS_Shape> GetEnumerator()
        {
            // The bounds 1..count are taken now and passed as plain ints, so later edits do not
            // change this enumerator's range.
            return new ShapeEnumerator(this, Lower(), Upper());
        }
        
        public global::System.Collections.IEnumerator GetEnumerator2()
        {
            return new ShapeEnumerator(this, Lower(), Upper());
        }
        
        global::System.Collections.IEnumerator global::System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator2();
        }
        
        public sealed class Iterator : ShapeBaseMapIteratorHandle
        {
            /// <summary>
            /// Creates a non-owning wrapper: the native iterator is not freed on release.
            /// </summary>
            public unsafe Iterator(NativeShapeSequence.Iterator* nativeInstance) : base(nativeInstance, false)
            {
            }
            
            public unsafe Iterator(NativeShapeSequence.Iterator* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
            {
            }
            
            public unsafe NativeShapeSequence.Iterator* NativeInstance
            {
                get
                {
                    return (NativeShapeSequence.Iterator*) _NativeInstance;
                }
            }
            
            [return: MarshalAs(UnmanagedType.U1)]
            public unsafe bool More()
            {
                // Returns true while the int at the start of the native iterator is nonzero.
                var __ret = 0 != *(int*)_NativeInstance;
                GC.KeepAlive(this);
                return __ret;
            }
            
            [return: MarshalAs(UnmanagedType.U1)]
            public unsafe bool IsEqual(TopTools_HSequenceOfShape.Iterator theOther)
            {
                // Two iterators are equal when their first ints match. theOther is dereferenced,
                // so it must not be null.
                var __ret = *(int*)_NativeInstance == *(int*)theOther._NativeInstance;
                GC.KeepAlive(this);
                return __ret;
            }
            
            [return: MarshalAs(UnmanagedType.U1)]
            public sealed override unsafe bool Equals(object obj)
            {
                if (object.ReferenceEquals(this, obj)) return true;
                if (object.ReferenceEquals(null, obj))
                {
                    GC.KeepAlive(this);
                    return false;
                }
                System.Type thisType = GetType();
                System.Type otherType = obj.GetType();
                // Iterator is sealed, so only an object of exactly this type gets past this check.
                if (!thisType.Equals(otherType) && !otherType.IsSubclassOf(thisType))
                {
                    GC.KeepAlive(this);
                    return false;
                }
                var __other = (TopTools_HSequenceOfShape.Iterator) obj;
                // Uses the same comparison as IsEqual.
                var __ret = *(int*)_NativeInstance == *(int*)__other._NativeInstance;
                GC.KeepAlive(this);
                return __ret;
            }
        }
    }
}
