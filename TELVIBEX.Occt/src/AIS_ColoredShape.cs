/*
 * Wraps a native AIS_ColoredShape pointer. Custom color, transparency, width and the removal of
 * custom aspects for a sub-shape are each forwarded to a Module1 function, together with this
 * object and the sub-shape's native pointer. ChangeCustomAspectsMap builds a new native map,
 * passes it along with the map field at offset 432 to Module1.ncw, and returns it in a managed
 * wrapper.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using TELVIBEX.Occt;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// AIS_Shape presentation extension with per-sub-shape attributes.
    /// </summary>
    public sealed unsafe partial class AIS_ColoredShape : AIS_Shape
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal unsafe AIS_ColoredShape(global::AIS_ColoredShape* nativeInstance) : base((global::AIS_Shape*)nativeInstance)
        {
        }

        internal new global::AIS_ColoredShape* NativeInstance
        {
            get => (global::AIS_ColoredShape*) _NativeInstance;
        }

        #region Methods

        /// <summary>
        /// Shorthand for the two-argument overload with theToUnregister set to false.
        /// </summary>
        public void UnsetCustomAspects(TopoDS_Shape theShape)
        {
            var __arg0 = theShape.NativeInstance;
            Module1.ajti(NativeInstance, __arg0, false);
            GC.KeepAlive(this);
        }

        public void UnsetCustomAspects(TopoDS_Shape theShape, [MarshalAs(UnmanagedType.U1)] bool theToUnregister)
        {
            var __arg0 = theShape.NativeInstance;
            Module1.ajti(NativeInstance, __arg0, theToUnregister);
            GC.KeepAlive(this);
        }

        public void SetCustomColor(TopoDS_Shape theShape, Quantity_Color theColor)
        {
            var __arg0 = theShape.NativeInstance;
            var __arg1 = theColor.NativeInstance;
            Module1.ajth(NativeInstance, __arg0, __arg1);
            GC.KeepAlive(this);
        }

        public void SetCustomTransparency(TopoDS_Shape theShape, double theTransparency)
        {
            var __arg0 = theShape.NativeInstance;
            Module1.ajtg(NativeInstance, __arg0, theTransparency);
            GC.KeepAlive(this);
        }

        public void SetCustomWidth(TopoDS_Shape theShape, double theLineWidth)
        {
            var __arg0 = theShape.NativeInstance;
            Module1.ajtf(NativeInstance, __arg0, theLineWidth);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Allocates 32 bytes through Module1.aipf. Module1.ncy constructs the map in that block
        /// only when the allocation returned a non-null pointer.
        /// </summary>
        public AIS_DataMapOfShapeDrawer ChangeCustomAspectsMap()
        {
            bhz* __ret = (bhz*)Module1.aipf((uint)(32));
            bhz* __ret_1 = default;
            bool __constructed = false;
            try
            {
                if ((bhz*)(__ret) != null)
                {
                    __ret_1 = Module1.ncy((bhz*)__ret);
                }
                else
                {
                    __ret_1 = (bhz*)(null);
                }
                __constructed = true;
            }
            finally
            {
                // If construction throws, __constructed is still false. The raw block is then
                // passed with Module1.kgk to Module1.___CxxCallUnwindDelDtor before the exception
                // propagates.
                if (!__constructed)
                {
                    Module1.___CxxCallUnwindDelDtor((delegate* <void*, void>)&Module1.kgk, __ret);
                }
            }
            // This runs only after construction has finished. The second argument is the address
            // of this shape's field at offset 432.
            Module1.ncw((bhz*)__ret_1, (bhz*)((nint)NativeInstance + 432));
            GC.KeepAlive(this);
            // A null pointer gives a null result instead of a wrapper.
            var ___ret_1 = __ret_1 is null? null : new AIS_DataMapOfShapeDrawer(__ret_1);
            return ___ret_1;
        }

        #endregion

        internal static new AIS_ColoredShape CreateDowncasted(global::AIS_ColoredShape* instance)
        {
            return new AIS_ColoredShape(instance);
        }
    }
}
