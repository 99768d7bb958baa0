/*
 * Applies a native transform builder to a shape. The three Perform overloads all call Module1.akoz
 * and differ only in which copy flags they default. The shape is passed as the argument's
 * NativeInstance pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed partial class BRepBuilderAPI_Transform : BRepBuilderAPI_ModifyShape
    {
        internal new unsafe global::BRepBuilderAPI_Transform* NativeInstance => (global::BRepBuilderAPI_Transform*)_NativeInstance;

        /// <summary>
        /// Both copy flags default to false here.
        /// </summary>
        public unsafe void Perform(TELVIBEX.Occt.TopoDS_Shape theShape)
        {
            global::TopoDS_Shape* __local_theShape = theShape.NativeInstance;
            global::Module1.akoz((global::BRepBuilderAPI_Transform*)_NativeInstance, __local_theShape, false, false);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Only the mesh copy flag is defaulted, so Perform(s, true) passes true, false.
        /// </summary>
        public unsafe void Perform(TELVIBEX.Occt.TopoDS_Shape theShape, [MarshalAs(UnmanagedType.U1)] bool theCopyGeom)
        {
            global::TopoDS_Shape* __local_theShape = theShape.NativeInstance;
            global::Module1.akoz((global::BRepBuilderAPI_Transform*)_NativeInstance, __local_theShape, theCopyGeom, false);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Both flags are forwarded as given.
        /// </summary>
        public unsafe void Perform(TELVIBEX.Occt.TopoDS_Shape theShape, [MarshalAs(UnmanagedType.U1)] bool theCopyGeom, [MarshalAs(UnmanagedType.U1)] bool theCopyMesh)
        {
            global::TopoDS_Shape* __local_theShape = theShape.NativeInstance;
            global::Module1.akoz((global::BRepBuilderAPI_Transform*)_NativeInstance, __local_theShape, theCopyGeom, theCopyMesh);
            GC.KeepAlive(this);
        }
    }
}
