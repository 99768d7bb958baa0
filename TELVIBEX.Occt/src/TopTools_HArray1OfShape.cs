/*
 * Exposes a native one-dimensional array of shapes whose header lies 20 bytes before the pointer
 * the base class keeps. Bounds come from the header: the lower bound at 4 and the item count at 8.
 * Items are 12-byte blocks laid out from the address held at 12. Writes go through NativeMethods,
 * so shapes are assigned natively rather than copied byte by byte. Enumeration builds a
 * ShapeEnumerator from this list and its current Lower and Upper.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

namespace TELVIBEX.Occt
{
    public sealed partial class TopTools_HArray1OfShape : Standard_Transient, ITopoDSShapeList
    {
        /// <summary>
        /// Item theIndex of the data block whose address the header keeps at 12 (items follow one
        /// another from the lower bound at 4). No range check is made.
        /// The item is copied into a new native block of its own, so the wrapper does not point into
        /// this collection.
        /// </summary>
        public unsafe TopoDS_Shape Value(int theIndex)
        {
            // NativeInstance has already turned the stored pointer back into the header start.
            byte* __header = (byte*)NativeInstance;
            // Example: with lower bound 1, theIndex 3 gives the item 24 bytes past the start of
            // the data.
            byte* __item = (byte*)*(uint*)(__header + 12) + 12 * (theIndex - *(int*)(__header + 4));
            var __copy = (global::TopoDS_Shape*)Module1.@new(12u);
            // Copies exactly 12 bytes, the item size used throughout this file.
            Buffer.MemoryCopy(__item, __copy, 12, 12);
            GC.KeepAlive(this);
            return new TopoDS_Shape(__copy);
        }

        /// <summary>
        /// Shifts the pointer forward by 20 so the base class holds the transient part;
        /// NativeInstance and every member subtract it again.
        /// </summary>
        public unsafe TopTools_HArray1OfShape(global::TopTools_HArray1OfShape* nativeInstance) : base((global::Standard_Transient*) (((IntPtr) nativeInstance) + 20))
        {
        }
        
        public unsafe global::TopTools_HArray1OfShape* NativeInstance
        {
            get
            {
                var nativeThis = (global::Standard_Transient*) _NativeInstance;
                return(global::TopTools_HArray1OfShape*)((void *) (((IntPtr) nativeThis) != IntPtr.Zero ? ((IntPtr) nativeThis) - 20 : IntPtr.Zero));
            }
        }
        
        public unsafe void Init(TopoDS_Shape theValue)
        {
            var __nativeThis = (global::Standard_Transient*) _NativeInstance;
            var __nativeThis1 = (global::Standard_Transient*) ((void *) (((IntPtr) __nativeThis) != IntPtr.Zero ? ((IntPtr) __nativeThis) - 20 : IntPtr.Zero));
            // The same native shape is assigned to every item.
            var __arg1 = theValue.NativeInstance;
            for (uint I = 0U; I < (uint) (*(int*)(((IntPtr) __nativeThis1) + 8)); I++)
            {
                NativeMethods.AssignShape((global::TopoDS_Shape*) (*(int*)(((IntPtr) __nativeThis1) + 12) + (int) (I * 12)), __arg1);
            }
            GC.KeepAlive(this);
        }
        
        public unsafe int Size()
        {
            var __nativeThis = (global::Standard_Transient*) _NativeInstance;
            // Length and IsEmpty read this same count.
            int __ret = *(int*)((((IntPtr) __nativeThis) != IntPtr.Zero ? ((IntPtr) __nativeThis) - 20 : IntPtr.Zero) + 8);
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe int Length()
        {
            var __nativeThis = (global::Standard_Transient*) _NativeInstance;
            int __ret = *(int*)((((IntPtr) __nativeThis) != IntPtr.Zero ? ((IntPtr) __nativeThis) - 20 : IntPtr.Zero) + 8);
            GC.KeepAlive(this);
            return __ret;
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsEmpty()
        {
            var __nativeThis = (global::Standard_Transient*) _NativeInstance;
            byte __ret = (0 == *(int*)((((IntPtr) __nativeThis) != IntPtr.Zero ? ((IntPtr) __nativeThis) - 20 : IntPtr.Zero) + 8)) ? (byte) 1 : (byte) 0;
            GC.KeepAlive(this);
            return __ret != 0;
        }
        
        public unsafe int Lower()
        {
            var __nativeThis = (global::Standard_Transient*) _NativeInstance;
            int __ret = *(int*)((((IntPtr) __nativeThis) != IntPtr.Zero ? ((IntPtr) __nativeThis) - 20 : IntPtr.Zero) + 4);
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe int Upper()
        {
            var __nativeThis = (global::Standard_Transient*) _NativeInstance;
            var __nativeThis1 = (global::Standard_Transient*) ((void *) (((IntPtr) __nativeThis) != IntPtr.Zero ? ((IntPtr) __nativeThis) - 20 : IntPtr.Zero));
            // Computes lower + count - 1. A lower bound of 0 with 4 items gives 3.
            int __ret = *(int*)(((IntPtr) __nativeThis1) + 4) + *(int*)(((IntPtr) __nativeThis1) + 8) - 1;
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe void SetValue(int theIndex, TopoDS_Shape theItem)
        {
            var __nativeThis = (global::Standard_Transient*) _NativeInstance;
            // Passes the header start and leaves any index checking to SetArray1Value.
            NativeMethods.SetArray1Value((NativeArray1Struct*) (((IntPtr) __nativeThis) != IntPtr.Zero ? ((IntPtr) __nativeThis) - 20 : IntPtr.Zero), theIndex, theItem.NativeInstance);
            GC.KeepAlive(this);
        }
        
        public unsafe void UpdateLowerBound(int theLower)
        {
            var __nativeThis = (global::Standard_Transient*) _NativeInstance;
            *(int*)((((IntPtr) __nativeThis) != IntPtr.Zero ? ((IntPtr) __nativeThis) - 20 : IntPtr.Zero) + 4) = theLower;
            GC.KeepAlive(this);
        }
        
        public unsafe void UpdateUpperBound(int theUpper)
        {
            var __nativeThis = (global::Standard_Transient*) _NativeInstance;
            var __nativeThis1 = (global::Standard_Transient*) ((void *) (((IntPtr) __nativeThis) != IntPtr.Zero ? ((IntPtr) __nativeThis) - 20 : IntPtr.Zero));
            *(int*)(((IntPtr) __nativeThis1) + 4) = theUpper - *(int*)(((IntPtr) __nativeThis1) + 8) + 1;
            GC.KeepAlive(this);
        }
        
        public unsafe void Resize(int theLower, int theUpper, [MarshalAs(UnmanagedType.U1)] bool theToCopyData)
        {
            var __nativeThis = (global::Standard_Transient*) _NativeInstance;
            // The native resize receives the header start, and theToCopyData is passed through
            // unchanged.
            NativeMethods.ResizeArray1((NativeArray1Struct*) (((IntPtr) __nativeThis) != IntPtr.Zero ? ((IntPtr) __nativeThis) - 20 : IntPtr.Zero), theLower, theUpper, theToCopyData);
            GC.KeepAlive(this);
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDeletable()
        {
            var __nativeThis = (global::Standard_Transient*) _NativeInstance;
            // Any nonzero byte at offset 16 counts as true.
            var __ret = *(sbyte*)((((IntPtr) __nativeThis) != IntPtr.Zero ? ((IntPtr) __nativeThis) - 20 : IntPtr.Zero) + 16) != 0;
            GC.KeepAlive(this);
            return __ret;
        }
        
        public static unsafe TopTools_HArray1OfShape CreateDowncasted(global::TopTools_HArray1OfShape* instance)
        {
            // Wraps the given pointer directly, with no type check and no copy.
            var ret = new TopTools_HArray1OfShape(instance);
            return ret;
        }
        
        public global::System.Collections.Generic.IEnumerator<TopoDS_Shape> GetEnumerator()
        {
            // The bounds are evaluated now and passed as plain ints. This enumerator's range does
            // not follow later resizes or bound updates.
            return new ShapeEnumerator(this, Lower(), Upper());
        }
        
        public global::System.Collections.IEnumerator GetEnumerator2()
        {
            return new ShapeEnumerator(this, Lower(), Upper());
        }
        
        /// <summary>
        /// The non-generic IEnumerable path goes through GetEnumerator2 and uses the same range.
        /// </summary>
        global::System.Collections.IEnumerator global::System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator2();
        }
    }
}
