using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using TELVIBEX.Occt;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Managed wrapper for TopoDS_Shape
    /// </summary>
    public partial class TopoDS_Shape
    {
        
        /// <summary>
        /// Returns true if the shape has no TShape.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsNull()
        {
            // Tests the TShape handle at the start of the native shape, the same field IsPartner
            // compares. The flag setters below dereference it, so they need IsNull to be false.
            bool __ret = *(int*)_NativeInstance == 0;
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// Makes the shape null, without location and with the EXTERNAL orientation.
        /// </summary>
        public unsafe void Nullify()
        {
            global::TopoDS_Shape* p = _NativeInstance;
            // Clears the TShape handle, then the location list at offset 4, then writes the
            // orientation slot at offset 8 that Orientation() reads.
            Module1.jwd((opencascade.me*)p);
            Module1.jwg((opencascade.NativeList*)((byte*)p + 4));
            *(int*)((byte*)p + 8) = 3;
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Sets the shape location.
        /// </summary>
        public unsafe void Location(TopLoc_Location theLoc)
        {
            global::TopLoc_Location* aLoc = theLoc.NativeInstance;
            global::TopoDS_Shape* p = _NativeInstance;
            Module1.arkw(aLoc);
            // The location object is passed as its own item list, so that list must sit at the
            // start of TopLoc_Location.
            Module1.aipz((global::TopLoc_SListOfItemLocation*)((byte*)p + 4), (global::TopLoc_SListOfItemLocation*)aLoc);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Sets the shape location. With theRaiseExc the location's transformation is checked first.
        /// </summary>
        public unsafe void Location(TopLoc_Location theLoc, [MarshalAs(UnmanagedType.U1)] bool theRaiseExc)
        {
            global::TopLoc_Location* aLoc = theLoc.NativeInstance;
            global::TopoDS_Shape* p = _NativeInstance;
            // The transformation is fetched and checked before the location is assigned. If the
            // check raises, the shape keeps its old location.
            global::gp_Trsf* localTrsfPtr = Module1.arkw(aLoc);
            if (theRaiseExc)
            {
                Module1.armc(p, localTrsfPtr);
            }
            Module1.aipz((global::TopLoc_SListOfItemLocation*)((byte*)p + 4), (global::TopLoc_SListOfItemLocation*)aLoc);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Modifies the shape orientation.
        /// </summary>
        public unsafe void Orientation(TopAbs_Orientation theOrient)
        {
            *(int*)((byte*)_NativeInstance + 8) = (int)theOrient;
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Returns the shape orientation.
        /// </summary>
        public unsafe TopAbs_Orientation Orientation()
        {
            // This is the same int slot that the setter, Reverse, Complement, Compose and Nullify
            // write.
            TopAbs_Orientation __ret = *(TopAbs_Orientation*)((byte*)_NativeInstance + 8);
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// Sets the Free flag of the TShape.
        /// </summary>
        public unsafe void Free([MarshalAs(UnmanagedType.U1)] bool theIsFree)
        {
            // Writes the flags word of the shared TShape, so every shape that IsPartner reports as
            // sharing it sees the change. The shape must not be null.
            global::TopoDS_TShape* aTS = *(global::TopoDS_TShape**)_NativeInstance;
            if (theIsFree) *(int*)((byte*)aTS + 28) |= (int)TopoDS_TShape.TopoDS_TShape_Flags.Free;
            else *(int*)((byte*)aTS + 28) &= ~(int)TopoDS_TShape.TopoDS_TShape_Flags.Free;
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Sets the Locked flag of the TShape.
        /// </summary>
        public unsafe void Locked([MarshalAs(UnmanagedType.U1)] bool theIsLocked)
        {
            // Same shared-TShape rule as Free. The Locked bit is 1 << 7.
            global::TopoDS_TShape* aTS = *(global::TopoDS_TShape**)_NativeInstance;
            if (theIsLocked) *(int*)((byte*)aTS + 28) |= (int)TopoDS_TShape.TopoDS_TShape_Flags.Locked;
            else *(int*)((byte*)aTS + 28) &= ~(int)TopoDS_TShape.TopoDS_TShape_Flags.Locked;
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Sets the Modified flag of the TShape.
        /// </summary>
        public unsafe void Modified([MarshalAs(UnmanagedType.U1)] bool theIsModified)
        {
            // Modified is set through a native call instead of a direct bit write.
            // TopoDS_TShape.Modified() still reads bit 1 directly.
            Module1.afux(*(global::TopoDS_TShape**)_NativeInstance, theIsModified);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Sets the Checked flag of the TShape.
        /// </summary>
        public unsafe void Checked([MarshalAs(UnmanagedType.U1)] bool theIsChecked)
        {
            global::TopoDS_TShape* aTS = *(global::TopoDS_TShape**)_NativeInstance;
            if (theIsChecked) *(int*)((byte*)aTS + 28) |= (int)TopoDS_TShape.TopoDS_TShape_Flags.Checked;
            else *(int*)((byte*)aTS + 28) &= ~(int)TopoDS_TShape.TopoDS_TShape_Flags.Checked;
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Sets the Orientable flag of the TShape.
        /// </summary>
        public unsafe void Orientable([MarshalAs(UnmanagedType.U1)] bool theIsOrientable)
        {
            global::TopoDS_TShape* aTS = *(global::TopoDS_TShape**)_NativeInstance;
            if (theIsOrientable) *(int*)((byte*)aTS + 28) |= (int)TopoDS_TShape.TopoDS_TShape_Flags.Orientable;
            else *(int*)((byte*)aTS + 28) &= ~(int)TopoDS_TShape.TopoDS_TShape_Flags.Orientable;
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Sets the Closed flag of the TShape.
        /// </summary>
        public unsafe void Closed([MarshalAs(UnmanagedType.U1)] bool theIsClosed)
        {
            global::TopoDS_TShape* aTS = *(global::TopoDS_TShape**)_NativeInstance;
            if (theIsClosed) *(int*)((byte*)aTS + 28) |= (int)TopoDS_TShape.TopoDS_TShape_Flags.Closed;
            else *(int*)((byte*)aTS + 28) &= ~(int)TopoDS_TShape.TopoDS_TShape_Flags.Closed;
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Sets the Infinite flag of the TShape.
        /// </summary>
        public unsafe void Infinite([MarshalAs(UnmanagedType.U1)] bool theIsInfinite)
        {
            global::TopoDS_TShape* aTS = *(global::TopoDS_TShape**)_NativeInstance;
            if (theIsInfinite) *(int*)((byte*)aTS + 28) |= (int)TopoDS_TShape.TopoDS_TShape_Flags.Infinite;
            else *(int*)((byte*)aTS + 28) &= ~(int)TopoDS_TShape.TopoDS_TShape_Flags.Infinite;
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Sets the Convex flag of the TShape.
        /// </summary>
        public unsafe void Convex([MarshalAs(UnmanagedType.U1)] bool theIsConvex)
        {
            global::TopoDS_TShape* aTS = *(global::TopoDS_TShape**)_NativeInstance;
            if (theIsConvex) *(int*)((byte*)aTS + 28) |= (int)TopoDS_TShape.TopoDS_TShape_Flags.Convex;
            else *(int*)((byte*)aTS + 28) &= ~(int)TopoDS_TShape.TopoDS_TShape_Flags.Convex;
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Moves the shape by the given location.
        /// </summary>
        public unsafe void Move(TopLoc_Location thePosition)
        {
            // Same as Move(thePosition, false), so the transformation is not checked.
            Module1.afum(_NativeInstance, thePosition.NativeInstance, false);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Moves the shape by the given location.
        /// </summary>
        public unsafe void Move(TopLoc_Location thePosition, [MarshalAs(UnmanagedType.U1)] bool theRaiseExc)
        {
            Module1.afum(_NativeInstance, thePosition.NativeInstance, theRaiseExc);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Reverses the orientation value If the shape was FORWARD becomes REVERSED If the shape was INTERNAL becomes EXTERNAL If the shape was REVERSED becomes FORWARD If the shape was EXTERNAL becomes INTERNAL
        /// </summary>
        public unsafe void Reverse()
        {
            // Reads the orientation slot, maps it natively and writes it back. For example,
            // FORWARD becomes REVERSED, and a second call restores FORWARD.
            global::TopoDS_Shape* unnamedParam1 = _NativeInstance;
            *(int*)((byte*)unnamedParam1 + 8) = (int)Module1.arkb((global::TopAbs_Orientation)(*(int*)((byte*)unnamedParam1 + 8)));
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Complements the orientation value If the shape was FORWARD becomes INTERNAL If the shape was INTERNAL becomes FORWARD If the shape was REVERSED becomes EXTERNAL If the shape was EXTERNAL becomes REVERSED
        /// </summary>
        public unsafe void Complement()
        {
            // Applying Complement twice restores the original value, for example FORWARD to
            // INTERNAL and back to FORWARD.
            global::TopoDS_Shape* unnamedParam1 = _NativeInstance;
            *(int*)((byte*)unnamedParam1 + 8) = (int)Module1.arka((global::TopAbs_Orientation)(*(int*)((byte*)unnamedParam1 + 8)));
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Composes the shape orientation with the given orientation.
        /// </summary>
        public unsafe void Compose(TopAbs_Orientation theOrient)
        {
            // The current orientation is the first argument and theOrient the second.
            global::TopoDS_Shape* unnamedParam1 = _NativeInstance;
            *(int*)((byte*)unnamedParam1 + 8) = (int)Module1.arkc((global::TopAbs_Orientation)(*(int*)((byte*)unnamedParam1 + 8)), (global::TopAbs_Orientation)theOrient);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Returns the count of all direct subshapes of the shape.
        /// </summary>
        public unsafe int NbChildren()
        {
            int __ret = Module1.afud(_NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// Returns <c>true</c> if this and the other shape refer to the same TShape.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsPartner(TopoDS_Shape theOther)
        {
            // Compares only the TShape pointers, so location and orientation are ignored. A shape
            // and its reversed copy are partners. A null theOther throws.
            bool __ret = *(global::TopoDS_TShape**)_NativeInstance == *(global::TopoDS_TShape**)theOther._NativeInstance;
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// Returns <c>true</c> if this and the other shape are the same shape.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsSame(TopoDS_Shape theOther)
        {
            bool __ret;
            global::TopoDS_Shape* unnamedParam1 = theOther._NativeInstance;
            // In the kernel, IsSame requires the same TShape and the same location but ignores
            // orientation.
            __ret = Module1.kaf(_NativeInstance, unnamedParam1);
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// Returns <c>true</c> if this and the other shape are equal.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsEqual(TopoDS_Shape theOther)
        {
            bool __ret;
            global::TopoDS_Shape* unnamedParam1 = theOther._NativeInstance;
            // IsEqual adds equal orientation to the IsSame test.
            __ret = Module1.lgm(_NativeInstance, unnamedParam1);
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// Returns <c>true</c> if this and the other shape are not equal.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsNotEqual(TopoDS_Shape theOther)
        {
            global::TopoDS_Shape* unnamedParam1 = theOther._NativeInstance;
            // Negates the same native call, so the result is always the opposite of IsEqual.
            bool __ret = !Module1.lgm(_NativeInstance, unnamedParam1);
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// Sets this shape to an empty copy of itself.
        /// </summary>
        public unsafe void EmptyCopy()
        {
            Module1.aftz(_NativeInstance);
            GC.KeepAlive(this);
        }
        /// <summary>
        /// Overrides the pointer-identity Equals of the base with kernel shape equality.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            // The same reference is equal without a native call.
            if (System.Object.ReferenceEquals(this, obj)) return true;
            if (System.Object.ReferenceEquals(null, obj)) {
                GC.KeepAlive(this);
                return false;
            }
            System.Type type1 = this.GetType();
            System.Type type2 = obj.GetType();
            // Accepts the same runtime type or a subclass of it. A TopoDS_Shape compared with a
            // TopoDS_Edge passes this test, but the reverse comparison does not.
            if (!type1.Equals(type2) && !type2.IsSubclassOf(type1)) {
                GC.KeepAlive(this);
                return false;
            }
            bool __ret;
            global::TopoDS_Shape* unnamedParam1 = ((TopoDS_Shape)obj)._NativeInstance;
            // Uses the native call of IsEqual, so Equals agrees with IsEqual.
            __ret = Module1.lgm(_NativeInstance, unnamedParam1);
            GC.KeepAlive(this);
            return __ret;
        }
    }
}
