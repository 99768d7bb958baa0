/*
 * Holds the mutable in-memory model of planar entities and the value types used to move them.
 * EntityState nodes form a tree through Children. Measure, Bounds, Clone and Transform each walk
 * that tree with an explicit stack and a reference-identity visited set, and throw
 * InvalidOperationException when a node is reached twice or the walk passes 100000 nodes.
 * Transform pushes an AffineTransform2 through each node's points, its circle, image,
 * encoded-graphic and arc-text payloads, and a TextFrameBasis that tracks glyph axes for text. The
 * state and payload classes offer Clone for copy paths.
 */
using System;
using System.Collections.Generic;

namespace SOLROVIA.PlanarMarking.Sdk;

/// <summary>Settable pen profile state.</summary>
internal sealed class PenState
{
    internal BasicPenProfile Basic { get; set; } = new(0, 0, 0);
    internal ExtendedPenProfile Extended { get; set; } = new(0, 0, 0, 0);
    internal bool Disabled { get; set; }
    internal PenProfileName Name { get; set; }
    internal long Revision { get; set; }

    /// <summary>
    /// Stops at long.MaxValue instead of wrapping to a negative value, so a revision never goes
    /// backwards.
    /// </summary>
    internal void AdvanceRevision()
    {
        if (Revision != long.MaxValue) Revision++;
    }

    /// <summary>
    /// Gives a new instance the same property values; the revision is kept, not advanced.
    /// </summary>
    internal PenState Clone() => new()
    {
        Basic = Basic,
        Extended = Extended,
        Disabled = Disabled,
        Name = Name,
        Revision = Revision,
    };
}

/// <summary>Complete planar object state. Mutate it through <see cref="PlanarWorkspace"/>.</summary>
internal sealed class EntityState
{
    /// <summary>
    /// Children defaults to a fresh empty list when null is passed. The points list is stored as
    /// the reference given, so the caller and the entity hold the same list afterwards.
    /// </summary>
    internal EntityState(
        EntityId id,
        EntityName name,
        EntityKind kind,
        PenProfileIndex pen,
        List<Point2> points,
        TextContent text,
        double textHeight,
        List<EntityState>? children = null,
        CircleState? circle = null,
        int timedPauseMilliseconds = 0,
        TextStyle? textStyle = null,
        TextLayout? textLayout = null,
        ImageEntityState? image = null,
        EncodedGraphicState? encodedGraphic = null,
        ArcTextState? arcText = null)
    {
        Id = id;
        Name = name;
        Kind = kind;
        Pen = pen;
        Points = points;
        Text = text;
        TextHeight = textHeight;
        Children = children ?? new List<EntityState>();
        Circle = circle;
        TimedPauseMilliseconds = timedPauseMilliseconds;
        TextStyle = textStyle;
        TextLayout = textLayout;
        Image = image;
        EncodedGraphic = encodedGraphic;
        ArcText = arcText;
    }

    internal EntityId Id { get; set; }
    internal EntityName Name { get; set; }
    /// <summary>
    /// Kind, Points, Children, Circle, TextHeight and TimedPauseMilliseconds have no setter, so the
    /// shape a node was built with stays fixed. The list and circle contents can still change, as
    /// Transform does.
    /// </summary>
    internal EntityKind Kind { get; }
    internal PenProfileIndex Pen { get; set; }
    internal List<Point2> Points { get; }
    internal TextContent Text { get; set; }
    internal double TextHeight { get; }
    internal List<EntityState> Children { get; }
    internal CircleState? Circle { get; }
    internal int TimedPauseMilliseconds { get; }
    internal FillProfile? Fill { get; set; }
    internal FillProfile? FillSnapshot { get; set; }
    internal DecimalTextSequenceState? TextSequence { get; set; }
    internal TextStyle? TextStyle { get; set; }

    /// <summary>
    /// Host-local typed layout model. TextHeight remains the wire-compatible
    /// cap-height scalar and the declared-rectangle height basis.
    /// </summary>
    internal TextLayout? TextLayout { get; set; }

    /// <summary>Host-local grayscale 1-bit graphic payload.</summary>
    internal ImageEntityState? Image { get; set; }

    /// <summary>Host-local encoded-graphic matrix payload.</summary>
    internal EncodedGraphicState? EncodedGraphic { get; set; }

