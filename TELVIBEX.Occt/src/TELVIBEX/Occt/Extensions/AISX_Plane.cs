using System;

namespace TELVIBEX.Occt.Extensions;

/// <summary>
/// Represents a filled rectangle display object on a plane.
/// </summary>
public unsafe sealed class AISX_Plane : AIS_InteractiveObject
{
    internal AISX_Plane(global::AISX_Plane* nativeInstance) : base((global::AIS_InteractiveObject*)nativeInstance)
    {
    }

    public AISX_Plane() : this(global::Module1.PlaneNew())
    {
    }

    /// <summary>
    /// The cast is unchecked; _NativeInstance must point to a native AISX_Plane.
    /// </summary>
    internal new global::AISX_Plane* NativeInstance => (global::AISX_Plane*)_NativeInstance;

    public void SetSize(double sizeX, double sizeY)
    {
        global::Module1.dsd((this).NativeInstance, sizeX, sizeY);
        GC.KeepAlive(this);
    }

    public void SetPlane(Pln plane)
    {
        Pnt location = plane.Location;
        Dir normal = plane.Axis.Direction;
        Dir xDirection = plane.Position.XDirection;
        global::Module1.PlaneSetPosition((this).NativeInstance, location.X, location.Y, location.Z,
            normal.X, normal.Y, normal.Z, xDirection.X, xDirection.Y, xDirection.Z);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Maps the image over the plane's face.
    /// </summary>
    public void SetTexture(Image_PixMap texture)
    {
        global::Module1.PlaneSetTexture((this).NativeInstance, (global::Image_PixMap*)texture.NativeInstance);
        GC.KeepAlive(texture);
        GC.KeepAlive(this);
    }
}
