using System;

namespace TELVIBEX.Occt
{
    public unsafe partial class PrsMgr_PresentableObject
    {
        /// <summary>
        /// The object's own drawer (made on first use).
        /// </summary>
        public Prs3d_Drawer Attributes()
        {
            var drawer = new Prs3d_Drawer(Module1.Presentable_Drawer(_NativeInstance));
            GC.KeepAlive(this);
            return drawer;
        }

        /// <summary>
        /// Replaces the object's drawer.
        /// </summary>
        public void SetAttributes(Prs3d_Drawer theDrawer)
        {
            Module1.Presentable_SetDrawer(_NativeInstance, theDrawer.NativeInstance);
            GC.KeepAlive(theDrawer);
            GC.KeepAlive(this);
        }
    }

    public unsafe partial class Prs3d_Drawer
    {
        /// <summary>
        /// A drawer with no aspects of its own and no link.
        /// </summary>
        public Prs3d_Drawer() : this(Module1.Prs3d_Drawer_New())
        {
        }

        /// <summary>
        /// Links the drawer to theDrawer, which answers the aspects this one does not set.
        /// </summary>
        public void Link(Prs3d_Drawer theDrawer) => SetSlot(10, theDrawer);

        public void SetWireAspect(Prs3d_LineAspect theAspect) => SetSlot(32, theAspect);

        public void SetPointAspect(Prs3d_PointAspect theAspect) => SetSlot(34, theAspect);

        public void SetLineAspect(Prs3d_LineAspect theAspect) => SetSlot(35, theAspect);

        public void SetSeenLineAspect(Prs3d_LineAspect theAspect) => SetSlot(39, theAspect);

        public void SetFreeBoundaryAspect(Prs3d_LineAspect theAspect) => SetSlot(48, theAspect);

        public void SetUnFreeBoundaryAspect(Prs3d_LineAspect theAspect) => SetSlot(50, theAspect);

        /// <summary>
        /// The wire aspect: the drawer's own, else its link's, else a new default one (yellow,
        /// solid, width 1) kept as the drawer's own.
        /// </summary>
        public Prs3d_LineAspect WireAspect()
        {
            var aspect = (global::Prs3d_LineAspect*)Slot(32);
            if (aspect == null)
            {
                var link = (global::Prs3d_Drawer*)Slot(10);
                if (link != null) return new Prs3d_Drawer(link).WireAspect();
                var created = new Prs3d_LineAspect(new Quantity_Color(1, 1, 0, Quantity_TypeOfColor.Quantity_TOC_RGB), Aspect_TypeOfLine.Aspect_TOL_SOLID, 1.0);
                SetSlot(32, created);
                return created;
            }
            GC.KeepAlive(this);
            return new Prs3d_LineAspect(aspect);
        }

        // The aspects and the link are 32-bit pointer slots at the int indices HasOwn* read.
        private void* Slot(int index)
        {
            void* value = (void*)(nint)(*((int*)_NativeInstance + index));
            GC.KeepAlive(this);
            return value;
        }

        private void SetSlot(int index, Standard_Transient value)
        {
            *((int*)_NativeInstance + index) = value == null ? 0 : (int)(nint)value.NativeInstance;
            GC.KeepAlive(value);
            GC.KeepAlive(this);
        }
    }

    public unsafe partial class AIS_Point
    {
        /// <summary>
        /// A presentation of the point.
        /// </summary>
        public AIS_Point(Geom_Point aComponent) : this((global::AIS_Point*)Module1.AIS_Geometry_Ctor(aComponent.NativeInstance, null))
        {
            GC.KeepAlive(aComponent);
        }

        /// <summary>
        /// Puts the presentation on another point; Redisplay shows it there.
        /// </summary>
        public void SetComponent(Geom_Point aComponent)
        {
            Module1.AIS_Geometry_SetPoint(_NativeInstance, 0, aComponent.NativeInstance);
            GC.KeepAlive(aComponent);
            GC.KeepAlive(this);
        }
    }

    public unsafe partial class AIS_Line
    {
        /// <summary>
        /// A presentation of the segment between the two points.
        /// </summary>
        public AIS_Line(Geom_Point aStartPoint, Geom_Point aEndPoint)
            : this((global::AIS_Line*)Module1.AIS_Geometry_Ctor(aStartPoint.NativeInstance, aEndPoint.NativeInstance))
        {
            GC.KeepAlive(aStartPoint);
            GC.KeepAlive(aEndPoint);
        }

        /// <summary>
        /// Puts the segment between two other points; Redisplay shows it there.
        /// </summary>
        public void SetPoints(Geom_Point aStartPoint, Geom_Point aEndPoint)
        {
            Module1.AIS_Geometry_SetPoint(_NativeInstance, 0, aStartPoint.NativeInstance);
            Module1.AIS_Geometry_SetPoint(_NativeInstance, 1, aEndPoint.NativeInstance);
            GC.KeepAlive(aStartPoint);
            GC.KeepAlive(aEndPoint);
            GC.KeepAlive(this);
        }
    }

    public unsafe partial class TopLoc_Datum3D
    {
        /// <summary>
        /// The elementary location of the transformation T.
        /// </summary>
        public TopLoc_Datum3D(Trsf T) : this(Create(T))
        {
        }

        private static global::TopLoc_Datum3D* Create(Trsf T)
        {
            double* matrix = stackalloc double[12];
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 4; c++)
                    matrix[r * 4 + c] = T.Value(r + 1, c + 1);
            return Module1.TopLoc_Datum3D_Ctor(matrix);
        }
    }
}
