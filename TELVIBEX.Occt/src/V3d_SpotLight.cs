/*
 * Wraps a native V3d_SpotLight on top of V3d_PositionLight, adding a typed pointer view,
 * SetDirection forwarded to Module1.arsb, and a CreateDowncasted that always builds this class.
 */
using System;

namespace TELVIBEX.Occt
{
    public sealed unsafe partial class V3d_SpotLight : V3d_PositionLight
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe V3d_SpotLight(global::V3d_SpotLight* nativeInstance) : base((global::V3d_PositionLight*)nativeInstance)
        {
        }

        public global::V3d_SpotLight* NativeInstance { get => (global::V3d_SpotLight*)_NativeInstance; }
        
        public  void SetDirection(V3d_TypeOfOrientation theOrientation)
        {
            // The managed orientation enum is cast to the native one by numeric value, so both
            // must keep matching member values.
            global::Module1.arsb(this.NativeInstance, (global::V3d_TypeOfOrientation)(theOrientation));
            GC.KeepAlive(this);
        }
        
        public static V3d_SpotLight CreateDowncasted(global::V3d_SpotLight* instance)
        {
            return new V3d_SpotLight(instance);
        }
    }
}
