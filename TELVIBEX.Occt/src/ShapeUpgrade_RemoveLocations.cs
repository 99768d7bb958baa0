using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Removes all the local locations in the shape. 
    /// Stores history of modifications of the shape, which can be used by Tools inheriting ShapeExtend_BasicTool
    /// Source is the shape for which the local locations tobe removed. The 
    /// Result shape will be returned by method Value() after Perform(). 
    /// Implement exception safety: even if exception is raised in process, 
    /// the result shape will be returned and fields isDone and hasFailed 
    /// will contain correct values. 
    /// </summary>
    public sealed class ShapeUpgrade_RemoveLocations : Standard_Transient
    {
        public unsafe ShapeUpgrade_RemoveLocations(global::ShapeUpgrade_RemoveLocations* nativeInstance) : base((global::Standard_Transient*)nativeInstance)
        {
        }

        public unsafe global::ShapeUpgrade_RemoveLocations* NativeInstance
        {
            get => (global::ShapeUpgrade_RemoveLocations*)_NativeInstance;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool Remove(TopoDS_Shape theShape)
        {
            var __ret = OCCTInterop.ShapeUpgrade_RemoveLocations_Remove((global::ShapeUpgrade_RemoveLocations*)_NativeInstance, theShape.NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Set level of removing locations
        /// </summary>
        /// <param name="theLevel"></param>
        public unsafe void SetRemoveLevel(TopAbs_ShapeEnum theLevel)
        {
            var __that = (global::ShapeUpgrade_RemoveLocations*)_NativeInstance;
            // Levels ordered after TopAbs_FACE in the enum, such as TopAbs_EDGE, are stored as
            // TopAbs_FACE. The stored level therefore never goes past the face level.
            if (theLevel > TopAbs_ShapeEnum.TopAbs_FACE)
            {
                *(int*)((nint)__that + 8) = (int)TopAbs_ShapeEnum.TopAbs_FACE;
            }
            else
            {
                *(int*)((nint)__that + 8) = (int)theLevel;
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns current level of removing locations
        /// </summary>
        /// <returns></returns>
        public unsafe TopAbs_ShapeEnum RemoveLevel()
        {
            // The level is the int at offset 8. Casting it back to the enum does no validation, so
            // any stored int comes back as is.
            var __ret = *(int*)((nint)_NativeInstance + 8);
            GC.KeepAlive(this);
            return (TopAbs_ShapeEnum)__ret;
        }

        /// <summary>
        /// Wraps the pointer as given, with no null or kind check, since the class is sealed.
        /// </summary>
        public static unsafe ShapeUpgrade_RemoveLocations CreateDowncasted(global::ShapeUpgrade_RemoveLocations* instance)
        {
            return new ShapeUpgrade_RemoveLocations(instance);
        }
    }
}
