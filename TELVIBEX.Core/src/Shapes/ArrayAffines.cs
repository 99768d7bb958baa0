/*
 * Builds flat artwork and 2D bounds for matrix and ring arrays of a source shape.
 * ArrayCylinderSource makes a planar BRep of a 2D source whose cylinder engraving config is the
 * same object as the array's. It serializes the source, or its body, into a detached copy, builds
 * that copy, and caches the result per source by display signature and coordinate frame.
 * ArrayPlacement2D maps source contours and bounds into the array's coordinate system when the
 * unit comes through a BodyShapeOperand, preferring authored polylines and falling back to OCCT
 * boxes of native BRep. ArrayTranslationBounds widens unit bounds by the spread of instance
 * offsets under the residual linear transform.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes
{
  internal static class ArrayCylinderSource
  {
    /// <summary>
    /// Keyed weakly by source shape, so an entry lives only as long as its Shape2D; each value owns
    /// a TopoDS_Shape that is disposed when it is replaced.
    /// </summary>
    private static readonly ConditionalWeakTable<Shape2D, PlanarCache> PlanarSources = new ConditionalWeakTable<Shape2D, PlanarCache>();

    /// <summary>
    /// Signature and Frame record the source state that Geometry was built from; GetPlanarArtwork
    /// reads and writes all three only while holding a lock on the instance.
    /// </summary>
    private sealed class PlanarCache
    {
      internal long Signature;
      internal Ax3 Frame;
      internal TopoDS_Shape Geometry;
    }

    /// <summary>
    /// Yields SourceShape for matrix and ring arrays and null for any other shape.
    /// </summary>
    private static Shape Source(Shape array) => (array as MatrixArrayShape)?.SourceShape
      ?? (array as RingArrayShape)?.SourceShape;
    internal static bool SharesProjection(Shape array) => array is ModifierBase2D modifier
      && SharesProjection(modifier, Source(array));
    /// <summary>
    /// Requires a matrix or ring array of exactly this source, with 3D CylinderModel engraving, a
    /// Shape2D source, and the very same EngravingConfig instance on both; equal but separate
    /// configs fail.
    /// </summary>
    internal static bool SharesProjection(ModifierBase2D array, Shape source) => (array is MatrixArrayShape || array is RingArrayShape)
      && Source(array) == source
      && (array as IEngravable)?.Engraving is EngravingConfig arrayConfig
      && arrayConfig.Enable3D
      && arrayConfig.Model3D is CylinderModel
      && source is Shape2D
      && (source as IEngravable) is IEngravable sourceEngravable
      && ReferenceEquals(arrayConfig, sourceEngravable.Engraving);

    /// <summary>
    /// On success the artwork is returned as is, or moved from the referenced body's coordinate
    /// system into the array's when the unit comes through a BodyShapeOperand with a referenced
    /// frame.
    /// </summary>
    internal static bool TryGetPlanarBRep(ModifierBase2D array, Shape source, out TopoDS_Shape geometry)
    {
      geometry = null;
      if (!SharesProjection(array, source)) return false;
      TopoDS_Shape artwork = GetPlanarArtwork((Shape2D)source);
      if (ArrayPlacement2D.UsesReferencedSourceFrame(array)
        && array.Predecessor is BodyShapeOperand operand)
      {
        // The unmoved artwork and the location are disposed once Moved has produced the relocated
        // shape.
        using (artwork)
        using (var moved = new TopLoc_Location(new Trsf(operand.Body.GetCoordinateSystem(), array.GetCoordinateSystem())))
          geometry = artwork.Moved(moved);
      }
      else geometry = artwork;
      return true;
    }

    /// <summary>
    /// The source's own cached drawing wins; otherwise the cache is rebuilt when it is empty or
    /// when DisplaySignature or the frame changed. Callers get Moved(identity) results rather than
    /// the cached object, which stays owned by the cache.
    /// </summary>
    internal static TopoDS_Shape GetPlanarArtwork(Shape2D source)
    {
      using var identity = new TopLoc_Location();
      if (source.TryGetCachedCylinderPlanarDrawing(out var ownCross))
        return ownCross.Moved(identity);
      var cache = PlanarSources.GetValue(source, _ => new PlanarCache());
      // Serializes rebuilds per source, so two threads can't both build and dispose each other's
      // cached geometry.
      lock (cache)
      {
        Ax3 currentFrame = source.GetCoordinateSystem();
        if (cache.Geometry == null || cache.Signature != source.DisplaySignature
          || cache.Frame != currentFrame)
        {
          // Runs before serialization, so a self-referencing source throws here instead of
          // recursing during the copy.
          EnsureAcyclic(source, new HashSet<Shape>(ReferenceEqualityComparer.Instance), new HashSet<Shape>(ReferenceEqualityComparer.Instance));
          TopoDS_Shape detached = BuildDetachedPlanarArtwork(source);
          // The old geometry is disposed only after the new one is built; if building throws, the
          // cache keeps its previous geometry and stamps, and the next call retries.
          cache.Geometry?.Dispose();
          cache.Geometry = detached;
          cache.Signature = source.DisplaySignature;
          cache.Frame = currentFrame;
        }
        return cache.Geometry.Moved(identity);
      }
    }

    /// <summary>
    /// Depth-first walk: active holds the current path and done holds finished nodes, so shared
    /// subtrees are checked once. For A -&gt; B -&gt; A, A and B are active when A is reached
    /// again, Add fails, and the method throws. Null children and operands are skipped.
    /// </summary>
    private static void EnsureAcyclic(Shape source, HashSet<Shape> active, HashSet<Shape> done)
    {
      if (source == null || done.Contains(source)) return;
      if (!active.Add(source))
        throw new InvalidOperationException("The array source contains a cyclic dependency.");
      if (source is Group2D group && group.Children != null)
        foreach (Group2D.ChildEntry child in group.Children)
          EnsureAcyclic(child?.Shape, active, done);
      if (source is ModifierBase2D modifier)
        foreach (IShapeOperand operand in modifier.Operands)
          EnsureAcyclic(operand is Shape shape ? shape : (operand as BodyShapeOperand)?.Shape, active, done);
      active.Remove(source);
      done.Add(source);
    }

    /// <summary>
    /// The source itself is serialized when a dependent shape uses it as ArrayLocalUnit through a
    /// BodyShapeOperand; otherwise its Body is serialized, or the source when it has no body.
    /// </summary>
    private static TopoDS_Shape BuildDetachedPlanarArtwork(Shape2D source)
    {
      // The message handler's detached preview scope stays open for the whole build, including
      // when an exception is thrown.
      using var _ = CoreContext.Current.MessageHandler.BeginDetachedGeometryPreview();
      object state = source.GetDependents().OfType<Shape>().Any(dependent =>
        dependent.Predecessor is BodyShapeOperand operand && ReferenceEquals(operand.ArrayLocalUnit, source))
        ? (object)source : (object)source.Body ?? source;
      string data = Serializer.Serialize(state, new SerializationContext(SerializationScope.Body));

      // Deserialization registers the recreated instances in the reader, and the copied source is
      // found under the original source Guid.
      var reader = new Reader(ref data, ReadOptions.DoNotInitialize, int.MaxValue, int.MaxValue);
      Serializer.Deserialize<Entity>(reader, new SerializationContext(SerializationScope.Body));
      Guid sourceId = source.Guid;
      object copiedEntity = null;
      if (!reader.TryGetInstance(ref sourceId, ref copiedEntity) || !(copiedEntity is Shape2D copiedSource))
        throw new InvalidOperationException("The array source could not be copied.");
      // Gathers every distinct recreated entity for the document check and for the Guid lookup
      // below.
      Entity[] copiedEntities = reader.RecreatedGuids.Keys
        .Select(id =>
        {
          object item = null;
          return reader.TryGetInstance(ref id, ref item) ? item as Entity : null;
        })
        .Where(item => item != null).Distinct<Entity>(ReferenceEqualityComparer.Instance).ToArray();
      if (copiedEntities.Any(item => item.OwnerDocument != null))
        throw new InvalidOperationException("The array source preview retained a live document.");
      // ToDictionary throws if two different copied entities share a Guid.
      var byId = copiedEntities.ToDictionary(item => item.Guid);
      // Body and path-text operands in the copy resolve Guids against copies only, so the build
      // never reads live shapes; unknown ids resolve to null.
      foreach (ModifierBase2D modifier in copiedEntities.OfType<ModifierBase2D>())
        foreach (BodyShapeOperand operand in modifier.Operands.OfType<BodyShapeOperand>())
          operand.SetObjectEditCloneResolver(id => byId.TryGetValue(id, out Entity item) ? item as Shape : null);
      foreach (PathText text in copiedEntities.OfType<PathText>())
        text.PathOperand?.SetObjectEditCloneResolver(id => byId.TryGetValue(id, out Entity item) ? item as Shape : null);
      // Switched off before Make, so the copy builds planar artwork instead of its own cylinder
      // projection.
      copiedSource.SuppressOwnCylinderProjectionForPreview();
      bool ready = copiedSource.Make(Shape.MakeFlags.None);
      // A failed build, or any copied shape with errors, throws and leaves the cache untouched.
      if (!ready || copiedEntities.OfType<Shape>().Any(item => item.HasErrors))
        throw new InvalidOperationException("The array source artwork could not be built.");
      TopoDS_Shape detached = copiedSource.GetBRep();
      if (detached == null || detached.IsNull())
        throw new InvalidOperationException("The array source artwork is unavailable.");
      return detached;
    }
  }

  public static class ArrayPlacement2D
  {
    /// <summary>
    /// Authored bounds of the placement source come first; native BRep bounds of the array source
    /// are the fallback.
    /// </summary>
    public static bool TryGetSourceBounds(ModifierBase2D array, Shape source, out DisplayBounds2D bounds)
    {
      source = PlacementSource(array, source);
      if (TryGetAuthoredSourceBounds(array, source, out bounds)) return true;
      return TryGetNativeBounds(GetNativeSource(array), out bounds);
    }

    /// <summary>
    /// Bounds of the referenced body mapped to one array local coordinate
    /// before its explicit residual placement.
    /// </summary>
    public static bool TryGetUnitBoundsBeforeResidual(ModifierBase2D array, Shape source, out DisplayBounds2D bounds)
    {
      bounds = DisplayBounds2D.Empty;
      source = PlacementSource(array, source);
      if (!(array is IUnitArrayShape unit)) return false;

      // The authored path needs usable authored bounds, display polylines and a resolvable source
      // frame; if any is missing, the native unit BRep is measured instead.
      if (TryGetAuthoredSourceBounds(array, source, out DisplayBounds2D sourceBounds)
        && source is IDisplay2DProvider provider
        && TryGetSourceFrame(array, out Affine2D sourceFrame))
      {
        // The unit transform is built around the source centre; source bounds of X 2..10 and Y
        // 0..4 give (6, 2).
        Affine2D unitTransform = ArrayAffineMath.Unit(unit,
          (sourceBounds.XMin + sourceBounds.XMax) * 0.5,
          (sourceBounds.YMin + sourceBounds.YMax) * 0.5);
        Affine2D sourceToUnit = unitTransform.Multiply(sourceFrame);
        if (TryGetPolylineBounds(provider.GetDisplayPolylines(), sourceToUnit, out bounds))
          return true;
      }

      TopoDS_Shape native = array is MatrixArrayShape matrix
        ? matrix.GetUnitBRepBeforeResidual()
        : array is RingArrayShape ring ? ring.GetUnitBRepBeforeResidual() : null;
      return TryGetNativeBounds(native, out bounds);
    }

    /// <summary>
    /// When the source is the operand's ArrayLocalUnit, bounds come from the operand's
    /// ReferencedShape; any other source passes through unchanged.
    /// </summary>
    private static Shape PlacementSource(ModifierBase2D array, Shape source)
    {
      return array?.Predecessor is BodyShapeOperand operand
        && operand.ArrayLocalUnit is Shape unit
        && ReferenceEquals(source, unit)
          ? operand.ReferencedShape
          : source;
    }

    /// <summary>
    /// Without a referenced frame the provider's own bounds are used unchanged; with one, the
    /// display polylines are mapped through the frame.
    /// </summary>
    private static bool TryGetAuthoredSourceBounds(ModifierBase2D array, Shape source, out DisplayBounds2D bounds)
    {
      bounds = DisplayBounds2D.Empty;
      if (!(source is IDisplay2DProvider provider)
        || !HasCompleteAuthoredContours(source, 0)
        || DirectDisplay2DHelper.RequiresBRepForCompositeDescendants(source, 0)
        || !TryGetSourceFrame(array, out Affine2D frame)) return false;
      if (!UsesReferencedSourceFrame(array))
      {
        bounds = provider.GetDisplayBounds();
        return IsFinite(bounds);
      }
      return TryGetPolylineBounds(provider.GetDisplayPolylines(), frame, out bounds);
    }

    /// <summary>
    /// Fails past depth 16 and for any child that is null or not a display provider. A group needs
    /// every child complete, so an empty group passes. Nested arrays also need a resolvable frame.
    /// </summary>
    private static bool HasCompleteAuthoredContours(Shape shape, int depth)
    {
      if (!(shape is IDisplay2DProvider) || depth > 16) return false;
      if (shape is Group2D group && group.Children != null)
        return group.Children.All(child => HasCompleteAuthoredContours(child?.Shape, depth + 1));
      if (shape is MatrixArrayShape arrayFrame)
        return TryGetSourceFrame(arrayFrame, out _) && HasCompleteAuthoredContours(arrayFrame.SourceShape, depth + 1);
      if (shape is RingArrayShape ringFrame)
        return TryGetSourceFrame(ringFrame, out _) && HasCompleteAuthoredContours(ringFrame.SourceShape, depth + 1);
      return true;
    }

    /// <summary>
    /// True only for a BodyShapeOperand predecessor with more than one unit: a matrix that isn't
    /// single-source-unit, or a ring with TotalCount above 1.
    /// </summary>
    internal static bool UsesReferencedSourceFrame(ModifierBase2D array)
    {
      return array?.Predecessor is BodyShapeOperand
        && (array is MatrixArrayShape matrix ? !matrix.IsSingleSourceUnit
          : array is RingArrayShape ring ? ring.TotalCount > 1
          : false);
    }

    /// <summary>
    /// Identity with true when no referenced frame applies. Otherwise the body-to-array transform
    /// must keep the plane: the X and Y axis points keep the origin's Z, and the Z axis point keeps
    /// its X and Y, within 1e-10. A 90 degree turn about X moves (0,1,0) to Z = 1 and is rejected.
    /// Non-finite coefficients also fail.
    /// </summary>
    internal static bool TryGetSourceFrame(ModifierBase2D array, out Affine2D frame)
    {
      frame = Affine2D.Identity;
      if (!UsesReferencedSourceFrame(array)) return true;
      if (!(array.Predecessor is BodyShapeOperand operand) || operand.Body is not Body body)
        return false;
      Trsf transform = new Trsf(body.GetCoordinateSystem(), array.GetCoordinateSystem());
      Pnt origin = Pnt.Origin.Transformed(transform);
      Pnt pointX = new Pnt(1, 0, 0).Transformed(transform);
      Pnt pointY = new Pnt(0, 1, 0).Transformed(transform);
      Pnt pointZ = new Pnt(0, 0, 1).Transformed(transform);
      const double tolerance = 1e-10;
      if (Math.Abs(pointX.Z - origin.Z) > tolerance || Math.Abs(pointY.Z - origin.Z) > tolerance
        || Math.Abs(pointZ.X - origin.X) > tolerance || Math.Abs(pointZ.Y - origin.Y) > tolerance)
        return false;
      frame = ArrayAffineMath.FromRigid(transform);
      return double.IsFinite(frame.M11) && double.IsFinite(frame.M12)
        && double.IsFinite(frame.M21) && double.IsFinite(frame.M22)
        && double.IsFinite(frame.Tx) && double.IsFinite(frame.Ty);
    }

    /// <summary>
    /// Returns the input unchanged when no referenced frame applies, and an empty list when the
    /// frame can't be resolved or the input is null.
    /// </summary>
    internal static System.Collections.Generic.IReadOnlyList<Pnt2d[]> LocateSourcePolylines(
      ModifierBase2D array, System.Collections.Generic.IReadOnlyList<Pnt2d[]> polylines)
    {
      if (!UsesReferencedSourceFrame(array)) return polylines;
      if (!TryGetSourceFrame(array, out Affine2D frame) || polylines == null)
        return System.Array.Empty<Pnt2d[]>();
      if (polylines is FlatHatchSegments sharedSegments)
      {
        // The flat buffer is cloned before being transformed in place, so shared hatch segments
        // are left as they were.
        double[] locatedSegments = (double[])sharedSegments.Flat.Clone();
        ArrayAffineMath.Apply(locatedSegments, ArrayAffine2D.From(frame));
        return new FlatHatchSegments(locatedSegments);
      }
      var result = new System.Collections.Generic.List<Pnt2d[]>(polylines.Count);
      foreach (Pnt2d[] sourcePolyline in polylines)
      {
        // Null polylines stay as null entries, so indices keep matching the input.
        if (sourcePolyline == null) { result.Add(null); continue; }
        var located = new Pnt2d[sourcePolyline.Length];
        for (int i = 0; i < sourcePolyline.Length; i++)
          located[i] = ArrayAffineMath.Point(frame, sourcePolyline[i].X, sourcePolyline[i].Y);
        result.Add(located);
      }
      return result;
    }

    internal static System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<Pnt2d[]>>
      LocateSourceContourSets(ModifierBase2D array,
        System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<Pnt2d[]>> sets)
    {
      if (!UsesReferencedSourceFrame(array)) return sets;
      if (!TryGetSourceFrame(array, out Affine2D frame) || sets == null)
        return System.Array.Empty<System.Collections.Generic.IReadOnlyList<Pnt2d[]>>();
      var result = new System.Collections.Generic.List<System.Collections.Generic.IReadOnlyList<Pnt2d[]>>(sets.Count);
      // Each inner call checks the frame again.
      foreach (System.Collections.Generic.IReadOnlyList<Pnt2d[]> source in sets)
        result.Add(LocateSourcePolylines(array, source));
      return result;
    }

    private static TopoDS_Shape GetNativeSource(ModifierBase2D array)
    {
      return array is MatrixArrayShape matrix ? matrix.GetArraySourceBRep()
        : array is RingArrayShape ring ? ring.GetArraySourceBRep() : null;
    }

    /// <summary>
    /// Measures the OCCT box without triangulation or shape tolerance and drops Z; a null shape, a
    /// void box or non-finite bounds give false.
    /// </summary>
    private static bool TryGetNativeBounds(TopoDS_Shape shape, out DisplayBounds2D bounds)
    {
      bounds = DisplayBounds2D.Empty;
      if (shape == null || shape.IsNull()) return false;
      using (var box = new Bnd_Box())
      {
        BRepBndLib.AddOptimal(shape, box, false, false);
        if (box.IsVoid()) return false;
        double minX = 0, minY = 0, minZ = 0, maxX = 0, maxY = 0, maxZ = 0;
        box.Get(ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ);
        bounds = new DisplayBounds2D(minX, minY, maxX, maxY);
        return IsFinite(bounds);
      }
    }

    /// <summary>
    /// Any non-finite transformed point aborts with false. With no points the extremes keep their
    /// initial values, and the result rests on DisplayBounds2D.IsValid.
    /// </summary>
    private static bool TryGetPolylineBounds(System.Collections.Generic.IReadOnlyList<Pnt2d[]> polylines,
      Affine2D transform, out DisplayBounds2D bounds)
    {
      bounds = DisplayBounds2D.Empty;
      double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
      foreach (Pnt2d[] polyline in polylines ?? System.Array.Empty<Pnt2d[]>())
      {
        foreach (Pnt2d point in polyline ?? System.Array.Empty<Pnt2d>())
        {
          var worldPoint = transform.TransformPoint(point.X, point.Y);
          if (!double.IsFinite(worldPoint.Item1) || !double.IsFinite(worldPoint.Item2)) return false;
          minX = Math.Min(minX, worldPoint.Item1); minY = Math.Min(minY, worldPoint.Item2);
          maxX = Math.Max(maxX, worldPoint.Item1); maxY = Math.Max(maxY, worldPoint.Item2);
        }
      }
      bounds = new DisplayBounds2D(minX, minY, maxX, maxY);
      return IsFinite(bounds);
    }

    private static bool IsFinite(DisplayBounds2D bounds)
    {
      return bounds.IsValid
        && double.IsFinite(bounds.XMin) && double.IsFinite(bounds.YMin)
        && double.IsFinite(bounds.XMax) && double.IsFinite(bounds.YMax);
    }
  }

  public static class ArrayTranslationBounds
  {
    /// <summary>
    /// Accepts an array whose predecessor is not a shape or is one of the listed primitives.
    /// Neither the array nor its source may have 3D engraving or an enabled fill, and the array
    /// must be a matrix or a ring that doesn't rotate its copies.
    /// </summary>
    public static bool Supports(ModifierBase2D array)
    {
      bool supportedSource = !((array?.Predecessor as Shape) is Shape source)
        || source is Rectangle || source is Ellipse
        || source is TELVIBEX.Core.Shapes.Primitives.Circle || source is TELVIBEX.Core.Shapes.EllipticArc
        || source is TELVIBEX.Core.Shapes.Polygon || source is TELVIBEX.Core.Shapes.PolyLine;
      return supportedSource && !HasSeparateGeometry(array)
        && !HasSeparateGeometry(array?.Predecessor as Shape)
        && (array is MatrixArrayShape || (array is RingArrayShape ring && !ring.RotateObjects));
    }

    private static bool HasSeparateGeometry(Shape shape)
    {
      EngravingConfig config = (shape as IEngravable)?.Engraving;
      return config != null && (config.Enable3D || config.HasEnabledFill);
    }

    /// <summary>
    /// Produces local bounds for the unit plus every instance after the
    /// present residual transform.
    /// </summary>
    public static bool TryGet(ModifierBase2D array, Pnt unitMin, Pnt unitMax,
      TELVIBEX.Occt.Trsf? toWorld,
      out Pnt minimum, out Pnt maximum)
    {
      // Offsets go through the residual's 2x2 part, premultiplied by the top-left 2x2 of toWorld;
      // translations are ignored because only the spread of offsets is added to the unit bounds.
      minimum = maximum = Pnt.Origin;
      if (!Supports(array)) return false;
      ArrayAffine2D residual = ((IUnitArrayShape)(object)array).ResidualTransform;
      Affine2D matrix = residual.Matrix;
      double xx = matrix.M11, xy = matrix.M12, yx = matrix.M21, yy = matrix.M22;
      if (toWorld.HasValue)
      {
        var t = toWorld.Value;
        double m11 = t.Value(1, 1), m12 = t.Value(1, 2);
        double m21 = t.Value(2, 1), m22 = t.Value(2, 2);
        // Row-by-column product: with toWorld scaling x by 2 and an identity residual, xx becomes
        // 2 and the other terms stay unchanged.
        double nextXX = m11 * xx + m12 * yx;
        double nextXY = m11 * xy + m12 * yy;
        double nextYX = m21 * xx + m22 * yx;
        double nextYY = m21 * xy + m22 * yy;
        xx = nextXX; xy = nextXY; yx = nextYX; yy = nextYY;
      }

      double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
      double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
      void Include(double x, double y)
      {
        double worldX = xx * x + xy * y;
        double worldY = yx * x + yy * y;
        minX = Math.Min(minX, worldX); maxX = Math.Max(maxX, worldX);
        minY = Math.Min(minY, worldY); maxY = Math.Max(maxY, worldY);
      }

      if (array is MatrixArrayShape matrixArray)
      {
        if (matrixArray.ArrayMode == MatrixArrayMode.Simple)
        {
          // A linear map sends the grid's rectangle to a parallelogram, so its four corners bound
          // every copy. With 3 columns at spacing 5 and 2 rows at spacing 4, the corners are
          // (0,0), (10,0), (0,4) and (10,4).
          double width = (matrixArray.Columns - 1) * matrixArray.ColumnSpacing;
          double height = (matrixArray.Rows - 1) * matrixArray.RowSpacing;
          Include(0, 0); Include(width, 0); Include(0, height); Include(width, height);
        }
        else
        {
          // Other modes include each copy offset one by one.
          foreach (var offset in matrixArray.GetCopyOffsets()) Include(offset.Item1, offset.Item2);
        }
      }
      else if (array is RingArrayShape ringArray)
      {
        if (ringArray.TotalCount <= 1) Include(0, 0);
        else foreach (double angleDeg in ringArray.EnumerateCopyAngles())
          {
            double angle = angleDeg * Math.PI / 180.0;
            // Offsets are measured from the copy at angle 0; radius 10 at 90 degrees gives (-10,
            // 10).
            Include(ringArray.Radius * (Math.Cos(angle) - 1.0),
              ringArray.Radius * Math.Sin(angle));
          }
      }
      // Stays infinite when no offset was included, for example when a ring enumerates no angles.
      if (!double.IsFinite(minX) || !double.IsFinite(minY)
        || !double.IsFinite(maxX) || !double.IsFinite(maxY)) return false;
      // Unit bounds of X 0..2 with an x spread of 0..10 give 0..12; Z is set to 0.
      minimum = new Pnt(unitMin.X + minX, unitMin.Y + minY, 0);
      maximum = new Pnt(unitMax.X + maxX, unitMax.Y + maxY, 0);
      return true;
    }
  }
}
