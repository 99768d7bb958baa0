/*
 * Wraps a native location and answers queries on it either by reading native memory directly or by
 * handing the pointer to a Module1 routine. The same native object is also treated as a list:
 * Identity and Clear run the same Module1.jwg call on it, and FirstPower views it as a list of
 * item locations. Equals here compares contents through Module1.aipr, while the base class
 * compares addresses.
 */
using System;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe partial class TopLoc_Location : LocationBase
    {
        /// <summary>
        /// Non-owning wrapper over a ref; the pointer constructor below takes ownership.
        /// </summary>
        internal TopLoc_Location(ref global::TopLoc_Location nativeInstance)
            : base((global::TopLoc_Location*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }

        internal TopLoc_Location(global::TopLoc_Location* nativeInstance)
            : base(nativeInstance, true)
        {
        }

        internal global::TopLoc_Location* NativeInstance
        {
            get { return _NativeInstance; }
        }

        public bool IsIdentity()
        {
            // A zero first word marks the identity location, the same test the item-location list
            // uses for IsEmpty.
            bool identity = *(int*)_NativeInstance == 0;
            GC.KeepAlive(this);
            return identity;
        }

        public void Identity()
        {
            Module1.jwg((opencascade.NativeList*)_NativeInstance);
            GC.KeepAlive(this);
        }

        public int FirstPower()
        {
            // Reads the int at byte offset 4 of the pointer Module1.aips returns for this
            // location.
            int power = *(int*)((nint)Module1.aips((global::TopLoc_SListOfItemLocation*)_NativeInstance) + 4);
            GC.KeepAlive(this);
            return power;
        }

        public ulong HashCode()
        {
            ulong hash = Module1.kat(_NativeInstance);
            GC.KeepAlive(this);
            return hash;
        }

        public bool IsEqual(TopLoc_Location Other)
        {
            bool equal = Module1.aipr(_NativeInstance, Other._NativeInstance);
            GC.KeepAlive(this);
            return equal;
        }

        public bool IsDifferent(TopLoc_Location Other)
        {
            bool different = Module1.arkq(_NativeInstance, Other._NativeInstance);
            GC.KeepAlive(this);
            return different;
        }

        public void Clear()
        {
            Module1.jwg((opencascade.NativeList*)_NativeInstance);
            GC.KeepAlive(this);
        }

        public static double ScalePrec()
        {
            return 1e-14;
        }

        public sealed override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            if (ReferenceEquals(null, obj))
            {
                GC.KeepAlive(this);
                return false;
            }
            Type thisType = GetType();
            Type otherType = obj.GetType();
            // Accepts only the same type or a subclass, so another wrapper type never reaches the
            // native comparison.
            if (!thisType.Equals(otherType) && !otherType.IsSubclassOf(thisType))
            {
                GC.KeepAlive(this);
                return false;
            }
            bool equal = Module1.aipr(_NativeInstance, ((TopLoc_Location)obj)._NativeInstance);
            GC.KeepAlive(this);
            return equal;
        }
    }
}
