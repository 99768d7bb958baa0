using System;
using System.Collections.Generic;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes
{
    /// <summary>
    /// A planar shape: its geometry lies in the XY plane of the body's coordinate system. Adds
    /// the dash pattern the laser path follows, the binding to a face plane of another shape, and
    /// the projection of the drawing onto a cylinder backing model.
    /// </summary>
    [SerializeType]
    public abstract class Shape2D : Shape
    {
        private bool _DashedMode;
        private double _DashL1 = 1.0;
        private double _DashL2 = 1.0;
        private Shape2D _BoundTo;
        private Pln? _BoundToPlane;
        private Ax3? _BoundPosition;
        private bool _SuppressOwnCylinderProjection;
        private CylinderProjection _CylinderProjection;
        private TopoDS_Shape _CylinderPlanarDrawing;
        private long _CylinderSignature;

        public override ShapeType ShapeType => ShapeType.Sketch;

        /// <summary>
        /// Whether the outline is marked as dashes: DashL1 marked, DashL2 skipped, in turn.
        /// </summary>
        [SerializeMember]
        public bool DashedMode
        {
            get => _DashedMode;
            set
            {
                if (_DashedMode != value)
                {
                    SaveUndo();
                    _DashedMode = value;
                    Invalidate();
                    RaisePropertyChanged();
                }
            }
        }

        [SerializeMember]
        public double DashL1
        {
            get => _DashL1;
            set
            {
                if (_DashL1 != value)
                {
                    SaveUndo();
                    _DashL1 = value;
                    Invalidate();
                    RaisePropertyChanged();
                }
            }
        }

        [SerializeMember]
        public double DashL2
        {
            get => _DashL2;
            set
            {
                if (_DashL2 != value)
                {
                    SaveUndo();
                    _DashL2 = value;
                    Invalidate();
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// The shape whose plane this one is drawn on, when it was drawn on a face.
        /// </summary>
        public Shape2D BoundTo
        {
            get => _BoundTo;
            set
            {
                if (!ReferenceEquals(_BoundTo, value))
                {
                    _BoundTo = value;
                    RaisePropertyChanged();
                }
            }
        }

        [SerializeMember]
        public Pln? BoundToPlane
        {
            get => _BoundToPlane;
            set
            {
                _BoundToPlane = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Binds the shape to a plane (of another shape): the shape's coordinate system becomes
        /// the given position.
        /// </summary>
        public void BindToPlane(Ax3 position, Shape2D boundTo, Pln? plane)
        {
            SaveUndo(nameof(BoundToPlane));
            _BoundPosition = position;
            _BoundTo = boundTo;
            _BoundToPlane = plane;
            Invalidate();
            RaisePropertyChanged(nameof(BoundTo));
            RaisePropertyChanged(nameof(BoundToPlane));
        }

        /// <summary>
        /// The coordinate system the shape is drawn in: the bound plane's position, or the body's.
        /// </summary>
        public Ax3 GetCoordinateSystem()
        {
            if (_BoundPosition is Ax3 bound)
                return bound;
            return Body?.GetCoordinateSystem() ?? new Ax3();
        }

        #region Cylinder projection

        /// <summary>
        /// The projection of the drawing onto the shape's own cylinder backing model, built once
        /// per geometry. False when the shape is not engraved on a cylinder, its projection is
        /// suppressed for a preview, or the drawing does not fit the cylinder.
        /// </summary>
        internal bool TryGetCylinderProjection(out CylinderProjection projection, out TopoDS_Shape drawing)
        {
            projection = null;
            drawing = null;
            if (_SuppressOwnCylinderProjection
                || this is not IEngravable { Engraving: { Enable3D: true, Model3D: CylinderModel model } })
                return false;
            drawing = GetBRep();
            if (drawing == null)
                return false;
            if (_CylinderProjection == null || _CylinderSignature != DisplaySignature || !_CylinderProjection.Matches(model))
            {
                try
                {
                    _CylinderProjection = CylinderProjection.Build(model, drawing);
                }
                catch (CylinderProjectionValidationException)
                {
                    _CylinderProjection = null;
                    return false;
                }
                _CylinderPlanarDrawing = drawing;
                _CylinderSignature = DisplaySignature;
            }
            projection = _CylinderProjection;
            return true;
        }

        /// <summary>
        /// The planar drawing the current cylinder projection was built from, while it is current.
        /// </summary>
        internal bool TryGetCachedCylinderPlanarDrawing(out TopoDS_Shape drawing)
        {
            drawing = !_SuppressOwnCylinderProjection && _CylinderProjection != null && _CylinderSignature == DisplaySignature
                ? _CylinderPlanarDrawing
                : null;
            return drawing != null;
        }

        /// <summary>
        /// Masks the shape's own cylinder projection, for a preview copy whose projection is
        /// supplied by its owner.
        /// </summary>
        internal void SuppressOwnCylinderProjectionForPreview()
        {
            _SuppressOwnCylinderProjection = true;
            _CylinderProjection = null;
            _CylinderPlanarDrawing = null;
        }

        #endregion

        public override void Invalidate()
        {
            _CylinderProjection = null;
            _CylinderPlanarDrawing = null;
            base.Invalidate();
        }
    }
}
