#pragma warning disable CS1591

using System;
using static global::Module1;

namespace TELVIBEX.Occt
{
    public unsafe sealed partial class AIS_ViewCubeOwner : SelectMgr_EntityOwner
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe AIS_ViewCubeOwner(global::AIS_ViewCubeOwner* nativeInstance) : base((global::SelectMgr_EntityOwner*)nativeInstance)
        {
        }

        /// Pointer to the native class.
        /// This should never be used except by generated code.
        public global::AIS_ViewCubeOwner* NativeInstance
        {
            get { return (global::AIS_ViewCubeOwner*)_NativeInstance; }
        }

        // Natural methods

        public V3d_TypeOfOrientation MainOrientation()
        {
            // The stored value is cast to V3d_TypeOfOrientation, so both enums must share numeric
            // values.
            var ____result = ((global::AIS_ViewCubeOwner*)_NativeInstance)->myOrientation;
            GC.KeepAlive(this);
            return (V3d_TypeOfOrientation)____result;
        }

        public static AIS_ViewCubeOwner CreateDowncasted(global::AIS_ViewCubeOwner* instance)
        {
            // There is no type check, so the pointer must really be an AIS_ViewCubeOwner.
            return new AIS_ViewCubeOwner(instance);
        }
    }
}
