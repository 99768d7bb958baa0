using System;
using System.Collections.Generic;
using System.Windows;

namespace TELVIBEX.Window;

/// <summary>
/// Immutable artwork captured for one Follow path.
/// </summary>
public sealed class RotaryFollowArtworkSnapshot
{
    internal RotaryFollowArtworkSnapshot(
        object ownerIdentity,
        string signature,
        int objectCount,
        double widthMm,
        double heightMm,
        IReadOnlyList<IReadOnlyList<Point>> polylines,
        RotaryFollowArtworkError error,
        double worldOriginX=0,double worldOriginY=0,
        IReadOnlyList<int>? objectIndices=null,bool removedParts=false)
    {
        OwnerIdentity = ownerIdentity;
        Signature = signature;
        ObjectCount = objectCount;
        WidthMm = widthMm;
        HeightMm = heightMm;
        Polylines = polylines;
        Error = error;
        WorldOriginX=worldOriginX;WorldOriginY=worldOriginY;
        // A null index list becomes an empty array, so ObjectIndices is never null.
        ObjectIndices=objectIndices??Array.Empty<int>();
        RemovedParts=removedParts;
    }

    public object OwnerIdentity { get; }
    public string Signature { get; }
    public int ObjectCount { get; }
    public double WidthMm { get; }
    public double HeightMm { get; }
    public IReadOnlyList<IReadOnlyList<Point>> Polylines { get; }
    public RotaryFollowArtworkError Error { get; }
    /// <summary>
    /// A capture with zero objects is invalid even when no error is set.
    /// </summary>
    public bool IsValid => Error == RotaryFollowArtworkError.None && ObjectCount > 0;
    /// <summary>World origin captured with the geometry.</summary>
    public double WorldOriginX{get;}
    /// <summary>World origin captured with the geometry.</summary>
    public double WorldOriginY{get;}
    /// <summary>World-space artwork extent; empty when the snapshot is not valid.</summary>
    public Rect WorldBounds=>IsValid
     ?new Rect(WorldOriginX,WorldOriginY,WidthMm,HeightMm):Rect.Empty;
    /// <summary>Original object indices of the captured artwork.</summary>
    public IReadOnlyList<int> ObjectIndices{get;}
    public bool RemovedParts{get;}
}
