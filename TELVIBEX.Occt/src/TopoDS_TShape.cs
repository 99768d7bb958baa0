/*
 * Exposes the flag word and child count of a native shape object through typed wrapper methods,
 * and builds the most specific wrapper for a native pointer. Every flag accessor works on one
 * 32-bit word at byte offset 28 of the native object, one bit per member of TopoDS_TShape_Flags.
 * NbChildren reads an int at offset 24. CreateDowncasted asks the native side, via Module1.ajbs,
 * whether the object matches each known subtype, and wraps the pointer in the first matching
 * class. Each method calls GC.KeepAlive(this) after its native access so the wrapper stays
 * reachable until that access has finished.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using TELVIBEX.Occt;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Managed wrapper for TopoDS_TShape
    /// </summary>
    public class TopoDS_TShape : Standard_Transient
    {
        protected TopoDS_TShape() { }

        /// <summary>
        /// Native instance of TopoDS_TShape
        /// </summary>
        public unsafe new global::TopoDS_TShape* NativeInstance { get => (global::TopoDS_TShape*)_NativeInstance; }
        
        /// <summary>
        /// Initializes a new instance of TopoDS_TShape wrapper
        /// </summary>
        /// <param name="nativeInstance">Native instance pointer</param>
        public unsafe TopoDS_TShape(global::TopoDS_TShape* nativeInstance) : base((global::Standard_Transient*)nativeInstance)
        {
        }
        
        /// <summary>
        /// Initializes a new instance of TopoDS_TShape wrapper
        /// </summary>
        /// <param name="nativeInstance">Native instance</param>
        public unsafe TopoDS_TShape(ref global::TopoDS_TShape nativeInstance) : base((global::Standard_Transient*)Unsafe.AsPointer(ref nativeInstance))
        {
        }
        
        /// <summary>
        /// Sets the Free flag.
        /// </summary>
        public unsafe void Free([MarshalAs(UnmanagedType.U1)] bool theIsFree)
        {
            // Setters change only their own bit. OR-ing the mask turns it on, and AND-ing its
            // complement turns it off. For example, a word of 0b0110 (Modified|Checked) becomes
            // 0b0111 after Free(true) and returns to 0b0110 after Free(false). The pointer is not
            // checked for null first.
            global::TopoDS_TShape* p = (global::TopoDS_TShape*)_NativeInstance;
            if (theIsFree) *(int*)((byte*)p + 28) |= (int)TopoDS_TShape_Flags.Free;
            else *(int*)((byte*)p + 28) &= ~(int)TopoDS_TShape_Flags.Free;
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Returns the Free flag.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool Free()
        {
            // Only this getter tests the enum mask directly; the other getters shift the word
            // right and keep the lowest bit.
            bool __ret = (*(int*)((byte*)_NativeInstance + 28) & (int)TopoDS_TShape_Flags.Free) != 0;
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// Sets the Locked flag.
        /// </summary>
        public unsafe void Locked([MarshalAs(UnmanagedType.U1)] bool theIsLocked)
        {
            // TopoDS_Shape.Locked edits this same word by first loading the TShape pointer stored
            // at the start of the shape.
            global::TopoDS_TShape* p = (global::TopoDS_TShape*)_NativeInstance;
            if (theIsLocked) *(int*)((byte*)p + 28) |= (int)TopoDS_TShape_Flags.Locked;
            else *(int*)((byte*)p + 28) &= ~(int)TopoDS_TShape_Flags.Locked;
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Returns the Locked flag.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool Locked()
        {
            // The shift count must match the enum value, here 7 for Locked = 1 << 7. A word of
            // 0x80 shifted by 7 gives 1, so the result is true. Because of the & 1, the unsigned
            // shift and a signed one give the same result.
            bool __ret = ((*(int*)((byte*)_NativeInstance + 28) >>> 7) & 1) != 0;
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// Sets the Modified flag.
        /// </summary>
        public unsafe void Modified([MarshalAs(UnmanagedType.U1)] bool theIsModified)
        {
            // Unlike the other setters, this one passes the change to a native routine instead of
            // editing bit 1 in place. Modified() below still reads the bit straight from the word.
            Module1.afux((global::TopoDS_TShape*)_NativeInstance, theIsModified);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Returns the Modified flag.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool Modified()
        {
            // Bit 1, matching Modified = 1 << 1. A word of 0b0010 gives true, and 0b0101 gives
            // false.
            bool __ret = ((*(int*)((byte*)_NativeInstance + 28) >>> 1) & 1) != 0;
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// Sets the Checked flag.
        /// </summary>
        public unsafe void Checked([MarshalAs(UnmanagedType.U1)] bool theIsChecked)
        {
            global::TopoDS_TShape* p = (global::TopoDS_TShape*)_NativeInstance;
            if (theIsChecked) *(int*)((byte*)p + 28) |= (int)TopoDS_TShape_Flags.Checked;
            else *(int*)((byte*)p + 28) &= ~(int)TopoDS_TShape_Flags.Checked;
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Returns the Checked flag.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool Checked()
        {
            // Bit 2, matching Checked = 1 << 2.
            bool __ret = ((*(int*)((byte*)_NativeInstance + 28) >>> 2) & 1) != 0;
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// Sets the Orientable flag.
        /// </summary>
        public unsafe void Orientable([MarshalAs(UnmanagedType.U1)] bool theIsOrientable)
        {
            global::TopoDS_TShape* p = (global::TopoDS_TShape*)_NativeInstance;
            if (theIsOrientable) *(int*)((byte*)p + 28) |= (int)TopoDS_TShape_Flags.Orientable;
            else *(int*)((byte*)p + 28) &= ~(int)TopoDS_TShape_Flags.Orientable;
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Returns the Orientable flag.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool Orientable()
        {
            // Bit 3, matching Orientable = 1 << 3. If an enum value is renumbered, its shift here
            // must change with it.
            bool __ret = ((*(int*)((byte*)_NativeInstance + 28) >>> 3) & 1) != 0;
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// Sets the Closed flag.
        /// </summary>
        public unsafe void Closed([MarshalAs(UnmanagedType.U1)] bool theIsClosed)
        {
            global::TopoDS_TShape* p = (global::TopoDS_TShape*)_NativeInstance;
            if (theIsClosed) *(int*)((byte*)p + 28) |= (int)TopoDS_TShape_Flags.Closed;
            else *(int*)((byte*)p + 28) &= ~(int)TopoDS_TShape_Flags.Closed;
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Returns the Closed flag.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool Closed()
        {
            // Bit 4, matching Closed = 1 << 4.
            bool __ret = ((*(int*)((byte*)_NativeInstance + 28) >>> 4) & 1) != 0;
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// Sets the Infinite flag.
        /// </summary>
        public unsafe void Infinite([MarshalAs(UnmanagedType.U1)] bool theIsInfinite)
        {
            global::TopoDS_TShape* p = (global::TopoDS_TShape*)_NativeInstance;
            if (theIsInfinite) *(int*)((byte*)p + 28) |= (int)TopoDS_TShape_Flags.Infinite;
            else *(int*)((byte*)p + 28) &= ~(int)TopoDS_TShape_Flags.Infinite;
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Returns the Infinite flag.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool Infinite()
        {
            // Bit 5, matching Infinite = 1 << 5.
            bool __ret = ((*(int*)((byte*)_NativeInstance + 28) >>> 5) & 1) != 0;
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// Sets the Convex flag.
        /// </summary>
        public unsafe void Convex([MarshalAs(UnmanagedType.U1)] bool theIsConvex)
        {
            global::TopoDS_TShape* p = (global::TopoDS_TShape*)_NativeInstance;
            if (theIsConvex) *(int*)((byte*)p + 28) |= (int)TopoDS_TShape_Flags.Convex;
            else *(int*)((byte*)p + 28) &= ~(int)TopoDS_TShape_Flags.Convex;
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Returns the Convex flag.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool Convex()
        {
            // Bit 6, matching Convex = 1 << 6. With these bits the word runs from bit 0 through
            // bit 7, so every flag value fits in 0–255.
            bool __ret = ((*(int*)((byte*)_NativeInstance + 28) >>> 6) & 1) != 0;
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// Returns the count of all direct subshapes.
        /// </summary>
        public unsafe int NbChildren()
        {
            // The count is read straight from the native object with no native call.
            // TopoDS_Shape.NbChildren gets its count through Module1.afud instead.
            int __ret = *(int*)((byte*)_NativeInstance + 24);
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// Creates a new instance from native pointer
        /// </summary>
        public static unsafe TopoDS_TShape CreateDowncasted(global::TopoDS_TShape* instance)
        {
            // A null pointer gives a null result rather than a wrapper around null.
            if (instance == null) return null;
            // The checks run in a fixed order and the first match returns. For vertex, edge and
            // face, the call is passed on to that class's own CreateDowncasted, which can in turn
            // return a BRep_TVertex, BRep_TEdge or BRep_TFace wrapper. Wire, shell, solid,
            // compsolid and compound are constructed directly.
            if (Module1.ajbs((global::Standard_Transient*)instance, Module1.arma())) {
                return TopoDS_TVertex.CreateDowncasted((global::TopoDS_TVertex*)instance);
            }
            if (Module1.ajbs((global::Standard_Transient*)instance, Module1.arlz())) {
                return TopoDS_TEdge.CreateDowncasted((global::TopoDS_TEdge*)instance);
            }
            if (Module1.ajbs((global::Standard_Transient*)instance, Module1.arly())) {
                return new TopoDS_TWire((global::TopoDS_TWire*)instance);
            }
            if (Module1.ajbs((global::Standard_Transient*)instance, Module1.arlx())) {
                return TopoDS_TFace.CreateDowncasted((global::TopoDS_TFace*)instance);
            }
            if (Module1.ajbs((global::Standard_Transient*)instance, Module1.arlw())) {
                return new TopoDS_TShell((global::TopoDS_TShell*)instance);
            }
            if (Module1.ajbs((global::Standard_Transient*)instance, Module1.arlv())) {
                return new TopoDS_TSolid((global::TopoDS_TSolid*)instance);
            }
            if (Module1.ajbs((global::Standard_Transient*)instance, Module1.arlu())) {
                return new TopoDS_TCompSolid((global::TopoDS_TCompSolid*)instance);
            }
            if (Module1.ajbs((global::Standard_Transient*)instance, Module1.arlt())) {
                return new TopoDS_TCompound((global::TopoDS_TCompound*)instance);
            }
            // If no subtype test matches, the pointer is wrapped as a plain TopoDS_TShape.
            return new TopoDS_TShape(instance);
        }
        
        /// <summary>
        /// Flags describing TShape's field myFlags.
        /// </summary>
        public enum TopoDS_TShape_Flags : int
        {
            /// <summary>
            /// These bit values are shared by the TopoDS_TShape accessors and by TopoDS_Shape's
            /// flag setters. Both groups edit the word at offset 28, so the positions have to stay
            /// in step with that native layout.
            /// </summary>
            Free = 1 << 0,
            Modified = 1 << 1,
            Checked = 1 << 2,
            Orientable = 1 << 3,
            Closed = 1 << 4,
            Infinite = 1 << 5,
            Convex = 1 << 6,
            Locked = 1 << 7
        }
    }
}