    /// <summary>Host-local fixed-width glyph-advance arc-text layout.</summary>
    internal ArcTextState? ArcText { get; set; }
    /// <summary>
    /// Frozen host-local coordinate frame for text, carried through
    /// transforms so the glyph axes can change independently.
    /// </summary>
    internal TextFrameBasis? TextBasis { get; set; }

    /// <summary>
    /// Each of these four properties runs a full Measure walk, so reading several of them walks the
    /// tree several times.
    /// </summary>
    internal int NodeCount => Measure().Nodes;
    internal int PointCost => Measure().Points;
    internal int SafeDataByteCost => Measure().DataBytes;
    internal int MaximumDepth => Measure().Depth;

    /// <summary>
    /// Counts nodes, points and payload bytes and finds the deepest level, with the root at depth
    /// 1. A group holding curves of 3 and 5 points gives 3 nodes, 8 points and depth 2. Sums use
    /// checked arithmetic and throw OverflowException past int.MaxValue.
    /// </summary>
    internal EntityMetrics Measure()
    {
        var nodes = 0;
        var points = 0;
        var dataBytes = 0;
        var maximumDepth = 0;
        var visited = new HashSet<EntityState>(ReferenceEqualityComparer.Instance);
        var stack = new Stack<(EntityState Entity, int Depth)>();
        stack.Push((this, 1));
        while (stack.Count > 0)
        {
            var (entity, depth) = stack.Pop();
            // A node reached twice by reference means the graph is shared or cyclic rather than a
            // tree. That, more than 100000 nodes, or a depth past 64 throws instead of returning
            // metrics.
            if (!visited.Add(entity) || visited.Count > 100000
                || depth > 64)
                throw new InvalidOperationException("The entity graph violates its bounded-tree invariant.");
            nodes = checked(nodes + 1);
            points = checked(points + entity.Points.Count);
            // Embedded and encoded graphic payloads share one byte budget.
            dataBytes = checked(dataBytes + (entity.Image?.ByteCost ?? 0));
            dataBytes = checked(dataBytes + (entity.EncodedGraphic?.ByteCost ?? 0));
            maximumDepth = Math.Max(maximumDepth, depth);
            foreach (var child in entity.Children)
                stack.Push((child, checked(depth + 1)));
        }
        return new EntityMetrics(nodes, points, maximumDepth, dataBytes);
    }

    /// <summary>
    /// Gives the axis-aligned box around the whole tree. Each node contributes from one source
    /// only, chosen in this order: image placement, encoded-graphic placement, arc-text layout,
    /// circle, otherwise its points. When nothing contributes a point, the result is a zero box at
    /// the origin.
    /// </summary>
    internal EntityBounds Bounds()
    {
        var hasPoint = false;
        double minimumX = 0, minimumY = 0, maximumX = 0, maximumY = 0;
        var stack = new Stack<EntityState>();
        var visited = new HashSet<EntityState>(ReferenceEqualityComparer.Instance);
        stack.Push(this);
        while (stack.Count > 0)
        {
            var entity = stack.Pop();
            if (!visited.Add(entity) || visited.Count > 100000)
                throw new InvalidOperationException("The entity graph violates its bounded-tree invariant.");
            if (entity.Image is not null)
            {
                var bounds = entity.Image.Bounds();
                Include(bounds.Minimum);
                Include(bounds.Maximum);
            }
            else if (entity.EncodedGraphic is not null)
            {
                var bounds = entity.EncodedGraphic.Bounds();
                Include(bounds.Minimum);
                Include(bounds.Maximum);
            }
            else if (entity.ArcText is not null)
            {
                var bounds = entity.ArcText.Bounds(entity.TextHeight);
                Include(bounds.Minimum);
                Include(bounds.Maximum);
            }
            else if (entity.Circle is not null)
            {
                var bounds = entity.Circle.Bounds();
                Include(bounds.Minimum);
                Include(bounds.Maximum);
            }
            else
            {
                foreach (var point in entity.Points) Include(point);
            }
            foreach (var child in entity.Children) stack.Push(child);
        }
        return hasPoint
            ? new EntityBounds(new Point2(minimumX, minimumY), new Point2(maximumX, maximumY))
            : new EntityBounds(new Point2(0, 0), new Point2(0, 0));

        // The first point seeds both corners and later points widen them: (1, 2) then (-3, 5) give
        // minimum (-3, 2) and maximum (1, 5).
        void Include(Point2 point)
        {
            if (!hasPoint)
            {
                minimumX = maximumX = point.X;
                minimumY = maximumY = point.Y;
                hasPoint = true;
                return;
            }
            minimumX = Math.Min(minimumX, point.X);
            minimumY = Math.Min(minimumY, point.Y);
            maximumX = Math.Max(maximumX, point.X);
            maximumY = Math.Max(maximumY, point.Y);
        }
    }

