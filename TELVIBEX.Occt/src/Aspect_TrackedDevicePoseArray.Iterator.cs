using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Defines array filled by pose information for each tracked VR device on each frame.
    /// </summary>
    public sealed partial class Aspect_TrackedDevicePoseArray : NativeArrayBase, IAspectTrackedDevicePoseList
    {
        
        /// <summary>
        /// Iterator over items of tracked device poses
        /// </summary>
        public sealed class Iterator : NativeValueBase2
        {
            
            /// <summary>
            /// The native pose iterator is wrapped but not owned, since is_owner is false.
            /// </summary>
            public unsafe Iterator(NativeTrackedPoseArray2* nativeInstance) : 
                    base(nativeInstance, false)
            {
            }
            
            /// <summary>
            /// The caller decides ownership of the native pose iterator through is_owner.
            /// </summary>
            public unsafe Iterator(NativeTrackedPoseArray2* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool is_owner) : 
                    base(nativeInstance, is_owner)
            {
            }
            
            public unsafe NativeTrackedPoseArray2* NativeInstance
            {
                get
                {
                    // Casts the stored pointer without copying or checking it.
                    return ((NativeTrackedPoseArray2*)(_NativeInstance));
                }
            }
        }
    }
}
