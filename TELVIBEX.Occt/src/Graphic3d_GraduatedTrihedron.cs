/*
 * Exposes the settings of a native graduated trihedron by reading and writing fixed byte offsets
 * into the object held by GraduatedTrihedronBase; the nested AxisAspect does the same for one axis
 * through AxisAspectBase. Plain values are copied straight in or out. The two font strings and the
 * axis name are instead handed to Module1 helpers, together with the address of the field inside
 * the native object. Each accessor ends with GC.KeepAlive, so the wrapper, and any native object
 * it owns, stays alive until the access finishes. Members assume a live native pointer and do not
 * check for one.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;
    public sealed class Graphic3d_GraduatedTrihedron : GraduatedTrihedronBase
    {
        /// <summary>
        /// A wrapper made this way borrows the pointer: deleteOnFinalize is false, so disposing it
        /// never releases the native trihedron.
        /// </summary>
        public unsafe Graphic3d_GraduatedTrihedron(global::Graphic3d_GraduatedTrihedron* nativeInstance) : base(nativeInstance, false)
        {}

        public unsafe Graphic3d_GraduatedTrihedron(global::Graphic3d_GraduatedTrihedron* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
        {}
        public unsafe global::Graphic3d_GraduatedTrihedron* NativeInstance
        {
            get
            {
                return this._NativeInstance;
            }
        }

        /// <summary>
        /// The six bounds go into static fields of Module1, not into this native object. The method
        /// then writes Module1.gtl into the first int of the object, the same slot that
        /// EnableAutoScreenBounds fills.
        /// </summary>
        public unsafe void SetMinMax(double xmin, double ymin, double zmin, double xmax, double ymax, double zmax)
        {
            Module1.GraduatedTrihedronMinX = xmin;
            Module1.GraduatedTrihedronMinY = ymin;
            Module1.GraduatedTrihedronMinZ = zmin;
            Module1.GraduatedTrihedronMaxX = xmax;
            Module1.GraduatedTrihedronMaxY = ymax;
            Module1.GraduatedTrihedronMaxZ = zmax;
            *(int*)this._NativeInstance = Module1.gtl;
            GC.KeepAlive(this);
        }

        public unsafe void EnableAutoScreenBounds()
        {
            *(int*)this._NativeInstance = Module1.gtl;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Writes 0 into the first int, the slot that EnableAutoScreenBounds and SetMinMax set to
        /// Module1.gtl.
        /// </summary>
        public unsafe void DisableAutoScreenBounds()
        {
            *(int*)this._NativeInstance = 0;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The arrow length is a float at byte 36 of the native object, read and written without a
        /// range check.
        /// </summary>
        public unsafe float ArrowsLength()
        {
            var result = *(float*)((nint)this._NativeInstance + 36);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe void SetArrowsLength(float theValue)
        {
            *(float*)((nint)this._NativeInstance + 36) = theValue;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The grid and axes flags at bytes 52 and 53 are single bytes. Any nonzero byte reads as
        /// true, and the setters store a one-byte C# bool.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool ToDrawGrid()
        {
            var result = *(byte*)((nint)this._NativeInstance + 52) != 0;
            GC.KeepAlive(this);
            return result;
        }

        public unsafe void SetDrawGrid([MarshalAs(UnmanagedType.U1)] bool theToDraw)
        {
            *(bool*)((nint)this._NativeInstance + 52) = theToDraw;
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool ToDrawAxes()
        {
            var result = *(byte*)((nint)this._NativeInstance + 53) != 0;
            GC.KeepAlive(this);
            return result;
        }

        public unsafe void SetDrawAxes([MarshalAs(UnmanagedType.U1)] bool theToDraw)
        {
            *(bool*)((nint)this._NativeInstance + 53) = theToDraw;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// theFont must not be null, because its NativeInstance is read first. The string is not
        /// written directly; it is passed, with the address of byte 4, to
        /// Module1.AssignAsciiString.
        /// </summary>
        public unsafe void SetNamesFont(TCollection_AsciiString theFont)
        {
            var arg0 = theFont.NativeInstance;
            Module1.AssignAsciiString(
                (global::TCollection_AsciiString*)((nint)this._NativeInstance + 4), 
                arg0);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// NamesSize sits at byte 16 and ValuesSize at byte 32. Each is a plain int, and zero or
        /// negative values are stored as given.
        /// </summary>
        public unsafe int NamesSize()
        {
            var result = *(int*)((nint)this._NativeInstance + 16);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe void SetNamesSize(int theValue)
        {
            *(int*)((nint)this._NativeInstance + 16) = theValue;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Works like SetNamesFont but targets the string field at byte 20, so theFont must not be
        /// null here either.
        /// </summary>
        public unsafe void SetValuesFont(TCollection_AsciiString theFont)
        {
            var arg0 = theFont.NativeInstance;
            Module1.AssignAsciiString(
                (global::TCollection_AsciiString*)((nint)this._NativeInstance + 20), 
                arg0);
            GC.KeepAlive(this);
        }

        public unsafe int ValuesSize()
        {
            var result = *(int*)((nint)this._NativeInstance + 32);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe void SetValuesSize(int theValue)
        {
            *(int*)((nint)this._NativeInstance + 32) = theValue;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Wraps one axis aspect. As with the trihedron wrapper, the one-argument constructor
        /// borrows the pointer and never releases it.
        /// </summary>
        public sealed class AxisAspect : AxisAspectBase
        {
            public unsafe AxisAspect(global::Graphic3d_GraduatedTrihedron.AxisAspect* nativeInstance) : base(nativeInstance, false)
            {}

            public unsafe AxisAspect(global::Graphic3d_GraduatedTrihedron.AxisAspect* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
            {}
            public unsafe global::Graphic3d_GraduatedTrihedron.AxisAspect* NativeInstance
            {
                get
                {
                    return this._NativeInstance;
                }
            }

            /// <summary>
            /// Passes the name and this aspect's pointer, viewed as a TCollection_ExtendedString at
            /// byte 0, to Module1.ajsy. AxisAspectBase.DeleteInstance uses the same view of byte 0
            /// when it releases the aspect.
            /// </summary>
            public unsafe void SetName(TCollection_ExtendedString theName)
            {
                var arg0 = theName.NativeInstance;
                Module1.ajsy(
                    (global::TCollection_ExtendedString*)_NativeInstance, 
                    arg0);
                GC.KeepAlive(this);
            }

            /// <summary>
            /// Bytes 8, 9 and 10 hold the name, tickmark and value flags. Any nonzero byte reads as
            /// true, and each setter changes only its own byte.
            /// </summary>
            [return: MarshalAs(UnmanagedType.U1)]
            public unsafe bool ToDrawName()
            {
                var result = *(byte*)((nint)_NativeInstance + 8) != 0;
                GC.KeepAlive(this);
                return result;
            }

            public unsafe void SetDrawName([MarshalAs(UnmanagedType.U1)] bool theToDraw)
            {
                *(bool*)((nint)_NativeInstance + 8) = theToDraw;
                GC.KeepAlive(this);
            }

            [return: MarshalAs(UnmanagedType.U1)]
            public unsafe bool ToDrawTickmarks()
            {
                var result = *(byte*)((nint)_NativeInstance + 9) != 0;
                GC.KeepAlive(this);
                return result;
            }

            public unsafe void SetDrawTickmarks([MarshalAs(UnmanagedType.U1)] bool theToDraw)
            {
                *(bool*)((nint)_NativeInstance + 9) = theToDraw;
                GC.KeepAlive(this);
            }

            [return: MarshalAs(UnmanagedType.U1)]
            public unsafe bool ToDrawValues()
            {
                var result = *(byte*)((nint)_NativeInstance + 10) != 0;
                GC.KeepAlive(this);
                return result;
            }

            public unsafe void SetDrawValues([MarshalAs(UnmanagedType.U1)] bool theToDraw)
            {
                *(bool*)((nint)_NativeInstance + 10) = theToDraw;
                GC.KeepAlive(this);
            }

            /// <summary>
            /// TickmarksNumber at byte 24 and TickmarksLength at byte 28 are raw ints, so zero or
            /// negative values are stored unchanged.
            /// </summary>
            public unsafe int TickmarksNumber()
            {
                var result = *(int*)((nint)_NativeInstance + 24);
                GC.KeepAlive(this);
                return result;
            }

            public unsafe void SetTickmarksNumber(int theValue)
            {
                *(int*)((nint)_NativeInstance + 24) = theValue;
                GC.KeepAlive(this);
            }

            public unsafe int TickmarksLength()
            {
                var result = *(int*)((nint)_NativeInstance + 28);
                GC.KeepAlive(this);
                return result;
            }

            public unsafe void SetTickmarksLength(int theValue)
            {
                *(int*)((nint)_NativeInstance + 28) = theValue;
                GC.KeepAlive(this);
            }

            /// <summary>
            /// ValuesOffset is the int at byte 44 and NameOffset the int at byte 48. Both are
            /// written without range checks.
            /// </summary>
            public unsafe int ValuesOffset()
            {
                var result = *(int*)((nint)_NativeInstance + 44);
                GC.KeepAlive(this);
                return result;
            }

            public unsafe void SetValuesOffset(int theValue)
            {
                *(int*)((nint)_NativeInstance + 44) = theValue;
                GC.KeepAlive(this);
            }

            public unsafe int NameOffset()
            {
                var result = *(int*)((nint)_NativeInstance + 48);
                GC.KeepAlive(this);
                return result;
            }

            public unsafe void SetNameOffset(int theValue)
            {
                *(int*)((nint)_NativeInstance + 48) = theValue;
                GC.KeepAlive(this);
            }
        }
    }
}