    /// <summary>
    /// Deep-copies the tree. The root takes rootName when given, and every other node keeps its own
    /// name. With newIdentifiers, each node gets a fresh EntityId.New(). Each child copy is
    /// attached to its parent copy before that child's own children are visited.
    /// </summary>
    internal EntityState Clone(bool newIdentifiers = false, EntityName? rootName = null)
    {
        var clone = CloneNode(this, newIdentifiers, rootName ?? Name);
        var visited = new HashSet<EntityState>(ReferenceEqualityComparer.Instance);
        var pending = new Stack<(EntityState Source, EntityState Copy)>();
        pending.Push((this, clone));
        while (pending.Count > 0)
        {
            var (source, copy) = pending.Pop();
            // Discovery and processing are counted together. A shared DAG
            // can otherwise enqueue tens of thousands of duplicate clones.
            if (!visited.Add(source) || visited.Count > 100000)
                throw new InvalidOperationException("The entity graph violates its bounded-tree invariant.");
            foreach (var child in source.Children)
            {
                var childCopy = CloneNode(child, newIdentifiers, child.Name);
                copy.Children.Add(childCopy);
                pending.Push((child, childCopy));
            }
        }
        return clone;
    }

    /// <summary>
    /// Copies one node without its children. Points get a new list, and the circle, image,
    /// encoded-graphic, arc-text and sequence payloads go through their own Clone. TextStyle,
    /// TextLayout, Fill, FillSnapshot and TextBasis are assigned as they are.
    /// </summary>
    private static EntityState CloneNode(EntityState source, bool newIdentifiers, EntityName name) =>
        new(newIdentifiers ? EntityId.New() : source.Id,
            name,
            source.Kind,
            source.Pen,
            new List<Point2>(source.Points),
            source.Text,
            source.TextHeight,
            children: null,
            circle: source.Circle?.Clone(),
            timedPauseMilliseconds: source.TimedPauseMilliseconds,
            textStyle: source.TextStyle,
            textLayout: source.TextLayout,
            image: source.Image?.Clone(),
            encodedGraphic: source.EncodedGraphic?.Clone(),
            arcText: source.ArcText?.Clone())
        {
            Fill = source.Fill,
            FillSnapshot = source.FillSnapshot,
            TextSequence = source.TextSequence?.Clone(),
            TextBasis = source.TextBasis,
        };

    /// <summary>
    /// Applies the transform in place to every node. Timed pauses are left unchanged. For each
    /// other node, payloads are moved in the order image, encoded graphic, arc text, circle, then
    /// points.
    /// </summary>
    internal void Transform(AffineTransform2 transform)
    {
        var visited = new HashSet<EntityState>(ReferenceEqualityComparer.Instance);
        var pending = new Stack<EntityState>();
        pending.Push(this);
        while (pending.Count > 0)
        {
            var entity = pending.Pop();
            if (!visited.Add(entity) || visited.Count > 100000)
                throw new InvalidOperationException("The entity graph violates its bounded-tree invariant.");
            if (entity.Kind != EntityKind.TimedPause)
            {
                if (entity.Kind == EntityKind.Text && entity.TextLayout is not null)
                {
                    // Freeze the current glyph axes once so later transforms
                    // update them independently while preserving the same
                    // local layout geometry.
                    if (entity.TextBasis is null)
                    {
                        // On the first transform the current glyph axes come from
                        // PlanarWorkspace.ResolveTextFrame and are stored; later transforms only
                        // update that stored basis.
                        PlanarWorkspace.ResolveTextFrame(
                            entity, entity.TextLayout, out _, out var previousX,
                            out var previousY, out _);
                        entity.TextBasis = new TextFrameBasis(previousX, previousY);
                    }
                    entity.TextBasis = entity.TextBasis.Value.Transform(transform);
                }
                else if (entity.Kind == EntityKind.ArcText)
                {
                    // Arc text without a basis starts from the identity axes (1, 0) and (0, 1), so
                    // after one transform its basis equals the transform's linear part.
                    var arcBasis = entity.TextBasis ?? new TextFrameBasis(new Point2(1, 0), new Point2(0, 1));
                    entity.TextBasis = arcBasis.Transform(transform);
                }
                // A basis with a zero or non-finite determinant cannot be inverted by
                // TryInverseVector, so it raises here.
                if (entity.TextBasis is { } basis && !basis.IsInvertible)
                    throw new InvalidOperationException("The text transform is singular.");
                // Drawing-space image placement/matrices use the same frame.
                // Force their private overflow/invalid-input guards before
                // committing any entity in a group transaction.
                entity.Image?.Transform(transform);
                entity.EncodedGraphic?.Transform(transform);
                entity.ArcText?.Transform(transform);
                entity.Circle?.Transform(transform);
                for (var index = 0; index < entity.Points.Count; index++)
                    entity.Points[index] = transform.Apply(entity.Points[index]);
            }
            foreach (var child in entity.Children) pending.Push(child);
        }
    }
}

