using System;
using System.Runtime;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Flat empty structure acting like a placeholder in a graphic scene to implement overlaid presentation
    /// on top of the main structure.
    /// 
    /// Note that this structure has separate ownership in a graphic scene; destroying main structure
    /// does not lead to its automatic removal from a scene.
    /// Also it is destroyed by Graphic3d_StructureManager::InvalidateStructures().
    ///  
    /// Primitives within this structure are limited to: Group, Text, TextUnzoomable, Line,
    /// Polygon (with fill area or highlight aspect), Claim (all but filled ones).
    /// Use carefully!
    /// 
    /// If structure is For2d(private) then element will be placed to 2d persistent set.<br/>
    /// If structure is Infinite then element will be placed to 2d subset.<br/>
    /// If structure is Displayable then it will be added to layer with depth offset.
    /// </summary>
    public sealed partial class Prs3d_PresentationShadow : Graphic3d_Structure
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe Prs3d_PresentationShadow(global::Prs3d_PresentationShadow* nativeInstance) : base((global::Graphic3d_Structure*)nativeInstance)
        {
        }

        public new unsafe global::Prs3d_PresentationShadow* NativeInstance
        {
            get
            {
                // Hides the base property and casts the pointer stored by Graphic3d_Structure back
                // to the shadow type.
                return ((global::Prs3d_PresentationShadow*)(_NativeInstance));
            }
        }
        
        /// <summary>
        /// Returns ID of managed structure.
        /// </summary>
        public unsafe int ParentId()
        {
            int __result;
            
            // Reads a 4-byte int at a fixed offset into the native object. Nothing checks this
            // offset, so it must match the native layout.
            __result = *((int*) (((byte*) _NativeInstance) + 96));
            // Keeps the wrapper reachable until the read above has finished.
            GC.KeepAlive(this);
            return __result;
        }
        
        public static new unsafe Prs3d_PresentationShadow CreateDowncasted(global::Prs3d_PresentationShadow* instance)
        {
            // Wraps the pointer in a new instance on every call, without checking its type.
            return new Prs3d_PresentationShadow(instance);
        }
    }
}
