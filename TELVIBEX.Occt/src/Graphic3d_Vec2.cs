/*
 * Wraps a native pair of floats, with x at byte offset 0 and y at offset 4. Components are read
 * and written directly through the pointer, while Multiply, Dot, Modulus and SquareModulus are
 * forwarded to Module1. Each member ends with GC.KeepAlive(this) so the wrapper stays reachable
 * until the native access is finished. The two constructors differ only in the deleteOnFinalize
 * flag they pass to NativeVec2Base.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed class Graphic3d_Vec2 : NativeVec2Base
    {
        /// <summary>
        /// Takes the address of the caller's struct and passes deleteOnFinalize false, so that
        /// storage must stay alive and at a fixed address for as long as this wrapper uses it.
        /// </summary>
        public unsafe Graphic3d_Vec2(ref global::NativeVector2 nativeInstance)
            : base((global::NativeVector2*)Unsafe.AsPointer(ref nativeInstance), deleteOnFinalize: false)
        {
        }

        /// <summary>
        /// Passes deleteOnFinalize true, handing responsibility for the pointed-to memory to the
        /// base.
        /// </summary>
        public unsafe Graphic3d_Vec2(global::NativeVector2* nativeInstance)
            : base(nativeInstance, deleteOnFinalize: true)
        {
        }

        public unsafe global::NativeVector2* NativeInstance => _NativeInstance;

        public static int Length()
        {
            return 2;
        }

        public unsafe void SetValues(float theX, float theY)
        {
            // Writes theX at offset 0 and theY at offset 4, e.g. SetValues(1.5f, -2f) leaves x()
            // 1.5 and y() -2.
            global::NativeVector2* nativeStruct = _NativeInstance;
            *(float*)nativeStruct = theX;
            *(float*)((nint)nativeStruct + 4) = theY;
            GC.KeepAlive(this);
        }

        public unsafe float x()
        {
            float x_Struct = *(float*)_NativeInstance;
            GC.KeepAlive(this);
            return x_Struct;
        }

        public unsafe float y()
        {
            float y_Struct = *(float*)((nint)_NativeInstance + 4);
            GC.KeepAlive(this);
            return y_Struct;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsEqual(global::TELVIBEX.Occt.Graphic3d_Vec2 theOther)
        {
            int result;
            global::NativeVector2* other_Instance;
            global::NativeVector2* nativeStruct;
            other_Instance=theOther._NativeInstance;
            nativeStruct = _NativeInstance;
            // Exact float comparison per component, so (0.1f, 2f) differs from (0.1000001f, 2f),
            // and a NaN component makes the result false.
            if (*(float*)nativeStruct == *(float*)other_Instance && *(float*)((nint)nativeStruct + 4) == *(float*)((nint)other_Instance + 4))
            {
                result = 1;
            }
            else
            {
                result = 0;
            }

            GC.KeepAlive(this);
            return (byte)result != 0;
        }

        public unsafe void Multiply(float theFactor)
        {
            // Scaling happens in Module1.uiu on the native memory; this wrapper only supplies the
            // pointer and factor.
            Module1.uiu(_NativeInstance, theFactor);
            GC.KeepAlive(this);
        }

        public unsafe float maxComp()
        {
            float maxComp_Struct;
            float x_Struct;
            float y_Struct;
            global::NativeVector2* nativeStruct;
            nativeStruct= _NativeInstance;
            // y_Struct holds the component at offset 0 and x_Struct the one at offset 4, despite
            // their names.
            y_Struct = *(float*)nativeStruct;
            x_Struct = *(float*)((nint)nativeStruct + 4);
            // Returns the larger component, e.g. (3, 5) gives 5; on a tie or a NaN comparison the
            // offset-4 value is returned.
            if (y_Struct > x_Struct)
            {
                maxComp_Struct = y_Struct;
            }
            else
            {
                maxComp_Struct = x_Struct;
            }

            GC.KeepAlive(this);
            return maxComp_Struct;
        }

        public unsafe float minComp()
        {
            float result;
            float x_Struct;
            float y_Struct;
            global::NativeVector2* nativeStruct;
            nativeStruct = _NativeInstance;
            y_Struct = *(float*)nativeStruct;
            x_Struct = *(float*)((nint)nativeStruct + 4);
            // Returns the smaller component, e.g. (3, 5) gives 3; on a tie or NaN the offset-4
            // value is returned.
            if (y_Struct < x_Struct)
            {
                result = y_Struct;
            }
            else
            {
                result = x_Struct;
            }

            GC.KeepAlive(this);
            return result;
        }

        public unsafe float Dot(global::TELVIBEX.Occt.Graphic3d_Vec2 theOther)
        {
            float result;
            // Only theOther's pointer is read here; its own wrapper is not kept alive by this
            // call.
            global::NativeVector2* _nativeInstance_ = theOther._NativeInstance;
            result = Module1.uir(_NativeInstance, _nativeInstance_);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe float Modulus()
        {
            float result = Module1.uiq(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe float SquareModulus()
        {
            float result = Module1.uip(_NativeInstance);
            GC.KeepAlive(this);
            return result;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public sealed override unsafe bool Equals(object? obj)
        {
            // The same instance is always equal to itself, even when a component is NaN and the
            // value comparison below would fail.
            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }
            if (object.ReferenceEquals(null, obj))
            {
                GC.KeepAlive(this);
                return false;
            }

            int result;
            global::NativeVector2* other_Instance;
            global::NativeVector2* nativeStruct;
            Type runtimeType;
            Type runtimeType2=GetType();
            runtimeType = obj.GetType();
            // The class is sealed, so in practice only another Graphic3d_Vec2 passes this check
            // before the cast below.
            if (!runtimeType2.Equals(runtimeType) && !runtimeType.IsSubclassOf(runtimeType2))
            {
                GC.KeepAlive(this);
                return false;
            }
            other_Instance = ((global::TELVIBEX.Occt.Graphic3d_Vec2)obj)._NativeInstance;
            nativeStruct = _NativeInstance;
            // Compares by value, not by pointer, so two wrappers over separate memory holding (1,
            // 2) are equal.
            if (*(float*)nativeStruct == *(float*)other_Instance && *(float*)((nint)nativeStruct + 4) == *(float*)((nint)other_Instance + 4))
            {
                result = 1;
            }
            else
            {
                result = 0;
            }

            GC.KeepAlive(this);
            return (byte)result != 0;
        }
    }

}