/// <summary>Host-local definition and firmware-owned state for one decimal sequence frame.</summary>
internal sealed class DecimalTextSequenceState
{
    internal DecimalTextSequenceState(DecimalTextSequenceDefinition definition, long currentValue)
    {
        Definition = definition;
        CurrentValue = currentValue;
    }

    internal DecimalTextSequenceDefinition Definition { get; }
    internal long CurrentValue { get; set; }
    /// <summary>
    /// Keeps the same Definition and copies the current value, so changing one copy's CurrentValue
    /// leaves the other unchanged.
    /// </summary>
    internal DecimalTextSequenceState Clone() => new(Definition, CurrentValue);
}

/// <summary>
/// Host-retained grayscale payload plus its placement. Its bounds and
/// transform methods keep the footprint in one command coordinate frame.
/// </summary>
internal sealed class ImageEntityState
{
    /// <summary>
    /// All three arguments are required. The stored placement is the result of placement.Clone()
    /// rather than the argument object itself.
    /// </summary>
    internal ImageEntityState(
        EmbeddedImageData source,
        ImageProcessingSettings processing,
        ImagePlacement placement)
    {
        Source = source ?? throw new ArgumentNullException(nameof(source));
        Processing = processing ?? throw new ArgumentNullException(nameof(processing));
        Placement = placement?.Clone() ?? throw new ArgumentNullException(nameof(placement));
    }

    internal EmbeddedImageData Source { get; }
    internal ImageProcessingSettings Processing { get; set; }
    internal ImagePlacement Placement { get; set; }
    internal int ByteCost => Source.ByteCount;

    internal EntityBounds Bounds() => Placement.Bounds();

    /// <summary>
    /// Replaces Placement with the result of its Transform rather than changing the existing
    /// placement object.
    /// </summary>
    internal void Transform(AffineTransform2 transform) =>
        Placement = Placement.Transform(transform);

    /// <summary>
    /// Source and Processing are passed along as the same objects; only the placement goes through
    /// Clone in the constructor.
    /// </summary>
    internal ImageEntityState Clone() => new(Source, Processing, Placement);
}

/// <summary>
/// Complete host-retained encoded-graphic request with its matrix,
/// placement and optional text options.
/// </summary>
internal sealed class EncodedGraphicState
{
    /// <summary>
    /// Rejects content whose IsValid is false and null options, matrix or placement. Text options
    /// are optional and stored through ValidatedCopy.
    /// </summary>
    internal EncodedGraphicState(
        TextContent content,
        EncodedGraphicOptions options,
        EncodedGraphicMatrix matrix,
        ImagePlacement placement,
        EncodedGraphicTextOptions? textOptions = null)
    {
        if (!content.IsValid)
            throw new ArgumentException("Encoded content must be initialized.", nameof(content));
        Content = content;
        Options = options ?? throw new ArgumentNullException(nameof(options));
        Matrix = matrix ?? throw new ArgumentNullException(nameof(matrix));
        Placement = placement?.Clone() ?? throw new ArgumentNullException(nameof(placement));
        TextOptions = textOptions?.ValidatedCopy();
    }

