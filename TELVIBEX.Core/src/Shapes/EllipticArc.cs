/*
 * Models an elliptic arc in a sketch by a center, two semi-axis radii, a rotation and start and
 * end angles in degrees, a travel direction, and two shear angles. Property setters record undo,
 * write the backing field, call Invalidate and raise notifications. In normal edits they compare
 * with a 1e-5 tolerance; during deserialization or undo restore they compare exactly. Geometry is
 * produced twice from the same fields: CreateOcctEllipse feeds a trimmed, sheared OCCT wire that
 * MakeInternal may hatch or project onto a 3D backing, and _GetPolylines tessellates the same
 * curve in managed code. Inspector edits are prepared as an InspectorEdit, checked against the
 * captured source state, installed raw and then published, and InspectorHistory rebuilds such an
 * edit for history replay.
 */
using System;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using TELVIBEX.Core.Topology;
using TELVIBEX.Core.Auxiliary;

namespace TELVIBEX.Core.Shapes;

#region 橢圓弧
/// <summary>
/// 橢圓弧圖形物件
/// </summary>
[SerializeType]
public sealed class EllipticArc : Shape2D, IEngravable, IResizableShape, IDisplay2DProvider, ICreationPreview {
    /// <summary>
    /// Set to true only by CreatePreview and cleared only through ICreationPreview.EndPreview.
    /// </summary>
    public bool IsCreationPreview { get; private set; }
    /// <summary>
    /// Builds a circular arc (equal radii, rotation 0, EqualRadius on) for interactive creation.
    /// The center and angles must be finite and the radius positive and finite, otherwise
    /// ArgumentException is thrown.
    /// </summary>
    internal static EllipticArc CreatePreview(Pnt2d center, double radius, double startAngle, double endAngle, bool isClockwise) {
        // A NaN radius fails the IsFinite test; the radius<=0 comparison alone would let NaN
        // through, because it is false for NaN.
        if(!double.IsFinite(center.X)||!double.IsFinite(center.Y)||!double.IsFinite(radius)||
            radius<=0||!double.IsFinite(startAngle)||!double.IsFinite(endAngle))
            throw new ArgumentException("Arc creation geometry must be finite with a positive radius.");
        // The object initializer writes the backing fields directly, so no setter runs: nothing
        // goes to undo, no notification is raised, and no radius linking or tolerance check
        // applies.
        return new EllipticArc {IsCreationPreview=true,_Center=center,_RadiusX=radius,_RadiusY=radius,
            _Rotation=0,_StartAngle=startAngle,_EndAngle=endAngle,_EqualRadius=true,_IsClockwise=isClockwise};
    }
    void ICreationPreview.EndPreview() => IsCreationPreview=false;
    /// <summary>
    /// Hands this preview and the owning model to CreationPreview.Complete, which returns the
    /// resulting body.
    /// </summary>
    internal Topology.Body CompletePreview(Topology.Model owner) =>
        CreationPreview.Complete(this,owner);
    /// <summary>
    /// While CreationPreview reports this shape as detached, SaveUndo records nothing, so setters
    /// can shape a creation preview without entering history.
    /// </summary>
    protected override void SaveUndo([System.Runtime.CompilerServices.CallerMemberName] string propertyName="", object value=null) {
        if(!CreationPreview.IsDetached(this)) base.SaveUndo(propertyName,value);
    }
    /// <summary>
    /// A detached shape raises only runtime property notifications, while an attached one uses the
    /// base path. RaiseDerivedPropertyChanged and most setters go through this override.
    /// </summary>
    protected override void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName="") {
        if(CreationPreview.IsDetached(this)) RaiseRuntimePropertyChanged(propertyName);
        else base.RaisePropertyChanged(propertyName);
    }

    #region 外觀
    /// <summary>
    /// Direction of travel from StartAngle to EndAngle. False, the default, means
    /// counter-clockwise, as used by MidPoint, the OCCT wire and the polylines.
    /// </summary>
    private bool _IsClockwise;
    [SerializeMember]
    public bool IsClockwise {
        get => _IsClockwise;
        set {
            // Equal values return early, so assigning the same direction records no undo and
            // raises nothing.
            if(_IsClockwise==value) return;
            // Undo is skipped while deserializing. When the owning document is a Topology.Model
            // the change is recorded as geometry undo, otherwise through SaveUndo.
            if(!IsDeserializing) {
                if(OwnerDocument is Topology.Model) SaveGeometryUndo(nameof(IsClockwise));
                else SaveUndo(nameof(IsClockwise));
            }
            _IsClockwise=value;
            Invalidate();
            // The notification kind follows the same split: runtime during deserialization,
            // geometry notification inside a Topology.Model, plain notification otherwise.
            if(IsDeserializing) RaiseRuntimePropertyChanged(nameof(IsClockwise));
            else if(OwnerDocument is Topology.Model) RaiseGeometryPropertyChanged(nameof(IsClockwise));
            else RaisePropertyChanged(nameof(IsClockwise));
            // The three point notifications are raised as runtime notifications in every case; of
            // the three, only MidPoint reads _IsClockwise.
            RaiseRuntimePropertyChanged(nameof(StartPoint));
            RaiseRuntimePropertyChanged(nameof(EndPoint));
            RaiseRuntimePropertyChanged(nameof(MidPoint));
        }
    }

    // A degenerate diameter is allowed as a transient result while dragging.
    internal static double RenderingRadius(double radius)
        => double.IsFinite(radius) && radius>0 ? radius : 0.001;

    public override ShapeType ShapeType => ShapeType.Sketch;

    /// <summary>
    /// 透過起點、終點及一點定義圓弧
    /// </summary>
    /// <param name="start">起點</param>
    /// <param name="rim">圓弧線上一點</param>
    /// <param name="end">終點</param>
    public static EllipticArc Create(Pnt2d start,Pnt2d rim,Pnt2d end) {
        // If the three points are collinear, SetFromPoints leaves the shape untouched. The result
        // then keeps the defaults: center at the origin, radii 10, StartAngle 0 and EndAngle 90.
        EllipticArc createdShape = new();
        createdShape.SetFromPoints(start,rim,end);
        return createdShape;
    }
    /// <summary>
    /// True only while the current context's undo handler reports that it is restoring; a missing
    /// context or handler yields false.
    /// </summary>
    private bool _IsRestoringGeometry => CoreContext.Current?.UndoHandler?.IsRestoring == true;
    /// <summary>
    /// Radius linking is suspended during deserialization and undo restore, so stored RadiusX and
    /// RadiusY values are written independently and exactly even when EqualRadius is on.
    /// </summary>
    private bool _ShouldLinkRadii => _EqualRadius && !IsDeserializing && !_IsRestoringGeometry;
    /// <summary>
    /// End of the X semi-axis: the center plus RadiusX along Rotation in degrees. With center
    /// (0,0), RadiusX 10 and Rotation 0 this is (10,0); skew is not applied.
    /// </summary>
    public Pnt2d RimPoint1 => new(
        _Center.X + _RadiusX * Math.Cos(_Rotation.ToRad()),
        _Center.Y + _RadiusX * Math.Sin(_Rotation.ToRad()));
    /// <summary>
    /// End of the Y semi-axis, a quarter turn from RimPoint1. With center (0,0), RadiusY 5 and
    /// Rotation 0 this is about (0,5).
    /// </summary>
    public Pnt2d RimPoint2 => new(
        _Center.X + _RadiusY * Math.Cos((_Rotation + 90).ToRad()),
        _Center.Y + _RadiusY * Math.Sin((_Rotation + 90).ToRad()));
    /// <summary>
    /// Turns two conjugate vectors from the center into principal semi-axes, and uses the vector
    /// lengths directly as radii. The conjugate case relies on the identities a²+b² = |v1|²+|v2|²
    /// and ab = |v1×v2| for the true semi-axes a and b.
    /// </summary>
    public void SetFromConjugateDiameters(Pnt2d center, Vec2d v1, Vec2d v2) { // 用於繪製與縮放的專用方法：透過兩個正交共軛弦長向量精確計算橢圓創幾何
        // v1 和 v2 為兩個直徑向量 (可以從中心點發散)
        double mag1Sq = v1.SquareMagnitude();
        double mag2Sq = v2.SquareMagnitude();
        double dot = v1.Dot(v2);

        double newRadiusX, newRadiusY, newRotation;
        // Perpendicular vectors already are the axes: v1 (3,0) and v2 (0,2) give RadiusX 3,
        // RadiusY 2 and Rotation 0, while v1 (0,3) would give Rotation 90.
        if(Math.Abs(dot)<1e-9) { // 共軛半徑成正交 (一般狀況：框架垂直縮放拉動)，直接把向量視為 X, Y
            newRadiusX=Math.Max(v1.Magnitude(),0.001);
            newRadiusY=Math.Max(v2.Magnitude(),0.001);
            newRotation=Math.Atan2(v1.Y,v1.X).ToDeg();
        } else { // 共軛半徑不正交 (例如未加Lock且斜拉)，必須使用共軛方程式解出真正的長短軸
            // crossSq holds |v1×v2| unsquared, so delta = sqrt(s² − 4a²b²) = a² − b². Example with
            // v1 (2,0) and v2 (1,1): s = 6, cross = 2, delta ≈ 4.472, X ≈ 2.288 and Y ≈ 0.874, and
            // X·Y ≈ 2 as required.
            double s = mag1Sq+mag2Sq;
            double crossSq = Math.Abs(v1.Crossed(v2));
            double delta = Math.Sqrt(Math.Max(0,s*s-4*crossSq*crossSq));
            double X = Math.Sqrt((s+delta)/2);
            double Y = Math.Sqrt(Math.Max(0,(s-delta)/2));

            // 用於施密特正交化，解出真正的軸向量
            double num = 2*dot;
            double den = mag1Sq-mag2Sq;
            double halfAngle = 0.5*Math.Atan2(num,den);

            // vX = p(halfAngle) lies along the major axis and its direction gives the rotation; vY
            // = p(halfAngle + 90°) lies along the minor axis.
            Vec2d vX = v1.Multiplied(Math.Cos(halfAngle)).Added(v2.Multiplied(Math.Sin(halfAngle)));
            Vec2d vY = v1.Multiplied(-Math.Sin(halfAngle)).Added(v2.Multiplied(Math.Cos(halfAngle)));

            // Rescaling is skipped for near-zero lengths, so a zero vector is never normalized.
            if(X>1e-9) vX=vX.Normalized().Multiplied(X);
            if(Y>1e-9) vY=vY.Normalized().Multiplied(Y);

            // Radii are floored at 0.001, so a collapsed drag still yields a buildable ellipse.
            newRadiusX=Math.Max(X,0.001);
            newRadiusY=Math.Max(Y,0.001);
            newRotation=Math.Atan2(vX.Y,vX.X).ToDeg();
        }

        // These comparisons are exact. EqualRadius is not consulted, so this method can leave
        // RadiusX and RadiusY different even when EqualRadius is on.
        bool moveChanged = _Center.X!=center.X||_Center.Y!=center.Y;
        bool rxChanged = _RadiusX!=newRadiusX;
        bool ryChanged = _RadiusY!=newRadiusY;
        bool rotChanged = _Rotation!=newRotation;

        // When nothing changed, the method returns without undo, invalidation or notifications.
        if(!moveChanged&&!rxChanged&&!ryChanged&&!rotChanged) return;

        // Undo entries are taken for each changed property before any field is overwritten.
        if(moveChanged) SaveUndo(nameof(Center));
        if(rxChanged) SaveUndo(nameof(RadiusX));
        if(ryChanged) SaveUndo(nameof(RadiusY));
        if(rotChanged) SaveUndo(nameof(Rotation));

        _Center=center;
        _RadiusX=newRadiusX;
        _RadiusY=newRadiusY;
        _Rotation=newRotation;

        // All four notifications are raised even if only one value changed; CenterX and CenterY
        // are not notified here.
        Invalidate();
        RaisePropertyChanged(nameof(Center));
        RaisePropertyChanged(nameof(RadiusX));
        RaisePropertyChanged(nameof(RadiusY));
        RaisePropertyChanged(nameof(Rotation));
        RaiseDerivedPropertyChanged();
    }

    /// <summary>
    /// Sets the whole frame geometry in one step, with one undo entry per changed property. A 1e-5
    /// tolerance (1e-9 for skews) decides whether anything changed at all. If so, exact comparisons
    /// decide which properties get undo entries and notifications, so a tiny change in one field is
    /// still recorded when another field moved. Example: the radius changes by 1e-6 and the center
    /// moves by 1, and both are written with undo entries.
    /// </summary>
    public void SetGeometryBatch(
        Pnt2d center,
        double radiusX,
        double radiusY,
        double rotation,
        double skewAngle = 0,
        double skewAngleY = 0,
        ObservableCollection<Pnt> frameworkCorners = null) {

        // Radii below 0.0001 are clamped; a radiusX of 0 becomes 0.0001.
        if(radiusX < 0.0001) radiusX = 0.0001;
        if(radiusY < 0.0001) radiusY = 0.0001;

        // With EqualRadius on, radiusY is forced to radiusX when they differ by more than 1e-5, so
        // (5, 8) becomes (5, 5). Within 1e-5 the given radiusY is kept.
        if(_EqualRadius && Math.Abs(radiusX - radiusY) > 1e-5) {
            radiusY = radiusX;
        }

        bool moveChanged = !_Center.IsEqual(center, 1e-5);
        bool rxChanged = Math.Abs(_RadiusX - radiusX) > 1e-5;
        bool ryChanged = Math.Abs(_RadiusY - radiusY) > 1e-5;
        bool rotChanged = Math.Abs(_Rotation - rotation) > 1e-5;
        bool skewChanged = Math.Abs(_SkewAngle - skewAngle) > 1e-9;
        bool skewYChanged = Math.Abs(_SkewAngleY - skewAngleY) > 1e-9;
        // Corners count as changed only when a non-null collection other than the current instance
        // is passed; null keeps the existing corners.
        bool cornersChanged = frameworkCorners != null && !ReferenceEquals(_FrameworkCorners, frameworkCorners);

        if(!moveChanged && !rxChanged && !ryChanged && !rotChanged && !skewChanged && !skewYChanged && !cornersChanged)
            return;

        // From here on, exact per-field flags replace the tolerance flags.
        bool centerXChanged = _Center.X != center.X;
        bool centerYChanged = _Center.Y != center.Y;

        rxChanged = _RadiusX != radiusX;
        ryChanged = _RadiusY != radiusY;
        rotChanged = _Rotation != rotation;
        skewChanged = _SkewAngle != skewAngle;
        skewYChanged = _SkewAngleY != skewAngleY;

        if(centerXChanged || centerYChanged) SaveUndo(nameof(Center));
        if(rxChanged) SaveUndo(nameof(RadiusX));
        if(ryChanged) SaveUndo(nameof(RadiusY));
        if(rotChanged) SaveUndo(nameof(Rotation));
        if(skewChanged) SaveUndo(nameof(SkewAngle));
        if(skewYChanged) SaveUndo(nameof(SkewAngleY));
        if(cornersChanged) SaveUndo(nameof(FrameworkCorners));

        _Center = center;
        _RadiusX = radiusX;
        _RadiusY = radiusY;
        _Rotation = rotation;
        _SkewAngle = skewAngle;
        _SkewAngleY = skewAngleY;

        // A null argument leaves the existing corner collection in place, matching cornersChanged.
        if(frameworkCorners != null) {
            _FrameworkCorners = frameworkCorners;
        }

        Invalidate();

        // A center change notifies Center and both coordinate properties.
        if(centerXChanged || centerYChanged) {
            RaisePropertyChanged(nameof(Center));
            RaisePropertyChanged(nameof(CenterX));
            RaisePropertyChanged(nameof(CenterY));
        }

        if(rxChanged) RaisePropertyChanged(nameof(RadiusX));
        if(ryChanged) RaisePropertyChanged(nameof(RadiusY));
        if(rotChanged) RaisePropertyChanged(nameof(Rotation));
        if(skewChanged) RaisePropertyChanged(nameof(SkewAngle));
        if(skewYChanged) RaisePropertyChanged(nameof(SkewAngleY));
        if(cornersChanged) RaisePropertyChanged(nameof(FrameworkCorners));

        RaiseDerivedPropertyChanged();
    }

    // === 框架角點 (FrameworkCorners) ===
    private ObservableCollection<Pnt> _FrameworkCorners = new ObservableCollection<Pnt>();
    /// <summary>
    /// The comparison is by reference, so assigning the same instance does nothing. Null is
    /// replaced by a new empty collection, and SetGeometryBatch assigns only non-null values, so
    /// the getter never returns null. The setter does not call Invalidate.
    /// </summary>
    [SerializeMember]
    public ObservableCollection<Pnt> FrameworkCorners {
        get => _FrameworkCorners;
        set {
            if(_FrameworkCorners!=value) {
                SaveUndo(nameof(FrameworkCorners));
                _FrameworkCorners=value??new ObservableCollection<Pnt>();
                RaisePropertyChanged(nameof(FrameworkCorners));
            }
        }
    }

    // === 圓心 (Center) ===
    private Pnt2d _Center = Pnt2d.Origin;
    [SerializeMember]
    [LocalizedCategory("Attr_Cat_ArcCenter")]
    [LocalizedDisplayName("Attr_Coordinates")]
    public Pnt2d Center {
        get => _Center;
        set {
            // Normal edits ignore moves of 1e-5 or less. During deserialization or undo restore
            // the comparison is exact, so stored coordinates come back exactly.
            if(!IsDeserializing&&!_IsRestoringGeometry ? !_Center.IsEqual(value, 1e-5) : (_Center.X!=value.X||_Center.Y!=value.Y)) {
                SaveUndo(nameof(Center));
                _Center=value;
                Invalidate();
                RaisePropertyChanged(nameof(Center));
                RaisePropertyChanged(nameof(CenterX));
                RaisePropertyChanged(nameof(CenterY));
                RaiseDerivedPropertyChanged();
            }
        }
    }
    /// <summary>
    /// The coordinate setters route through Center, so undo, invalidation and notifications happen
    /// there; the 1e-5 test is repeated on this single axis.
    /// </summary>
    public double CenterX {
        get => _Center.X;
        set { if(Math.Abs(_Center.X-value)>1e-5) Center=new Pnt2d(value,_Center.Y); }
    }
    public double CenterY {
        get => _Center.Y;
        set { if(Math.Abs(_Center.Y-value)>1e-5) Center=new Pnt2d(_Center.X,value); }
    }

    // === 旋轉角度 (Rotation) ===
    private double _Rotation;
    [SerializeMember]
    [LocalizedCategory("Attr_Cat_ArcCenter")]
    [LocalizedDisplayName("Attr_RotationAngle")]
    public double Rotation {
        get => _Rotation;
        set {
            // Rotation is in degrees, converted with ToRad wherever it is used, and follows the
            // same tolerance rule as Center.
            if(!IsDeserializing&&!_IsRestoringGeometry ? Math.Abs(_Rotation-value)>1e-5 : _Rotation!=value) {
                SaveUndo(nameof(Rotation));
                _Rotation=value;
                Invalidate();
                RaisePropertyChanged(nameof(Rotation));
                RaiseDerivedPropertyChanged();
            }
        }
    }

    // === 長短軸等長 (EqualRadius) ===
    private bool _EqualRadius = true;
    [SerializeMember]
    [LocalizedCategory("Attr_Cat_Radius")]
    [LocalizedDisplayName("Attr_MakeRadiiEqual")]
    public bool EqualRadius {
        // Turning linking on records RadiusY for undo when the radii differ, then copies RadiusX
        // into RadiusY: RadiusX 10 and RadiusY 6 become 10 and 10. Turning it off leaves both
        // radii as they are.
        get => _EqualRadius;
        set {
            if(_EqualRadius!=value) {
                SaveUndo(nameof(EqualRadius));
                if(value&&!_IsRestoringGeometry&&Math.Abs(_RadiusX-_RadiusY)>1e-5)
                    SaveUndo(nameof(RadiusY));
                _EqualRadius=value;
                // The copy is skipped during deserialization and undo restore, where the stored
                // RadiusY must survive.
                if(_ShouldLinkRadii&&Math.Abs(_RadiusX-_RadiusY)>1e-5) {
                    _RadiusY=_RadiusX;
                    RaisePropertyChanged(nameof(RadiusY));
                }
                Invalidate();
                RaisePropertyChanged(nameof(EqualRadius));
                // KeepAspectRatio only mirrors EqualRadius, so it is renotified with it.
                RaisePropertyChanged(nameof(KeepAspectRatio));
                RaiseDerivedPropertyChanged();
            }
        }
    }

    // === 長軸半徑 (RadiusX) ===
    private double _RadiusX = 10;
    [SerializeMember]
    [LocalizedCategory("Attr_Cat_Radius")]
    [LocalizedDisplayName("Attr_XSemiAxis")]
    public double RadiusX {
        get => _RadiusX;
        set {
            // Non-finite or non-positive values are silently ignored. There is no clamping here,
            // unlike SetGeometryBatch and SetDimensions.
            if(!double.IsFinite(value)||value<=0) return;
            if(!IsDeserializing&&!_IsRestoringGeometry ? Math.Abs(_RadiusX-value)>1e-5 : _RadiusX!=value) {
                SaveUndo(nameof(RadiusX));
                // When the radii are linked, the other radius gets its own undo entry, only if it
                // differs, before both fields are written.
                if(_ShouldLinkRadii&&_RadiusY!=value)
                    SaveUndo(nameof(RadiusY));
                _RadiusX=value;
                if(_ShouldLinkRadii) {
                    _RadiusY=value;
                    RaisePropertyChanged(nameof(RadiusY));
                }
                Invalidate();
                RaisePropertyChanged(nameof(RadiusX));
                RaiseDerivedPropertyChanged();
            }
        }
    }

    // === 短軸半徑 (RadiusY) ===
    private double _RadiusY = 10;
    [SerializeMember]
    [LocalizedCategory("Attr_Cat_Radius")]
    [LocalizedDisplayName("Attr_YSemiAxis")]
    public double RadiusY {
        get => _RadiusY;
        set {
            // Mirror of RadiusX: when the radii are linked, setting RadiusY also rewrites RadiusX.
            if(!double.IsFinite(value)||value<=0) return;
            if(!IsDeserializing&&!_IsRestoringGeometry ? Math.Abs(_RadiusY-value)>1e-5 : _RadiusY!=value) {
                SaveUndo(nameof(RadiusY));
                if(_ShouldLinkRadii&&_RadiusX!=value)
                    SaveUndo(nameof(RadiusX));
                _RadiusY=value;
                if(_ShouldLinkRadii) {
                    _RadiusX=value;
                    RaisePropertyChanged(nameof(RadiusX));
                }
                Invalidate();
                RaisePropertyChanged(nameof(RadiusY));
                RaiseDerivedPropertyChanged();
            }
        }
    }

    // === 起點 (StartPoint / StartAngle) ===
    [LocalizedCategory("Attr_Cat_StartPoint")]
    [LocalizedDisplayName("Attr_Coordinates")]
    [ReadOnly(true)]
    public Pnt2d StartPoint {
        // Computed from StartAngle on the unsheared ellipse; the empty setter and the ReadOnly
        // attribute make it display-only.
        get => CalculatePoint(_StartAngle);
        set {
            // 唯讀屬性，不允許設定
        }
    }

    private double _StartAngle;
    [SerializeMember]
    [LocalizedCategory("Attr_Cat_StartPoint")]
    [LocalizedDisplayName("Attr_StartAngle")]
    public double StartAngle {
        get => _StartAngle;
        set {
            // Angles are in degrees and are not wrapped, so 390 and 30 are different values. Only
            // deserialization switches to an exact comparison; undo restore still uses the 1e-5
            // tolerance.
            if(!IsDeserializing ? Math.Abs(_StartAngle-value)>1e-5 : _StartAngle!=value) {
                SaveUndo(nameof(StartAngle));
                _StartAngle=value;
                Invalidate();
                RaisePropertyChanged(nameof(StartAngle));
                RaisePropertyChanged(nameof(StartPoint)); // 角度變動會牽動起始座標
            }
        }
    }

    // === 中點 (MidPoint) ===
    [LocalizedCategory("Attr_Cat_MidPoint")]
    [LocalizedDisplayName("Attr_Coordinates")]
    [ReadOnly(true)]
    public Pnt2d MidPoint {
        // Unwraps EndAngle in the direction of travel and takes the parameter midpoint.
        // Counter-clockwise 350 to 30 becomes 350 to 390, with mid 370 (10°). Clockwise 30 to 350
        // becomes 30 to −10, with mid 10. Equal angles mean a full turn, so the mid lies 180° from
        // the start.
        get {
            // 計算中點角度 (根據順時針或逆時針)

            double start = _StartAngle;
            double end = _EndAngle;

            if(_IsClockwise) {
                if(end == start) end -= 360;
                else if(end > start) end -= 360;
            } else {
                if(end == start) end += 360;
                else if(end < start) end += 360;
            }

            // This is the midpoint in ellipse parameter, not in arc length; on a non-circular
            // ellipse the two differ.
            double mid = (start + end) / 2.0;

            return CalculatePoint(mid);
        }
        set {
            // 唯讀
        }
    }

    // === 終點 (EndPoint / EndAngle) ===
    [LocalizedCategory("Attr_Cat_EndPoint")]
    [LocalizedDisplayName("Attr_Coordinates")]
    [ReadOnly(true)]
    public Pnt2d EndPoint {
        // Computed from EndAngle in the same way as StartPoint.
        get => CalculatePoint(_EndAngle);
        set {
            // 唯讀屬性，不允許設定
        }
    }

    /// <summary>
    /// The default arc is a quarter turn, from 0 to 90 degrees.
    /// </summary>
    private double _EndAngle = 90;
    [SerializeMember]
    [LocalizedCategory("Attr_Cat_EndPoint")]
    [LocalizedDisplayName("Attr_EndAngle")]
    public double EndAngle {
        get => _EndAngle;
        set {
            if(!IsDeserializing ? Math.Abs(_EndAngle-value)>1e-5 : _EndAngle!=value) {
                SaveUndo(nameof(EndAngle));
                _EndAngle=value;
                Invalidate();
                RaisePropertyChanged(nameof(EndAngle));
                RaisePropertyChanged(nameof(EndPoint)); // 角度變動會牽動結束座標
            }
        }
    }
    #region 組件屬性
    /// <summary>
    /// Derived from the radii (equal within 1e-5) rather than stored. Setting true equalizes by
    /// assigning RadiusY = RadiusX through the setter, so its undo, validation and linking apply.
    /// Setting false never separates the radii. The notification is raised in every case, and twice
    /// when the radii were changed.
    /// </summary>
    [SerializeMember]
    public bool IsUniformRadius {
        get => Math.Abs(RadiusX-RadiusY)<1e-5;
        set {
            if(value && Math.Abs(RadiusX-RadiusY)>1e-5) {
                SaveUndo(nameof(IsUniformRadius));
                RadiusY=RadiusX;
                Invalidate();
                RaisePropertyChanged(nameof(IsUniformRadius));
            }
            RaisePropertyChanged(nameof(IsUniformRadius));
        }
    }

    /// <summary>
    /// Shear angle in radians: it is passed to Math.Tan without ToRad, unlike Rotation and the arc
    /// angles. It is compared exactly, and the point properties ignore it.
    /// </summary>
    private double _SkewAngle;
    [SerializeMember]
    public double SkewAngle {
        get => _SkewAngle;
        set {
            if(_SkewAngle!=value) {
                SaveUndo(nameof(SkewAngle));
                _SkewAngle = value;
                Invalidate();
                RaisePropertyChanged(nameof(SkewAngle));
            }
        }
    }

    /// <summary>
    /// Vertical shear, also in radians; both geometry paths add tan(SkewAngleY)·x to y.
    /// </summary>
    private double _SkewAngleY;
    [SerializeMember]
    public double SkewAngleY {
        get => _SkewAngleY;
        set {
            if(_SkewAngleY!=value) {
                SaveUndo(nameof(SkewAngleY));
                _SkewAngleY = value;
                Invalidate();
                RaisePropertyChanged(nameof(SkewAngleY));
            }
        }
    }

    /// <summary>
    /// 取得繪圖尺寸（寬度與高度）
    /// </summary>
    public void GetDimensions(out double width,out double height) {
        // These are the full axis lengths, not the bounding box of the rotated or sheared arc:
        // RadiusX 10 and RadiusY 4 give 20 by 8.
        width = _RadiusX*2;
        height = _RadiusY*2;
    }

    /// <summary>
    /// 設定繪圖尺寸（寬度與高度）
    /// 如果 KeepAspectRatio (等長半徑) 為 True，此操作會等比例縮放
    /// </summary>
    /// <param name="newWidth">目標寬度</param>
    /// <param name="newHeight">目標高度</param>
    public void SetDimensions(double newWidth,double newHeight) {
        // Negative sizes are taken by magnitude and floored at 0.001. With EqualRadius on, both
        // radii scale by the smaller ratio: radii 10 and 10 asked for 30 by 50 give ratios 1.5 and
        // 2.5, so both become 15. Otherwise each radius is half the requested size. The center is
        // not moved, though its notifications are raised.
        newWidth = Math.Abs(newWidth);
        newHeight = Math.Abs(newHeight);

        if(newWidth<0.001) newWidth=0.001;
        if(newHeight<0.001) newHeight=0.001;

        // 取得目前尺寸
        GetDimensions(out double currW,out double currH);
        // Guards the divisions below against a zero current size.
        if(currW<1e-6) currW=0.001;
        if(currH<1e-6) currH=0.001;

        double ratioW = newWidth/currW;
        double ratioH = newHeight/currH;

        double rx, ry;
        // The uniform scale keeps any existing ratio between the radii, which can be unequal after
        // SetFromConjugateDiameters.
        if(_EqualRadius) {
            double ratio = Math.Min(ratioW, ratioH);
            rx=_RadiusX*ratio;
            ry=_RadiusY*ratio;
        } else {
            // 非等比: 直接設定 (半徑=尺寸/2)
            rx=Math.Max(0.001, newWidth * 0.5);
            ry=Math.Max(0.001, newHeight * 0.5);
        }

        bool rxChanged = _RadiusX!=rx;
        bool ryChanged = _RadiusY!=ry;

        if(!rxChanged&&!ryChanged) return;

        if(rxChanged) SaveUndo(nameof(RadiusX));
        if(ryChanged) SaveUndo(nameof(RadiusY));

        _RadiusX=rx;
        _RadiusY=ry;
        Invalidate();
        RaisePropertyChanged(nameof(RadiusX));
        RaisePropertyChanged(nameof(RadiusY));
        RaisePropertyChanged(nameof(Center));
        RaisePropertyChanged(nameof(CenterX));
        RaisePropertyChanged(nameof(CenterY));
        RaiseDerivedPropertyChanged();
    }

    /// <summary>
    /// 獲取邊界盒的最小點 (左下角)
    /// </summary>
    public void GetBoundingBoxMin(out double minX,out double minY) {
        // Builds the BRep on demand. The box covers whatever MakeInternal stored, including shear,
        // hatch outline and any 3D backing, and a void box reports (0,0).
        if(BRep==null)
            MakeInternal(MakeFlags.None);

        Bnd_Box box = new();
        if(BRep!=null)
            BRepBndLib.Add(BRep, box);

        if(box.IsVoid()) { // 如果是空的，回傳原點
            minX = 0;
            minY = 0;
            return;
        }

        double xMin = 0, yMin = 0, zMin = 0, xMax = 0, yMax = 0, zMax = 0;
        box.Get(ref xMin, ref yMin, ref zMin, ref xMax, ref yMax, ref zMax);
        minX=xMin;
        minY=yMin;
    }
    public bool KeepAspectRatio => _EqualRadius;
    /// <summary>
    /// 從起點、任意點、終點定義外接橢圓
    /// </summary>
    /// <param name="start">起點</param>
    /// <param name="rim">外接橢圓上一點</param>
    /// <param name="end">終點</param>
    public void SetFromPoints(Pnt2d start,Pnt2d rim,Pnt2d end) {
        // 1. 計算通過三點的圓
        gce_MakeCirc2d circleMaker = new(start, rim, end);

        // 2. 檢查計算是否成功
        if(!circleMaker.IsDone()) {
            // 如果失敗，可能是三點共線，保留原狀
            return;
        }

        // 3. 取得計算出的圓幾何數據
        gp_Circ2d circle = circleMaker.Value();

        // 4. 將圓的數據同步到外接橢圓屬性
        _Center = circle.Location();
        // 既然是由圓轉換而來，兩軸半徑相同
        _RadiusX = circle.Radius();
        // The circle fills both radii, but _EqualRadius is left as it is. The fields are written
        // directly, so no undo is recorded.
        _RadiusY = circle.Radius();
        // Rotation 0 makes the ElCLib parameters line up with StartAngle and EndAngle measured
        // from +X.
        _Rotation=0;
        // 5. 計算起始角度與終點角度 (Parameter)
        double t1 = ElCLib.Parameter(circle, start);
        // The parameters are unwrapped so that t1 ≤ t2 ≤ t3, which makes the arc run
        // counter-clockwise through the rim point. For example, start 350°, rim 10° and end 30°
        // become 350, 370 and 390. When the rim lies past the end, start and end swap, so the
        // counter-clockwise arc from the end to the start still passes through the rim point.
        double t2 = ElCLib.Parameter(circle, rim);  // 順帶算出中點參數以便定位方向
        double t3 = ElCLib.Parameter(circle, end);

        // 建立從起點出發的弧路徑（t 值遞增）
        while(t2 < t1) t2 += 2 * Math.PI;  // 中點參數應大於起點
        while(t3 < t1) t3 += 2 * Math.PI;
        // Example: start 0°, rim 270° and end 90° give t1 0, t2 270° and t3 90°. Since t3 < t2,
        // the arc becomes 90° to 360°, which passes 270°.
        if(t3 < t2) { double t = t1; t1 = t3; t3 = t + 2 * Math.PI; }

        // 轉換為角度並更新
        _StartAngle = t1.ToDeg();
        _EndAngle = t3.ToDeg();

        // 6. 觸發更新
        Invalidate();

        // 通知 UI 所有關鍵屬性已變更
        RaisePropertyChanged(nameof(Center));
        RaisePropertyChanged(nameof(RadiusX));
        RaisePropertyChanged(nameof(RadiusY));
        RaisePropertyChanged(nameof(Rotation));
        RaisePropertyChanged(nameof(StartAngle));
        RaisePropertyChanged(nameof(EndAngle));
        RaiseDerivedPropertyChanged();
    }
    /// <summary>
    /// Uses RaisePropertyChanged, so for a detached creation preview these become runtime
    /// notifications.
    /// </summary>
    private void RaiseDerivedPropertyChanged() { // 當幾何參數變更時，呼叫此方法通知 UI 更新座標顯示
        // 因為這些是 ReadOnly 屬性，Setter 是空的，但 Getter 會重新計算
        // 所以我們只需要發出變更通知即可
        RaisePropertyChanged(nameof(StartPoint));
        RaisePropertyChanged(nameof(EndPoint));
        RaisePropertyChanged(nameof(MidPoint));
    }

    /// <summary>
    /// 根據當前參數計算橢圓上的座標點
    /// </summary>
    /// <param name="angleDeg">角度 (度)</param>
    private Pnt2d CalculatePoint(double angleDeg) {
        // Returns the origin if the ellipse cannot be built. angleCorrection undoes the axis swap:
        // RadiusX 5, RadiusY 10, Rotation 0 and angle 90 give t = 0 on the OCCT ellipse, whose
        // major axis points along +Y. The point is then center + (0,10), the same as x = 5·cos 90°
        // and y = 10·sin 90°.
        if(!CreateOcctEllipse(out gp_Elips elips, out double angleCorrection)) {
            return Pnt2d.Origin;
        }

        double t = (angleDeg - angleCorrection).ToRad();

        Pnt p = ElCLib.Value(t, elips);
        return new Pnt2d(p.X, p.Y);
    }

    /// <summary>
    /// 構建底層 OCCT gp_Elips 橢圓物件的共用方法
    /// </summary>
    private bool CreateOcctEllipse(out gp_Elips elips, out double angleCorrection) {
        elips = new gp_Elips();
        angleCorrection = 0;
        // Zero, negative or non-finite radii are replaced by 0.001, so the ellipse can still be
        // built during a degenerate drag.
        double renderRadiusX = RenderingRadius(_RadiusX);
        double renderRadiusY = RenderingRadius(_RadiusY);
        try {
            Pnt center = new(_Center.X, _Center.Y, 0);
            Dir normal = Dir.DZ;

            // gp_Elips requires the major radius to be at least the minor one; equal radii take
            // this branch.
            if(renderRadiusX >= renderRadiusY) {
                double rotRad = _Rotation.ToRad();
                Dir xDir = new(Math.Cos(rotRad), Math.Sin(rotRad), 0);
                Ax2 axis = new(center, normal, xDir);
                elips = new gp_Elips(axis, renderRadiusX, renderRadiusY);
            } else {
                // 如果 Y 軸更長，我們交換座標軸以確保 OCCT 的 Major Radius 定義正確
                double rotRad = (_Rotation + 90).ToRad();
                Dir xDir = new(Math.Cos(rotRad), Math.Sin(rotRad), 0);
                Ax2 axis = new(center, normal, xDir);
                elips = new gp_Elips(axis, renderRadiusY, renderRadiusX);
                angleCorrection = 90;
            }
            return true;
        } catch(Exception) {
            return false;
        }
    }

    /// <summary>
    /// Builds the exact marking outline: a trimmed OCCT ellipse edge is turned into a wire, then
    /// sheared. Any failure, including the edge error thrown below, ends in null.
    /// </summary>
    internal TopoDS_Wire CreateExactOutlineForDirectMarking() {
        if(!CreateOcctEllipse(out gp_Elips elips, out double angleCorrection)) return null;
        try {
            Geom_Ellipse geomEllipse = new(elips);
            // Reversing the ellipse and negating the parameters keeps a clockwise trim starting at
            // StartAngle and ending at EndAngle while it runs the other way.
            if(_IsClockwise) {
                geomEllipse.Reverse();
            }
            double u1 = (_StartAngle - angleCorrection).ToRad();
            double u2 = (_EndAngle - angleCorrection).ToRad();
            if(_IsClockwise) {
                u1 = -u1; u2 = -u2;
            }

            // One full turn is added when the end parameter lies behind the start, and equal
            // parameters become a complete ellipse.
            if(u2 < u1) u2 += 2 * Math.PI;
            if(u2 == u1) u2 += 2 * Math.PI;

            Geom_Curve geomCurve = new Geom_TrimmedCurve(geomEllipse, u1, u2);
            BRepBuilderAPI_MakeEdge edgeMaker = new(geomCurve);
            if(!edgeMaker.IsDone()) throw new Exception($"Edge generation failed. Error: {edgeMaker.Error()}");

            BRepBuilderAPI_MakeWire wireMaker = new(edgeMaker.Edge());
            TopoDS_Wire wireToTransform = wireMaker.Wire();

            // The shear matrix maps (x, y) to (x + tan(SkewAngle)·y, tan(SkewAngleY)·x + y) about
            // the origin, not the center: with tan 0.5, the point (0,10) moves to (5,10). It
            // matches the shear in _GetPolylines. If the transform fails, the unsheared wire is
            // returned.
            if(Math.Abs(_SkewAngle) > 1e-5 || Math.Abs(_SkewAngleY) > 1e-5) {
                gp_GTrsf generalTrsf = new();
                generalTrsf.SetValue(1, 1, 1.0); generalTrsf.SetValue(1, 2, Math.Tan(_SkewAngle)); generalTrsf.SetValue(1, 3, 0.0); generalTrsf.SetValue(1, 4, 0.0);
                generalTrsf.SetValue(2, 1, Math.Tan(_SkewAngleY)); generalTrsf.SetValue(2, 2, 1.0); generalTrsf.SetValue(2, 3, 0.0); generalTrsf.SetValue(2, 4, 0.0);
                generalTrsf.SetValue(3, 1, 0.0); generalTrsf.SetValue(3, 2, 0.0); generalTrsf.SetValue(3, 3, 1.0); generalTrsf.SetValue(3, 4, 0.0);
                BRepBuilderAPI_GTransform gTransformBuilder = new(wireToTransform, generalTrsf, true);
                if(gTransformBuilder.IsDone()) {
                    wireToTransform = TopoDS.Wire(gTransformBuilder.Shape());
                }
            }
            return wireToTransform;
        } catch {
            return null;
        }
    }
    /// <summary>
    /// Rebuilds BRep from the outline. Any exception or missing wire leaves BRep null and returns
    /// false before the base class runs.
    /// </summary>
    protected override bool MakeInternal(MakeFlags flags) {
        try {
            TopoDS_Wire wire = CreateExactOutlineForDirectMarking();
            if(wire == null || wire.IsNull()) {
                BRep = null;
                return false;
            }
            // With an engraving config, BRep becomes the hatch builder's outline shape; its fill
            // result is discarded here.
            if(Engraving is not null) {
                var (outline, fill, _) = HatchBuilder.CreateHatchedShapeStructured(
                    wire, Engraving, usePocketLogic: true);
                BRep = outline;
            } else BRep = wire;
            if(GetType() == typeof(EllipticArc) && Engraving is not null && Engraving.Enable3D) {
                BackingModel backing = Engraving.Model3D;
                // The 3D backing is built only for backing models that are neither slope nor
                // cylinder models.
                if(backing is not null and not SlopeModel and not CylinderModel) {
                    Bnd_Box box = new();
                    BRepBndLib.Add(BRep, box);
                    if(!box.IsVoid()) {
                        double flatXMin = 0, flatYMin = 0, flatZMin = 0, flatXMax = 0, flatYMax = 0, flatZMax = 0;
                        box.Get(ref flatXMin,ref flatYMin,ref flatZMin,ref flatXMax,ref flatYMax,ref flatZMax);
                        // The backing box is the flat bounding box grown by 2 on every side: a 20
                        // by 10 outline gets a 24 by 14 box on the same center.
                        double rawW = flatXMax - flatXMin;
                        double rawH = flatYMax - flatYMin;
                        double margin = 2.0;
                        double boxW = rawW + margin * 2;
                        double boxH = rawH + margin * 2;
                        double centerX = (flatXMin + flatXMax) / 2.0;
                        double centerY = (flatYMin + flatYMax) / 2.0;
                        Pnt localBoxCenter = new(centerX, centerY, 0);
                        Trsf entityLoc = Body?.GetTransformation() ?? Trsf.Identity;
                        TopoDS_Shape visualBox = Engraving.Model3D.MakeShape(boxW, boxH, localBoxCenter, entityLoc);
                        if(visualBox is not null) {
                            TopoDS_Shape stableContent = BRep;
                            TopoDS_Shape projected = ProjectionHelper.ProjectForEngraving(
                                visualBox, BRep, Engraving, Body?.GetTransformation() ?? Trsf.Identity);
                            // The projected engraving replaces the flat content only when it has
                            // children; otherwise the flat BRep is kept.
                            if(projected is not null && projected.NbChildren() > 0) {
                                stableContent = projected;
                            }
                            BRep_Builder builder = new();
                            TopoDS_Compound compound = new();
                            builder.MakeCompound(compound);
                            // The backing box joins the compound only when it is meant to render,
                            // while the content is always added.
                            if(Engraving.Model3D.ShouldRender) {
                                builder.Add(compound,visualBox);
                            }
                            builder.Add(compound,stableContent);
                            BRep = compound;
                        }
                    }
                }
            }

            return base.MakeInternal(flags);
        } catch(Exception) {
            BRep = null;
            return false;
        }
    }

    /// <summary>
    /// An arc that needs more than 4000 segments yields an empty list rather than a truncated
    /// polyline.
    /// </summary>
    public IReadOnlyList<Pnt2d[]> GetDisplayPolylines() { // 生成輕量化折線：使用固定 1 絲弦高；點數上限 4000
        return _GetPolylines(requestedTolerance: 0.01, maxSegments: 4000);
    }
    /// <summary>
    /// Boolean polylines use the caller's tolerance with a cap of 2,000,000 segments.
    /// </summary>
    public IReadOnlyList<Pnt2d[]> GetBooleanPolylines(double localTolerance) {
        return _GetPolylines(localTolerance, maxSegments: 2_000_000);
    }

    public IReadOnlyList<Pnt2d[]> GetPathPolylines(double localTolerance) { // 高精度路徑折線：由主程式在每條彎曲邊上動態指定 path chord
        return _GetPolylines(localTolerance, maxSegments: 2_000_000);
    }

    /// <summary>
    /// Samples the arc in managed code with the same axis swap, direction handling and shear as the
    /// OCCT wire, and returns one polyline of segments+1 points. The segment count is based on the
    /// major radius.
    /// </summary>
    private IReadOnlyList<Pnt2d[]> _GetPolylines(double requestedTolerance, int maxSegments) {
        double renderRadiusX = RenderingRadius(_RadiusX);
        double renderRadiusY = RenderingRadius(_RadiusY);
        // 將橢圓幾何參數分為長、短軸
        double majorR, minorP, rotRad, angleCorrection;
        if(renderRadiusX>=renderRadiusY) {
            majorR = renderRadiusX;
            minorP = renderRadiusY;
            rotRad = _Rotation.ToRad();
            angleCorrection=0;
        } else {
            majorR = renderRadiusY;
            minorP = renderRadiusX;
            rotRad = (_Rotation + 90).ToRad();
            angleCorrection=90;
        }

        double cosR = Math.Cos(rotRad);
        double sinR = Math.Sin(rotRad);
        double cx = _Center.X;
        double cy = _Center.Y;

        // Clockwise trace: start 30 and end 350 give t1 −30° and t2 −350°, which becomes 10° after
        // a turn is added. The sweep is 40°, and after negation the sampled parameters run from
        // 30° down to −10°, passing 10°.
        double t1 = (_StartAngle - angleCorrection).ToRad();
        double t2 = (_EndAngle - angleCorrection).ToRad();
        if(_IsClockwise) {
            t1 = -t1;
            t2 = -t2;
        }

        // 將起點與終點角度調整為 t 值遞增
        if(t2 < t1) {
            t2 += 2.0 * Math.PI;
        }
        // 若角度相同(360度)，強制繞一圈
        if(t2 == t1) {
            t2 += 2.0 * Math.PI;
        }

        double sweepRad = t2-t1;
        double tanX = Math.Tan(_SkewAngle);
        double tanY = Math.Tan(_SkewAngleY);

        // The shear coefficients (1, tanX, tanY, 1) go to ManagedCurveTessellator with the
        // requested tolerance, and the returned chord tolerance drives the segment count.
        double chordTolerance = ManagedCurveTessellator.GetLocalTolerance(
            1, tanX, tanY, 1, requestedTolerance);
        int segments = _ArcSegments(majorR, sweepRad, chordTolerance, maxSegments);
        // Zero means the cap was exceeded or the count was not finite, so an empty list is
        // returned.
        if(segments == 0) {
            return Array.Empty<Pnt2d[]>();
        }

        List<Pnt2d> points = new(segments + 1);
        for(int i = 0; i <= segments; i++) {
            // The parameters step evenly. Clockwise arcs are negated back, so points use the
            // standard form x = major·cos t, y = minor·sin t before rotation.
            double currentT = t1 + (sweepRad * i / segments);
            if(_IsClockwise) {
                currentT = -currentT;
            }
            double ux = majorR * Math.Cos(currentT);
            double uy = minorP * Math.Sin(currentT);
            double x = cx + ux * cosR - uy * sinR;
            double y = cy + ux * sinR + uy * cosR;
            points.Add(new Pnt2d(x, y));
        }

        // Shear is applied after rotation and about the origin, the same mapping as the OCCT
        // transform and InspectorPoint.
        if(Math.Abs(_SkewAngle) > 1e-5 || Math.Abs(_SkewAngleY) > 1e-5) {
            for(int i = 0; i < points.Count; i++) {
                Pnt2d p = points[i];
                points[i] = new Pnt2d(p.X + tanX * p.Y, tanY * p.X + p.Y);
            }
        }
        var polyline = points.ToArray();
        return new[] { polyline };
    }
    public bool SupportsDirectHatch {
        get { return DirectHatchHelper.SupportsLinearFill(Engraving); }
    }
    public IReadOnlyList<Pnt2d[]> GetDisplayHatches() {
        return DirectHatchHelper.Hatches(this, Engraving);
    }
    /// <summary>
    /// 依弦高誤差計算圓弧分段數：每整圈至少 72 段，最少 12 段；超過上限時回傳 0。
    /// </summary>
    private static int _ArcSegments(double radius, double sweepRad, double chord, int maxSegments) {
        // Needs at least 72 segments per full turn, and enough that the sagitta r(1 − cos(θ/2))
        // stays within the chord tolerance. For radius 10, a full turn and chord 0.01, the
        // deviation needs 71, so the minimum of 72 wins; radius 100 needs 223. A 10° arc would
        // need 2 and is raised to 12.
        int minSegments = (int)Math.Ceiling(72.0 * sweepRad / (2.0 * Math.PI));
        // When the tolerance is at least the radius, the deviation bound is undefined, so the
        // per-turn minimum is used.
        double byDeviation = radius > chord ?
            Math.Ceiling(sweepRad / (2.0 * Math.Acos(1.0 - chord / radius))) :
            minSegments;
        double requested = Math.Max(minSegments, byDeviation);
        // Non-finite requests, from a NaN sweep or tolerance, and counts above the cap both return
        // 0.
        if(!double.IsFinite(requested) || requested > maxSegments) return 0;
        int segments = (int)requested;
        if(segments < 12) segments = 12;
        return segments;
    }
    #endregion

    #endregion

    #region 實作圖層操作
    /// <summary>
    /// Each arc starts with its own engraving config. MakeInternal reads it for hatching and 3D
    /// backing, and the inspector edit checks it by Guid.
    /// </summary>
    [SerializeMember]
    public EngravingConfig Engraving { get; set; } = new();

    public EllipticArc() { } // Deserialization constructor

    /// <summary>
    /// Value-equality record of the fields the inspector edits; == on it drives IsNoOp and the
    /// stale-source check. Rotation, shear and direction are not part of it and are captured
    /// separately by InspectorEdit.
    /// </summary>
    private readonly record struct InspectorValues(
        double CenterX,double CenterY,double RadiusX,double RadiusY,
        double Start,double End,bool Equal);

    private InspectorValues InspectorParameters => new(_Center.X,_Center.Y,
        _RadiusX,_RadiusY,_StartAngle,_EndAngle,_EqualRadius);

    /// <summary>
    /// Writes the fields raw, with no undo, no Invalidate and no notifications; InspectorEdit pairs
    /// it with Publish for notifications.
    /// </summary>
    private void InstallInspectorParameters(InspectorValues value) {
        _Center=new Pnt2d(value.CenterX,value.CenterY);
        _RadiusX=value.RadiusX;
        _RadiusY=value.RadiusY;
        _StartAngle=value.Start;
        _EndAngle=value.End;
        _EqualRadius=value.Equal;
    }

    /// <summary>
    /// Resolves a radius from an explicit radius, a diameter, or both. Radius 5 with diameter 10
    /// gives 5; diameter 8 alone gives 4; radius 5 with diameter 10.2 throws; neither gives null.
    /// Non-positive or non-finite inputs throw.
    /// </summary>
    internal static double? ResolveInspectorRadius(double? mm,double? diameter) {
        if(mm.HasValue&&(!double.IsFinite(mm.Value)||mm.Value<=0))
            throw new ArgumentException("An arc radius must be positive and finite.");
        if(!diameter.HasValue) return mm;
        if(!double.IsFinite(diameter.Value)||diameter.Value<=0)
            throw new ArgumentException("An arc diameter must be positive and finite.");
        double half=Math.Max(0.001,diameter.Value*.5);
        if(mm.HasValue&&!IsSameInspectorRadius(mm.Value,half))
            throw new ArgumentException("The arc radius and diameter disagree.");
        return mm ?? half;
    }
    /// <summary>
    /// The tolerance is an absolute 1e-9 for magnitudes up to 1 and relative above that, so 1000
    /// and 1000.0000005 count as the same.
    /// </summary>
    internal static bool IsSameInspectorRadius(double left,double right) =>
        Math.Abs(left-right)<=1e-9*Math.Max(1,Math.Max(Math.Abs(left),Math.Abs(right)));
    /// <summary>
    /// Applies the display shear to a local point. The negated comparisons also send NaN skews down
    /// the shear branch. With tan(SkewAngle) 0.5 and no vertical shear, (2,4) maps to (4,4).
    /// </summary>
    internal Pnt2d InspectorPoint(Pnt2d point) {
        if(!(Math.Abs(_SkewAngle)<=1e-5)||!(Math.Abs(_SkewAngleY)<=1e-5))
            return new Pnt2d(point.X+Math.Tan(_SkewAngle)*point.Y,
                point.Y+Math.Tan(_SkewAngleY)*point.X);
        return point;
    }

    // A constrained inspector geometry must be prepared completely before its
    // source guarded history. This validation is the guarded unit. No temporary
    // model and no undo capture exists before all exact part queries are present.
    internal PreparedCurveGeometry PrepareInspectorGeometry(
        Topology.Model owner,double? width,double? height,ArcInspectorDraft draft) {
        // Builds a checked inspector edit plus the display bounds before and after it, without
        // changing the arc. width and height are diameters for RadiusX and RadiusY, and the local
        // Radius helper repeats ResolveInspectorRadius.
        InspectorValues before=InspectorParameters;
        double? Radius(double? mm,double? diameter) {
            if(mm.HasValue&&(!double.IsFinite(mm.Value)||mm.Value<=0))
                throw new ArgumentException("An arc radius must be positive and finite.");
            if(!diameter.HasValue) return mm;
            if(!double.IsFinite(diameter.Value)||diameter.Value<=0)
                throw new ArgumentException("An arc diameter must be positive and finite.");
            double half=Math.Max(.001,diameter.Value*.5);
            if(mm.HasValue&&!SameRadius(mm.Value,half))
                throw new ArgumentException("The arc radius and diameter disagree.");
            return mm ?? half;
        }
        bool SameRadius(double left,double right) =>
            Math.Abs(left-right)<=1e-9*Math.Max(1,Math.Max(Math.Abs(left),Math.Abs(right)));
        double? rx=Radius(draft.RadiusX,width);
        double? ry=Radius(draft.RadiusY,height);
        // The radii are linked when the edit ends with EqualRadius on and either turns it on
        // explicitly or supplies a radius. A linked arc given RadiusX 7 gets 7 and 7. Equal true
        // with no radius copies the current RadiusX into both. An explicit Equal false never
        // links.
        bool equal=draft.Equal ?? before.Equal;
        if(equal&&(draft.Equal.GetValueOrDefault()||rx.HasValue||ry.HasValue)) {
            if(rx.HasValue&&ry.HasValue&&!SameRadius(rx.Value,ry.Value))
                throw new ArgumentException("Linked arc radii disagree.");
            rx??=ry??before.RadiusX;
            ry=rx;
        }
        // && binds tighter than ||, so either a non-finite start or a non-finite end throws.
        if(draft.Start is double start&&!double.IsFinite(start)||
            draft.End is double end&&!double.IsFinite(end))
            throw new ArgumentException("The arc angle must be finite.");
        // Unspecified fields keep their current values; the center changes only later, through
        // TryShiftInspectorCenter.
        InspectorValues after=before with {
            RadiusX=rx??before.RadiusX,
            RadiusY=ry??before.RadiusY,
            Start=draft.Start??before.Start,End=draft.End??before.End,Equal=equal};
        // The edit's constructor validates at once, so a source not owned by owner throws before
        // any bounds are computed.
        InspectorEdit edit=new(owner,this,after);
        DisplayBounds2D currentBounds=((IDisplay2DProvider)this).GetDisplayBounds();
        // A no-op edit reuses the current bounds; otherwise the bounds come from a detached
        // preview arc.
        DisplayBounds2D movedBounds=edit.IsNoOp
            ? currentBounds
            : ((IDisplay2DProvider)edit.Preview).GetDisplayBounds();
        return new PreparedCurveGeometry(edit,currentBounds,movedBounds);
    }

    /// <summary>
    /// Converts a display-space move (dx, dy) of the prepared edit into a new local center. The
    /// map's local Jacobian is measured with unit steps from the current center and then inverted.
    /// A near-singular map, with |det| at most 1e-12 times the product of the column lengths, or a
    /// non-finite result returns false. A map that scales by 2 gives det 4, so a display move of dx
    /// moves the center by dx/2.
    /// </summary>
    internal bool TryShiftInspectorCenter(PreparedCurveGeometry geometry,
        Func<Pnt2d,Pnt2d> map,double dx,double dy,out PreparedCurveGeometry shifted) {
        shifted=geometry;
        // A zero move succeeds and leaves the geometry unchanged.
        if(dx==0&&dy==0) return true;
        Pnt2d mappedCenter=map(_Center);
        Pnt2d xUnit=map(new Pnt2d(_Center.X+1,_Center.Y));
        Pnt2d yUnit=map(new Pnt2d(_Center.X,_Center.Y+1));
        double xx=xUnit.X-mappedCenter.X, xy=yUnit.X-mappedCenter.X;
        double yx=xUnit.Y-mappedCenter.Y, yy=yUnit.Y-mappedCenter.Y;
        double det=xx*yy-xy*yx;
        double lengths=Math.Sqrt((xx*xx+yx*yx)*(xy*xy+yy*yy));
        if(!double.IsFinite(det)||Math.Abs(det)<=1e-12*lengths) return false;
        double cx=_Center.X+(yy*dx-xy*dy)/det;
        double cy=_Center.Y+(xx*dy-yx*dx)/det;
        if(!double.IsFinite(cx)||!double.IsFinite(cy)) return false;
        // AfterBounds is shifted by how far the sheared center moves, not directly by dx and dy.
        Pnt2d currentMapped=InspectorPoint(_Center);
        Pnt2d movedMapped=InspectorPoint(new Pnt2d(cx,cy));
        double mappedDx=movedMapped.X-currentMapped.X;
        double mappedDy=movedMapped.Y-currentMapped.Y;
        DisplayBounds2D bounds=geometry.AfterBounds;
        var edit=(InspectorEdit)geometry.Part;
        shifted=geometry with {
            Part=edit.WithCenter(cx,cy),
            AfterBounds=new DisplayBounds2D(bounds.XMin+mappedDx,bounds.YMin+mappedDy,
                bounds.XMax+mappedDx,bounds.YMax+mappedDy)};
        return true;
    }


    #region Object-edit parts

    /// <summary>
    /// Prepared edit of the inspector fields of one arc. It snapshots the arc, its body, its
    /// engraving config, the current inspector values and the geometry the inspector cannot change,
    /// so ValidateBeforeInstall can refuse to apply if any of them moved.
    /// </summary>
    private sealed class InspectorEdit:PreparedObjectEditPart {
        private readonly EllipticArc _Arc;
        private readonly Topology.Body _Body;
        private readonly EngravingConfig _Config;
        private readonly InspectorValues _Before;
        private readonly InspectorValues _After;
        private readonly Pnt2d _Center;
        private readonly double _Rotation;
        private readonly double _SkewX;
        private readonly double _SkewY;
        private readonly bool _Clockwise;

        internal InspectorEdit(Topology.Model owner,EllipticArc arc,InspectorValues after) {
            Owner=owner; _Arc=arc; _Body=arc.Body; _Config=arc.Engraving;
            _Before=arc.InspectorParameters; _After=after;
            _Center=arc.Center; _Rotation=arc.Rotation;
            _SkewX=arc.SkewAngle; _SkewY=arc.SkewAngleY; _Clockwise=arc.IsClockwise;
            ValidateBeforeInstall();
        }

        /// <summary>
        /// Each read builds a new detached arc from the snapshot's rotation, shear and direction,
        /// then installs the after values, whose center replaces _Center.
        /// </summary>
        internal EllipticArc Preview {
            get {
                EllipticArc preview=new() {
                    _Center=_Center,_Rotation=_Rotation,_SkewAngle=_SkewX,
                    _SkewAngleY=_SkewY,_IsClockwise=_Clockwise};
                preview.InstallInspectorParameters(_After);
                return preview;
            }
        }
        /// <summary>
        /// Returns a new edit with only the center replaced; it validates again against the arc's
        /// current state.
        /// </summary>
        internal InspectorEdit WithCenter(double x,double y) {
            InspectorValues value=_After with {CenterX=x,CenterY=y};
            return new InspectorEdit(Owner,_Arc,value);
        }
        internal override Topology.Model Owner { get; }
        /// <summary>
        /// There is one key per arc Guid, so two parameter edits on the same arc share a target.
        /// </summary>
        internal override string TargetKey => $"arc-parameters:{_Arc.Guid}";
        internal override bool IsNoOp => _After==_Before;
        internal override IEnumerable<Shape> AffectedShapes { get { yield return _Arc; } }
        internal override IEnumerable<Shape> ChangedGeometryShapes {
            get { if(!IsNoOp) yield return _Arc; }
        }

        /// <summary>
        /// Throws InvalidOperationException unless the body, arc and config are still the same
        /// instances in owner and every captured value still matches exactly.
        /// </summary>
        internal override void ValidateBeforeInstall() {
            if(Owner==null||_Body==null||_Body.Model!=Owner||
                !Owner.Contains(_Body)||Owner.FindInstance(_Body.Guid)!=_Body||
                _Arc.Body!=_Body||Owner.FindInstance(_Arc.Guid)!=_Arc||
                _Config==null||_Arc.Engraving!=_Config||Owner.FindInstance(_Config.Guid)!=_Config||
                _Arc.InspectorParameters!=_Before||
                _Arc.Center.X!=_Center.X||_Arc.Center.Y!=_Center.Y||
                _Arc.Rotation!=_Rotation||_Arc.SkewAngle!=_SkewX||
                _Arc.SkewAngleY!=_SkewY||_Arc.IsClockwise!=_Clockwise)
                throw new InvalidOperationException("The arc geometry or source changed before application.");
        }
        /// <summary>
        /// Compares only the arc instance and the after values; the before values are not compared.
        /// </summary>
        internal override bool HasSameResult(PreparedObjectEditPart other) =>
            other is InspectorEdit edit && ReferenceEquals(edit._Arc,_Arc) && _After==edit._After;

        /// <summary>
        /// Bounds of the preview's display polylines under map. It fails for another source or for
        /// any non-finite mapped point, and otherwise returns the validity of the accumulated
        /// bounds.
        /// </summary>
        internal override bool TryGetPreparedArrayBounds(Shape source,Affine2D map,out DisplayBounds2D bounds) {
            bounds=DisplayBounds2D.Empty;
            if(!ReferenceEquals(source,_Arc)) return false;
            foreach(Pnt2d[] polyline in Preview.GetDisplayPolylines())
                foreach(Pnt2d point in polyline) {
                    var mapped=map.TransformPoint(point.X,point.Y);
                    if(!double.IsFinite(mapped.X)||!double.IsFinite(mapped.Y)) return false;
                    bounds=bounds.Union(new DisplayBounds2D(mapped.X,mapped.Y,mapped.X,mapped.Y));
                }
            return bounds.IsValid;
        }
        /// <summary>
        /// History keeps the source identity and the config Guid, rather than object references,
        /// together with both value sets.
        /// </summary>
        internal override ObjectEditState CaptureUndoState() =>
            new InspectorHistory(ObjectEditSourceIdentity.Capture(_Arc),_Config.Guid,_Before,_After);
        /// <summary>
        /// Clones that do not resolve to an EllipticArc are skipped.
        /// </summary>
        internal override void ProjectToClone(Func<Guid,Topology.Entity> resolve) {
            if(resolve(_Arc.Guid) is EllipticArc clone)
                clone.InstallInspectorParameters(_After);
        }
        /// <summary>
        /// Install and rollback only write fields; notifications are left to Publish.
        /// </summary>
        internal override void InstallRaw() => _Arc.InstallInspectorParameters(_After);
        internal override void RollbackRaw() => _Arc.InstallInspectorParameters(_Before);

        /// <summary>
        /// Queues invalidation first, then geometry notifications for the authored fields that
        /// actually changed and runtime notifications for derived ones. The derived point and
        /// uniform-radius notifications are always queued.
        /// </summary>
        internal override void Publish() {
            void Authored(string name)=>ObjectEditTransaction.Notify(()=>_Arc.RaiseGeometryPropertyChanged(name));
            void Derived(string name)=>ObjectEditTransaction.Notify(()=>_Arc.RaiseRuntimePropertyChanged(name));
            ObjectEditTransaction.Notify(_Arc.InvalidateObjectEditGeometryRuntime);
            if(_Before.CenterX!=_After.CenterX||_Before.CenterY!=_After.CenterY) {
                Authored(nameof(Center)); Derived(nameof(CenterX)); Derived(nameof(CenterY));
            }
            if(_Before.RadiusX!=_After.RadiusX) Authored(nameof(RadiusX));
            if(_Before.RadiusY!=_After.RadiusY) Authored(nameof(RadiusY));
            if(_Before.Start!=_After.Start) Authored(nameof(StartAngle));
            if(_Before.End!=_After.End) Authored(nameof(EndAngle));
            if(_Before.Equal!=_After.Equal) { Authored(nameof(EqualRadius)); Derived(nameof(KeepAspectRatio)); }
            Derived(nameof(IsUniformRadius)); Derived(nameof(StartPoint));
            Derived(nameof(EndPoint)); Derived(nameof(MidPoint));
        }
    }

    /// <summary>
    /// Replays one inspector edit in reverse. Prepare restores the previous value only for fields
    /// the edit changed and keeps current values elsewhere. If the edit took RadiusX from 10 to 12
    /// and StartAngle was later set to 45, the replay yields RadiusX 10 with StartAngle 45.
    /// </summary>
    private sealed class InspectorHistory:ObjectEditState {
        private readonly ObjectEditSourceIdentity _Identity;
        private readonly Guid _ConfigId;
        private readonly InspectorValues _Previous,_Installed;
        public InspectorHistory(ObjectEditSourceIdentity identity,Guid configId,
            InspectorValues previous,InspectorValues installed) {
            _Identity=identity; _ConfigId=configId; _Previous=previous; _Installed=installed;
        }
        internal override PreparedObjectEditPart Prepare(Topology.Model owner) {
            // Resolves the config by Guid, then the arc through the saved identity; if either is
            // missing, it throws.
            if(owner.FindInstance(_ConfigId) is not EngravingConfig config ||
                _Identity.Resolve(owner,config) is not EllipticArc arc)
                throw new InvalidOperationException("The arc history target is missing.");
            InspectorValues current=arc.InspectorParameters;
            InspectorValues after=new(
                _Previous.CenterX!=_Installed.CenterX?_Previous.CenterX:current.CenterX,
                _Previous.CenterY!=_Installed.CenterY?_Previous.CenterY:current.CenterY,
                _Previous.RadiusX!=_Installed.RadiusX?_Previous.RadiusX:current.RadiusX,
                _Previous.RadiusY!=_Installed.RadiusY?_Previous.RadiusY:current.RadiusY,
                _Previous.Start!=_Installed.Start?_Previous.Start:current.Start,
                _Previous.End!=_Installed.End?_Previous.End:current.End,
                _Previous.Equal!=_Installed.Equal?_Previous.Equal:current.Equal);
            // The new edit validates against the current arc, so its before values are the live
            // ones.
            return new InspectorEdit(owner,arc,after);
        }
    }
    #endregion
    #endregion
}
#endregion
