/*
 * Wraps a native presentation-attributes object: each getter reads one 4-byte slot, converts it
 * where needed and calls GC.KeepAlive so the wrapper outlives the raw read, while CreateDowncasted
 * picks the wrapper class from the native runtime type.
 */
using System;
using static global::Module1;

namespace TELVIBEX.Occt;

/// <summary>
/// Attributes are read straight from fixed int and float slots of the native object.
/// </summary>
public partial class Graphic3d_PresentationAttributes : Standard_Transient
{
    internal unsafe Graphic3d_PresentationAttributes(global::Graphic3d_PresentationAttributes* nativeInstance) : base((global::Standard_Transient*) nativeInstance)
    {
    }

    internal unsafe global::Graphic3d_PresentationAttributes* NativeInstance => (global::Graphic3d_PresentationAttributes*) _NativeInstance;

    public unsafe Aspect_TypeOfHighlightMethod Method()
    {
        // Slot index times 4 gives the byte offset, so this reads offset 28; the int is cast to
        // the enum without checking that it names a member.
        var _ret = ((int*) _NativeInstance)[7];
        GC.KeepAlive(this);
        return (Aspect_TypeOfHighlightMethod) _ret;
    }

    public unsafe float Transparency()
    {
        var _ret = ((float*) _NativeInstance)[6];
        GC.KeepAlive(this);
        // The stored float is inverted, so a stored 0.25 is reported as 0.75.
        return (float) (1 - _ret);
    }

    public unsafe int ZLayer()
    {
        var _ret = ((int*) _NativeInstance)[8];
        GC.KeepAlive(this);
        return _ret;
    }

    public unsafe int DisplayMode()
    {
        var _ret = ((int*) _NativeInstance)[9];
        GC.KeepAlive(this);
        return _ret;
    }

    internal static unsafe Graphic3d_PresentationAttributes CreateDowncasted(global::Graphic3d_PresentationAttributes* instance)
    {
        if (instance == null)
        {
            return null;
        }
        else if (Transient_IsKind((global::Standard_Transient*) instance, Prs3d_Drawer_GetTypeDescriptor()))
        {
            return Prs3d_Drawer.CreateDowncasted((global::Prs3d_Drawer*) instance);
        }
        else
        {
            return new Graphic3d_PresentationAttributes(instance);
        }
    }
}
