/*
 * Reads and edits the header of a native one-dimensional array of shape lists through fixed byte
 * offsets. The base class keeps a pointer 20 bytes into the native object, and every member
 * subtracts 20 to get back to the header start; a null stored pointer stays null. From that start
 * the lower bound sits at 4, the item count at 8, and a byte at 16 backs IsDeletable. Upper and
 * both bound updates are derived from the first two values, while resizing goes through
 * NativeMethods.ResizeListArray.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

namespace TELVIBEX.Occt
{
    public sealed partial class TopTools_HArray1OfListOfShape : Standard_Transient
    {
        /// <summary>
        /// Shifts the pointer forward by 20 so the base class holds the address of the transient
        /// part. NativeInstance undoes this shift.
        /// </summary>
        public unsafe TopTools_HArray1OfListOfShape(global::TopTools_HArray1OfListOfShape* nativeInstance) : base((global::Standard_Transient*) (((IntPtr) nativeInstance) + 20))
        {
        }
        
        public unsafe global::TopTools_HArray1OfListOfShape* NativeInstance
        {
            get
            {
                var nativeThis = (global::Standard_Transient*) _NativeInstance;
                return(global::TopTools_HArray1OfListOfShape*)((void *) (((IntPtr) nativeThis) != IntPtr.Zero ? ((IntPtr) nativeThis) - 20 : IntPtr.Zero));
            }
        }
        
        public unsafe int Size()
        {
            var __nativeThis = (global::Standard_Transient*) _NativeInstance;
            // Length and IsEmpty use this same count at offset 8.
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
            // The last index is lower + count - 1. A lower bound of 1 with 5 items gives 5; with 0
            // items the result is lower - 1.
            int __ret = *(int*)(((IntPtr) __nativeThis1) + 4) + *(int*)(((IntPtr) __nativeThis1) + 8) - 1;
            GC.KeepAlive(this);
            return __ret;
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
            // The native resize receives the header start, not the shifted pointer the base class
            // keeps, and theToCopyData is passed through unchanged.
            NativeMethods.ResizeListArray((NativeListArray*) (((IntPtr) __nativeThis) != IntPtr.Zero ? ((IntPtr) __nativeThis) - 20 : IntPtr.Zero), theLower, theUpper, theToCopyData);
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
        
        public static unsafe TopTools_HArray1OfListOfShape CreateDowncasted(global::TopTools_HArray1OfListOfShape* instance)
        {
            // Wraps the given pointer directly, with no type check and no copy.
            var ret = new TopTools_HArray1OfListOfShape(instance);
            return ret;
        }
    }
}
