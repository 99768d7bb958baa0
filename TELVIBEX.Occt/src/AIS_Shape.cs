/*
 * Wraps a native AIS_Shape pointer. Assigning a shape writes it into the field at offset 288
 * through Module1.auhu and then sets the byte at offset 424 to 1. Deviation, angle and hidden-line
 * settings are forwarded to Module1 functions. Two static methods map between integer selection
 * modes and TopAbs_ShapeEnum values. CreateDowncasted chooses an AIS_ColoredShape,
 * AIS_TexturedShape or AIS_Shape wrapper for a native pointer.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using TELVIBEX.Occt;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Presentable object which takes a TopoDS_Shape as parameter
    /// </summary>
    public unsafe partial class AIS_Shape : AIS_InteractiveObject
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal unsafe AIS_Shape(global::AIS_Shape* nativeInstance) : base((global::AIS_InteractiveObject*)nativeInstance)
        {
        }

        internal new global::AIS_Shape* NativeInstance
        {
            get => (global::AIS_Shape*) _NativeInstance;
        }

        #region Methods

        /// <summary>
        /// SetShape and Set have identical bodies. The byte at 424 is set to 1 after the shape is
        /// stored, on every call, even when the same shape is passed again.
        /// </summary>
        public void SetShape(TopoDS_Shape theShape)
        {
            var __arg0 = theShape.NativeInstance;
            var __native = NativeInstance;
            Module1.auhu((global::TopoDS_Shape*)((nint)__native + 288), __arg0);
            *(byte*)((nint)__native + 424) = 1;
            GC.KeepAlive(this);
        }

        public void Set(TopoDS_Shape theShape)
        {
            var __arg0 = theShape.NativeInstance;
            var __native = NativeInstance;
            Module1.auhu((global::TopoDS_Shape*)((nint)__native + 288), __arg0);
            *(byte*)((nint)__native + 424) = 1;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// With an argument, the value goes to the void form of Module1.ajtu. The parameterless
        /// overload below calls the bool-returning form and passes its result back.
        /// </summary>
        public void SetOwnDeviationCoefficient(double aCoefficient)
        {
            Module1.ajtu(NativeInstance, aCoefficient);
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool SetOwnDeviationCoefficient()
        {
            bool __ret = Module1.ajtu(NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Same pairing as the deviation coefficient, using Module1.ajtr for both overloads.
        /// </summary>
        public void SetOwnDeviationAngle(double anAngle)
        {
            Module1.ajtr(NativeInstance, anAngle);
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool SetOwnDeviationAngle()
        {
            bool __ret = Module1.ajtr(NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Forwards the angle to Module1.ajtt; UserAngle reads a value back through Module1.ajts.
        /// </summary>
        public void SetAngleAndDeviation(double anAngle)
        {
            Module1.ajtt(NativeInstance, anAngle);
            GC.KeepAlive(this);
        }

        public double UserAngle()
        {
            double __ret = Module1.ajts(NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Reads the int at offset 48 of the native object and passes that value, not the object
        /// pointer, to Module1.ajto together with the new type. TypeOfHLR passes the same int to
        /// Module1.ajtn.
        /// </summary>
        public void SetTypeOfHLR(Prs3d_TypeOfHLR theTypeOfHLR)
        {
            Module1.ajto(*(int*)((nint)NativeInstance + 48), (global::Prs3d_TypeOfHLR)theTypeOfHLR);
            GC.KeepAlive(this);
        }

        public Prs3d_TypeOfHLR TypeOfHLR()
        {
            var __ret = Module1.ajtn(*(int*)((nint)NativeInstance + 48));
            GC.KeepAlive(this);
            return (Prs3d_TypeOfHLR) __ret;
        }

        /// <summary>
        /// Maps selection modes 0 to 8 onto SHAPE, VERTEX, EDGE, WIRE, FACE, SHELL, SOLID,
        /// COMPSOLID and COMPOUND, in that order. Any other mode, such as -1 or 9, falls back to
        /// SHAPE, the same result as mode 0.
        /// </summary>
        public static TopAbs_ShapeEnum SelectionType(int theSelMode)
        {
            TopAbs_ShapeEnum __ret;
            switch (theSelMode)
            {
                case 0:
                    __ret = TopAbs_ShapeEnum.SHAPE;
                    break;
                case 1:
                    __ret = TopAbs_ShapeEnum.VERTEX;
                    break;
                case 2:
                    __ret = TopAbs_ShapeEnum.EDGE;
                    break;
                case 3:
                    __ret = TopAbs_ShapeEnum.WIRE;
                    break;
                case 4:
                    __ret = TopAbs_ShapeEnum.FACE;
                    break;
                case 5:
                    __ret = TopAbs_ShapeEnum.SHELL;
                    break;
                case 6:
                    __ret = TopAbs_ShapeEnum.SOLID;
                    break;
                case 7:
                    __ret = TopAbs_ShapeEnum.COMPSOLID;
                    break;
                case 8:
                    __ret = TopAbs_ShapeEnum.COMPOUND;
                    break;
                default:
                    __ret = TopAbs_ShapeEnum.SHAPE;
                    break;
            }
            return __ret;
        }

        /// <summary>
        /// Inverse of SelectionType: for each mode m from 0 to 8, SelectionMode(SelectionType(m))
        /// returns m. For example, FACE maps to 4 and 4 maps back to FACE. An enum value outside
        /// the listed members returns 0.
        /// </summary>
        public static int SelectionMode(TopAbs_ShapeEnum theShapeType)
        {
            int __ret;
            switch (theShapeType)
            {
                case TopAbs_ShapeEnum.COMPOUND:
                    __ret = 8;
                    break;
                case TopAbs_ShapeEnum.COMPSOLID:
                    __ret = 7;
                    break;
                case TopAbs_ShapeEnum.SOLID:
                    __ret = 6;
                    break;
                case TopAbs_ShapeEnum.SHELL:
                    __ret = 5;
                    break;
                case TopAbs_ShapeEnum.FACE:
                    __ret = 4;
                    break;
                case TopAbs_ShapeEnum.WIRE:
                    __ret = 3;
                    break;
                case TopAbs_ShapeEnum.EDGE:
                    __ret = 2;
                    break;
                case TopAbs_ShapeEnum.VERTEX:
                    __ret = 1;
                    break;
                case TopAbs_ShapeEnum.SHAPE:
                    __ret = 0;
                    break;
                default:
                    __ret = 0;
                    break;
            }
            return __ret;
        }

        #endregion

        /// <summary>
        /// A null pointer returns null rather than a wrapper.
        /// </summary>
        internal static new AIS_Shape CreateDowncasted(global::AIS_Shape* instance)
        {
            if (instance == null)
            {
                return null;
            }
            // The tests run in order, and the first one for which Module1.ajbs returns true
            // decides the wrapper. The test against Module1.ajtl() gives AIS_ColoredShape; the one
            // against Module1.ajtk() gives AIS_TexturedShape.
            if (Module1.ajbs((global::Standard_Transient*)instance, Module1.ajtl()))
            {
                return new AIS_ColoredShape((global::AIS_ColoredShape*)(instance));
            }
            if (Module1.ajbs((global::Standard_Transient*)instance, Module1.ajtk()))
            {
                return new AIS_TexturedShape((global::AIS_TexturedShape*)(instance));
            }
            // Neither test matched, so the pointer is wrapped as a plain AIS_Shape.
            return new AIS_Shape(instance);
        }
    }
}
