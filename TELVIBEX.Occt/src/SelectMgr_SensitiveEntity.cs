using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    
    
    /// <summary>
    /// Class defines the SensitiveEntity which is basic class for sensitive primitives and sensitive entities:
    /// - SensitiveEntity
    /// - SensitiveTriangle/Segment/Point/Curve/Circle/Box
    /// - SensitivePolyhedron, SensitiveTriangulation, SensitiveSegmentSet, SensitiveCurveSet
    /// - SensitiveGroup
    /// inherited classes are stored in entity's abs. coordinates (located)
    /// overlap methods should return false only if we are SURE of non-intersection.
    /// depth methods should return approx value but overestimated.
    /// </summary>
    public sealed class SelectMgr_SensitiveEntity : Standard_Transient
    {
        
        /// <summary>
        /// The pointer is upcast to Standard_Transient for the base, which stores it as
        /// _NativeInstance.
        /// </summary>
        public unsafe SelectMgr_SensitiveEntity(global::SelectMgr_SensitiveEntity* nativeInstance) : 
                base((global::Standard_Transient*)(nativeInstance))
        {
        }
        
        public new unsafe global::SelectMgr_SensitiveEntity* NativeInstance
        {
            get
            {
                // Hides the base property and casts the stored pointer back to the entity type.
                return ((global::SelectMgr_SensitiveEntity*)(_NativeInstance));
            }
        }
        
        /// <summary>
        /// Clears owner data
        /// </summary>
        public unsafe void Clear()
        {
            NativeMethods.SelectMgr_SensitiveEntity_Clear((global::SelectMgr_SensitiveEntity*)(_NativeInstance));
            // Keeps this wrapper reachable until the native call has returned.
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// True if current sensitive entity is considered in dynamic selection / highlighting.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsActiveForSelection()
        {
            bool __result;
            
            // Reads one byte at a fixed offset, which must match the native layout. Any nonzero
            // value counts as active. The two setters below write exactly 0 and 1 to the same
            // byte.
            __result = *(((byte*) _NativeInstance) + 12) != 0;
            GC.KeepAlive(this);
            return __result;
        }
        
        /// <summary>
        /// Excludes the sensitive entity from dynamic selection / highlighting.
        /// </summary>
        public unsafe void ResetSelectionActiveStatus()
        {
            *((sbyte*) (((byte*) _NativeInstance) + 12)) = (sbyte) (0);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Includes the sensitive entity to dynamic selection / highlighting.
        /// </summary>
        public unsafe void SetActiveForSelection()
        {
            *((sbyte*) (((byte*) _NativeInstance) + 12)) = (sbyte) (1);
            GC.KeepAlive(this);
        }
        
        public static new unsafe SelectMgr_SensitiveEntity CreateDowncasted(global::SelectMgr_SensitiveEntity* instance)
        {
            // Each call builds a new wrapper with no type check, so the same pointer yields
            // distinct wrappers.
            return new SelectMgr_SensitiveEntity(instance);
        }
    }
}
