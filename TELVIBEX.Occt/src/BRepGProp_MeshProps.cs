using System;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Base mesh-based class to compute inertia properties of a shape - nodes, triangles, etc.
    /// </summary>
    public sealed class BRepGProp_MeshProps : global::TELVIBEX.Occt.GProp_GProps
    {
        public unsafe global::BRepGProp_MeshProps* NativeInstance => (global::BRepGProp_MeshProps*)_NativeInstance;

        public unsafe BRepGProp_MeshProps.BRepGProp_MeshObjType GetMeshObjType()
        {
            // Reads an int at offset 128 of the native object directly and casts it to the enum.
            // Vinert must stay 0 and Sinert 1 to match the stored value.
            var __ret = *(int*)((byte*)_NativeInstance + 128);
            global::System.GC.KeepAlive(this);
            return (BRepGProp_MeshProps.BRepGProp_MeshObjType)__ret;
        }

        /// <summary>
        /// Defines, of which type a shape components to compute.
        /// </summary>
        public enum BRepGProp_MeshObjType
        {
            /// <summary>
            /// Collect objects of this types to compute values for volumentric object.
            /// </summary>
            Vinert,
            /// <summary>
            /// Collect objects of this types to compute values for surface object.
            /// </summary>
            Sinert,
        }
    }
}