    internal TextContent Content { get; }
    internal EncodedGraphicOptions Options { get; set; }
    internal EncodedGraphicMatrix Matrix { get; set; }
    internal ImagePlacement Placement { get; set; }
    internal EncodedGraphicTextOptions? TextOptions { get; set; }
    internal Point2 Origin => Placement.Origin;
    /// <summary>
    /// This packed matrix size is what Measure adds to the data-byte budget it shares with images.
    /// </summary>
    internal int ByteCost => Matrix.PackedByteCount;

    internal EntityBounds Bounds() => Placement.Bounds();

    internal void Transform(AffineTransform2 transform) =>
        Placement = Placement.Transform(transform);

    /// <summary>
    /// Goes back through the constructor, so the content check, placement Clone and ValidatedCopy
    /// all run again for the copy.
    /// </summary>
    internal EncodedGraphicState Clone() =>
        new(Content, Options, Matrix, Placement, TextOptions);
}

/// <summary>Host-retained arc-text request with its local anchor envelope.</summary>
internal sealed class ArcTextState
{
    internal ArcTextState(ArcTextLayout layout)
    {
        Layout = layout?.Clone() ?? throw new ArgumentNullException(nameof(layout));
    }

    internal ArcTextLayout Layout { get; set; }
    internal EntityBounds Bounds(double textHeight) => Layout.Bounds(textHeight);
    internal void Transform(AffineTransform2 transform) => Layout = Layout.Transform(transform);
    internal ArcTextState Clone() => new(Layout);
}

/// <summary>Per-entity design-to-drawing coefficients used by text editing.</summary>
internal readonly struct TextFrameBasis
{
    /// <summary>
    /// GlyphX and GlyphY are the columns of a 2x2 matrix that maps glyph-space vectors into drawing
    /// space.
    /// </summary>
    internal TextFrameBasis(Point2 glyphX, Point2 glyphY)
    {
        GlyphX = glyphX;
        GlyphY = glyphY;
    }

    internal Point2 GlyphX { get; }
    internal Point2 GlyphY { get; }
    internal bool IsInvertible
    {
        get
        {
            // Requires a finite, non-zero determinant; axes (2, 0) and (1, 0) give 0 and fail.
            var determinant = GlyphX.X * GlyphY.Y - GlyphX.Y * GlyphY.X;
            return double.IsFinite(determinant) && determinant != 0;
        }
    }

    internal Point2 ApplyVector(Point2 vector) =>
        new(GlyphX.X * vector.X + GlyphY.X * vector.Y,
            GlyphX.Y * vector.X + GlyphY.Y * vector.Y);

    /// <summary>
    /// Solves the 2x2 system by Cramer's rule and returns false with a default result when the
    /// basis is not invertible. With GlyphX (2, 0) and GlyphY (0, 4) the determinant is 8, and
    /// vector (6, 8) maps back to (3, 2), which ApplyVector turns into (6, 8) again.
    /// </summary>
    internal bool TryInverseVector(Point2 vector, out Point2 result)
    {
        result = default;
        if (!IsInvertible) return false;
        var determinant = GlyphX.X * GlyphY.Y - GlyphX.Y * GlyphY.X;
        result = new Point2(
            (vector.X * GlyphY.Y - vector.Y * GlyphY.X) / determinant,
            (GlyphX.X * vector.Y - GlyphX.Y * vector.X) / determinant);
        return true;
    }

    /// <summary>
    /// Only the linear part of the transform applies, since the axes are directions, not positions.
    /// </summary>
    internal TextFrameBasis Transform(AffineTransform2 transform)
    {
        var x = transform.ApplyVector(GlyphX.X, GlyphX.Y);
        var y = transform.ApplyVector(GlyphY.X, GlyphY.Y);
        return new TextFrameBasis(new Point2(x.Item1, x.Item2), new Point2(y.Item1, y.Item2));
    }
}

