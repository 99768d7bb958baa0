/*
 * Exposes a native BRepCheck_Shell check result to .NET. Each method casts the _NativeInstance
 * pointer held by BRepCheck_Result to the shell type, makes one native call and converts what
 * comes back to a managed type. Closed and Orientation each come as a pair, and the overload
 * without Update passes false. GC.KeepAlive after every call keeps the wrapper reachable until the
 * native call has returned, so its finalizer cannot run in between.
 */
using System;
using System.Runtime.InteropServices;
using opencascade;
namespace TELVIBEX.Occt
{
    public sealed unsafe partial class BRepCheck_Shell : BRepCheck_Result
    {
        /// <summary>
        /// A typed view of the base class's pointer. Because it hides rather than overrides, code
        /// holding a BRepCheck_Result reference still sees the base property.
        /// </summary>
        internal new global::BRepCheck_Shell* NativeInstance
        {
            get
            {
                return (global::BRepCheck_Shell*) _NativeInstance;
            }
        }
        public BRepCheck_Status Closed()
        {
            var __ret =  Module1.akts((global::BRepCheck_Shell*) _NativeInstance, false);
            GC.KeepAlive(this);
            return (BRepCheck_Status) __ret;
        }
        public BRepCheck_Status Closed([MarshalAs(UnmanagedType.U1)] bool Update)
        {
            var __ret =  Module1.akts((global::BRepCheck_Shell*) _NativeInstance, Update);
            GC.KeepAlive(this);
            return (BRepCheck_Status) __ret;
        }

        public BRepCheck_Status Orientation()
        {
            var __ret =  Module1.aktr((global::BRepCheck_Shell*) _NativeInstance, false);
            GC.KeepAlive(this);
            return (BRepCheck_Status) __ret;
        }
        public BRepCheck_Status Orientation([MarshalAs(UnmanagedType.U1)] bool Update)
        {
            var __ret =  Module1.aktr((global::BRepCheck_Shell*) _NativeInstance, Update);
            GC.KeepAlive(this);
            return (BRepCheck_Status) __ret;
        }

        public void SetUnorientable()
        {
            Module1.aktq((global::BRepCheck_Shell*) _NativeInstance);
            GC.KeepAlive(this);
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsUnorientable()
        {
            var __ret = (bool) Module1.aktp((global::BRepCheck_Shell*) _NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// theSets must be non-null, since its NativeInstance is read before the native call runs.
        /// The count comes back as an int.
        /// </summary>
        public int NbConnectedSet(TopTools_ListOfShape theSets)
        {
            var __ret = (int) Module1.akto((global::BRepCheck_Shell*) _NativeInstance, theSets.NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }
        internal static new BRepCheck_Shell CreateDowncasted(global::BRepCheck_Shell* instance)
        {
            return new BRepCheck_Shell(instance);
        }
    }
}
