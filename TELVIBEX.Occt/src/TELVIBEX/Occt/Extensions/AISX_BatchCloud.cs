using System;

namespace TELVIBEX.Occt.Extensions;

/// <summary>
/// Represents a display object that draws many polylines as one batch.
/// </summary>
public unsafe sealed class AISX_BatchCloud : AIS_InteractiveObject
{
    internal AISX_BatchCloud(global::AISX_BatchCloud* nativeInstance) : base((global::AIS_InteractiveObject*)nativeInstance)
    {
    }

    /// <summary>
    /// An empty cloud.
    /// </summary>
    public AISX_BatchCloud() : this(global::Module1.BatchCloudNew())
    {
    }

    /// <summary>
    /// A cloud of the edges of the shape.
    /// </summary>
    public AISX_BatchCloud(TopoDS_Shape shape) : this()
    {
        global::Module1.BatchCloudSetShape((this).NativeInstance, shape.NativeInstance);
        GC.KeepAlive(shape);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// The cast is unchecked; _NativeInstance must point to a native AISX_BatchCloud.
    /// </summary>
    internal new global::AISX_BatchCloud* NativeInstance => (global::AISX_BatchCloud*)_NativeInstance;

    /// <summary>
    /// Replaces the polylines: counts[i] points per polyline, their x, y, z one after another in
    /// coordinates. closed joins each polyline's last point to its first.
    /// </summary>
    public void UpdateFromPolylines(double[] coordinates, int[] counts, bool closed = true)
    {
        fixed (double* pCoordinates = coordinates)
        fixed (int* pCounts = counts)
        {
            global::Module1.BatchCloudSetPolylines((this).NativeInstance, pCoordinates, null == coordinates ? 0 : coordinates.Length,
                pCounts, null == counts ? 0 : counts.Length, closed);
        }
        global::Module1.gfc((global::PrsMgr_PresentableObject*)(this).NativeInstance);
        GC.KeepAlive(this);
    }

    public void SetLineColor(Quantity_Color color)
    {
        global::Module1.BatchCloudSetLineColor((this).NativeInstance, (global::Quantity_Color*)color.NativeInstance);
        GC.KeepAlive(this);
    }

    public void SetPointColor(Quantity_Color color)
    {
        global::Module1.BatchCloudSetPointColor((this).NativeInstance, (global::Quantity_Color*)color.NativeInstance);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// The colour of the parts outside the range when range colouring is on.
    /// </summary>
    public void SetOutsideColor(Quantity_Color color)
    {
        global::Module1.BatchCloudSetOutsideColor((this).NativeInstance, (global::Quantity_Color*)color.NativeInstance);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// The box outside which range colouring paints the cloud in the outside colour.
    /// </summary>
    public void SetRangeBounds(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
    {
        global::Module1.BatchCloudSetRangeBounds((this).NativeInstance, minX, minY, minZ, maxX, maxY, maxZ);
        GC.KeepAlive(this);
    }

    public void SetLineWidth(double width)
    {
        global::Module1.BatchCloudSetLineWidth((this).NativeInstance, width);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// The presentation is recomputed only when the setting changes.
    /// </summary>
    public void SetRangeColoringEnabled(bool enabled)
    {
        if (global::Module1.dks((this).NativeInstance, enabled))
            global::Module1.gfc((global::PrsMgr_PresentableObject*)(this).NativeInstance);
        GC.KeepAlive(this);
    }
}
