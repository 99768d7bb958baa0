/*
 * Wraps native vector, circle, cone, cylinder and error objects in managed classes that hold a raw
 * pointer to the native data. Each abstract base keeps that pointer together with an ownership
 * flag. Dispose or the finalizer frees the native block only when the flag is set, and in every
 * case clears the pointer so later disposal does nothing. The sealed wrappers either read and
 * write fields at fixed byte offsets inside the native block or pass the pointer to Module1
 * functions. Most members end with GC.KeepAlive(this) so the finalizer cannot free the block while
 * it is still being accessed. The base classes compare wrappers by address, while both vector
 * classes override Equals to compare component values.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX
{
    namespace Occt
    {
        /// <summary>
        /// Lifetime base for wrappers over a NativeVector2 block: it stores the pointer and
        /// decides, through the ownership flag, whether disposal frees the block or only forgets
        /// it.
        /// </summary>
        public unsafe abstract class NativeVec2Base : IDisposable
        {
            /// <summary>
            /// Raw pointer to the native two-float block; null means the wrapper was disposed or
            /// was built with InitMode and never given a block.
            /// </summary>
            protected NativeVector2* _NativeInstance;
            /// <summary>
            /// True when this wrapper owns the block and must free it on disposal; false when the
            /// block belongs to someone else and must be left alone.
            /// </summary>
            protected bool _DeleteOnFinalize;

            /// <summary>
            /// Frees an owned block by passing it to Module1.delete with 8, the byte span of the
            /// two 4-byte floats at offsets 0 and 4, then nulls the pointer so the block cannot be
            /// freed twice.
            /// </summary>
            protected virtual void DeleteInstance()
            {
                NativeVector2* self = _NativeInstance;
                if (self != null)
                {
                    Module1.delete(self, 8u);
                    _NativeInstance = null;
                }
            }

            /// <summary>
            /// The first two assignments are overwritten at once, so the caller's pointer and
            /// ownership flag are what the object ends up with; a null instance yields an object
            /// that already reports IsDisposed.
            /// </summary>
            public NativeVec2Base(NativeVector2* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
            {
                _NativeInstance = null;
                _DeleteOnFinalize = true;
                _NativeInstance = instance;
                _DeleteOnFinalize = deleteOnFinalize;
            }

            private void ReleaseOnFinalize()
            {
                ReleaseNative();
            }

            /// <summary>
            /// Shared release step for Dispose and the finalizer: it frees only owned blocks, but
            /// clears the pointer in both cases, so a borrowed wrapper becomes disposed without
            /// touching memory it does not own.
            /// </summary>
            private void ReleaseNative()
            {
                if (_NativeInstance != null)
                {
                    if (_DeleteOnFinalize)
                    {
                        DeleteInstance();
                    }
                    _NativeInstance = null;
                }
            }

            /// <summary>
            /// True once the pointer has been cleared by disposal, and also for an object built
            /// through the InitMode constructor.
            /// </summary>
            [return: MarshalAs(UnmanagedType.U1)]
            public bool IsDisposed()
            {
                return _NativeInstance == null;
            }

            /// <summary>
            /// Identity check on the native block: obj must be an instance of this object's runtime
            /// type or a subclass of it, and both wrappers must hold the same address, so two
            /// wrappers around one block compare equal; null returns false.
            /// </summary>
            [return: MarshalAs(UnmanagedType.U1)]
            public override bool Equals(object obj)
            {
                if (GetType().IsInstanceOfType(obj))
                {
                    GC.KeepAlive(this);
                    return _NativeInstance == ((NativeVec2Base)(obj))._NativeInstance;
                }
                return false;
            }

            /// <summary>
            /// Hash of the block address; the cast runs unchecked, so on 64-bit it keeps only the
            /// low 32 bits, and a disposed wrapper hashes to 0.
            /// </summary>
            public override int GetHashCode()
            {
                return (int)(_NativeInstance);
            }

            /// <summary>
            /// Both branches run the same release, so explicit disposal and finalization free an
            /// owned block in the same way.
            /// </summary>
            protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
            {
                if (disposing)
                {
                    ReleaseNative();
                }
                else
                {
                    ReleaseNative();
                }
            }

            /// <summary>
            /// Releases the block and then removes this object from the finalization queue, so the
            /// finalizer never runs a second release; calling Dispose again finds a null pointer
            /// and does nothing.
            /// </summary>
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
                GC.KeepAlive(this);
            }

            /// <summary>
            /// Runs only when Dispose was never called, and frees an owned block when the wrapper
            /// is collected.
            /// </summary>
            ~NativeVec2Base()
            {
                Dispose(false);
            }

            /// <summary>
            /// Builds a wrapper with no native block and with ownership set, so IsDisposed reports
            /// true until a pointer is stored.
            /// </summary>
            public NativeVec2Base(InitMode init)
            {
                _NativeInstance = null;
                _DeleteOnFinalize = true;
            }

            /// <summary>
            /// Its only value, Uninitialized, selects the constructor that leaves the pointer null.
            /// </summary>
            public enum InitMode
            {
                Uninitialized = 0
            }
        }
    }
}
namespace TELVIBEX
{
    namespace Occt
    {
        /// <summary>
        /// Two-float vector wrapper. Components are read and written directly at offsets 0 and 4,
        /// while scaling, the dot product and the moduli are passed to Module1.
        /// </summary>
        public unsafe sealed class gp_Vec2f : NativeVec2Base
        {
            /// <summary>
            /// Borrowing constructor: it takes the address of an existing NativeVector2 and never
            /// frees it, so the referenced storage must stay in place and valid for as long as this
            /// wrapper is used.
            /// </summary>
            public gp_Vec2f(ref NativeVector2 nativeInstance) : base((NativeVector2*)Unsafe.AsPointer(ref nativeInstance), false)
            {
            }

            /// <summary>
            /// Owning constructor: disposal or finalization will free the given block.
            /// </summary>
            public gp_Vec2f(NativeVector2* nativeInstance) : base(nativeInstance, true)
            {
            }

            /// <summary>
            /// Exposes the raw pointer without copying. It becomes null after Dispose, and the
            /// caller must keep this wrapper alive while it uses the pointer.
            /// </summary>
            public NativeVector2* NativeInstance
            {
                get
                {
                    return _NativeInstance;
                }
            }

            /// <summary>
            /// Number of components, 2, not the vector's magnitude; Modulus gives the value derived
            /// by Module1.
            /// </summary>
            public static int Length()
            {
                return 2;
            }

            /// <summary>
            /// Stores x at byte offset 0 and y at offset 4, the same slots read by x(), y() and the
            /// comparisons; the wrapper must not be disposed, because the pointer is then null.
            /// </summary>
            public void SetValues(float theX, float theY)
            {
                NativeVector2* self = _NativeInstance;
                *(float*)(self) = theX;
                *(float*)((byte*)(self) + (nint)4) = theY;
                // Keeps the wrapper reachable until the writes are done, so the finalizer cannot
                // free the block in the middle of the method.
                GC.KeepAlive(this);
            }

            /// <summary>
            /// Reads the float at offset 0 directly from the native block.
            /// </summary>
            public float x()
            {
                float result = *(float*)(_NativeInstance);
                GC.KeepAlive(this);
                return result;
            }

            /// <summary>
            /// Reads the float at offset 4.
            /// </summary>
            public float y()
            {
                float result = *(float*)((byte*)(_NativeInstance) + (nint)4);
                GC.KeepAlive(this);
                return result;
            }

            /// <summary>
            /// Exact float comparison of both components, with no tolerance: (1, 2) against (1,
            /// 2.0000001f) gives false, and 0 equals -0. A NaN component makes the result false
            /// even against the same vector. Passing null throws when theOther's pointer is read.
            /// </summary>
            [return: MarshalAs(UnmanagedType.U1)]
            public bool IsEqual(gp_Vec2f theOther)
            {
                bool result;
                NativeVector2* rhsself = theOther._NativeInstance;
                NativeVector2* self = _NativeInstance;
                if ((*(float*)(self) == *(float*)(rhsself)) && ((*(float*)((byte*)(self) + (nint)4)) == (*(float*)((byte*)(rhsself) + (nint)4))))
                {
                    result = true;
                }
                else
                {
                    result = false;
                }
                GC.KeepAlive(this);
                return result;
            }

            /// <summary>
            /// Passes this block and the factor to Module1.uiu; nothing is returned, so any result
            /// lives in the native block.
            /// </summary>
            public void Multiply(float theFactor)
            {
                Module1.uiu(_NativeInstance, theFactor);
                GC.KeepAlive(this);
            }

            /// <summary>
            /// Returns x only when it is strictly greater, so ties and any comparison with NaN
            /// return y: (3, -1) gives 3, (2, 2) gives y, (NaN, 5) gives 5. Widening to double is
            /// exact and does not change the outcome.
            /// </summary>
            public float maxComp()
            {
                float result;
                NativeVector2* self = _NativeInstance;
                float rhsx = *(float*)(self);
                float rhsy = *(float*)((byte*)(self) + (nint)4);
                if ((double)(rhsx) > (double)(rhsy))
                {
                    result = rhsx;
                }
                else
                {
                    result = rhsy;
                }
                GC.KeepAlive(this);
                return result;
            }

            /// <summary>
            /// Mirror of maxComp with a strict less-than: (3, -1) gives -1, ties return y, and a
            /// NaN in x returns y.
            /// </summary>
            public float minComp()
            {
                float result;
                NativeVector2* self = _NativeInstance;
                float rhsx = *(float*)(self);
                float rhsy = *(float*)((byte*)(self) + (nint)4);
                if ((double)(rhsx) < (double)(rhsy))
                {
                    result = rhsx;
                }
                else
                {
                    result = rhsy;
                }
                GC.KeepAlive(this);
                return result;
            }

            /// <summary>
            /// Passes both blocks to Module1.uir and returns its float; a null theOther throws
            /// before the call.
            /// </summary>
            public float Dot(gp_Vec2f theOther)
            {
                float result;
                NativeVector2* thethatself = theOther._NativeInstance;
                result = Module1.uir(_NativeInstance, thethatself);
                GC.KeepAlive(this);
                return result;
            }

            /// <summary>
            /// Passes this block to Module1.uiq and returns the float it gives back.
            /// </summary>
            public float Modulus()
            {
                float result = Module1.uiq(_NativeInstance);
                GC.KeepAlive(this);
                return result;
            }

            /// <summary>
            /// Passes this block to Module1.uip and returns the float it gives back.
            /// </summary>
            public float SquareModulus()
            {
                float result = Module1.uip(_NativeInstance);
                GC.KeepAlive(this);
                return result;
            }

            /// <summary>
            /// Value equality, unlike the base's address check: the same object is equal, null is
            /// not, and a different runtime type is rejected before any native memory is read.
            /// Otherwise the same exact per-component test as IsEqual decides.
            /// </summary>
            [return: MarshalAs(UnmanagedType.U1)]
            public override bool Equals(object obj)
            {
                if (object.ReferenceEquals(this, obj))
                {
                    return true;
                }
                if (object.ReferenceEquals(null, obj))
                {
                    GC.KeepAlive(this);
                    return false;
                }
                {
                    Type type1 = GetType();
                    Type type2 = obj.GetType();
                    // Accepts obj when its type equals this type or derives from it; as the class
                    // is sealed, only gp_Vec2f objects get past this check.
                    if (!type1.Equals(type2) && !type2.IsSubclassOf(type1))
                    {
                        GC.KeepAlive(this);
                        return false;
                    }
                }
                bool result;
                // The cast cannot fail here because the type check above has already passed.
                NativeVector2* rhsself = ((gp_Vec2f)(obj))._NativeInstance;
                NativeVector2* self = _NativeInstance;
                if ((*(float*)(self) == *(float*)(rhsself)) && ((*(float*)((byte*)(self) + (nint)4)) == (*(float*)((byte*)(rhsself) + (nint)4))))
                {
                    result = true;
                }
                else
                {
                    result = false;
                }
                GC.KeepAlive(this);
                return result;
            }
        }
    }
}
namespace TELVIBEX
{
    namespace Occt
    {
        /// <summary>
        /// Lifetime base for wrappers over a NativeVec3fData block; it works like the two-float
        /// base, with a 12-byte block.
        /// </summary>
        public unsafe abstract class NativeVec3Base : IDisposable
        {
            /// <summary>
            /// Raw pointer to the native three-float block; null after disposal or after InitMode
            /// construction.
            /// </summary>
            protected NativeVec3fData* _NativeInstance;
            protected bool _DeleteOnFinalize;

            /// <summary>
            /// Frees an owned block through Module1.delete with 12, the byte span of the three
            /// floats at offsets 0, 4 and 8, then nulls the pointer.
            /// </summary>
            protected virtual void DeleteInstance()
            {
                NativeVec3fData* self = _NativeInstance;
                if (self != null)
                {
                    Module1.delete(self, 12u);
                    _NativeInstance = null;
                }
            }

            /// <summary>
            /// The final assignments win, so the given pointer and ownership flag decide whether
            /// disposal frees the block.
            /// </summary>
            public NativeVec3Base(NativeVec3fData* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
            {
                _NativeInstance = null;
                _DeleteOnFinalize = true;
                _NativeInstance = instance;
                _DeleteOnFinalize = deleteOnFinalize;
            }

            private void ReleaseOnFinalize()
            {
                ReleaseNative();
            }

            /// <summary>
            /// Frees only when owned, but always clears the pointer, which makes repeated disposal
            /// harmless.
            /// </summary>
            private void ReleaseNative()
            {
                if (_NativeInstance != null)
                {
                    if (_DeleteOnFinalize)
                    {
                        DeleteInstance();
                    }
                    _NativeInstance = null;
                }
            }

            [return: MarshalAs(UnmanagedType.U1)]
            public bool IsDisposed()
            {
                return _NativeInstance == null;
            }

            /// <summary>
            /// Address equality against an instance of this runtime type or a subclass; null or
            /// another type gives false.
            /// </summary>
            [return: MarshalAs(UnmanagedType.U1)]
            public override bool Equals(object obj)
            {
                if (GetType().IsInstanceOfType(obj))
                {
                    GC.KeepAlive(this);
                    return _NativeInstance == ((NativeVec3Base)(obj))._NativeInstance;
                }
                return false;
            }

            /// <summary>
            /// Low 32 bits of the block address under an unchecked cast; 0 once disposed.
            /// </summary>
            public override int GetHashCode()
            {
                return (int)(_NativeInstance);
            }

            /// <summary>
            /// Same release whether called from Dispose or from the finalizer.
            /// </summary>
            protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
            {
                if (disposing)
                {
                    ReleaseNative();
                }
                else
                {
                    ReleaseNative();
                }
            }

            /// <summary>
            /// Releases first, then suppresses finalization, so the block is released once.
            /// </summary>
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
                GC.KeepAlive(this);
            }

            /// <summary>
            /// Only reached when Dispose was not called.
            /// </summary>
            ~NativeVec3Base()
            {
                Dispose(false);
            }

            /// <summary>
            /// Leaves the wrapper without a block, so IsDisposed is true.
            /// </summary>
            public NativeVec3Base(InitMode init)
            {
                _NativeInstance = null;
                _DeleteOnFinalize = true;
            }

            public enum InitMode
            {
                Uninitialized = 0
            }
        }
    }
}
namespace TELVIBEX
{
    namespace Occt
    {
        /// <summary>
        /// Three-float wrapper whose components can be read as x/y/z or as Red/Green/Blue; both
        /// sets of names read the same three slots.
        /// </summary>
        public unsafe sealed class gp_Vec3f : NativeVec3Base
        {
            /// <summary>
            /// Borrows the referenced data without taking ownership; the storage must stay valid
            /// and must not move while this wrapper is in use.
            /// </summary>
            public gp_Vec3f(ref NativeVec3fData nativeInstance) : base((NativeVec3fData*)Unsafe.AsPointer(ref nativeInstance), false)
            {
            }

            /// <summary>
            /// Takes ownership: disposal frees the block.
            /// </summary>
            public gp_Vec3f(NativeVec3fData* nativeInstance) : base(nativeInstance, true)
            {
            }

            public NativeVec3fData* NativeInstance
            {
                get
                {
                    return _NativeInstance;
                }
            }

            /// <summary>
            /// Component count, 3, not a magnitude.
            /// </summary>
            public static int Length()
            {
                return 3;
            }

            /// <summary>
            /// Writes x, y and z at offsets 0, 4 and 8; after this call Red, Green and Blue return
            /// the same three values.
            /// </summary>
            public void SetValues(float theX, float theY, float theZ)
            {
                NativeVec3fData* self = _NativeInstance;
                *(float*)(self) = theX;
                *(float*)((byte*)(self) + (nint)4) = theY;
                *(float*)((byte*)(self) + (nint)8) = theZ;
                GC.KeepAlive(this);
            }

            public float x()
            {
                float result = *(float*)(_NativeInstance);
                GC.KeepAlive(this);
                return result;
            }

            /// <summary>
            /// Same slot as x(), offset 0.
            /// </summary>
            public float Red()
            {
                float result = *(float*)(_NativeInstance);
                GC.KeepAlive(this);
                return result;
            }

            public float y()
            {
                float result = *(float*)((byte*)(_NativeInstance) + (nint)4);
                GC.KeepAlive(this);
                return result;
            }

            /// <summary>
            /// Same slot as y(), offset 4.
            /// </summary>
            public float Green()
            {
                float result = *(float*)((byte*)(_NativeInstance) + (nint)4);
                GC.KeepAlive(this);
                return result;
            }

            /// <summary>
            /// Reads offset 8, the slot written by theZ.
            /// </summary>
            public float z()
            {
                float result = *(float*)((byte*)(_NativeInstance) + (nint)8);
                GC.KeepAlive(this);
                return result;
            }

            /// <summary>
            /// Same slot as z(), offset 8.
            /// </summary>
            public float Blue()
            {
                float result = *(float*)((byte*)(_NativeInstance) + (nint)8);
                GC.KeepAlive(this);
                return result;
            }

            /// <summary>
            /// Unlike the two-float version, the comparison is not done inline: both pointers go to
            /// Module1.pis and its result is returned. A null theOther throws first.
            /// </summary>
            [return: MarshalAs(UnmanagedType.U1)]
            public bool IsEqual(gp_Vec3f theOther)
            {
                bool result;
                NativeVec3fData* rhsself = theOther._NativeInstance;
                result = Module1.pis(_NativeInstance, rhsself);
                GC.KeepAlive(this);
                return result;
            }

            /// <summary>
            /// Passes this block and the factor to Module1.uyi; nothing is returned.
            /// </summary>
            public void Multiply(float theFactor)
            {
                Module1.uyi(_NativeInstance, theFactor);
                GC.KeepAlive(this);
            }

            /// <summary>
            /// Result comes from Module1.uyf rather than from an inline comparison.
            /// </summary>
            public float maxComp()
            {
                float result = Module1.uyf(_NativeInstance);
                GC.KeepAlive(this);
                return result;
            }

            /// <summary>
            /// Result comes from Module1.ujh.
            /// </summary>
            public float minComp()
            {
                float result = Module1.ujh(_NativeInstance);
                GC.KeepAlive(this);
                return result;
            }

            /// <summary>
            /// Passes both blocks to Module1.ujg; null theOther throws before the call.
            /// </summary>
            public float Dot(gp_Vec3f theOther)
            {
                float result;
                NativeVec3fData* thethatself = theOther._NativeInstance;
                result = Module1.ujg(_NativeInstance, thethatself);
                GC.KeepAlive(this);
                return result;
            }

            /// <summary>
            /// Returns the float that Module1.uye gives for this block.
            /// </summary>
            public float Modulus()
            {
                float result = Module1.uye(_NativeInstance);
                GC.KeepAlive(this);
                return result;
            }

            /// <summary>
            /// Returns the float that Module1.ujf gives for this block.
            /// </summary>
            public float SquareModulus()
            {
                float result = Module1.ujf(_NativeInstance);
                GC.KeepAlive(this);
                return result;
            }

            /// <summary>
            /// Passes this block to Module1.uje; returns nothing, so any change is made in the
            /// native data.
            /// </summary>
            public void Normalize()
            {
                Module1.uje(_NativeInstance);
                GC.KeepAlive(this);
            }

            /// <summary>
            /// Value equality: after the reference, null and type checks, it uses the same
            /// Module1.pis call as IsEqual, so the two methods agree.
            /// </summary>
            [return: MarshalAs(UnmanagedType.U1)]
            public override bool Equals(object obj)
            {
                if (object.ReferenceEquals(this, obj))
                {
                    return true;
                }
                if (object.ReferenceEquals(null, obj))
                {
                    GC.KeepAlive(this);
                    return false;
                }
                {
                    Type type1 = GetType();
                    Type type2 = obj.GetType();
                    if (!type1.Equals(type2) && !type2.IsSubclassOf(type1))
                    {
                        GC.KeepAlive(this);
                        return false;
                    }
                }
                bool result;
                NativeVec3fData* rhsself = ((gp_Vec3f)(obj))._NativeInstance;
                result = Module1.pis(_NativeInstance, rhsself);
                GC.KeepAlive(this);
                return result;
            }
        }
    }
}
namespace TELVIBEX
{
    namespace Occt
    {
        public unsafe sealed partial class gp_VectorWithNullMagnitude : Standard_DomainError
        {
            /// <summary>
            /// Hands the pointer to the Standard_DomainError base, retyped to the base's native
            /// type.
            /// </summary>
            public unsafe gp_VectorWithNullMagnitude(global::gp_VectorWithNullMagnitude* nativeInstance) : base((global::Standard_DomainError*)nativeInstance)
            {
            }

            /// <summary>
            /// Hides the base property and casts the stored pointer back to this class's native
            /// type.
            /// </summary>
            public new global::gp_VectorWithNullMagnitude* NativeInstance
            {
                get
                {
                    return (global::gp_VectorWithNullMagnitude*)_NativeInstance;
                }
            }

            /// <summary>
            /// Copies the message into an ANSI buffer for the native call and frees it once the
            /// call ends, whether it returns or throws. A null message is passed as a null pointer.
            /// </summary>
            public static void Raise(string theMessage)
            {
                sbyte* nativetheMessage = (sbyte*)(Marshal.StringToHGlobalAnsi(theMessage));
                try
                {
                    Module1.uxu(nativetheMessage);
                }
                finally
                {
                    Marshal.FreeHGlobal((IntPtr)(nativetheMessage));
                }
            }

            /// <summary>
            /// Returns a new wrapper on each call, so two calls on the same pointer give two
            /// distinct objects around one native instance.
            /// </summary>
            public static gp_VectorWithNullMagnitude CreateDowncasted(global::gp_VectorWithNullMagnitude* instance)
            {
                return new gp_VectorWithNullMagnitude(instance);
            }
        }
    }
}
namespace TELVIBEX
{
    namespace Occt
    {
        /// <summary>
        /// Lifetime base for circle wrappers; the pointer is private protected and the pointer
        /// constructor is internal, so only this assembly can create or reach the native link.
        /// </summary>
        public unsafe abstract class NativeCircleBase : IDisposable
        {
            /// <summary>
            /// Raw pointer to the native circle; null once disposed.
            /// </summary>
            private protected global::gp_Circ* _NativeInstance;
            protected bool _DeleteOnFinalize;

            /// <summary>
            /// Owned circles are released through Module1.aiop, the same call the 2D circle, cone
            /// and cylinder bases use.
            /// </summary>
            protected virtual void DeleteInstance()
            {
                global::gp_Circ* self = _NativeInstance;
                if (self != null)
                {
                    Module1.aiop(self);
                    _NativeInstance = null;
                }
            }

            /// <summary>
            /// Ownership is set by the caller's flag; the earlier assignments are overwritten.
            /// </summary>
            internal NativeCircleBase(global::gp_Circ* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
            {
                _NativeInstance = null;
                _DeleteOnFinalize = true;
                _NativeInstance = instance;
                _DeleteOnFinalize = deleteOnFinalize;
            }

            private void ReleaseOnFinalize()
            {
                ReleaseNative();
            }

            /// <summary>
            /// Clears the pointer in all cases, but frees only when owned.
            /// </summary>
            private void ReleaseNative()
            {
                if (_NativeInstance != null)
                {
                    if (_DeleteOnFinalize)
                    {
                        DeleteInstance();
                    }
                    _NativeInstance = null;
                }
            }

            [return: MarshalAs(UnmanagedType.U1)]
            public bool IsDisposed()
            {
                return _NativeInstance == null;
            }

            /// <summary>
            /// Address equality with an instance of this runtime type or a subclass.
            /// </summary>
            [return: MarshalAs(UnmanagedType.U1)]
            public override bool Equals(object obj)
            {
                if (GetType().IsInstanceOfType(obj))
                {
                    GC.KeepAlive(this);
                    return _NativeInstance == ((NativeCircleBase)(obj))._NativeInstance;
                }
                return false;
            }

            /// <summary>
            /// Unchecked truncation of the address to an int; 0 after disposal.
            /// </summary>
            public override int GetHashCode()
            {
                return (int)(_NativeInstance);
            }

            /// <summary>
            /// Identical release for explicit disposal and finalization.
            /// </summary>
            protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
            {
                if (disposing)
                {
                    ReleaseNative();
                }
                else
                {
                    ReleaseNative();
                }
            }

            /// <summary>
            /// Release, then suppress finalization; a second call finds a null pointer.
            /// </summary>
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
                GC.KeepAlive(this);
            }

            ~NativeCircleBase()
            {
                Dispose(false);
            }

            /// <summary>
            /// No native block: IsDisposed is true.
            /// </summary>
            public NativeCircleBase(InitMode init)
            {
                _NativeInstance = null;
                _DeleteOnFinalize = true;
            }

            public enum InitMode
            {
                Uninitialized = 0
            }
        }
    }
}
namespace TELVIBEX
{
    namespace Occt
    {
        public unsafe sealed partial class gp_Circ : NativeCircleBase
        {
            /// <summary>
            /// Borrowing wrapper over an existing native circle; it never frees it, and the
            /// referenced storage must stay put while the wrapper is used.
            /// </summary>
            internal gp_Circ(ref global::gp_Circ nativeInstance) : base((global::gp_Circ*)Unsafe.AsPointer(ref nativeInstance), false)
            {
            }

            /// <summary>
            /// Owning wrapper: disposal frees the circle.
            /// </summary>
            internal gp_Circ(global::gp_Circ* nativeInstance) : base(nativeInstance, true)
            {
            }

            /// <summary>
            /// Assembly-only access to the raw pointer; the cast is to the same type.
            /// </summary>
            internal global::gp_Circ* NativeInstance
            {
                get
                {
                    return (global::gp_Circ*)_NativeInstance;
                }
            }

            /// <summary>
            /// The new radius goes to Module1.aoea; Area, Length and Radius read the double at
            /// offset 96.
            /// </summary>
            public void SetRadius(double theRadius)
            {
                Module1.aoea(_NativeInstance, theRadius);
                GC.KeepAlive(this);
            }

            /// <summary>
            /// Computes r·π·r from the double at offset 96, using the full double value of pi: r =
            /// 1 gives about 3.1416 and r = 2 gives about 12.566.
            /// </summary>
            public double Area()
            {
                double @this = *(double*)((byte*)(_NativeInstance) + (nint)96);
                double result = @this * 3.1415926535897931 * @this;
                GC.KeepAlive(this);
                return result;
            }

            /// <summary>
            /// Multiplies the offset-96 double by 2π: r = 1 gives about 6.2832, and r = 2 gives
            /// about 12.566, the same number as its area.
            /// </summary>
            public double Length()
            {
                double result = *(double*)((byte*)(_NativeInstance) + (nint)96) * 6.2831853071795862;
                GC.KeepAlive(this);
                return result;
            }

            /// <summary>
            /// Reads the double at offset 96 directly, the same value Area and Length use.
            /// </summary>
            public double Radius()
            {
                double result = *(double*)((byte*)(_NativeInstance) + (nint)96);
                GC.KeepAlive(this);
                return result;
            }
        }
    }
}
namespace TELVIBEX
{
    namespace Occt
    {
        /// <summary>
        /// Lifetime base for 2D circle wrappers, with the same ownership and disposal rules as the
        /// 3D circle base.
        /// </summary>
        public unsafe abstract class NativeCircle2dBase : IDisposable
        {
            /// <summary>
            /// Raw pointer to the native 2D circle; null once disposed.
            /// </summary>
            private protected global::gp_Circ2d* _NativeInstance;
            protected bool _DeleteOnFinalize;

            /// <summary>
            /// Owned blocks are released through Module1.aiop, then the pointer is nulled.
            /// </summary>
            protected virtual void DeleteInstance()
            {
                global::gp_Circ2d* self = _NativeInstance;
                if (self != null)
                {
                    Module1.aiop(self);
                    _NativeInstance = null;
                }
            }

            internal NativeCircle2dBase(global::gp_Circ2d* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
            {
                _NativeInstance = null;
                _DeleteOnFinalize = true;
                _NativeInstance = instance;
                _DeleteOnFinalize = deleteOnFinalize;
            }

            private void ReleaseOnFinalize()
            {
                ReleaseNative();
            }

            /// <summary>
            /// Frees only owned blocks but always clears the pointer.
            /// </summary>
            private void ReleaseNative()
            {
                if (_NativeInstance != null)
                {
                    if (_DeleteOnFinalize)
                    {
                        DeleteInstance();
                    }
                    _NativeInstance = null;
                }
            }

            [return: MarshalAs(UnmanagedType.U1)]
            public bool IsDisposed()
            {
                return _NativeInstance == null;
            }

            /// <summary>
            /// Address equality with an instance of this runtime type or a subclass.
            /// </summary>
            [return: MarshalAs(UnmanagedType.U1)]
            public override bool Equals(object obj)
            {
                if (GetType().IsInstanceOfType(obj))
                {
                    GC.KeepAlive(this);
                    return _NativeInstance == ((NativeCircle2dBase)(obj))._NativeInstance;
                }
                return false;
            }

            /// <summary>
            /// Low 32 bits of the address; 0 once disposed.
            /// </summary>
            public override int GetHashCode()
            {
                return (int)(_NativeInstance);
            }

            /// <summary>
            /// Same release in both branches.
            /// </summary>
            protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
            {
                if (disposing)
                {
                    ReleaseNative();
                }
                else
                {
                    ReleaseNative();
                }
            }

            /// <summary>
            /// Release, then suppress finalization.
            /// </summary>
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
                GC.KeepAlive(this);
            }

            ~NativeCircle2dBase()
            {
                Dispose(false);
            }

            /// <summary>
            /// Starts without a block, so IsDisposed is true.
            /// </summary>
            public NativeCircle2dBase(InitMode init)
            {
                _NativeInstance = null;
                _DeleteOnFinalize = true;
            }

            public enum InitMode
            {
                Uninitialized = 0
            }
        }
    }
}
namespace TELVIBEX
{
    namespace Occt
    {
        public unsafe sealed partial class gp_Circ2d : NativeCircle2dBase
        {
            /// <summary>
            /// Borrowing wrapper; the native 2D circle must outlive it and must not move.
            /// </summary>
            internal gp_Circ2d(ref global::gp_Circ2d nativeInstance) : base((global::gp_Circ2d*)Unsafe.AsPointer(ref nativeInstance), false)
            {
            }

            /// <summary>
            /// Owning wrapper: disposal frees the 2D circle.
            /// </summary>
            internal gp_Circ2d(global::gp_Circ2d* nativeInstance) : base(nativeInstance, true)
            {
            }

            internal global::gp_Circ2d* NativeInstance
            {
                get
                {
                    return (global::gp_Circ2d*)_NativeInstance;
                }
            }

            /// <summary>
            /// The radius goes to Module1.aodx. The readers here use offset 48, not the 96 of the
            /// 3D circle, so the two layouts must not be mixed.
            /// </summary>
            public void SetRadius(double theRadius)
            {
                Module1.aodx(_NativeInstance, theRadius);
                GC.KeepAlive(this);
            }

            /// <summary>
            /// r·π·r from the double at offset 48: r = 3 gives about 28.274.
            /// </summary>
            public double Area()
            {
                double @this = *(double*)((byte*)(_NativeInstance) + (nint)48);
                double result = @this * 3.1415926535897931 * @this;
                GC.KeepAlive(this);
                return result;
            }

            /// <summary>
            /// Offset-48 double times 2π: r = 3 gives about 18.850.
            /// </summary>
            public double Length()
            {
                double result = *(double*)((byte*)(_NativeInstance) + (nint)48) * 6.2831853071795862;
                GC.KeepAlive(this);
                return result;
            }

            /// <summary>
            /// Reads the double at offset 48 directly.
            /// </summary>
            public double Radius()
            {
                double result = *(double*)((byte*)(_NativeInstance) + (nint)48);
                GC.KeepAlive(this);
                return result;
            }

            /// <summary>
            /// Passes this block to Module1.uvx; returns nothing.
            /// </summary>
            public void Reverse()
            {
                Module1.uvx(_NativeInstance);
                GC.KeepAlive(this);
            }

            /// <summary>
            /// Returns the bool that Module1.uvv gives for this block.
            /// </summary>
            [return: MarshalAs(UnmanagedType.U1)]
            public bool IsDirect()
            {
                bool result = Module1.uvv(_NativeInstance);
                GC.KeepAlive(this);
                return result;
            }
        }
    }
}
namespace TELVIBEX
{
    namespace Occt
    {
        /// <summary>
        /// Lifetime base for cone wrappers, with the same ownership and disposal rules as the
        /// circle bases.
        /// </summary>
        public unsafe abstract class NativeConeBase : IDisposable
        {
            /// <summary>
            /// Raw pointer to the native cone; null once disposed.
            /// </summary>
            private protected global::gp_Cone* _NativeInstance;
            protected bool _DeleteOnFinalize;

            /// <summary>
            /// Owned cones are released through Module1.aiop, then the pointer is nulled.
            /// </summary>
            protected virtual void DeleteInstance()
            {
                global::gp_Cone* self = _NativeInstance;
                if (self != null)
                {
                    Module1.aiop(self);
                    _NativeInstance = null;
                }
            }

            internal NativeConeBase(global::gp_Cone* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
            {
                _NativeInstance = null;
                _DeleteOnFinalize = true;
                _NativeInstance = instance;
                _DeleteOnFinalize = deleteOnFinalize;
            }

            private void ReleaseOnFinalize()
            {
                ReleaseNative();
            }

            /// <summary>
            /// Frees only when owned but always clears the pointer.
            /// </summary>
            private void ReleaseNative()
            {
                if (_NativeInstance != null)
                {
                    if (_DeleteOnFinalize)
                    {
                        DeleteInstance();
                    }
                    _NativeInstance = null;
                }
            }

            [return: MarshalAs(UnmanagedType.U1)]
            public bool IsDisposed()
            {
                return _NativeInstance == null;
            }

            /// <summary>
            /// Address equality with an instance of this runtime type or a subclass.
            /// </summary>
            [return: MarshalAs(UnmanagedType.U1)]
            public override bool Equals(object obj)
            {
                if (GetType().IsInstanceOfType(obj))
                {
                    GC.KeepAlive(this);
                    return _NativeInstance == ((NativeConeBase)(obj))._NativeInstance;
                }
                return false;
            }

            /// <summary>
            /// Unchecked int of the address; 0 once disposed.
            /// </summary>
            public override int GetHashCode()
            {
                return (int)(_NativeInstance);
            }

            /// <summary>
            /// Same release on both paths.
            /// </summary>
            protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
            {
                if (disposing)
                {
                    ReleaseNative();
                }
                else
                {
                    ReleaseNative();
                }
            }

            /// <summary>
            /// Release, then suppress finalization.
            /// </summary>
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
                GC.KeepAlive(this);
            }

            ~NativeConeBase()
            {
                Dispose(false);
            }

            /// <summary>
            /// No block: IsDisposed is true.
            /// </summary>
            public NativeConeBase(InitMode init)
            {
                _NativeInstance = null;
                _DeleteOnFinalize = true;
            }

            public enum InitMode
            {
                Uninitialized = 0
            }
        }
    }
}
namespace TELVIBEX
{
    namespace Occt
    {
        public unsafe sealed partial class gp_Cone : NativeConeBase
        {
            /// <summary>
            /// Borrowing wrapper; the native cone must stay valid and in place.
            /// </summary>
            internal gp_Cone(ref global::gp_Cone nativeInstance) : base((global::gp_Cone*)Unsafe.AsPointer(ref nativeInstance), false)
            {
            }

            /// <summary>
            /// Owning wrapper: disposal frees the cone.
            /// </summary>
            internal gp_Cone(global::gp_Cone* nativeInstance) : base(nativeInstance, true)
            {
            }

            internal global::gp_Cone* NativeInstance
            {
                get
                {
                    return (global::gp_Cone*)_NativeInstance;
                }
            }

            /// <summary>
            /// The radius goes to Module1.aodu; RefRadius reads offset 96 directly.
            /// </summary>
            public void SetRadius(double theR)
            {
                Module1.aodu(_NativeInstance, theR);
                GC.KeepAlive(this);
            }

            /// <summary>
            /// The angle goes to Module1.aodt; SemiAngle reads offset 104 directly.
            /// </summary>
            public void SetSemiAngle(double theAng)
            {
                Module1.aodt(_NativeInstance, theAng);
                GC.KeepAlive(this);
            }

            /// <summary>
            /// Negates, in place, the three doubles of the gp_Dir at offset 48: (0, 0, 1) becomes
            /// (0, 0, -1). Negation keeps the vector's length, so no renormalizing is needed.
            /// </summary>
            public void UReverse()
            {
                global::gp_Dir* thedirection = (global::gp_Dir*)((byte*)(_NativeInstance) + (nint)48);
                *(double*)(thedirection) = -(*(double*)(thedirection));
                *(double*)((byte*)(thedirection) + (nint)8) = -(*(double*)((byte*)(thedirection) + (nint)8));
                *(double*)((byte*)(thedirection) + (nint)16) = -(*(double*)((byte*)(thedirection) + (nint)16));
                GC.KeepAlive(this);
            }

            /// <summary>
            /// Passes this block to Module1.uve instead of editing fields directly.
            /// </summary>
            public void VReverse()
            {
                Module1.uve(_NativeInstance);
                GC.KeepAlive(this);
            }

            /// <summary>
            /// Retypes the cone pointer itself as a gp_Ax3 pointer, so this relies on that data
            /// lying at offset 0 of the cone, and passes it to Module1.moe.
            /// </summary>
            [return: MarshalAs(UnmanagedType.U1)]
            public bool Direct()
            {
                bool result = Module1.moe((global::gp_Ax3*)(_NativeInstance));
                GC.KeepAlive(this);
                return result;
            }

            /// <summary>
            /// Reads the double at offset 96.
            /// </summary>
            public double RefRadius()
            {
                double result = *(double*)((byte*)(_NativeInstance) + (nint)96);
                GC.KeepAlive(this);
                return result;
            }

            /// <summary>
            /// Reads the double at offset 104, just after RefRadius's slot.
            /// </summary>
            public double SemiAngle()
            {
                double result = *(double*)((byte*)(_NativeInstance) + (nint)104);
                GC.KeepAlive(this);
                return result;
            }
        }
    }
}
namespace TELVIBEX
{
    namespace Occt
    {
        /// <summary>
        /// Lifetime base for cylinder wrappers, with the same ownership and disposal rules as the
        /// other geometry bases.
        /// </summary>
        public unsafe abstract class NativeCylinderBase : IDisposable
        {
            /// <summary>
            /// Raw pointer to the native cylinder; null once disposed.
            /// </summary>
            private protected global::gp_Cylinder* _NativeInstance;
            protected bool _DeleteOnFinalize;

            /// <summary>
            /// Owned cylinders are released through Module1.aiop, then the pointer is nulled.
            /// </summary>
            protected virtual void DeleteInstance()
            {
                global::gp_Cylinder* self = _NativeInstance;
                if (self != null)
                {
                    Module1.aiop(self);
                    _NativeInstance = null;
                }
            }

            internal NativeCylinderBase(global::gp_Cylinder* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
            {
                _NativeInstance = null;
                _DeleteOnFinalize = true;
                _NativeInstance = instance;
                _DeleteOnFinalize = deleteOnFinalize;
            }

            private void ReleaseOnFinalize()
            {
                ReleaseNative();
            }

            /// <summary>
            /// Frees only owned blocks but always clears the pointer.
            /// </summary>
            private void ReleaseNative()
            {
                if (_NativeInstance != null)
                {
                    if (_DeleteOnFinalize)
                    {
                        DeleteInstance();
                    }
                    _NativeInstance = null;
                }
            }

            [return: MarshalAs(UnmanagedType.U1)]
            public bool IsDisposed()
            {
                return _NativeInstance == null;
            }

            /// <summary>
            /// Address equality with an instance of this runtime type or a subclass.
            /// </summary>
            [return: MarshalAs(UnmanagedType.U1)]
            public override bool Equals(object obj)
            {
                if (GetType().IsInstanceOfType(obj))
                {
                    GC.KeepAlive(this);
                    return _NativeInstance == ((NativeCylinderBase)(obj))._NativeInstance;
                }
                return false;
            }

            /// <summary>
            /// Unchecked int of the address; 0 once disposed.
            /// </summary>
            public override int GetHashCode()
            {
                return (int)(_NativeInstance);
            }

            /// <summary>
            /// Same release on both paths.
            /// </summary>
            protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
            {
                if (disposing)
                {
                    ReleaseNative();
                }
                else
                {
                    ReleaseNative();
                }
            }

            /// <summary>
            /// Release, then suppress finalization.
            /// </summary>
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
                GC.KeepAlive(this);
            }

            ~NativeCylinderBase()
            {
                Dispose(false);
            }

            /// <summary>
            /// No block: IsDisposed is true.
            /// </summary>
            public NativeCylinderBase(InitMode init)
            {
                _NativeInstance = null;
                _DeleteOnFinalize = true;
            }

            public enum InitMode
            {
                Uninitialized = 0
            }
        }
    }
}
namespace TELVIBEX
{
    namespace Occt
    {
        public unsafe sealed partial class gp_Cylinder : NativeCylinderBase
        {
            /// <summary>
            /// Borrowing wrapper; the native cylinder must stay valid and in place.
            /// </summary>
            internal gp_Cylinder(ref global::gp_Cylinder nativeInstance) : base((global::gp_Cylinder*)Unsafe.AsPointer(ref nativeInstance), false)
            {
            }

            /// <summary>
            /// Owning wrapper: disposal frees the cylinder.
            /// </summary>
            internal gp_Cylinder(global::gp_Cylinder* nativeInstance) : base(nativeInstance, true)
            {
            }

            internal global::gp_Cylinder* NativeInstance
            {
                get
                {
                    return (global::gp_Cylinder*)_NativeInstance;
                }
            }

            /// <summary>
            /// The radius goes to Module1.aodp; Radius reads offset 96 directly.
            /// </summary>
            public void SetRadius(double theR)
            {
                Module1.aodp(_NativeInstance, theR);
                GC.KeepAlive(this);
            }

            /// <summary>
            /// Negates in place the three doubles of the gp_Dir at offset 48, with the same layout
            /// and effect as the cone's UReverse: (1, 0, 0) becomes (-1, 0, 0).
            /// </summary>
            public void UReverse()
            {
                global::gp_Dir* thedirection = (global::gp_Dir*)((byte*)(_NativeInstance) + (nint)48);
                *(double*)(thedirection) = -(*(double*)(thedirection));
                *(double*)((byte*)(thedirection) + (nint)8) = -(*(double*)((byte*)(thedirection) + (nint)8));
                *(double*)((byte*)(thedirection) + (nint)16) = -(*(double*)((byte*)(thedirection) + (nint)16));
                GC.KeepAlive(this);
            }

            /// <summary>
            /// Unlike the cone, which calls Module1.uve, this negates in place the three doubles of
            /// the gp_Dir at offset 24: (0, 1, 0) becomes (0, -1, 0).
            /// </summary>
            public void VReverse()
            {
                global::gp_Dir* thedirection = (global::gp_Dir*)((byte*)(_NativeInstance) + (nint)24);
                *(double*)(thedirection) = -(*(double*)(thedirection));
                *(double*)((byte*)(thedirection) + (nint)8) = -(*(double*)((byte*)(thedirection) + (nint)8));
                *(double*)((byte*)(thedirection) + (nint)16) = -(*(double*)((byte*)(thedirection) + (nint)16));
                GC.KeepAlive(this);
            }

            /// <summary>
            /// Retypes the cylinder pointer as a gp_Ax3 pointer, so it relies on that data starting
            /// at offset 0, and returns the result of Module1.moe.
            /// </summary>
            [return: MarshalAs(UnmanagedType.U1)]
            public bool Direct()
            {
                bool result = Module1.moe((global::gp_Ax3*)(_NativeInstance));
                GC.KeepAlive(this);
                return result;
            }

            /// <summary>
            /// Reads the double at offset 96 directly.
            /// </summary>
            public double Radius()
            {
                double result = *(double*)((byte*)(_NativeInstance) + (nint)96);
                GC.KeepAlive(this);
                return result;
            }
        }
    }
}
