/*
 * Derives 2D display geometry for shapes whose fill is not mapped to a 3D engraving, and turns it
 * into OCCT native shapes. The query methods walk groups and arrays recursively, using
 * reference-identity sets to stop on cycles. GetDirectContours flattens the same tree into
 * pen-indexed polylines, applying each child's display transform. CreateNative chooses between the
 * shape's own BRep, polyline wires, or a compound built child by child. Array generation can
 * record per-copy contours through ArrayDisplayCapture, which stores a snapshot keyed by the array
 * and its display signature; every contour query consults that snapshot first, and an invalidation
 * hook or a signature change discards it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes;

internal static class UnmappedFillDisplayGeometry
{
    /// <summary>
    /// Signature is the array's DisplaySignature when the capture completed; Contours holds every
    /// copy's transformed polylines with one pen per line, and Points holds transformed Point2D
    /// positions kept apart from the contours.
    /// </summary>
    private sealed record ArrayDisplaySnapshot(
        long Signature,
        PenIndexedPolylines Contours,
        IReadOnlyList<Pnt2d> Points);

    /// <summary>
    /// Created only by BeginArrayDisplayCapture; the caller calls Add once per copy, then Complete,
    /// then Dispose. While any capture is open on a thread, the depth counter is above zero, so
    /// nested array generations on that thread also capture even without serial state.
    /// </summary>
    internal sealed class ArrayDisplayCapture : IDisposable
    {
        private readonly ModifierBase2D _Array;
        /// <summary>
        /// _Failed is sticky: once set, later Add calls return at once and Complete stores nothing.
        /// </summary>
        private bool _Failed, _Disposed;
        /// <summary>
        /// Counts captured points and contour vertices together across all copies, against a cap of
        /// 2,000,000.
        /// </summary>
        private long _Vertices;
        private readonly List<Pnt2d[]> _Lines = new();
        /// <summary>
        /// Parallel to _Lines, one entry per line; -1 when the source's pen list does not match its
        /// polylines.
        /// </summary>
        private readonly List<int> _Pens = new();
        private readonly List<Pnt2d> _Points = new();
        internal ArrayDisplayCapture(ModifierBase2D array)
        {
            _Array = array;
            _ArrayDisplayCaptureDepth++;
        }

        public void Dispose()
        {
            // Guards the depth counter so a second Dispose does not decrement it again.
            if (_Disposed) return;
            _Disposed = true;
            _ArrayDisplayCaptureDepth--;
        }

        /// <summary>
        /// Maps one copy's source geometry through the copy transform combined with the array's
        /// source frame and appends it to the capture.
        /// </summary>
        internal void Add(Shape source, Affine2D copyTransform)
        {
            if (_Failed) return;
            try
            {
                // A fresh identity set per call serves only cycle detection inside
                // CanCaptureArraySource.
                if (!CanCaptureArraySource(source, new HashSet<Shape>(ReferenceEqualityComparer.Instance)) ||
                    !ArrayPlacement2D.TryGetSourceFrame(_Array, out var sourceFrame))
                {
                    _Failed = true;
                    return;
                }
                // With useNativeCode set, GetDirectContours throws for uncaptured nested arrays
                // and automatic text; the catch below turns that into failure.
                var contours = GetDirectContours(source, useNativeCode: true);
                // An empty contour set counts as failure so that no snapshot without lines is ever
                // stored.
                if (contours.Polylines == null || contours.Polylines.Count == 0)
                {
                    _Failed = true;
                    return;
                }
                var transform = copyTransform.Multiply(sourceFrame);
                foreach (var point in GetCapturedSourcePoints(source))
                {
                    // Each point counts as one vertex; checked makes an overflow throw, which the
                    // catch turns into failure.
                    _Vertices = checked(_Vertices + 1);
                    if (_Vertices > 2_000_000) { _Failed = true; return; }
                    var transformed = transform.TransformPoint(point.X, point.Y);
                    if (!double.IsFinite(transformed.X) || !double.IsFinite(transformed.Y)) { _Failed = true; return; }
                    _Points.Add(new Pnt2d(transformed.X, transformed.Y));
                }
                for (var index = 0; index < contours.Polylines.Count; index++)
                {
                    var source2d = contours.Polylines[index];
                    _Vertices = checked(_Vertices + source2d.Length);
                    // Example: with 1,999,999 vertices already counted, a 2-point line brings the
                    // total to 2,000,001 and ends the capture.
                    if (_Vertices > 2_000_000) { _Failed = true; return; }
                    var points = new Pnt2d[source2d.Length];
                    for (var point = 0; point < source2d.Length; point++)
                    {
                        var transformed = transform.TransformPoint(source2d[point].X, source2d[point].Y);
                        // A non-finite coordinate fails the whole capture rather than dropping one
                        // line.
                        if (!double.IsFinite(transformed.X) || !double.IsFinite(transformed.Y))
                        {
                            _Failed = true;
                            return;
                        }
                        points[point] = new Pnt2d(transformed.X, transformed.Y);
                    }
                    _Lines.Add(points);
                    // Source pens are used only when there is exactly one per polyline; otherwise
                    // the line gets -1.
                    _Pens.Add(contours.PenNumbers?.Count == contours.Polylines.Count ? contours.PenNumbers[index] : -1);
                }
            }
            catch (Exception)
            {
                // Any exception is swallowed here and only marks the capture as failed.
                _Failed = true;
            }
        }

        internal void Complete()
        {
            // On failure or no lines nothing is stored; BeginArrayDisplayCapture already removed
            // the old snapshot, so the array is left without one.
            if (_Failed || _Lines.Count == 0) return;
            // ConditionalWeakTable.Add throws on an existing key, so any entry is removed first.
            ArrayDisplaySnapshots.Remove(_Array);
            // The signature is read at completion; a later change to the array's DisplaySignature
            // makes TryGetArrayDisplaySnapshot reject this snapshot.
            ArrayDisplaySnapshots.Add(_Array, new ArrayDisplaySnapshot(
                _Array.DisplaySignature,
                new PenIndexedPolylines(_Lines, _Pens),
                _Points));
        }
    }

    /// <summary>
    /// Per-thread count of open captures; above zero means an array generation is running inside
    /// another capture on this thread.
    /// </summary>
    [ThreadStatic]
    private static int _ArrayDisplayCaptureDepth;

    /// <summary>
    /// Weak-keyed tables, so cached entries do not keep shapes alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Shape, ArrayDisplaySnapshot> ArrayDisplaySnapshots = new();
    /// <summary>
    /// Used only so the DisplayInvalidated handler is attached once per array; the stored object is
    /// a placeholder value.
    /// </summary>
    private static readonly ConditionalWeakTable<Shape, object> ArrayDisplayInvalidationHooks = new();
    /// <summary>
    /// Per composite shape, the arrays found to need serial capture, tagged with the signature they
    /// were computed for.
    /// </summary>
    private static readonly ConditionalWeakTable<Shape, SerialArrayPreparationRequirements> SerialPreparationRequirements = new();
    /// <summary>
    /// Succeeds only for unmapped, valid matrix or ring arrays whose stored snapshot signature
    /// equals the current DisplaySignature.
    /// </summary>
    internal static bool TryGetArrayDisplaySnapshot(Shape shape, out PenIndexedPolylines contours)
    {
        contours = default;
        if (shape is not (MatrixArrayShape or RingArrayShape) ||
            Mapped(shape) || !shape.IsValid ||
            !ArrayDisplaySnapshots.TryGetValue(shape, out var snapshot) ||
            snapshot.Signature != shape.DisplaySignature)
            return false;
        contours = snapshot.Contours;
        return true;
    }

    /// <summary>
    /// Returns the captured points only when the snapshot passes the validity check; otherwise an
    /// empty list.
    /// </summary>
    private static IReadOnlyList<Pnt2d> GetArrayDisplayPoints(Shape shape)
    {
        var hasContours = TryGetArrayDisplaySnapshot(shape, out _);
        return hasContours && ArrayDisplaySnapshots.TryGetValue(shape, out var snapshot)
            ? snapshot.Points
            : [];
    }

    /// <summary>
    /// Decides whether a copy's source can be captured; path holds the shapes on the current
    /// recursion path, so reaching one again returns false, and the finally removes it on the way
    /// out.
    /// </summary>
    private static bool CanCaptureArraySource(Shape shape, HashSet<Shape> path)
    {
        if (shape == null || Mapped(shape) || !path.Add(shape)) return false;
        try
        {
            // An inner array with a valid snapshot is accepted; arrays without one are rejected
            // further down.
            if (TryGetArrayDisplaySnapshot(shape, out _)) return true;
            if (shape is Point2D) return true;
            if (shape is CodeBase typedCode) return typedCode.TryGetOutlineDisplayContours(out _, true);
            if (shape is Group2D group)
                return Children(group).All(child => CanCaptureArraySource(child, path));
            if (shape is MatrixArrayShape or RingArrayShape) return false;
            // Automatic text is rejected, matching GetDirectContours, which throws for it when
            // native code is requested.
            if (shape is Text text && text.AutoTextEnabled) return false;
            return CanGetDirectContours(shape);
        }
        finally { path.Remove(shape); }
    }

    /// <summary>
    /// Collects point positions through groups by composing each child's display transform; other
    /// leaf shapes contribute none. Example: local (1,2) with a=2, b=0, c=0, d=2, tx=10, ty=0
    /// becomes (12,4).
    /// </summary>
    private static IReadOnlyList<Pnt2d> GetCapturedSourcePoints(Shape shape)
    {
        if (TryGetArrayDisplaySnapshot(shape, out _)) return GetArrayDisplayPoints(shape);
        if (shape is Point2D point) return point.GetDisplayPoints();
        var result = new List<Pnt2d>();
        if (shape is not Group2D group) return result;
        foreach (var child in group.Children)
        {
            if (child?.Shape == null) continue;
            group.GetChildDisplayTransform(child,
                out var a, out var b, out var c, out var d, out var tx, out var ty);
            foreach (var local in GetCapturedSourcePoints(child.Shape))
            {
                result.Add(new Pnt2d(
                    a * local.X + b * local.Y + tx,
                    c * local.X + d * local.Y + ty));
            }
        }
        return result;
    }

    /// <summary>
    /// Builds a compound holding the snapshot's polyline wires plus one vertex per captured point
    /// at z=0 with tolerance 1e-7.
    /// </summary>
    private static TopoDS_Shape CreateNativeArraySnapshot(Shape shape, PenIndexedPolylines contours)
    {
        using var polylineShape = MakePolylines(contours.Polylines);
        using var builder = new BRep_Builder();
        var compound = new TopoDS_Compound();
        builder.MakeCompound(compound);
        try
        {
            builder.Add(compound, polylineShape);
            foreach (var point in GetArrayDisplayPoints(shape))
            {
                using var vertex = new TopoDS_Vertex();
                builder.MakeVertex(vertex, new Pnt(point.X, point.Y, 0d), 1e-7);
                builder.Add(compound, vertex);
            }
            return compound;
        }
        catch
        {
            // The compound never reaches the caller on failure, so it is disposed here before
            // rethrowing.
            compound.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Checks whether an array source can be captured and lists the nested arrays whose frames must
    /// be available. The source must contain at least one code with outline display fill, and every
    /// nested array must itself contain such code.
    /// </summary>
    internal static bool TryGetArrayDisplayCaptureSource(Shape source, out ModifierBase2D[] frameOwners)
    {
        var path = new HashSet<Shape>(ReferenceEqualityComparer.Instance);
        var frames = new List<ModifierBase2D>();

        bool Walk(Shape? shape, int depth, out bool containsCode)
        {
            containsCode = false;
            // Nesting deeper than 64 levels, or a cycle, makes the whole source unsupported.
            if (shape == null || Mapped(shape) || depth > 64 || !path.Add(shape)) return false;
            try
            {
                if (shape is CodeBase sourceCode)
                {
                    // A code without outline display fill fails the whole walk, since it returns
                    // false.
                    containsCode = sourceCode.HasOutlineDisplayFill;
                    return containsCode;
                }
                if (shape is Point2D) return true;
                if (shape is Group2D group)
                {
                    // A group without a child list counts as supported and adds no code.
                    if (group.Children == null) return true;
                    foreach (var child in group.Children)
                    {
                        if (child?.Shape == null) continue;
                        if (!Walk(child.Shape, depth + 1, out var childCode)) return false;
                        containsCode |= childCode;
                    }
                    return true;
                }
                if (shape is MatrixArrayShape or RingArrayShape)
                {
                    var inner = shape is MatrixArrayShape matrix ? matrix.SourceShape :
                                ((RingArrayShape)shape).SourceShape;
                    if (!Walk(inner, depth + 1, out containsCode) || !containsCode) return false;
                    // Added after its source is walked, so inner arrays come first; for a source
                    // that is an array B of code, frames ends as [B].
                    frames.Add((ModifierBase2D)shape);
                    return true;
                }
                if (shape is Text text && text.AutoTextEnabled) return false;
                if (shape is ImageGeneratedShape image) return ImageHasFill(image);
                // Any other shape must draw a contour and provide 2D display data.
                return HasContour(shape) && shape is IDisplay2DProvider;
            }
            finally { path.Remove(shape); }
        }

        // Supported only when the walk succeeded and at least one code was found; otherwise
        // frameOwners is empty.
        var supported = Walk(source, 0, out var code) && code;
        frameOwners = supported ? frames.ToArray() : [];
        return supported;
    }

    /// <summary>
    /// True only when the array and each nested frame owner can produce a source frame.
    /// </summary>
    private static bool ArrayDisplayCaptureFramesSupported(
        ModifierBase2D array, IReadOnlyList<ModifierBase2D> frameOwners)
    {
        if (!ArrayPlacement2D.TryGetSourceFrame(array, out _)) return false;
        foreach (var owner in frameOwners)
            if (!ArrayPlacement2D.TryGetSourceFrame(owner, out _)) return false;
        return true;
    }

    /// <summary>
    /// Returns a capture only when serial state is present or another capture is open on this
    /// thread, and only for unmapped arrays whose source and frames are supported.
    /// </summary>
    internal static ArrayDisplayCapture? BeginArrayDisplayCapture(
        ModifierBase2D array, Shape source, bool hasSerialState)
    {
        // Removed first, even when null is returned, so a new generation never leaves a stale
        // snapshot behind.
        ArrayDisplaySnapshots.Remove(array);
        if ((!hasSerialState && _ArrayDisplayCaptureDepth == 0) ||
            Mapped(array) || !TryGetArrayDisplayCaptureSource(source, out var frameOwners) ||
            !ArrayDisplayCaptureFramesSupported(array, frameOwners)) return null;
        // GetValue runs the factory once per array, so the invalidation handler is subscribed only
        // once however often generation repeats.
        ArrayDisplayInvalidationHooks.GetValue(array, owner =>
        {
            owner.DisplayInvalidated += () => ArrayDisplaySnapshots.Remove(owner);
            return new object();
        });
        return new ArrayDisplayCapture(array);
    }

    internal static bool IsComposite(Shape shape)
        => shape is Group2D or MatrixArrayShape or RingArrayShape;
    /// <summary>
    /// Composites, codes and images always count; other sketch display providers count except
    /// points, and text only with the double-line TrueType font.
    /// </summary>
    internal static bool HasContour(Shape shape)
    {
        var direct = IsComposite(shape) || shape is CodeBase or ImageGeneratedShape;
        if (!direct && shape is IDisplay2DProvider && shape.ShapeType == ShapeType.Sketch && shape is not Point2D)
            return shape is not Text text || text.FontType == TextFontType.DoubleLine_TTF;
        return direct;
    }
    /// <summary>
    /// A shape counts as mapped when it is engravable and its engraving has 3D enabled.
    /// </summary>
    private static bool Mapped(Shape shape) => shape is IEngravable mapped && mapped.Engraving is { Enable3D: true };
    /// <summary>
    /// Own fill excludes arrays and mapped shapes; codes need outline contours, images need fill
    /// and ready contours, other engravables need an enabled fill.
    /// </summary>
    private static bool OwnFill(Shape shape) =>
        HasContour(shape) && !Mapped(shape) &&
        shape is not MatrixArrayShape and not RingArrayShape && (shape switch
        {
            CodeBase code => code.TryGetOutlineDisplayContours(out _, false),
            ImageGeneratedShape image => ImageHasFill(image) && ImageContoursReady(image),
            IEngravable engravable => engravable.Engraving?.HasEnabledFill == true,
            _ => false
        });

    /// <summary>
    /// Black-and-white and grayscale fill modes count as fill even without an engraving fill.
    /// </summary>
    private static bool ImageHasFill(ImageGeneratedShape image)
        => image.FillMode is ImageFillMode.BlackAndWhite or ImageFillMode.Grayscale ||
           (image.Engraving?.HasEnabledFill == true);

    /// <summary>
    /// Checks exactly the values GetDirectContours uses for the image quad, so its corners come out
    /// finite; skew is ignored in bitmap mode.
    /// </summary>
    private static bool ImageContoursReady(ImageGeneratedShape image)
    {
        return image.IsValid && !image.HasErrors &&
            double.IsFinite(image.PhysicalWidth) && image.PhysicalWidth > 0 &&
            double.IsFinite(image.PhysicalHeight) && image.PhysicalHeight > 0 &&
            (image.IsBitmapMode ||
             (double.IsFinite(Math.Tan(image.SkewAngle)) &&
              double.IsFinite(Math.Tan(image.SkewAngleY))));
    }

    /// <summary>
    /// True when a composite contains arrays with advancing serial numbers and unprotected serial
    /// text whose capture is still missing.
    /// </summary>
    internal static bool NeedsSerialArrayDisplayPreparation(Shape shape)
    {
        if (shape == null || Mapped(shape) || !IsComposite(shape) ||
            TryGetArrayDisplaySnapshot(shape, out _)) return false;
        // The tree walk is cached per shape and redone only when the shape's display signature
        // changes.
        if (!SerialPreparationRequirements.TryGetValue(shape, out var requirements) ||
            requirements.Signature != shape.DisplaySignature)
        {
            var signature = shape.DisplaySignature;
            var arrays = new List<SerialArrayRequirement>();
            var seen = new HashSet<Shape>(ReferenceEqualityComparer.Instance);
            var pending = new Stack<Shape>();
            pending.Push(shape);
            while (pending.Count > 0)
            {
                var current = pending.Pop();
                // Iterative depth-first walk; seen stops revisits and cycles. Shapes that are
                // neither arrays nor groups leave inner null and are skipped.
                if (current == null || Mapped(current) || !seen.Add(current)) continue;
                Shape? inner = null;
                var protectText = true;
                switch (current)
                {
                    case MatrixArrayShape matrixArray:
                        inner = matrixArray.SourceShape;
                        protectText = matrixArray.ProtectSerialText;
                        break;
                    case RingArrayShape ringArray:
                        inner = ringArray.SourceShape;
                        protectText = ringArray.ProtectSerialText;
                        break;
                    case Group2D group when group.Children != null:
                        foreach (var child in group.Children)
                            if (child?.Shape != null) pending.Push(child.Shape);
                        continue;
                }
                if (inner == null) continue;
                var ordinary = false;
                // Only arrays that do not protect serial text are checked for a serial-number
                // counter that advances.
                if (!protectText)
                {
                    foreach (var count in AutoTextShapeTraversal.GetAdvanceCounts(inner))
                        if (count.Key?.Kind == AutoTextKind.SerialNumber && count.Value > 0)
                        {
                            ordinary = true;
                            break;
                        }
                }
                if (ordinary)
                {
                    // Only arrays whose source has no nested arrays are recorded, so the stored
                    // frame-owner list is empty.
                    if (TryGetArrayDisplayCaptureSource(inner, out var frameOwners) &&
                        frameOwners.Length == 0)
                        arrays.Add(new SerialArrayRequirement((ModifierBase2D)current, frameOwners));
                }
                else
                {
                    // Arrays without an advancing serial number are descended into to find deeper
                    // arrays.
                    pending.Push(inner);
                }
            }
            // If the signature moved during the walk, the result is reported as needing
            // preparation and not cached.
            if (shape.DisplaySignature != signature) return true;
            requirements = new SerialArrayPreparationRequirements(signature, arrays.ToArray());
            SerialPreparationRequirements.Remove(shape);
            SerialPreparationRequirements.Add(shape, requirements);
        }
        // Preparation is needed while any recorded array has its frame available but no valid
        // snapshot.
        foreach (var requirement in requirements.Arrays)
        {
            if (ArrayDisplayCaptureFramesSupported(requirement.Array, requirement.FrameOwners) &&
                !TryGetArrayDisplaySnapshot(requirement.Array, out _))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Also true for codes or images that have fill but cannot yet give contours and are not valid.
    /// </summary>
    internal static bool NeedsOriginalDisplayPreparation(Shape shape) =>
        NeedsSerialArrayDisplayPreparation(shape) || NeedsOriginalDisplayPreparation(shape, new(ReferenceEqualityComparer.Instance));
    private static bool NeedsOriginalDisplayPreparation(Shape shape, HashSet<Shape> seen)
    {
        if (shape == null || Mapped(shape) || !seen.Add(shape)) return false;
        // An array with a valid snapshot needs nothing, and its source is not searched.
        if (TryGetArrayDisplaySnapshot(shape, out _)) return false;
        if (shape is CodeBase code)
            return code.HasOutlineDisplayFill &&
                   !code.TryGetOutlineDisplayContours(out _, false) &&
                   !code.IsValid;
        if (shape is ImageGeneratedShape image) return ImageHasFill(image) && !image.IsValid;
        return Children(shape).Any(child => NeedsOriginalDisplayPreparation(child, seen));
    }

    /// <summary>
    /// Children of groups with null entries removed; arrays yield their single source; other shapes
    /// yield nothing.
    /// </summary>
    private static IEnumerable<Shape> Children(Shape shape) => shape switch
    {
        Group2D g => g.Children.Where(e => e?.Shape != null).Select(e => e.Shape)!,
        MatrixArrayShape m => [m.SourceShape], RingArrayShape r => [r.SourceShape], _ => []
    };

    /// <summary>
    /// A cycle anywhere in the tree makes the answer false, even if some fill was found.
    /// </summary>
    internal static bool HasUnmappedFill(Shape shape)
    {
        var cycle = false;
        return HasUnmappedFill(shape, new(ReferenceEqualityComparer.Instance), ref cycle) && !cycle;
    }

    /// <summary>
    /// path holds only the current recursion path, so a subtree shared by two parents is not
    /// mistaken for a cycle.
    /// </summary>
    private static bool HasUnmappedFill(Shape? shape, HashSet<Shape> path, ref bool cycle)
    {
        if (shape == null || Mapped(shape)) return false;
        if (!path.Add(shape)) { cycle = true; return false; }
        try
        {
            // A valid array snapshot counts as unmapped fill in itself.
            if (TryGetArrayDisplaySnapshot(shape, out _)) return true;
            var hasFill = OwnFill(shape);
            // No short-circuit: every child is visited, so a cycle in a later branch still sets
            // the flag.
            foreach (var child in Children(shape)) hasFill |= HasUnmappedFill(child, path, ref cycle);
            return hasFill;
        }
        finally { path.Remove(shape); }
    }

    internal static bool CanGetDirectContours(Shape shape) =>
        CanGetDirectContours(shape, new(ReferenceEqualityComparer.Instance));
    private static bool CanGetDirectContours(Shape? shape, HashSet<Shape> path)
    {
        if (shape == null || Mapped(shape) || !HasContour(shape) || !path.Add(shape)) return false;
        try
        {
            // A snapshot can serve as direct contours only if it holds no points, since contours
            // cannot carry them.
            if (TryGetArrayDisplaySnapshot(shape, out _))
                return GetArrayDisplayPoints(shape).Count == 0;
            if (shape is CodeBase code) return code.TryGetOutlineDisplayContours(out _, false);
            if (shape is ImageGeneratedShape image) return OwnFill(image);
            // GetDirectContours maps each copy through the array's source frame, so an array
            // without one is rejected here.
            if (shape is (MatrixArrayShape or RingArrayShape) &&
                !ArrayPlacement2D.TryGetSourceFrame((ModifierBase2D)shape, out _)) return false;
            return Children(shape).All(child => CanGetDirectContours(child, path));
        }
        finally { path.Remove(shape); }
    }

    internal static PenIndexedPolylines GetDirectContours(
        Shape shape, bool forceContour = false, bool useNativeCode = false)
    {
        // A valid array snapshot is returned as it stands, already in array coordinates.
        if (TryGetArrayDisplaySnapshot(shape, out var snapshot)) return snapshot;
        if (useNativeCode && shape is MatrixArrayShape or RingArrayShape)
            throw new InvalidOperationException("Nested array generation did not provide a complete outline snapshot.");
        if (useNativeCode &&
            shape is Text { AutoTextEnabled: true } && shape is not CodeBase)
            throw new InvalidOperationException("Uncaptured automatic text must keep its ordinary display.");
        var result = new List<Pnt2d[]>();
        var pens = new List<int>();
        // Transforms each non-empty line and records its pen, falling back to inheritedPen when
        // the child has no matching pen. Example: child pens absent and inheritedPen 3 gives every
        // line pen 3.
        void Append(PenIndexedPolylines child, Affine2D transform, int inheritedPen = -1)
        {
            for (var index = 0; index < child.Polylines.Count; index++)
            {
                var line = child.Polylines[index];
                // Skipped lines add no pen either, so result and pens stay parallel.
                if (line == null || line.Length == 0) continue;
                result.Add(line.Select(p => ArrayAffineMath.Point(transform, p.X, p.Y)).ToArray());
                var pen = child.PenNumbers?.Count == child.Polylines.Count ? child.PenNumbers[index] : -1;
                pens.Add(pen >= 0 ? pen : inheritedPen);
            }
        }
        if (shape is Group2D group)
        {
            // When the group fills, or a fill is forced from above, children return full polylines
            // rather than outlines and the pen list is dropped.
            var sourceFill = forceContour || OwnFill(group);
            foreach (var child in group.Children)
            {
                if (child?.Shape == null) continue;
                group.GetChildDisplayTransform(child, out var a, out var b, out var c, out var d,
                    out var tx, out var ty);
                Append(GetDirectContours(child.Shape, sourceFill, useNativeCode),
                    new Affine2D { M11 = a, M12 = b, M21 = c, M22 = d, Tx = tx, Ty = ty }, child.PenNumber);
            }
            return DashedPolyline2DHelper.Apply(group, new PenIndexedPolylines(result, sourceFill ? null : pens));
        }
        if (shape is MatrixArrayShape or RingArrayShape)
        {
            // Cache of the last source's contours and the signature they were built for.
            Shape? cachedSource = null;
            long cachedSignature = 0;
            PenIndexedPolylines cachedContours = default;
            // The success flag is not checked here; CanGetDirectContours already rejects arrays
            // without a source frame.
            ArrayPlacement2D.TryGetSourceFrame((ModifierBase2D)shape, out var sourceFrame);
            void AppendCopy(Shape source, Affine2D transform)
            {
                // Copies usually share one source; cache its contours by the
                // source's display signature so it is not rebuilt per copy.
                if (!ReferenceEquals(source, cachedSource) ||
                    source.DisplaySignature != cachedSignature)
                {
                    cachedContours = GetDirectContours(source, forceContour);
                    cachedSource = source;
                    cachedSignature = source.DisplaySignature;
                }
                // No inherited pen is passed, so lines without their own pen keep -1.
                Append(cachedContours, transform.Multiply(sourceFrame));
            }
            if (shape is MatrixArrayShape matrix) matrix.VisitDisplayCopies(AppendCopy);
            else ((RingArrayShape)shape).VisitDisplayCopies(AppendCopy);
            return DashedPolyline2DHelper.Apply(shape, new PenIndexedPolylines(result, pens));
        }
        if (shape is CodeBase code)
        {
            // Codes must supply an exact outline snapshot; otherwise the call fails with an
            // exception.
            if (code.TryGetOutlineDisplayContours(out var exact, useNativeCode)) return exact;
            throw new InvalidOperationException("The displayed code has no matching complete outline snapshot.");
        }
        if (shape is ImageGeneratedShape image && OwnFill(image))
        {
            // The image becomes one closed skewed quad. Example: w=10, h=5, tan skew 0.2 in x and
            // 0 in y gives (0,0), (10,0), (11,5), (1,5), (0,0).
            var w = image.IsBitmapMode ? Math.Max(0.01, image.PhysicalWidth) : image.PhysicalWidth;
            var h = image.IsBitmapMode ? Math.Max(0.01, image.PhysicalHeight) : image.PhysicalHeight;
            var skewX = image.IsBitmapMode ? 0.0 : Math.Tan(image.SkewAngle);
            var skewY = image.IsBitmapMode ? 0.0 : Math.Tan(image.SkewAngleY);
            return new PenIndexedPolylines(new[]
            {
                new Pnt2d[] { new(0, 0), new(w, w * skewY), new(w + h * skewX, h + w * skewY), new(h * skewX, h), new(0, 0) }
            });
        }
        var provider = (IDisplay2DProvider)shape;
        return new PenIndexedPolylines(
            forceContour || OwnFill(shape) ? DashedPolyline2DHelper.Apply(shape, provider.GetDisplayPolylines()) : provider.GetDisplayOutlines());
    }

    /// <summary>
    /// Returns a native shape for display: the snapshot when present, the shape's own BRep when
    /// nothing has unmapped fill, polylines when direct contours work, and otherwise a compound
    /// assembled per child.
    /// </summary>
    internal static TopoDS_Shape? CreateNative(Shape shape)
    {
        if (TryGetArrayDisplaySnapshot(shape, out var snapshot))
            return CreateNativeArraySnapshot(shape, snapshot);
        if (!HasUnmappedFill(shape))
        {
            var result = shape?.GetBRep();
            if (result == null) return null;
            // Codes with a native outline snapshot are drawn from it instead of their BRep.
            if (shape is CodeBase code &&
                code.TryGetOutlineDisplayContours(out var codeSnapshot, true))
                return MakePolylines(codeSnapshot.Polylines);
            using var faces = new TopExp_Explorer(result, TopAbs_ShapeEnum.FACE);
            if (faces.More())
            {
                // Shapes with faces are copied with their geometry; others just get a new handle
                // at the same location.
                using var copy = new BRepBuilderAPI_Copy(result, true, false);
                return copy.Shape();
            }
            using var location = result.Location();
            return result.Located(location);
        }
        if (CanGetDirectContours(shape)) return MakePolylines(GetDirectContours(shape).Polylines);
        using var builder = new BRep_Builder();
        var compound = new TopoDS_Compound();
        builder.MakeCompound(compound);
        try
        {
            // This fallback recurses through CreateNative for every child and places each result
            // with the group's child transform.
            if (shape is Group2D group)
            {
                foreach (var child in group.Children)
                {
                    if (child?.Shape == null) continue;
                    using var childNative = CreateNative(child.Shape);
                    if (childNative == null) continue;
                    using var placed = group.PlaceChildContour(child, childNative);
                    if (placed != null) builder.Add(compound, placed);
                }
            }
            else if (shape is MatrixArrayShape or RingArrayShape)
            {
                var array = (ModifierBase2D)shape;
                var source = shape is MatrixArrayShape matrixArray
                    ? matrixArray.SourceShape
                    : ((RingArrayShape)shape).SourceShape;
                // Builds the source for one array pass; with a referenced source frame and a body
                // predecessor, the leaf is moved by the transform between the body's and the
                // array's coordinate systems, otherwise it keeps its own location.
                TopoDS_Shape? CreateFramedSource()
                {
                    using var leaf = CreateNative(source);
                    if (leaf == null) return null;
                    var referenced = ArrayPlacement2D.UsesReferencedSourceFrame(array);
                    using var frame = referenced && array.Predecessor is BodyShapeOperand { Body: { } body }
                        ? new TopLoc_Location(new Trsf(body.GetCoordinateSystem(), array.GetCoordinateSystem()))
                        : leaf.Location();
                    return referenced ? leaf.Moved(frame) : leaf.Located(frame);
                }
                using var sourceNative = shape is MatrixArrayShape matrix
                    ? matrix.CreateDisplayBRep(CreateFramedSource)
                    : ((RingArrayShape)shape).CreateDisplayBRep(CreateFramedSource);
                if (sourceNative != null) builder.Add(compound, sourceNative);
            }
            return compound;
        }
        catch
        {
            compound.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Builds a compound of placed copies. Without serial state one unit is built and reused for
    /// every copy; with it, serial state is applied per copy index and the source and unit are
    /// rebuilt for each copy after the first. The serial state is restored on every exit path.
    /// </summary>
    internal static TopoDS_Shape? BuildNativeArray<T>(
        Func<TopoDS_Shape?> sourceFactory,
        Func<TopoDS_Shape, TopoDS_Shape?> buildUnit,
        AutoTextArraySerialState? serial,
        IEnumerable<T> copies,
        Func<TopoDS_Shape, T, TopoDS_Shape?> place,
        ArrayAffine2D residual,
        Action<TopoDS_Shape>? initialize = null)
    {
        using var builder = new BRep_Builder();
        var compound = new TopoDS_Compound();
        builder.MakeCompound(compound);
        TopoDS_Shape? source = null;
        TopoDS_Shape? unit = null;
        // The unit may be the source itself, so it is disposed only when distinct, avoiding a
        // double dispose.
        void ReleaseUnit()
        {
            if (!ReferenceEquals(unit, source)) unit?.Dispose();
            unit = null;
            source?.Dispose();
            source = null;
        }
        try
        {
            serial?.Apply(0);
            source = sourceFactory();
            // A null source returns null; the finally still restores the serial state and disposes
            // the compound.
            if (source == null) return null;
            unit = buildUnit(source);
            // Runs on the first unit only, not on units rebuilt for later copies.
            initialize?.Invoke(unit);
            var index = 0;
            foreach (var copy in copies)
            {
                if (serial != null && index > 0)
                {
                    ReleaseUnit();
                    serial.Apply(index);
                    source = sourceFactory();
                    if (source == null) return null;
                    unit = buildUnit(source);
                }
                var copyShape = place(unit, copy);
                // A placed copy that is a distinct shape is disposed once it is in the compound;
                // the unit itself is kept.
                try { if (copyShape != null) builder.Add(compound, copyShape); }
                finally { if (!ReferenceEquals(copyShape, unit)) copyShape?.Dispose(); }
                index++;
            }
            var residualShape = ArrayAffineMath.Apply(compound, residual);
            // When the residual transform returns the same compound, it is detached so the finally
            // does not dispose the returned shape.
            if (ReferenceEquals(residualShape, compound)) compound = null!;
            return residualShape;
        }
        finally
        {
            ReleaseUnit();
            serial?.Restore();
            compound?.Dispose();
        }
    }

    /// <summary>
    /// Builds one wire per line of at least two points at z=0, skipping lines the polygon builder
    /// cannot complete.
    /// </summary>
    private static TopoDS_Shape? MakePolylines(IReadOnlyList<Pnt2d[]> lines)
    {
        using var builder = new BRep_Builder();
        var compound = new TopoDS_Compound();
        builder.MakeCompound(compound);
        try
        {
            foreach (var line in lines)
            {
                if (line == null || line.Length < 2) continue;
                using var polygon = new BRepBuilderAPI_MakePolygon();
                foreach (var point in line) polygon.Add(new Pnt(point.X, point.Y, 0));
                if (!polygon.IsDone()) continue;
                using var wire = polygon.Wire();
                builder.Add(compound, wire);
            }
            return compound;
        }
        catch { compound.Dispose(); throw; }
    }

    /// <summary>
    /// One array that needs serial capture and the nested arrays whose frames must be available for
    /// it.
    /// </summary>
    private readonly record struct SerialArrayRequirement(
        ModifierBase2D Array, ModifierBase2D[] FrameOwners);

    /// <summary>
    /// Cached result of the serial walk for one composite, valid only while its display signature
    /// matches.
    /// </summary>
    private sealed record SerialArrayPreparationRequirements(
        long Signature, SerialArrayRequirement[] Arrays);
}
