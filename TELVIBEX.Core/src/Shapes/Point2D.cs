/*
 * A sketch point at (X,Y) in the drawing plane. It is built as a single vertex. When 3D engraving
 * is enabled with a suitable model, that vertex is combined into a compound with the model solid
 * and the projected point. For display it gives one point, with no polylines or hatches. While it
 * is a detached creation preview, its edits skip undo and raise only runtime change notifications.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Core.Shapes;
[SerializeType]
public sealed class Point2D : Shape2D, IEngravable, IDisplay2DProvider, IDisplayPoint2DProvider, ICreationPreview {
    public bool IsCreationPreview { get; private set; }
    internal static Point2D CreatePreview() => new() { IsCreationPreview = true };
    void ICreationPreview.EndPreview() => IsCreationPreview = false;
    internal Body CompletePreview(Model owner) => CreationPreview.Complete(this, owner);
    /// <summary>
    /// Edits to a detached preview are not recorded for undo.
    /// </summary>
    protected override void SaveUndo([CallerMemberName] string propertyName = "", object? value = null) {
        if (!CreationPreview.IsDetached(this)) base.SaveUndo(propertyName, value);
    }
    protected override void RaisePropertyChanged([CallerMemberName] string propertyName = "") {
        if (CreationPreview.IsDetached(this)) RaiseRuntimePropertyChanged(propertyName);
        else base.RaisePropertyChanged(propertyName);
    }

    private double _X;

    [SerializeMember] 
    [Browsable(true)]
    [LocalizedDisplayName("Attr_LabelX")]
    [LocalizedDescription("Attr_Desc_PointX")]
    public double X {
        get => _X;
        // An equal value does nothing. Otherwise the undo snapshot is saved before the field
        // changes, and the geometry is invalidated before listeners are notified.
        set { if (_X != value) { SaveUndo(); _X = value; Invalidate(); RaisePropertyChanged(); } }
    }

    private double _Y;

    [SerializeMember] 
    [Browsable(true)]
    [LocalizedDisplayName("Attr_LabelY")]
    [LocalizedDescription("Attr_Desc_PointY")]
    public double Y {
        get => _Y;
        set { if (_Y != value) { SaveUndo(); _Y = value; Invalidate(); RaisePropertyChanged(); } }
    }

    public override ShapeType ShapeType => ShapeType.Sketch;

    /// <summary>
    /// Sets the fields directly, so creation records no undo and raises no notifications.
    /// </summary>
    public static Point2D Create(double x = 0, double y = 0) => new() {
        _X = x, _Y = y
    };

    #region
    [SerializeMember] public EngravingConfig Engraving { get; set; } = new();
    public Point2D() {
        if (Engraving == null!) Engraving = new();
    }
    #endregion
    protected override bool MakeInternal(MakeFlags flags) {
        try {
            var vertex = new BRepBuilderAPI_MakeVertex(new Pnt(_X, _Y, 0)).Vertex();
            BRep = vertex;
            // Engraving geometry is built only for this exact type, not for derived types.
            if (GetType() == typeof(Point2D) && Engraving.Enable3D) {
                var model = Engraving.Model3D;
                // Slope and cylinder models are excluded from this path.
                if (model is not null and not (SlopeModel or CylinderModel)) {
                    var box = new Bnd_Box();
                    BRepBndLib.Add(BRep, box);
                    if (!box.IsVoid()) {
                        double minX = 0, minY = 0, minZ = 0, maxX = 0, maxY = 0, maxZ = 0;
                        box.Get(ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ);
                        // For a single point, width and height are near zero, so the model is
                        // roughly 4 by 4, centered on (X,Y), given the margin of 2 on each side.
                        var width = maxX - minX;
                        var height = maxY - minY;
                        const double offset = 2.0;
                        var modelWidth = width + offset * 2;
                        var modelHeight = height + offset * 2;
                        var modelCenterX = (minX + maxX) / 2;
                        var modelCenterY = (minY + maxY) / 2;
                        var modelPoint = new Pnt(modelCenterX, modelCenterY, 0);
                        // Without an owning body the identity transform is used.
                        var bodyTransform = Body?.GetTransformation() ?? Trsf.Identity;
                        var solid = Engraving.Model3D.MakeShape(modelWidth, modelHeight,
                            modelPoint, bodyTransform);
                        if (solid is not null) {
                            TopoDS_Shape engravingShape = BRep;
                            var projected = ProjectionHelper.ProjectForEngraving(solid, BRep,
                                Engraving, Body?.GetTransformation() ?? Trsf.Identity);
                            // The projection replaces the bare vertex only when it yields at least
                            // one child shape.
                            if (projected is not null && projected.NbChildren() > 0)
                                engravingShape = projected;
                            var builder = new BRep_Builder();
                            var compound = new TopoDS_Compound();
                            builder.MakeCompound(compound);
                            // The model solid joins the compound only when the model is meant to
                            // be rendered; the engraving shape is always added.
                            if (Engraving.Model3D.ShouldRender)
                                builder.Add(compound, solid);
                            builder.Add(compound, engravingShape);
                            BRep = compound;
                        }
                    }
                }
            }
            return base.MakeInternal(flags);
        } catch (Exception) {
            BRep = null;
            return false;
        }
    }
    public IReadOnlyList<Pnt2d[]> GetDisplayPolylines() => Array.Empty<Pnt2d[]>();

    public IReadOnlyList<Pnt2d[]> GetDisplayHatches() => Array.Empty<Pnt2d[]>();

    public IReadOnlyList<Pnt2d> GetDisplayPoints() => new[] { new Pnt2d(_X, _Y) };

    /// <summary>
    /// The bounds collapse to a box of zero size at the point.
    /// </summary>
    public DisplayBounds2D GetDisplayBounds() => new DisplayBounds2D(_X, _Y, _X, _Y);
}
