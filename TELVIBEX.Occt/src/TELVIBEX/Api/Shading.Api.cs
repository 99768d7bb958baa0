using System;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// How the faces of a presentation are shaded: a fill-area aspect.
    /// </summary>
    public unsafe partial class Prs3d_ShadingAspect : Standard_Transient
    {
        internal Prs3d_ShadingAspect(global::Standard_Transient* nativeInstance) : base(nativeInstance)
        {
        }

        /// <summary>
        /// The fill-area aspect (made on first use).
        /// </summary>
        public Graphic3d_AspectFillArea3d Aspect()
        {
            var aspect = new Graphic3d_AspectFillArea3d(Module1.ShadingAspect_Aspect(_NativeInstance));
            GC.KeepAlive(this);
            return aspect;
        }
    }

    public unsafe partial class Prs3d_Drawer
    {
        /// <summary>
        /// The shading aspect: the drawer's own, else its link's, else a new default one kept as
        /// the drawer's own.
        /// </summary>
        public Prs3d_ShadingAspect ShadingAspect()
        {
            var aspect = (global::Standard_Transient*)Slot(37);
            if (aspect != null) return new Prs3d_ShadingAspect(aspect);
            var link = (global::Prs3d_Drawer*)Slot(10);
            if (link != null) return new Prs3d_Drawer(link).ShadingAspect();
            var created = new Prs3d_ShadingAspect(Module1.ShadingAspect_New());
            SetSlot(37, created);
            return created;
        }
    }

    public unsafe partial class Graphic3d_Aspects
    {
        /// <summary>
        /// The first texture of the aspect; null when it has none (the stand-in keeps no textures
        /// on aspects).
        /// </summary>
        public Graphic3d_TextureMap TextureMap()
        {
            var texture = (global::Graphic3d_TextureMap*)(nint)(*(int*)((byte*)_NativeInstance + 624));
            GC.KeepAlive(this);
            return texture == null ? null : new Graphic3d_TextureMap(texture);
        }
    }
}
