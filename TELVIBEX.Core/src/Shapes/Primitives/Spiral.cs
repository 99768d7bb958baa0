/*
 * Holds the parameters of an elliptical spiral path, optionally with a second arm and repeated
 * outer and inner boundary ellipses, and turns them into an OCCT compound of edges and wires.
 * Public setters clamp their input, skip unchanged values, record undo and invalidate the shape.
 * MakeInternal uses the legacy point generator when AlgorithmVersion is 0 and MakeModernSpiral
 * otherwise; the modern path counts its turns and segments through CountModernTurns before
 * building anything. Editing an option the legacy generator never reads promotes the shape to
 * version 1. A second, dictionary-based route captures every field as a SpiralDataField snapshot,
 * resolves requested changes into a minimal set of writes, validates them on a throwaway copy, and
 * then installs, rolls back or replays them through PreparedSpiralData and SpiralDataState.
 */
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes.Primitives
{
  /// <summary>
  /// 螺旋曲線。
  /// </summary>
  [SerializeType]
  public sealed class Spiral : Shape2D, IEngravable
  {
    /// <summary>
    /// Order in which the path is traversed. The legacy generator reverses its point list for
    /// InnerToOuter, and GetArmDirection derives each arm's order from this value or from
    /// DoubleStart.
    /// </summary>
    public enum MachiningDir { OuterToInner, InnerToOuter }

    /// <summary>
    /// Budget for one build: boundary-ellipse segment estimates plus spiral polyline segments,
    /// multiplied by the number of arms. CountModernTurns throws SpiralGeometryCapacityException
    /// once the total exceeds it, and CircleSegmentBound stops doubling at this value.
    /// </summary>
    internal const int MaximumGeneratedSegments = 360000;

    private double _MinRadius = 1.0;
    private double _MinPitch = 1.0;
    private double _MaxPitch = 1.0;
    private double _PitchIncrement = 0.01;
    private int _OuterLoops = 1;
    private int _InnerLoops = 1;
    private PitchMode _Mode = PitchMode.Uniform;
    private MachiningDir _Direction = MachiningDir.OuterToInner;
    private int _PenIndex;
    private double _RadiusX = 10.0;
    private double _RadiusY = 10.0;
    private ArrayAffine2D _DrawingTransform = ArrayAffine2D.Identity;
    /// <summary>
    /// 0 selects the legacy generator and any positive value selects MakeModernSpiral. A plain new
    /// Spiral() starts at 0, while Create and CreateFromDefaults start at 1. ValidateBeforeInstall
    /// only accepts 0 or 1.
    /// </summary>
    private int _AlgorithmVersion;
    private bool _OuterCircle = true;
    private bool _InnerCircle = true;
    private bool _CounterClockwise;
    private bool _EqualRadius;
    private bool _DoubleSpiral;
    private DoubleStartMode _DoubleStart = DoubleStartMode.InnerInner;
    private bool _FixedPitch;

    /// <summary>
    /// How the pitch changes from turn to turn, counted from the outermost turn. TightOutside
    /// starts at MinPitch and grows by PitchIncrement per turn. LooseOutside starts at the larger
    /// pitch and shrinks by PitchIncrement, never going below MinPitch.
    /// </summary>
    public enum PitchMode
    {
      Uniform,
      TightOutside,
      LooseOutside
    }

    /// <summary>
    /// Used only when DoubleSpiral is set. GetArmDirection maps it to a direction for arm 0 and arm
    /// 1.
    /// </summary>
    public enum DoubleStartMode
    {
      InnerInner,
      OuterOuter,
      InnerOuter,
      OuterInner
    }

    /// <summary>
    /// During deserialization or undo restore, a finite value is compared exactly so the restored
    /// number is stored bit for bit. Otherwise a difference of 1e-7 or less counts as no change. A
    /// NaN never counts as a change, because Abs(NaN) &gt; 1e-7 is false and a NaN is not finite.
    /// </summary>
    private bool HasSpiralNumberChanged(double current, double incoming)
    {
      if (IsSpiralReplay && double.IsFinite(incoming))
        return !current.Equals(incoming);
      return System.Math.Abs(current - incoming) > 1e-7;
    }

    [SerializeMember]
    public double MinRadius
    {
      get => _MinRadius;
      set
      {
        // Negative input becomes 0. Zero is allowed here, unlike the 0.01 floor on the pitches and
        // radii.
        value = System.Math.Max(0.0, value);
        if (HasSpiralNumberChanged(_MinRadius, value))
        {
          SaveUndo();
          _MinRadius = value;
          // The legacy generator lifts its inner radius to at least 0.001, so a zero minimum
          // radius moves the shape to the modern algorithm.
          if (value == 0) PromoteAlgorithmForEdit();
          Invalidate();
          RaisePropertyChanged(nameof(MinRadius));
        }
      }
    }

    [SerializeMember]
    public double MinPitch
    {
      get => _MinPitch;
      set
      {
        // The 0.01 floor matches the range ValidateBeforeInstall enforces for prepared edits.
        value = System.Math.Max(0.01, value);
        if (HasSpiralNumberChanged(_MinPitch, value))
        {
          SaveUndo();
          _MinPitch = value;
          Invalidate();
          RaisePropertyChanged(nameof(MinPitch));
        }
      }
    }

    [SerializeMember]
    public double MaxPitch
    {
      get => _MaxPitch;
      set
      {
        value = System.Math.Max(0.01, value);
        if (HasSpiralNumberChanged(_MaxPitch, value))
        {
          SaveUndo();
          _MaxPitch = value;
          Invalidate();
          RaisePropertyChanged(nameof(MaxPitch));
        }
      }
    }

    [SerializeMember]
    public double PitchIncrement
    {
      get => _PitchIncrement;
      set
      {
        // Zero is allowed; with it, TightOutside and LooseOutside keep a constant pitch.
        value = System.Math.Max(0.0, value);
        if (HasSpiralNumberChanged(_PitchIncrement, value))
        {
          SaveUndo();
          _PitchIncrement = value;
          Invalidate();
          RaisePropertyChanged(nameof(PitchIncrement));
        }
      }
    }

    [SerializeMember]
    public int OuterLoops
    {
      get => _OuterLoops;
      set
      {
        // At least one loop is kept. Turning a boundary off goes through OuterCircle or
        // InnerCircle, not through a zero count.
        value = System.Math.Max(1, value);
        if (_OuterLoops != value)
        {
          SaveUndo();
          _OuterLoops = value;
          Invalidate();
          RaisePropertyChanged(nameof(OuterLoops));
        }
      }
    }

    [SerializeMember]
    public int InnerLoops
    {
      get => _InnerLoops;
      set
      {
        value = System.Math.Max(1, value);
        if (_InnerLoops != value)
        {
          SaveUndo();
          _InnerLoops = value;
          Invalidate();
          RaisePropertyChanged(nameof(InnerLoops));
        }
      }
    }

    [SerializeMember]
    public PitchMode Mode
    {
      get => _Mode;
      set
      {
        if (_Mode != value)
        {
          SaveUndo();
          _Mode = value;
          Invalidate();
          RaisePropertyChanged(nameof(Mode));
        }
      }
    }

    [SerializeMember]
    public MachiningDir Direction
    {
      get => _Direction;
      set
      {
        if (_Direction != value)
        {
          SaveUndo();
          _Direction = value;
          Invalidate();
          RaisePropertyChanged(nameof(Direction));
        }
      }
    }

    [SerializeMember]
    public int PenIndex
    {
      get => _PenIndex;
      set
      {
        if (_PenIndex != value)
        {
          SaveUndo();
          _PenIndex = value;
          Invalidate();
          RaisePropertyChanged(nameof(PenIndex));
        }
      }
    }

    [SerializeMember]
    public double RadiusX
    {
      get => _RadiusX;
      set
      {
        value = System.Math.Max(0.01, value);
        if (HasSpiralNumberChanged(_RadiusX, value))
        {
          SaveUndo();
          // With EqualRadius on, setting RadiusX also overwrites RadiusY, and RadiusY gets its own
          // undo record first. During replay the link is skipped so each radius keeps exactly the
          // value being restored.
          var linked = _EqualRadius && !IsSpiralReplay && !_RadiusY.Equals(value);
          if (linked) SaveUndo(nameof(RadiusY));

          _RadiusX = value;
          if (linked) _RadiusY = value;
          Invalidate();
          RaisePropertyChanged(nameof(RadiusX));
          if (linked) RaisePropertyChanged(nameof(RadiusY));
        }
      }
    }

    [SerializeMember]
    public double RadiusY
    {
      get => _RadiusY;
      set
      {
        value = System.Math.Max(0.01, value);
        if (HasSpiralNumberChanged(_RadiusY, value))
        {
          SaveUndo();
          // Mirror of the RadiusX setter: with EqualRadius on outside replay, RadiusX follows the
          // new RadiusY and is recorded for undo before it changes.
          var linked = _EqualRadius && !IsSpiralReplay && !_RadiusX.Equals(value);
          if (linked) SaveUndo(nameof(RadiusX));

          _RadiusY = value;
          if (linked) _RadiusX = value;
          Invalidate();
          RaisePropertyChanged(nameof(RadiusY));
          if (linked) RaisePropertyChanged(nameof(RadiusX));
        }
      }
    }

    public override ShapeType ShapeType => ShapeType.Sketch;

    /// <summary>半径(X, Y)を一括設定する。</summary>
    public void SetRadius(double rx, double ry)
    {
      // When EqualRadius is set, ry is ignored and both radii take the clamped rx. The call is a
      // no-op when both radii are already within 1e-7 of the targets.
      rx = System.Math.Max(0.01, rx);
      ry = _EqualRadius ? rx : System.Math.Max(0.01, ry);
      if (System.Math.Abs(_RadiusX - rx) <= 1e-7 && System.Math.Abs(_RadiusY - ry) <= 1e-7) return;

      SaveUndo();
      _RadiusX = rx;
      _RadiusY = ry;
      Invalidate();
      RaisePropertyChanged(nameof(RadiusX));
      RaisePropertyChanged(nameof(RadiusY));
    }

    /// <summary>
    /// 螺旋外周・内周・全ピッチを大きさに合わせてスケーリングする。
    /// </summary>
    public void ScaleAll(double scaleX, double scaleY)
    {
      // Mirroring is dropped and a zero scale is lifted to 1e-9, so every length stays positive.
      var sx = System.Math.Abs(scaleX);
      var sy = System.Math.Abs(scaleY);
      if (sx < 1e-9) sx = 1e-9;
      if (sy < 1e-9) sy = 1e-9;
      if (_EqualRadius)
      {
        // With linked radii, the factor is taken from whichever axis actually changed. For example
        // sx=1 and sy=2 gives 2 for both axes, sx=3 and sy=1 gives 3, and sx=2 and sy=3 gives the
        // smaller value, 2.
        var v = System.Math.Abs(sx - 1) < 1e-9 ? sy : System.Math.Abs(sy - 1) < 1e-9 ? sx : System.Math.Min(sx, sy);
        sy = v;
        sx = v;
      }
      // Lengths with no axis, such as the inner radius and the pitches, use the smaller factor.
      // For example, RadiusX 10, RadiusY 5, sx 2 and sy 0.5 give radii 20 and 2.5 and halve
      // MinPitch.
      var uniformScale = System.Math.Min(sx, sy);

      SaveUndo();
      _RadiusX = System.Math.Max(0.01, _RadiusX * sx);
      _RadiusY = System.Math.Max(0.01, _RadiusY * sy);
      // Legacy shapes keep MinRadius at 0.01 or more, because a zero value would promote them.
      // PitchIncrement is only scaled for the modern algorithm.
      _MinRadius = System.Math.Max(_AlgorithmVersion == 0 ? 0.01 : 0.0, _MinRadius * uniformScale);
      _MinPitch = System.Math.Max(0.01, _MinPitch * uniformScale);
      _MaxPitch = System.Math.Max(0.01, _MaxPitch * uniformScale);
      if (_AlgorithmVersion > 0) _PitchIncrement *= uniformScale;
      Invalidate();
      RaisePropertyChanged(nameof(RadiusX));
      RaisePropertyChanged(nameof(RadiusY));
      RaisePropertyChanged(nameof(MinRadius));
      RaisePropertyChanged(nameof(MinPitch));
      RaisePropertyChanged(nameof(MaxPitch));
      RaisePropertyChanged(nameof(PitchIncrement));
    }

    public void SetRadiusSilent(double rx, double ry)
    {
      // Writes the radii with the same clamping and EqualRadius rule as SetRadius, but records no
      // undo and does not invalidate the shape; it only raises the change notifications.
      _RadiusX = System.Math.Max(0.01, rx);
      _RadiusY = _EqualRadius ? _RadiusX : System.Math.Max(0.01, ry);
      RaisePropertyChanged(nameof(RadiusX));
      RaisePropertyChanged(nameof(RadiusY));
    }

    /// <summary>
    /// 半径から生成用の初期属性を決める。
    /// </summary>
    public static Spiral Create(double rx, double ry)
    {
      // The inner radius is a tenth of the smaller radius, and both pitches equal it with a floor
      // of 0.01. For example, rx=20 and ry=10 give MinRadius 1 and pitches 1. rx=ry=0.05 gives
      // MinRadius 0.005 and pitches 0.01.
      rx = System.Math.Max(0.01, rx);
      ry = System.Math.Max(0.01, ry);
      var d = System.Math.Min(rx, ry) * 0.1;
      var pitch = System.Math.Max(0.01, d);
      return new Spiral
      {
        _AlgorithmVersion = 1,
        _RadiusX = rx,
        _RadiusY = ry,
        _MinRadius = d,
        _MinPitch = pitch,
        _MaxPitch = pitch,
        _PitchIncrement = 0.01
      };
    }

    protected override bool MakeInternal(MakeFlags flags)
    {
      try
      {
        // The modern path runs inside this try, so its ArgumentException, capacity exception or
        // InvalidOperationException also ends in BRep = null and a false result.
        if (_AlgorithmVersion > 0) return MakeModernSpiral(flags);

        var points = _GenerateSpiralPoints();
        if (points == null || points.Count < 2)
        {
          BRep = null;
          return false;
        }

        using var builder = new BRep_Builder();
        var compound = new TopoDS_Compound();
        builder.MakeCompound(compound);

        // The boundary ellipse at the starting end is added before the spiral edges and the other
        // one after, so the compound lists edges in traversal order. The inner ellipse keeps the
        // outer aspect ratio, scaled to MinRadius.
        if (_Direction == MachiningDir.OuterToInner)
          _AddEllipticLoops(builder, compound, _RadiusX, _RadiusY, _OuterLoops);
        else
          _AddEllipticLoops(builder, compound, _MinRadius, _MinRadius * (_RadiusY / _RadiusX), _InnerLoops);

        // スパイラル本体
        for (int i = 0; i < points.Count - 1; i++)
        {
          var start = DrawingPoint(points[i]);
          var end = DrawingPoint(points[i + 1]);
          // An edge cannot be built between coincident points, so near-duplicate samples are
          // skipped. Any other single-edge failure is swallowed so the remaining segments are
          // still added.
          if (start.Distance(end) < 1e-7) continue;
          try
          {
            using var maker = new BRepBuilderAPI_MakeEdge(start, end);
            using var edge = maker.Edge();
            builder.Add(compound, edge);
          }
          catch { }
        }

        if (_Direction == MachiningDir.OuterToInner)
          _AddEllipticLoops(builder, compound, _MinRadius, _MinRadius * (_RadiusY / _RadiusX), _InnerLoops);
        else
          _AddEllipticLoops(builder, compound, _RadiusX, _RadiusY, _OuterLoops);

        BRep = compound;

        return base.MakeInternal(flags);
      }
      catch (System.Exception)
      {
        BRep = null;
        return false;
      }
    }

    /// <summary>
    /// Legacy sampler. Each turn is a full revolution sampled at 180 angles, and both semi-axes
    /// shrink linearly within the turn. The inner radius is capped 0.001 below the smaller
    /// semi-axis and floored at 0.001.
    /// </summary>
    private List<Pnt> _GenerateSpiralPoints()
    {
      var points = new List<Pnt>();
      double a = _RadiusX, b = _RadiusY;
      double minR = System.Math.Min(_MinRadius, System.Math.Min(a, b) - 0.001);
      if (minR < 0.001) minR = 0.001;
      // The Y semi-axis shrinks by pitch × b/a per turn so every turn keeps the outer aspect
      // ratio.
      double ratioInv = (a > 1e-9) ? (b / a) : 1.0;

      if (a - minR <= 0) return points;

      // ピッチ間隔（長軸方向）リストを生成
      var pitches = new List<double>();
      double r = a;
      int maxLoops = 2000;
      while (r > minR + 0.0001 && pitches.Count < maxLoops)
      {
        pitches.Add(r);
        double currentPitch = _GetPitch(pitches.Count - 1);
        r -= currentPitch;
        if (r < minR) break;
      }

      if (pitches.Count == 0) return points;

      double cur_a = a, cur_b = b;
      for (int i = 0; i < pitches.Count; i++)
      {
        double next_a, next_b;
        if (i < pitches.Count - 1)
        {
          // Every turn except the last steps in by its own pitch. The last turn ends exactly at
          // minR even if its pitch would overshoot or fall short. In the example above, X goes 10,
          // 7, 4, 1, and with b=5 Y goes 5, 3.5, 2, 0.5.
          double delta = _GetPitch(i);
          next_a = cur_a - delta;
          next_b = cur_b - delta * ratioInv;
        }
        else
        {
          next_a = minR;
          next_b = minR * ratioInv;
        }

        // 円弧の分割
        const int steps = 180;
        for (int s = 0; s < steps; s++)
        {
          double t = s / (double)steps;
          double theta = 2.0 * System.Math.PI * t;
          double ra = cur_a + (next_a - cur_a) * t;
          double rb = cur_b + (next_b - cur_b) * t;
          // A semi-axis that reaches almost zero ends the current turn early instead of producing
          // degenerate points.
          if (ra < 0.0001 || rb < 0.0001) break;

          double x = ra * System.Math.Cos(theta);
          double y = rb * System.Math.Sin(theta);
          points.Add(new Pnt(x, y, 0.0));
        }
        cur_a = next_a;
        cur_b = next_b;
      }

      // Sampling stops at s=179, so the end point on the +X axis at minR is appended explicitly.
      if (points.Count > 0) points.Add(new Pnt(minR, 0.0, 0.0));

      // Points are produced from outside in; reversing them makes the path start at the centre.
      if (_Direction == MachiningDir.InnerToOuter) points.Reverse();

      return points;
    }

    private double _GetPitch(int loopIndex)
    {
      // Pitch for turn loopIndex, counted from the outside. For example, TightOutside with
      // MinPitch 1 and increment 0.5 gives 1, 1.5, 2 and so on, with no upper bound. LooseOutside
      // with MaxPitch 3 gives 3, 2.5, 2 and so on, down to MinPitch.
      switch (_Mode)
      {
        case PitchMode.Uniform:
          return System.Math.Max(_MinPitch, 0.001);
        case PitchMode.TightOutside:
          return System.Math.Max(_MinPitch + loopIndex * _PitchIncrement, 0.001);
        case PitchMode.LooseOutside:
          return System.Math.Max(_MaxPitch - loopIndex * _PitchIncrement, System.Math.Max(_MinPitch, 0.001));
        default:
          return System.Math.Max(_MinPitch, 0.001);
      }
    }

    /// <summary>
    /// One boundary ellipse is built and the same edge is added loops times. Tiny axes or zero
    /// loops add nothing, and any OCCT failure is swallowed, leaving the boundary out.
    /// </summary>
    private void _AddEllipticLoops(BRep_Builder builder, TopoDS_Compound compound, double a, double b, int loops)
    {
      if (a < 0.0001 || b < 0.0001 || loops < 1) return;
      try
      {
        // Angle 0 or π/2 places the start at the end of the longer semi-axis. Under a non-identity
        // transform the edge needs an explicit parameter range starting there, so the closed curve
        // begins at that point.
        using var ellipse = BoundaryCurve(a, b, a >= b ? 0.0 : System.Math.PI / 2.0, true, out var start);
        using var edge = _DrawingTransform.IsIdentity
          ? new BRepBuilderAPI_MakeEdge(ellipse)
          : new BRepBuilderAPI_MakeEdge(ellipse, start, start + 2.0 * System.Math.PI);
        if (!edge.IsDone()) return;
        for (int i = 0; i < loops; i++)
        {
          builder.Add(compound, edge.Edge());
        }
      }
      catch { }
    }
    /// <summary>描画用の平面アフィン変換。</summary>
    [SerializeMember]
    public ArrayAffine2D DrawingTransform
    {
      get => _DrawingTransform;
      set
      {
        // An equal value returns before undo is recorded. Non-finite coefficients are rejected
        // before anything changes.
        if (value.Equals(_DrawingTransform)) return;
        if (!double.IsFinite(value.M11) || !double.IsFinite(value.M12) ||
            !double.IsFinite(value.M21) || !double.IsFinite(value.M22) ||
            !double.IsFinite(value.Tx) || !double.IsFinite(value.Ty))
          throw new System.ArgumentException("A spiral drawing transform must have finite coefficients.");

        SaveUndo();
        _DrawingTransform = value;
        Invalidate();
        RaisePropertyChanged(nameof(DrawingTransform));
      }
    }

    public void ShearAboutDrawingPoint(Pnt anchor, double tangentX, double tangentY)
    {
      // Builds the shear matrix [1, tangentX; tangentY, 1] and passes it with the body and anchor
      // to DimensionDrawingTransform.TryApply. A zero tangent does nothing.
      if (tangentX == 0 && tangentY == 0) return;
      var change = new Affine2D { M11 = 1, M12 = tangentX, M21 = tangentY, M22 = 1 };
      DimensionDrawingTransform.TryApply(Body, anchor, change);
    }

    internal ArrayAffine2D PrepareDrawingTransform(PlanarDrawingTransform change)
    {
      // The change is composed with the current matrix, and the result is checked and returned
      // without being stored. For the modern algorithm the segment budget is checked against the
      // transformed size, so an enlarging transform that would exceed MaximumGeneratedSegments
      // throws here.
      var next = ArrayAffine2D.From(change.Local.Multiply(_DrawingTransform.Matrix));
      if (!double.IsFinite(next.M11) || !double.IsFinite(next.M12) ||
          !double.IsFinite(next.M21) || !double.IsFinite(next.M22) ||
          !double.IsFinite(next.Tx) || !double.IsFinite(next.Ty))
        throw new System.ArgumentException("A spiral drawing transform must have finite coefficients.");
      if (_AlgorithmVersion > 0)
        CountModernTurns(LargestDisplayedRadius(next, _RadiusX, _RadiusY));
      return next;
    }

    internal void ApplyDrawingTransform(PlanarDrawingTransform change, ArrayAffine2D next)
    {
      // The transform is stored first (undo, invalidate, notify), then the body's pose is set from
      // the change.
      DrawingTransform = next;
      change.SetPose(Body);
    }

    internal static DisplayBounds2D Envelope(Affine2D map, double rx, double ry)
    {
      // Axis-aligned bounds of the transformed ellipse. The X half-extent is the length of the
      // image of (rx, 0) and (0, ry) projected on X, and likewise for Y. For example, identity
      // with rx=10 and ry=5 gives (-10,-5)-(10,5); a 90° rotation swaps these to half-extents 5
      // and 10.
      var hx = double.Hypot(map.M11 * rx, map.M12 * ry);
      var hy = double.Hypot(map.M21 * rx, map.M22 * ry);
      return new DisplayBounds2D(map.Tx - hx, map.Ty - hy, map.Tx + hx, map.Ty + hy);
    }

    private static double LargestDisplayedRadius(ArrayAffine2D transform, double rx, double ry)
    {
      // Largest singular value of the 2×2 matrix whose columns are the images of the two
      // semi-axes, which is the transformed ellipse's semi-major axis. For example, diag(10, 5)
      // gives (15 + 5) / 2 = 10, the same as the identity shortcut.
      if (transform.IsIdentity) return System.Math.Max(rx, ry);
      var m = transform.Matrix;
      double ux = m.M11 * rx, uy = m.M21 * rx, vx = m.M12 * ry, vy = m.M22 * ry;
      return 0.5 * (
        double.Hypot(ux + vy, uy - vx) + double.Hypot(ux - vy, uy + vx));
    }

    private Pnt DrawingPoint(Pnt original)
      => _DrawingTransform.IsIdentity ? original : ArrayAffineMath.Transformed(original, _DrawingTransform.Matrix);

    /// <summary>
    /// Returns an ellipse whose points match the spiral's angle convention (a·cosθ, b·sinθ), plus
    /// the curve parameter for angle theta. Identity case: the normal is -Z for clockwise, which
    /// makes the parameter run as -θ. When the Y semi-axis is longer, the major axis lies on Y and
    /// the parameter is θ − π/2.
    /// </summary>
    private Geom_Ellipse BoundaryCurve(double a, double b, double theta, bool ccw, out double parameter)
    {
      if (_DrawingTransform.IsIdentity)
      {
        parameter = a >= b ? theta : theta - System.Math.PI / 2.0;
        if (!ccw) parameter = -parameter;
        return new Geom_Ellipse(
          new Ax2(
            Pnt.Origin,
            ccw ? Dir.DZ : new Dir(0, 0, -1),
            a >= b ? Dir.DX : Dir.DY),
          System.Math.Max(a, b),
          System.Math.Min(a, b));
      }

      var absolute = _DrawingTransform.Matrix;
      // Under a transform, the images of the two semi-axis vectors give the ellipse's true axes
      // and phase. A Reversed result flips the normal so the curve still runs in the requested
      // direction, and the centre is the transform's translation.
      var axes = PlanarEllipseAxes.From(
        new Vec2d(absolute.M11 * a, absolute.M21 * a),
        new Vec2d(absolute.M12 * b, absolute.M22 * b));
      var direction = ccw != axes.Reversed ? Dir.DZ : new Dir(0, 0, -1);
      parameter = (ccw ? 1 : -1) * (theta - axes.Phase);
      var center = new Pnt(absolute.Tx, absolute.Ty, 0);
      return new Geom_Ellipse(
        new Ax2(center, direction, new Dir(axes.Major.X, axes.Major.Y, 0)),
        axes.Major.Magnitude(),
        axes.Minor.Magnitude());
    }

    [SerializeMember]
    public int AlgorithmVersion
    {
      get => _AlgorithmVersion;
      set
      {
        // No range check here; prepared edits limit the value to 0 or 1, while this setter stores
        // whatever it is given.
        if (_AlgorithmVersion == value) return;
        SaveUndo();
        _AlgorithmVersion = value;
        Invalidate();
        RaisePropertyChanged(nameof(AlgorithmVersion));
      }
    }

    [SerializeMember]
    public bool CounterClockwise
    {
      get => _CounterClockwise;
      set => SetSpiralOption(ref _CounterClockwise, value);
    }

    [SerializeMember]
    public bool EqualRadius
    {
      get => _EqualRadius;
      set
      {
        if (_EqualRadius == value) return;
        SaveUndo();
        // Turning the link on copies RadiusX into RadiusY, with a separate undo record. Turning it
        // off leaves both radii as they are.
        var linked = value && !IsSpiralReplay && !_RadiusY.Equals(_RadiusX);
        if (linked) SaveUndo(nameof(RadiusY));

        _EqualRadius = value;
        if (linked) _RadiusY = _RadiusX;
        PromoteAlgorithmForEdit();
        Invalidate();
        RaisePropertyChanged(nameof(EqualRadius));
        if (linked) RaisePropertyChanged(nameof(RadiusY));
      }
    }

    [SerializeMember]
    public bool DoubleSpiral
    {
      get => _DoubleSpiral;
      set => SetSpiralOption(ref _DoubleSpiral, value);
    }

    [SerializeMember]
    public DoubleStartMode DoubleStart
    {
      get => _DoubleStart;
      set => SetSpiralOption(ref _DoubleStart, value);
    }

    [SerializeMember]
    public bool FixedPitch
    {
      get => _FixedPitch;
      set => SetSpiralOption(ref _FixedPitch, value);
    }

    [SerializeMember]
    public bool OuterCircle
    {
      get => _OuterCircle;
      set => SetSpiralOption(ref _OuterCircle, value);
    }

    [SerializeMember]
    public bool InnerCircle
    {
      get => _InnerCircle;
      set => SetSpiralOption(ref _InnerCircle, value);
    }

    /// <summary>読込中またはUndo復元中かどうか。</summary>
    private bool IsSpiralReplay => IsDeserializing || (Body?.Model?.UndoHandler.IsRestoring ?? false);

    private void PromoteAlgorithmForEdit()
    {
      // Only a version-0 shape is promoted, and never during replay, so restored data keeps its
      // recorded version. The old version is saved for undo before it changes.
      if (IsSpiralReplay || _AlgorithmVersion != 0) return;
      SaveUndo(nameof(AlgorithmVersion));
      _AlgorithmVersion = 1;
      RaisePropertyChanged(nameof(AlgorithmVersion));
    }

    private void SetSpiralOption<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
      // Equal values leave undo, version and notifications untouched. CallerMemberName supplies
      // the property name, so this must be called directly from the property's setter. Each of
      // these options is ignored by the legacy generator, hence the promotion.
      if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) return;
      SaveUndo(propertyName);
      field = value;
      PromoteAlgorithmForEdit();
      Invalidate();
      RaisePropertyChanged(propertyName);
    }

    /// <summary>現在のパラメータから複製を生成する。</summary>
    internal Spiral CreateParameterCopy() => CreateDraftCopy();

    internal Spiral CreateDraftCopy(IReadOnlyDictionary<SpiralDataField, object> changes = null)
    {
      // The copy receives every field raw, without clamping, undo or events, and is not attached
      // to any body. Requested changes then go through ResolveSpiralWrites as a non-history edit,
      // so promotion and radius linking apply and a value of the wrong type throws
      // ArgumentException.
      var values = CapturePreparedSpiralData();
      var copy = new Spiral();
      foreach (var pair in values) copy.InstallPreparedSpiralData(pair.Key, pair.Value);
      if (changes != null)
        foreach (var pair in ResolveSpiralWrites(values, changes, false))
          copy.InstallPreparedSpiralData(pair.Key, pair.Value);
      return copy;
    }

    internal static Spiral CreateFromDefaults(SpiralDefaults defaults, double radiusX, double radiusY, bool equalRadius)
    {
      // Values are taken from the defaults unclamped, and the modern algorithm is always selected.
      return new Spiral
      {
        _AlgorithmVersion = 1,
        _RadiusX = radiusX,
        _RadiusY = radiusY,
        _EqualRadius = equalRadius,
        _MinRadius = defaults.MinRadius,
        _MinPitch = defaults.MinPitch,
        _MaxPitch = defaults.MaxPitch,
        _PitchIncrement = defaults.PitchIncrement,
        _OuterLoops = defaults.OuterLoops,
        _InnerLoops = defaults.InnerLoops,
        _Mode = defaults.Mode,
        _Direction = defaults.Direction,
        _CounterClockwise = defaults.CounterClockwise,
        _FixedPitch = defaults.FixedPitch,
        _OuterCircle = defaults.OuterCircle,
        _InnerCircle = defaults.InnerCircle,
        _DoubleSpiral = defaults.DoubleSpiral,
        _DoubleStart = defaults.DoubleStart
      };
    }

    internal MachiningDir GetArmDirection(int arm)
    {
      // Single spirals use Direction. InnerInner sends both arms outwards and OuterOuter both
      // inwards. InnerOuter sends arm 0 outwards and arm 1 inwards; OuterInner is the reverse.
      if (!_DoubleSpiral) return _Direction;
      return (_DoubleStart, arm) switch
      {
        (DoubleStartMode.InnerInner, _) or (DoubleStartMode.InnerOuter, 0) or (DoubleStartMode.OuterInner, 1) => MachiningDir.InnerToOuter,
        _ => MachiningDir.OuterToInner
      };
    }

    /// <summary>
    /// One turn measured on the X semi-axis: its outer and inner radius, and the fraction of a
    /// revolution it covers. The fraction is 1 except for a shortened last turn under FixedPitch.
    /// </summary>
    private readonly record struct RadialTurn(double Outer, double Inner, double Turns);

    private List<RadialTurn> GetModernTurns()
    {
      var result = new List<RadialTurn>();
      CountModernTurns(LargestDisplayedRadius(_DrawingTransform, _RadiusX, _RadiusY), result);
      return result;
    }

    private void CountModernTurns(double largestRadius, List<RadialTurn> result = null)
    {
      // Rejects inputs that cannot make a finite, shrinking path, including MinRadius at or beyond
      // RadiusX. These checks run before any segment is counted.
      if (!double.IsFinite(_RadiusX) || !double.IsFinite(_RadiusY) ||
          _RadiusX <= 0 || _RadiusY <= 0 || !double.IsFinite(_MinRadius) ||
          _MinRadius < 0 || _MinRadius >= _RadiusX || !double.IsFinite(_MinPitch) ||
          _MinPitch <= 0 || !double.IsFinite(_MaxPitch) || _MaxPitch <= 0 ||
          !double.IsFinite(_PitchIncrement) || _PitchIncrement < 0)
        throw new System.ArgumentException("The spiral radii and pitch must describe a finite non-empty path.");

      int count = 0;
      double outer = _RadiusX, pitch = _MinPitch;
      double lookahead = outer - _MinRadius;
      // A free uniform pitch is rounded so the span divides into whole turns. For example, RadiusX
      // 10, MinRadius 1 and MinPitch 2 give a span of 9, round(4.5) = 5 turns, and an actual pitch
      // of 1.8.
      if (_Mode == PitchMode.Uniform && !_FixedPitch)
      {
        double pitches = System.Math.Max(1, System.Math.Floor(lookahead / pitch + 0.5));
        pitch = lookahead / pitches;
      }
      if (!double.IsFinite(largestRadius))
        throw new System.ArgumentException("The transformed spiral radius is not finite.");
      long requested = 0;
      // Boundary ellipses are charged first, using the displayed radius so an enlarging transform
      // needs more segments. The inner boundary uses the same radius scaled by MinRadius/RadiusX
      // and is free when MinRadius is 0.
      if (_OuterCircle) requested += (long)_OuterLoops * CircleSegmentBound(largestRadius);
      if (_InnerCircle && _MinRadius > 0)
        requested += (long)_InnerLoops * CircleSegmentBound(largestRadius * (_MinRadius / _RadiusX));
      int spirals = _DoubleSpiral ? 2 : 1;
      if (requested * spirals > MaximumGeneratedSegments)
        throw new SpiralGeometryCapacityException();

      while (lookahead > 1e-10)
      {
        double desired = _Mode switch
        {
          PitchMode.TightOutside =>
            System.Math.Clamp(_MinPitch + count * _PitchIncrement, _MinPitch, System.Math.Max(_MinPitch, _MaxPitch)),
          PitchMode.LooseOutside =>
            System.Math.Clamp(System.Math.Max(_MinPitch, _MaxPitch) - count * _PitchIncrement, _MinPitch, System.Math.Max(_MinPitch, _MaxPitch)),
          _ => pitch
        };
        // The last turn may be shorter than the desired pitch. With FixedPitch it keeps that pitch
        // and covers only part of a revolution; otherwise it is squeezed into a full revolution.
        // For example, a fixed pitch of 2 from 10 down to 1 gives four full turns and a half turn
        // of 90 segments.
        double actual = System.Math.Min(desired, lookahead);
        double ratio = _FixedPitch ? actual / desired : 1;
        // The −1e-10 keeps rounding noise from adding one extra segment when 180 × ratio is a
        // whole number.
        int segments = System.Math.Max(1, (int)System.Math.Ceiling(180.0 * ratio - 1e-10));
        requested += segments;
        if (requested * spirals > MaximumGeneratedSegments)
          throw new SpiralGeometryCapacityException();

        // The last turn lands exactly on MinRadius to avoid floating-point residue. If subtracting
        // the pitch no longer lowers the radius, the loop could not end, so it throws instead.
        double next = lookahead <= desired ? _MinRadius : outer - actual;
        if (!(next < outer))
          throw new System.ArgumentException("The spiral pitch is below numeric resolution.");
        result?.Add(new RadialTurn(outer, next, ratio));
        count++;
        outer = next;
        lookahead = outer - _MinRadius;
      }
    }

    private static int CircleSegmentBound(double radius)
    {
      // Smallest power of two, starting at 2, whose chord deviation radius·(1 − cos(π/n)) is
      // within 0.005. For example, radius 10 needs 128, since 64 deviates about 0.012. Past the
      // cap it returns the next power of two, which then exceeds the budget.
      int n = 2;
      for (; n <= MaximumGeneratedSegments; n *= 2)
      {
        double half = System.Math.Sin(System.Math.PI / (2.0 * n));
        double error = radius * (2.0 * half * half);
        if (error <= 0.005) break;
      }
      return n;
    }

    internal void ValidateGeneration()
    {
      // Legacy shapes have no budget check and always pass.
      if (_AlgorithmVersion > 0)
        CountModernTurns(LargestDisplayedRadius(_DrawingTransform, _RadiusX, _RadiusY));
    }

    internal List<Pnt> GetArmPoints(int arm)
    {
      // The legacy path ignores arm and returns its single point list.
      if (_AlgorithmVersion == 0) return _GenerateSpiralPoints();
      var turns = GetModernTurns();
      var points = new List<Pnt>();
      double angle = 0;
      // Points are built from the centre outwards, walking the turns from the innermost. Angle
      // accumulates in revolutions and the radius grows linearly within each turn. Y stays
      // proportional to X so the aspect ratio is fixed. The step count matches CountModernTurns,
      // so the budget covers exactly these points.
      double sign = _CounterClockwise ? 1 : -1;
      // Negating both coordinates rotates the second arm by half a revolution about the centre.
      double mirror = arm == 0 ? 1 : -1;
      points.Add(new Pnt(mirror * _MinRadius, 0, 0));
      for (int t = turns.Count - 1; t >= 0; t--)
      {
        var turn = turns[t];
        int steps = System.Math.Max(1, (int)System.Math.Ceiling(turn.Turns * 180 - 1e-10));
        for (int s = 1; s <= steps; s++)
        {
          double p = s / (double)steps;
          double theta = sign * 2 * System.Math.PI * (angle + turn.Turns * p);
          double a = turn.Inner + (turn.Outer - turn.Inner) * p;
          double b = _RadiusY * (a / _RadiusX);
          points.Add(new Pnt(mirror * a * System.Math.Cos(theta), mirror * b * System.Math.Sin(theta), 0));
        }
        angle += turn.Turns;
      }
      if (GetArmDirection(arm) == MachiningDir.OuterToInner) points.Reverse();
      return points;
    }

    private bool MakeModernSpiral(MakeFlags flags)
    {
      var builder = new BRep_Builder();
      TopoDS_Compound compound;
      void AddBoundary(bool outer, Pnt endpoint, bool ccw)
      {
        // Operator precedence makes the inner case skip when InnerCircle is off or MinRadius is 0;
        // the outer case only checks OuterCircle.
        if (outer ? !_OuterCircle : !_InnerCircle || _MinRadius == 0) return;
        double rx = outer ? _RadiusX : _MinRadius;
        double ry = outer ? _RadiusY : _RadiusY * (_MinRadius / _RadiusX);
        int loops = outer ? _OuterLoops : _InnerLoops;
        // Recovers the spiral angle of the arm's untransformed end point, so the boundary ellipse
        // starts and ends exactly where the arm meets it.
        double theta = System.Math.Atan2(endpoint.Y / ry, endpoint.X / rx);
        using var curve = BoundaryCurve(rx, ry, theta, ccw, out double first);
        for (int loop = 0; loop < loops; loop++)
        {
          using var edge = new BRepBuilderAPI_MakeEdge(curve, first, first + 2 * System.Math.PI);
          if (!edge.IsDone()) throw new System.InvalidOperationException("A spiral boundary could not be generated.");
          using var shape = edge.Edge();
          builder.Add(compound, shape);
        }
      }
      try
      {
        compound = new TopoDS_Compound();
        builder.MakeCompound(compound);
        int spirals = _DoubleSpiral ? 2 : 1;
        for (int arm = 0; arm < spirals; arm++)
        {
          var points = GetArmPoints(arm);
          // Reversing an arm to run outer-to-inner also reverses its rotation, so the boundary
          // direction is CounterClockwise XOR outerFirst. Each arm's boundary, wire and opposite
          // boundary are added in travel order.
          bool outerFirst = GetArmDirection(arm) == MachiningDir.OuterToInner;
          bool ccw = _CounterClockwise != outerFirst;
          AddBoundary(outerFirst, points[0], ccw);
          using var wireMaker = new BRepBuilderAPI_MakePolygon();
          wireMaker.Add(DrawingPoint(points[0]));
          for (int i = 1; i < points.Count; i++)
          {
            wireMaker.Add(DrawingPoint(points[i]));
            // OCCT's polygon maker does not add a point that coincides with the previous one, so a
            // collapsed step fails the whole build rather than shortening the wire.
            if (!wireMaker.Added()) throw new System.InvalidOperationException("A spiral segment could not be generated.");
          }
          if (!wireMaker.IsDone()) throw new System.InvalidOperationException("A spiral arm could not be generated.");
          using var wire = wireMaker.Wire();
          builder.Add(compound, wire);
          AddBoundary(!outerFirst, points[points.Count - 1], ccw);
        }
        BRep = compound;
        return base.MakeInternal(flags);
      }
      finally
      {
        builder?.Dispose();
      }
    }

    internal Dictionary<SpiralDataField, object> CapturePreparedSpiralData()
      => System.Enum.GetValues<SpiralDataField>().ToDictionary(field => field, ReadPreparedSpiralData);

    internal object ReadPreparedSpiralData(SpiralDataField field) => field switch
    {
      SpiralDataField.RadiusX => _RadiusX,
      SpiralDataField.RadiusY => _RadiusY,
      SpiralDataField.MinRadius => _MinRadius,
      SpiralDataField.MinPitch => _MinPitch,
      SpiralDataField.MaxPitch => _MaxPitch,
      SpiralDataField.PitchIncrement => _PitchIncrement,
      SpiralDataField.OuterLoops => _OuterLoops,
      SpiralDataField.InnerLoops => _InnerLoops,
      SpiralDataField.Mode => _Mode,
      SpiralDataField.Direction => _Direction,
      SpiralDataField.PenIndex => _PenIndex,
      SpiralDataField.CounterClockwise => _CounterClockwise,
      SpiralDataField.EqualRadius => _EqualRadius,
      SpiralDataField.DoubleSpiral => _DoubleSpiral,
      SpiralDataField.DoubleStart => _DoubleStart,
      SpiralDataField.FixedPitch => _FixedPitch,
      SpiralDataField.OuterCircle => _OuterCircle,
      SpiralDataField.InnerCircle => _InnerCircle,
      SpiralDataField.AlgorithmVersion => _AlgorithmVersion,
      SpiralDataField.DrawingTransform => _DrawingTransform,
      _ => throw new System.ArgumentOutOfRangeException(nameof(field))
    };

    /// <summary>
    /// Raw field write with no clamping, undo, invalidation or notification. Unboxing needs the
    /// exact boxed type, which is why IsSpiralDataType is checked before values reach here.
    /// </summary>
    private void InstallPreparedSpiralData(SpiralDataField field, object value)
    {
      switch (field)
      {
        case SpiralDataField.RadiusX: _RadiusX = (double)value; break;
        case SpiralDataField.RadiusY: _RadiusY = (double)value; break;
        case SpiralDataField.MinRadius: _MinRadius = (double)value; break;
        case SpiralDataField.MinPitch: _MinPitch = (double)value; break;
        case SpiralDataField.MaxPitch: _MaxPitch = (double)value; break;
        case SpiralDataField.PitchIncrement: _PitchIncrement = (double)value; break;
        case SpiralDataField.OuterLoops: _OuterLoops = (int)value; break;
        case SpiralDataField.InnerLoops: _InnerLoops = (int)value; break;
        case SpiralDataField.Mode: _Mode = (PitchMode)value; break;
        case SpiralDataField.Direction: _Direction = (MachiningDir)value; break;
        case SpiralDataField.PenIndex: _PenIndex = (int)value; break;
        case SpiralDataField.CounterClockwise: _CounterClockwise = (bool)value; break;
        case SpiralDataField.EqualRadius: _EqualRadius = (bool)value; break;
        case SpiralDataField.DoubleSpiral: _DoubleSpiral = (bool)value; break;
        case SpiralDataField.DoubleStart: _DoubleStart = (DoubleStartMode)value; break;
        case SpiralDataField.FixedPitch: _FixedPitch = (bool)value; break;
        case SpiralDataField.OuterCircle: _OuterCircle = (bool)value; break;
        case SpiralDataField.InnerCircle: _InnerCircle = (bool)value; break;
        case SpiralDataField.AlgorithmVersion: _AlgorithmVersion = (int)value; break;
        case SpiralDataField.DrawingTransform: _DrawingTransform = (ArrayAffine2D)value; break;
        default: throw new System.ArgumentOutOfRangeException(nameof(field));
      }
    }

    internal PreparedObjectEditPart PrepareSpiralDataEdit(
      Model owner,
      IReadOnlyDictionary<SpiralDataField, object> values)
      => new PreparedSpiralData(owner, this, values);

    /// <summary>
    /// Equal only when both dictionaries hold the same keys with values equal by object.Equals, so
    /// doubles must match exactly.
    /// </summary>
    private static bool SameSpiralData(
      IReadOnlyDictionary<SpiralDataField, object> a,
      IReadOnlyDictionary<SpiralDataField, object> b)
      => a.Count == b.Count && a.All(pair =>
        b.TryGetValue(pair.Key, out var value) && Equals(pair.Value, value));

    private static bool IsSpiralDataType(SpiralDataField field, object value) => field switch
    {
      SpiralDataField.RadiusX or SpiralDataField.RadiusY or
      SpiralDataField.MinRadius or SpiralDataField.MinPitch or
      SpiralDataField.MaxPitch or SpiralDataField.PitchIncrement => value is double,
      SpiralDataField.OuterLoops or SpiralDataField.InnerLoops or
      SpiralDataField.PenIndex or SpiralDataField.AlgorithmVersion => value is int,
      SpiralDataField.Mode => value is PitchMode,
      SpiralDataField.Direction => value is MachiningDir,
      SpiralDataField.DoubleStart => value is DoubleStartMode,
      SpiralDataField.CounterClockwise or SpiralDataField.EqualRadius or
      SpiralDataField.DoubleSpiral or SpiralDataField.FixedPitch or
      SpiralDataField.OuterCircle or SpiralDataField.InnerCircle => value is bool,
      SpiralDataField.DrawingTransform => value is ArrayAffine2D,
      _ => false
    };

    /// <summary>
    /// Every key must exist in the snapshot and carry the right boxed type. Only values that differ
    /// from the snapshot are kept. History replays stop there, so recorded values come back
    /// untouched.
    /// </summary>
    private static Dictionary<SpiralDataField, object> ResolveSpiralWrites(
      IReadOnlyDictionary<SpiralDataField, object> before,
      IReadOnlyDictionary<SpiralDataField, object> values,
      bool history)
    {
      var writes = new Dictionary<SpiralDataField, object>();
      foreach (var (field, value) in values)
      {
        if (!before.TryGetValue(field, out var old) || !IsSpiralDataType(field, value))
          throw new System.ArgumentException("The spiral field has an invalid value type.");
        if (!Equals(old, value)) writes.Add(field, value);
      }
      if (!history)
      {
        if ((int)before[SpiralDataField.AlgorithmVersion] == 0 &&
            !writes.ContainsKey(SpiralDataField.AlgorithmVersion))
        {
          // Mirrors the setters' promotion. The range check relies on the numeric order of
          // SpiralDataField, treating every field from CounterClockwise through InnerCircle as an
          // option, and a MinRadius written as 0 also promotes.
          bool priorChanges = writes.Keys.Any(field => field is >= SpiralDataField.CounterClockwise and <= SpiralDataField.InnerCircle);
          bool noDefinition = writes.TryGetValue(SpiralDataField.MinRadius, out var resolvedMin) &&
            (double)resolvedMin == 0.0;
          if (priorChanges || noDefinition) writes[SpiralDataField.AlgorithmVersion] = 1;
        }
        // When the resulting EqualRadius is on, both radii are forced to one value: the written X,
        // else the written Y, else the current X. For example, with both radii at 10, writing
        // RadiusY 12 produces writes of 12 for both. Writing 10 and 4 together throws.
        if ((bool)(writes.GetValueOrDefault(SpiralDataField.EqualRadius) ?? before[SpiralDataField.EqualRadius]))
        {
          bool hasX = writes.TryGetValue(SpiralDataField.RadiusX, out var resolvedX);
          bool hasY = writes.TryGetValue(SpiralDataField.RadiusY, out var resolvedY);
          if (hasX && hasY && System.Math.Abs((double)resolvedX - (double)resolvedY) >
              1e-10 * System.Math.Max(1.0, System.Math.Abs((double)resolvedX)))
            throw new System.ArgumentException("Linked spiral radii contain conflicting dimensions.");
          var radius = hasX ? resolvedX : hasY ? resolvedY : before[SpiralDataField.RadiusX];
          foreach (var field in new[] { SpiralDataField.RadiusX, SpiralDataField.RadiusY })
            if (!Equals(before[field], radius)) writes[field] = radius;
        }
      }
      return writes;
    }

    internal PreparedCurveGeometry PrepareSpiralGeometryEdit(
      Model owner,
      double? width,
      double? height,
      IReadOnlyDictionary<SpiralDataField, object> spiralDraft = null)
    {
      // The envelope is taken before any change so the result can report the old and new display
      // bounds.
      var before = Envelope(_DrawingTransform.Matrix, _RadiusX, _RadiusY);
      var values = spiralDraft == null
        ? new Dictionary<SpiralDataField, object>()
        : new Dictionary<SpiralDataField, object>(spiralDraft);
      void SetRadius(SpiralDataField field, double value)
      {
        // Rejects non-positive or non-finite radii. If the draft already holds this radius, the
        // draft's own value is kept, provided it matches within a relative 1e-10.
        if (!double.IsFinite(value) || value <= 0) throw new System.ArgumentOutOfRangeException(field.ToString());
        if (values.TryGetValue(field, out var existing))
        {
          if (existing is not double resolved || System.Math.Abs(resolved - value) > 1e-10 * System.Math.Max(1.0, System.Math.Abs(value)))
            throw new System.ArgumentException("The spiral radius and Body size contain conflicting dimensions.");
          value = resolved;
        }
        values[field] = value;
      }
      if (_DrawingTransform.IsIdentity)
      {
        // Without a transform, the size maps straight to the radii. For example, width 20 and
        // height 8 give radii 10 and 4, which ResolveSpiralWrites rejects when EqualRadius is on.
        if (width.HasValue) SetRadius(SpiralDataField.RadiusX, width.Value / 2);
        if (height.HasValue) SetRadius(SpiralDataField.RadiusY, height.Value / 2);
      }
      else if (width.HasValue || height.HasValue)
      {
        // With a transform the radii stay put and the transform is scaled instead. The current
        // extent is measured on a draft copy that already includes the requested changes. For
        // example, an extent of 40 and a requested width of 60 give scaleX 1.5. A draft that also
        // changes a radius conflicts unless its scale is 1.
        var candidate = CreateDraftCopy(values);
        var extent = Envelope(candidate.DrawingTransform.Matrix, candidate.RadiusX, candidate.RadiusY);
        double scaleX = width.HasValue ? width.Value / extent.Width : 1;
        double scaleY = height.HasValue ? height.Value / extent.Height : 1;
        if (!double.IsFinite(scaleX) || !double.IsFinite(scaleY) || scaleX <= 0 || scaleY <= 0)
          throw new System.ArgumentException("Invalid spiral drawing extent.");
        if ((values.ContainsKey(SpiralDataField.RadiusX) && System.Math.Abs(scaleX - 1) > 1e-9) ||
            (values.ContainsKey(SpiralDataField.RadiusY) && System.Math.Abs(scaleY - 1) > 1e-9))
          throw new System.ArgumentException("The spiral radius and Body size contain conflicting dimensions.");
        values[SpiralDataField.DrawingTransform] = ArrayAffine2D.From(
          Affine2D.Scale(scaleX, scaleY).Multiply(candidate.DrawingTransform.Matrix));
      }
      // Final values come from the resolved edit, so radius linking is included in the reported
      // new envelope.
      var entries = new PreparedSpiralData(owner, this, values);
      var final = entries.FinalValues;
      var rx = (double)final[SpiralDataField.RadiusX];
      var ry = (double)final[SpiralDataField.RadiusY];
      var transform = (ArrayAffine2D)final[SpiralDataField.DrawingTransform];
      return new PreparedCurveGeometry(entries, before, Envelope(transform.Matrix, rx, ry));
    }

    [SerializeMember]
    public EngravingConfig Engraving { get; set; } = new EngravingConfig();

    /// <summary>
    /// A validated, not yet installed change to one spiral's fields. _Before is the full snapshot
    /// taken at construction, _Authored holds the values as requested, and _Writes is the resolved
    /// difference that is actually installed. History instances replay recorded values and skip
    /// promotion, linking and range checks.
    /// </summary>
    private sealed class PreparedSpiralData : PreparedObjectEditPart
    {
      private readonly Spiral _Spiral;
      private readonly Body _Body;
      private readonly EngravingConfig _Config;
      private readonly Dictionary<SpiralDataField, object> _Before;
      private readonly Dictionary<SpiralDataField, object> _Authored;
      private readonly Dictionary<SpiralDataField, object> _Writes;
      private readonly bool _History;

      internal override Model Owner { get; }
      internal override string TargetKey => _Spiral.Guid + "/spiral-data";
      internal override bool IsNoOp => _Writes.Count == 0;
      internal override IEnumerable<Shape> AffectedShapes { get { yield return _Spiral; } }
      internal override IEnumerable<Shape> ChangedGeometryShapes
      {
        // Empty for history replays and for edits that change nothing.
        get { if (!_History && !IsNoOp) yield return _Spiral; }
      }
      internal Dictionary<SpiralDataField, object> FinalValues
      {
        get
        {
          // Built fresh on every call: the snapshot overlaid with the resolved writes.
          var values = new Dictionary<SpiralDataField, object>(_Before);
          foreach (var pair in _Writes) values[pair.Key] = pair.Value;
          return values;
        }
      }

      internal PreparedSpiralData(
        Model owner,
        Spiral spiral,
        IReadOnlyDictionary<SpiralDataField, object> values,
        bool history = false)
      {
        System.ArgumentNullException.ThrowIfNull(values);
        Owner = owner;
        _Spiral = spiral;
        _Body = spiral.Body;
        _Config = spiral.Engraving;
        _History = history;
        // The snapshot must be taken before resolving, because ResolveSpiralWrites diffs against
        // it. The body and engraving references captured here are rechecked before install.
        _Before = spiral.CapturePreparedSpiralData();
        _Authored = new Dictionary<SpiralDataField, object>(values);
        _Writes = ResolveSpiralWrites(_Before, _Authored, history);
        ValidateBeforeInstall();
      }

      private PreparedSpiralData(PreparedSpiralData left, PreparedSpiralData right)
      {
        Owner = left.Owner;
        _Spiral = left._Spiral;
        _Body = left._Body;
        _Config = left._Config;
        _History = left._History;
        _Before = new Dictionary<SpiralDataField, object>(left._Before);
        _Authored = new Dictionary<SpiralDataField, object>(left._Authored);
        // Two pages can only merge when they captured identical source values. Requests for the
        // same field must agree, and writes are re-resolved from the union so linking and
        // promotion see all the changes at once.
        if (!SameSpiralData(_Before, right._Before))
          throw new System.InvalidOperationException("The spiral pages captured different source values.");
        foreach (var pair in right._Authored)
        {
          if (_Authored.TryGetValue(pair.Key, out var existing) && !Equals(existing, pair.Value))
            throw new System.InvalidOperationException("The spiral pages contain conflicting values.");
          _Authored[pair.Key] = pair.Value;
        }
        _Writes = ResolveSpiralWrites(_Before, _Authored, _History);
        ValidateBeforeInstall();
      }

      internal override void ValidateBeforeInstall()
      {
        // Refuses to install if the spiral, body or engraving config has moved, left the owner or
        // changed since the snapshot, so stale edits never overwrite newer data.
        if (Owner == null || _Body == null || _Spiral.Body != _Body || _Body.Model != Owner ||
            _Spiral.OwnerDocument != Owner || !Owner.Contains(_Body) ||
            Owner.FindInstance(_Body.Guid) != _Body || Owner.FindInstance(_Spiral.Guid) != _Spiral ||
            _Config == null || _Spiral.Engraving != _Config || Owner.FindInstance(_Config.Guid) != _Config ||
            !SameSpiralData(_Before, _Spiral.CapturePreparedSpiralData()))
          throw new System.InvalidOperationException("The prepared spiral no longer matches its captured document.");
        if (_History || IsNoOp) return;
        foreach (var pair in FinalValues)
        {
          bool finite = pair.Value is not double value || double.IsFinite(value);
          // The ranges mirror the setters' clamps, and non-double values only need to pass the
          // range switch.
          bool valid = pair.Key switch
          {
            SpiralDataField.RadiusX or SpiralDataField.RadiusY or
            SpiralDataField.MinPitch or SpiralDataField.MaxPitch => (double)pair.Value >= 0.01,
            SpiralDataField.MinRadius or SpiralDataField.PitchIncrement => (double)pair.Value >= 0,
            SpiralDataField.OuterLoops or SpiralDataField.InnerLoops => (int)pair.Value >= 1,
            SpiralDataField.PenIndex => (int)pair.Value >= 0,
            SpiralDataField.AlgorithmVersion => (int)pair.Value is 0 or 1,
            SpiralDataField.Mode => System.Enum.IsDefined((PitchMode)pair.Value),
            SpiralDataField.Direction => System.Enum.IsDefined((MachiningDir)pair.Value),
            SpiralDataField.DoubleStart => System.Enum.IsDefined((DoubleStartMode)pair.Value),
            _ => true
          };
          if (!finite || !valid) throw new System.ArgumentOutOfRangeException(pair.Key.ToString());
        }
        // A detached copy runs the modern budget and resolution checks, so a capacity or pitch
        // failure surfaces here instead of during a later build.
        var candidate = new Spiral();
        foreach (var pair in FinalValues) candidate.InstallPreparedSpiralData(pair.Key, pair.Value);
        candidate.ValidateGeneration();
      }

      internal override bool TryMerge(PreparedObjectEditPart other, out PreparedObjectEditPart merged)
      {
        merged = null;
        // Merging needs the same spiral, owner, body, config and history flag, compared by
        // reference.
        if (other is not PreparedSpiralData right || !ReferenceEquals(_Spiral, right._Spiral) ||
            !ReferenceEquals(Owner, right.Owner) || !ReferenceEquals(_Body, right._Body) ||
            !ReferenceEquals(_Config, right._Config) || _History != right._History) return false;
        merged = new PreparedSpiralData(this, right);
        return true;
      }

      internal override bool HasSameResult(PreparedObjectEditPart other)
        => other is PreparedSpiralData data && ReferenceEquals(_Spiral, data._Spiral) &&
          SameSpiralData(_Writes, data._Writes);

      internal override bool TryGetPreparedArrayBounds(Shape source, Affine2D map, out DisplayBounds2D bounds)
      {
        // The local envelope's four corners are mapped and unioned. Bit 0 of i picks XMin or XMax
        // and bit 1 picks YMin or YMax, giving a box around the mapped envelope.
        bounds = DisplayBounds2D.Empty;
        if (!ReferenceEquals(source, _Spiral)) return false;
        var finalValues = FinalValues;
        var rx = (double)finalValues[SpiralDataField.RadiusX];
        var ry = (double)finalValues[SpiralDataField.RadiusY];
        var transform = (ArrayAffine2D)finalValues[SpiralDataField.DrawingTransform];
        var local = Envelope(transform.Matrix, rx, ry);
        for (int i = 0; i < 4; i++)
        {
          var (x, y) = map.TransformPoint((i & 1) == 0 ? local.XMin : local.XMax,
                                          (i & 2) == 0 ? local.YMin : local.YMax);
          bounds = bounds.Union(new DisplayBounds2D(x, y, x, y));
        }
        return true;
      }

      /// <summary>
      /// Saves only the pre-edit values of the written fields, keyed to the spiral's identity and
      /// its engraving config Guid.
      /// </summary>
      internal override ObjectEditState CaptureUndoState()
        => new SpiralDataState(ObjectEditSourceIdentity.Capture(_Spiral), _Config.Guid,
          _Writes.Keys.ToDictionary(field => field, field => _Before[field]));

      internal override void ProjectToClone(System.Func<System.Guid, Entity> resolve)
      {
        // A resolved entity that is not a Spiral is left alone.
        if (resolve(_Spiral.Guid) is not Spiral clone) return;
        foreach (var pair in _Writes) clone.InstallPreparedSpiralData(pair.Key, pair.Value);
      }

      internal override void InstallRaw()
      {
        foreach (var pair in _Writes) _Spiral.InstallPreparedSpiralData(pair.Key, pair.Value);
      }

      internal override void RollbackRaw()
      {
        // Only written fields are restored, each from the snapshot taken at construction.
        foreach (var field in _Writes.Keys) _Spiral.InstallPreparedSpiralData(field, _Before[field]);
      }

      internal override void Publish()
      {
        // Each foreach iteration has its own field variable, so every queued notification names
        // its own field.
        ObjectEditTransaction.Notify(_Spiral.InvalidateRuntime);
        foreach (var field in _Writes.Keys)
          ObjectEditTransaction.Notify(() => _Spiral.RaiseGeometryPropertyChanged(field.ToString()));
      }
    }

    /// <summary>
    /// Undo record for a spiral data edit. Prepare finds the engraving config by Guid and then the
    /// spiral through the captured identity, and throws if either is gone. It builds a history-mode
    /// PreparedSpiralData so the saved values are written back exactly as recorded.
    /// </summary>
    private sealed class SpiralDataState : ObjectEditState
    {
      private readonly ObjectEditSourceIdentity _Identity;
      private readonly System.Guid _Config;
      private readonly Dictionary<SpiralDataField, object> _Values;

      internal SpiralDataState(
        ObjectEditSourceIdentity identity,
        System.Guid config,
        Dictionary<SpiralDataField, object> values)
      {
        _Identity = identity;
        _Config = config;
        _Values = values;
      }

      internal override PreparedObjectEditPart Prepare(Model owner)
      {
        if (owner.FindInstance(_Config) is not EngravingConfig config ||
            _Identity.Resolve(owner, config) is not Spiral spiral)
          throw new System.InvalidOperationException("The spiral history target is missing.");
        return new PreparedSpiralData(owner, spiral, _Values, true);
      }
    }
  }
}
