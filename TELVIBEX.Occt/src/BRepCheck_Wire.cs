/*
 * Wraps a native BRepCheck_Wire check result so .NET code can run its status queries. Each query
 * casts the base pointer to the wire type, passes any face and edge arguments as their native
 * pointers, and casts the returned code to BRepCheck_Status. The overloads without Update send
 * false. GeometricControls is a setter and a getter on the same native entry point, and SetStatus
 * writes a status back into the result.
 */
using System;
using System.Runtime.InteropServices;
using opencascade;
namespace TELVIBEX.Occt
{
    public sealed unsafe partial class BRepCheck_Wire : BRepCheck_Result
    {
        public new global::BRepCheck_Wire* NativeInstance
        {
            get
            {
                return (global::BRepCheck_Wire*) _NativeInstance;
            }
        }
        public BRepCheck_Status Closed()
        {
            var __ret =  Module1.aktj((global::BRepCheck_Wire*) _NativeInstance, false);
            GC.KeepAlive(this);
            return (BRepCheck_Status) __ret;
        }
        public BRepCheck_Status Closed([MarshalAs(UnmanagedType.U1)] bool Update)
        {
            var __ret =  Module1.aktj((global::BRepCheck_Wire*) _NativeInstance, Update);
            GC.KeepAlive(this);
            return (BRepCheck_Status) __ret;
        }
        /// <summary>
        /// The same kind of query as Closed, but run against F. The face wrapper must be non-null,
        /// because its pointer is read before the native call.
        /// </summary>
        public BRepCheck_Status Closed2d(TopoDS_Face F)
        {
            var __ret =  Module1.akti((global::BRepCheck_Wire*) _NativeInstance, F.NativeInstance, false);
            GC.KeepAlive(this);
            return (BRepCheck_Status) __ret;
        }
        public BRepCheck_Status Closed2d(TopoDS_Face F, [MarshalAs(UnmanagedType.U1)] bool Update)
        {
            var __ret =  Module1.akti((global::BRepCheck_Wire*) _NativeInstance, F.NativeInstance, Update);
            GC.KeepAlive(this);
            return (BRepCheck_Status) __ret;
        }

        public BRepCheck_Status Orientation(TopoDS_Face F)
        {
            var __ret =  Module1.akth((global::BRepCheck_Wire*) _NativeInstance, F.NativeInstance, false);
            GC.KeepAlive(this);
            return (BRepCheck_Status) __ret;
        }
        public BRepCheck_Status Orientation(TopoDS_Face F, [MarshalAs(UnmanagedType.U1)] bool Update)
        {
            var __ret =  Module1.akth((global::BRepCheck_Wire*) _NativeInstance, F.NativeInstance, Update);
            GC.KeepAlive(this);
            return (BRepCheck_Status) __ret;
        }

        /// <summary>
        /// The three shapes are passed as native pointers in the order F, E1, E2. A null wrapper
        /// for any of them throws before native code runs.
        /// </summary>
        public BRepCheck_Status SelfIntersect(TopoDS_Face F, TopoDS_Edge E1, TopoDS_Edge E2)
        {
            var __ret =  Module1.aktg((global::BRepCheck_Wire*) _NativeInstance, F.NativeInstance, E1.NativeInstance, E2.NativeInstance, false);
            GC.KeepAlive(this);
            return (BRepCheck_Status) __ret;
        }
        public BRepCheck_Status SelfIntersect(TopoDS_Face F, TopoDS_Edge E1, TopoDS_Edge E2, [MarshalAs(UnmanagedType.U1)] bool Update)
        {
            var __ret =  Module1.aktg((global::BRepCheck_Wire*) _NativeInstance, F.NativeInstance, E1.NativeInstance, E2.NativeInstance, Update);
            GC.KeepAlive(this);
            return (BRepCheck_Status) __ret;
        }

        /// <summary>
        /// The setter half of a get/set pair. Both halves call aktf and differ only in whether the
        /// flag B is passed.
        /// </summary>
        public void GeometricControls([MarshalAs(UnmanagedType.U1)] bool B)
        {
            Module1.aktf((global::BRepCheck_Wire*) _NativeInstance, B);
            GC.KeepAlive(this);
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public bool GeometricControls()
        {
            var __ret = (bool) Module1.aktf((global::BRepCheck_Wire*) _NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }
        /// <summary>
        /// The managed enum is cast straight to the native BRepCheck_Status, so the two enums must
        /// keep matching numeric values.
        /// </summary>
        public void SetStatus(BRepCheck_Status theStatus)
        {
            Module1.akte((global::BRepCheck_Wire*) _NativeInstance, (global::BRepCheck_Status) theStatus);
            GC.KeepAlive(this);
        }

        public static new BRepCheck_Wire CreateDowncasted(global::BRepCheck_Wire* instance)
        {
            return new BRepCheck_Wire(instance);
        }
    }
}