/// <summary>Affine mapping from a focused entity frame into its parent frame.</summary>
internal readonly struct AffineTransform2
{
    internal AffineTransform2(
        double m11, double m12, double m21, double m22,
        Point2 inputOrigin, Point2 outputOrigin)
    {
        M11 = m11;
        M12 = m12;
        M21 = m21;
        M22 = m22;
        InputOrigin = inputOrigin;
        OutputOrigin = outputOrigin;
    }

    private double M11 { get; }
    private double M12 { get; }
    private double M21 { get; }
    private double M22 { get; }
    private Point2 InputOrigin { get; }
    private Point2 OutputOrigin { get; }

    /// <summary>
    /// Maps p to OutputOrigin + M (p - InputOrigin). With M11 = M22 = 2, M12 = M21 = 0, InputOrigin
    /// (1, 1) and OutputOrigin (10, 0), point (3, 4) becomes (14, 6).
    /// </summary>
    internal Point2 Apply(Point2 point) => new(
        OutputOrigin.X + M11 * (point.X - InputOrigin.X) + M12 * (point.Y - InputOrigin.Y),
        OutputOrigin.Y + M21 * (point.X - InputOrigin.X) + M22 * (point.Y - InputOrigin.Y));

    /// <summary>
    /// Linear part alone, for axis vectors whose result must not be shifted by either origin.
    /// </summary>
    internal (double, double) ApplyVector(double x, double y) =>
        (M11 * x + M12 * y, M21 * x + M22 * y);
}

/// <summary>
/// Totals returned by EntityState.Measure.
/// </summary>
internal readonly struct EntityMetrics
{
    internal EntityMetrics(int nodes, int points, int depth, int dataBytes)
    {
        Nodes = nodes;
        Points = points;
        Depth = depth;
        DataBytes = dataBytes;
    }

    internal int Nodes { get; }
    internal int Points { get; }
    internal int Depth { get; }
    internal int DataBytes { get; }
}

/// <summary>
/// Oriented ellipse given by its center and two axis vectors.
/// </summary>
internal sealed class CircleState
{
    /// <summary>
    /// A circle of radius r is stored as the ellipse with axes (r, 0) and (0, r).
    /// </summary>
    internal CircleState(Point2 center, double radius)
        : this(center, radius, 0, 0, radius)
    {
    }

    internal CircleState(Point2 center, double ux, double uy, double vx, double vy)
    {
        Center = center;
        Ux = ux;
        Uy = uy;
        Vx = vx;
        Vy = vy;
    }

    internal Point2 Center { get; private set; }
    internal double Ux { get; private set; }
    internal double Uy { get; private set; }
    internal double Vx { get; private set; }
    internal double Vy { get; private set; }

    internal CircleState Clone() => new(Center, Ux, Uy, Vx, Vy);

    /// <summary>
    /// Ellipse points are Center + cos t U + sin t V, so the x half-width is the length of (Ux, Vx)
    /// and the y half-width the length of (Uy, Vy). Radius 3 centred at (1, 1) gives (-2, -2) to
    /// (4, 4).
    /// </summary>
    internal EntityBounds Bounds()
    {
        var extentX = Hypot(Ux, Vx);
        var extentY = Hypot(Uy, Vy);
        NumericRules.RequireFinite(extentX, "extentX");
        NumericRules.RequireFinite(extentY, "extentY");
        return new EntityBounds(
            new Point2(Center.X - extentX, Center.Y - extentY),
            new Point2(Center.X + extentX, Center.Y + extentY));
    }

    /// <summary>
    /// Builds the new center and axes first and runs Bounds on a throwaway CircleState. If that
    /// check throws, the existing values are left untouched.
    /// </summary>
    internal void Transform(AffineTransform2 transform)
    {
        var center = transform.Apply(Center);
        var (ux, uy) = transform.ApplyVector(Ux, Uy);
        var (vx, vy) = transform.ApplyVector(Vx, Vy);
        // Reject overflow or NaN before any new state becomes visible.
        new CircleState(center, ux, uy, vx, vy).Bounds();
        Center = center;
        (Ux, Uy) = (ux, uy);
        (Vx, Vy) = (vx, vy);
    }

    /// <summary>
    /// Scales by the larger magnitude before squaring so very large inputs do not overflow. For (3,
    /// 4): maximum 4, ratio 0.75, result 4 times sqrt(1.5625), which is 5.
    /// </summary>
    private static double Hypot(double first, double second)
    {
        var maximum = Math.Max(Math.Abs(first), Math.Abs(second));
        if (maximum == 0) return 0;
        var ratio = Math.Min(Math.Abs(first), Math.Abs(second)) / maximum;
        return maximum * Math.Sqrt(1 + ratio * ratio);
    }
}
