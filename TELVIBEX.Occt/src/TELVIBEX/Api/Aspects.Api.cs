using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// The line attributes of a presentation: colour, type of line and width.
    /// </summary>
    public unsafe partial class Prs3d_LineAspect : Standard_Transient
    {
        internal Prs3d_LineAspect(global::Prs3d_LineAspect* nativeInstance) : base((global::Standard_Transient*)nativeInstance)
        {
        }

        public Prs3d_LineAspect(Quantity_Color theColor, Aspect_TypeOfLine theType, double theWidth)
            : this(Module1.Prs3d_LineAspect_Ctor(theColor.NativeInstance, (int)theType, theWidth))
        {
            GC.KeepAlive(theColor);
        }

        internal new global::Prs3d_LineAspect* NativeInstance => (global::Prs3d_LineAspect*)_NativeInstance;

        /// <summary>
        /// Sets the width of the lines drawn with this aspect.
        /// </summary>
        public void SetWidth(double theWidth)
        {
            Module1.Prs3d_LineAspect_SetWidth(NativeInstance, theWidth);
            GC.KeepAlive(this);
        }
    }

    /// <summary>
    /// The marker attributes of a presentation: type of marker, colour and scale.
    /// </summary>
    public unsafe partial class Prs3d_PointAspect : Standard_Transient
    {
        internal Prs3d_PointAspect(global::Prs3d_PointAspect* nativeInstance) : base((global::Standard_Transient*)nativeInstance)
        {
        }

        public Prs3d_PointAspect(Aspect_TypeOfMarker theType, Quantity_Color theColor, double theScale)
            : this(Module1.Prs3d_PointAspect_Ctor((int)theType, theColor.NativeInstance, theScale))
        {
            GC.KeepAlive(theColor);
        }

        internal new global::Prs3d_PointAspect* NativeInstance => (global::Prs3d_PointAspect*)_NativeInstance;
    }

    /// <summary>
    /// The predefined Z layers (the kernel's ids; user layers take other numbers).
    /// </summary>
    public enum Graphic3d_ZLayerId : int
    {
        Graphic3d_ZLayerId_UNKNOWN = -1,
        Graphic3d_ZLayerId_Default = 0,
        Graphic3d_ZLayerId_Top = -2,
        Graphic3d_ZLayerId_Topmost = -3,
        Graphic3d_ZLayerId_TopOSD = -4,
        Graphic3d_ZLayerId_BotOSD = -5,
    }
}

[StructLayout(LayoutKind.Sequential, Size = 48)]
[NativeCppClass]
internal partial struct Prs3d_LineAspect
{
}

[StructLayout(LayoutKind.Sequential, Size = 48)]
[NativeCppClass]
internal partial struct Prs3d_PointAspect
{
}
