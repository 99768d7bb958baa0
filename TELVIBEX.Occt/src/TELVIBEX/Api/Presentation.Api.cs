using System;

namespace TELVIBEX.Occt
{
    public unsafe partial class PrsMgr_PresentableObject
    {
        public void SetZLayer(int theLayerId)
        {
            Module1.Presentable_SetZLayer(_NativeInstance, theLayerId);
            GC.KeepAlive(this);
        }

        public int ZLayer()
        {
            int layer = Module1.Presentable_ZLayer(_NativeInstance);
            GC.KeepAlive(this);
            return layer;
        }

        public void SetLocalTransformation(Trsf theTrsf)
        {
            double* matrix = stackalloc double[12];
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 4; c++)
                    matrix[r * 4 + c] = theTrsf.Value(r + 1, c + 1);
            Module1.Presentable_SetTransformation(_NativeInstance, matrix);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Back to the identity transformation.
        /// </summary>
        public void ResetTransformation()
        {
            Module1.Presentable_ResetTransformation(_NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The object's own transformation; the identity when none was set.
        /// </summary>
        public Trsf LocalTransformation()
        {
            double* m = stackalloc double[12];
            var result = new Trsf();
            if (Module1.Presentable_Transformation(_NativeInstance, m))
                result.SetValues(m[0], m[1], m[2], m[3], m[4], m[5], m[6], m[7], m[8], m[9], m[10], m[11]);
            GC.KeepAlive(this);
            return result;
        }
    }

    public unsafe partial class AIS_InteractiveObject
    {
        public void SetTransparency(double aValue = 0.6)
        {
            Module1.Presentable_SetTransparency(_NativeInstance, aValue);
            GC.KeepAlive(this);
        }

        public double Transparency()
        {
            double value = Module1.Presentable_Transparency(_NativeInstance);
            GC.KeepAlive(this);
            return value;
        }

        public void SetColor(Quantity_Color theColor)
        {
            Module1.Presentable_SetColor(_NativeInstance, theColor.NativeInstance);
            GC.KeepAlive(theColor);
            GC.KeepAlive(this);
        }

        public void SetWidth(double theWidth)
        {
            Module1.Presentable_SetWidth(_NativeInstance, theWidth);
            GC.KeepAlive(this);
        }
    }

    public unsafe partial class AIS_Shape
    {
        /// <summary>
        /// A display object for the shape.
        /// </summary>
        public AIS_Shape(TopoDS_Shape shap) : this(Module1.AIS_Shape_Ctor(shap.NativeInstance))
        {
            GC.KeepAlive(shap);
        }
    }

    public unsafe partial class AIS_TexturedShape
    {
        /// <summary>
        /// A display object for the shape whose faces can carry a texture.
        /// </summary>
        public AIS_TexturedShape(TopoDS_Shape shap) : this(Module1.AIS_TexturedShape_Ctor(shap.NativeInstance))
        {
            GC.KeepAlive(shap);
        }

        /// <summary>
        /// The texture image, given as a pixel map instead of a file.
        /// </summary>
        public void SetTexturePixMap(Image_PixMap pixMap)
        {
            Module1.TexturedShape_SetTexturePixMap((global::AIS_TexturedShape*)_NativeInstance,
                (global::Image_PixMap*)pixMap.NativeInstance);
            GC.KeepAlive(pixMap);
            GC.KeepAlive(this);
        }
    }

    public unsafe partial class AIS_InteractiveContext
    {
        public void Display(AIS_InteractiveObject theIObj, bool updateViewer)
        {
            Module1.Context_Display(_NativeInstance, theIObj.NativeInstance);
            GC.KeepAlive(theIObj);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The display and selection modes are not kept by the stand-in kernel.
        /// </summary>
        public void Display(AIS_InteractiveObject theIObj, int theDispMode, int theSelectionMode, bool updateViewer) =>
            Display(theIObj, updateViewer);

        public void Erase(AIS_InteractiveObject theIObj, bool updateViewer)
        {
            Module1.Context_Erase(_NativeInstance, theIObj.NativeInstance);
            GC.KeepAlive(theIObj);
            GC.KeepAlive(this);
        }

        public void Remove(AIS_InteractiveObject theIObj, bool updateViewer) => Erase(theIObj, updateViewer);

        /// <summary>
        /// Detects what lies under the pixel of the view; HasDetected tells whether something does.
        /// The stand-in kernel keeps no selection structures, so it detects nothing.
        /// </summary>
        public void MoveTo(int theXPix, int theYPix, V3d_View theView, bool theToRedrawOnUpdate)
        {
            Module1.Context_MoveTo(_NativeInstance, theXPix, theYPix, theView.NativeInstance);
            GC.KeepAlive(theView);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The interactive object detected last, or null.
        /// </summary>
        public AIS_InteractiveObject DetectedInteractive()
        {
            var detected = AIS_InteractiveObject.CreateDowncasted(Module1.Context_DetectedInteractive(_NativeInstance));
            GC.KeepAlive(this);
            return detected;
        }

        /// <summary>
        /// The shape detected last (see HasDetectedShape), or null.
        /// </summary>
        public TopoDS_Shape DetectedShape()
        {
            var shape = Module1.Context_DetectedShape(_NativeInstance);
            GC.KeepAlive(this);
            return shape == null ? null : new TopoDS_Shape(shape);
        }

        public bool IsDisplayed(AIS_InteractiveObject theIObj)
        {
            bool displayed = Module1.Context_IsDisplayed(_NativeInstance, theIObj.NativeInstance);
            GC.KeepAlive(theIObj);
            GC.KeepAlive(this);
            return displayed;
        }

        public void Redisplay(AIS_InteractiveObject theIObj, bool updateViewer)
        {
            GC.KeepAlive(theIObj);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Redisplays the object; with theAllModes every display mode is recomputed, not only the
        /// current one.
        /// </summary>
        public void Redisplay(AIS_InteractiveObject theIObj, bool updateViewer, bool theAllModes) => Redisplay(theIObj, updateViewer);

        /// <summary>
        /// The stand-in kernel keeps no selection modes; picking is worked out by the caller.
        /// </summary>
        public void Activate(AIS_InteractiveObject theIObj, int theMode, bool theIsForce)
        {
            GC.KeepAlive(theIObj);
            GC.KeepAlive(this);
        }

        public void Deactivate(AIS_InteractiveObject theIObj)
        {
            GC.KeepAlive(theIObj);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Places the object by the location (its local transformation).
        /// </summary>
        public void SetLocation(AIS_InteractiveObject theIObj, TopLoc_Location theLocation)
        {
            theIObj.SetLocalTransformation(theLocation.Transformation());
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Recomputes the object's selection, not its presentation; the stand-in kernel keeps no
        /// selection structures to recompute.
        /// </summary>
        public void RecomputeSelectionOnly(AIS_InteractiveObject theIObj)
        {
            GC.KeepAlive(theIObj);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Recomputes the object's presentation, not its selection; the stand-in kernel keeps no
        /// presentation to recompute.
        /// </summary>
        public void RecomputePrsOnly(AIS_InteractiveObject theIObj, bool theToUpdateViewer)
        {
            GC.KeepAlive(theIObj);
            GC.KeepAlive(this);
        }
    }
}

namespace TELVIBEX.Occt
{
    public unsafe partial class StdSelect_ShapeTypeFilter
    {
        /// <summary>
        /// A filter that lets through sub-shapes of the type only.
        /// </summary>
        public StdSelect_ShapeTypeFilter(TopAbs_ShapeEnum aType) : this(Module1.StdSelect_ShapeTypeFilter_Ctor((int)aType))
        {
        }
    }
}

namespace TELVIBEX.Occt
{
    public unsafe partial class SelectMgr_CompositionFilter
    {
        /// <summary>
        /// Adds a filter to the composition.
        /// </summary>
        public void Add(SelectMgr_Filter afilter)
        {
            Module1.CompositionFilter_Add((global::SelectMgr_CompositionFilter*)_NativeInstance, (global::SelectMgr_Filter*)afilter.NativeInstance);
            GC.KeepAlive(afilter);
            GC.KeepAlive(this);
        }
    }

    public unsafe partial class SelectMgr_AndFilter
    {
        /// <summary>
        /// An empty filter that lets through what all its filters let through.
        /// </summary>
        public SelectMgr_AndFilter() : this((global::SelectMgr_AndFilter*)Module1.CompositionFilter_New())
        {
        }
    }

    public unsafe partial class SelectMgr_OrFilter
    {
        /// <summary>
        /// An empty filter that lets through what any of its filters lets through.
        /// </summary>
        public SelectMgr_OrFilter() : this((global::SelectMgr_OrFilter*)Module1.CompositionFilter_New())
        {
        }
    }

    public unsafe partial class TopoDS_Shape
    {
        /// <summary>
        /// A new shape on the same TShape and location with the orientation Or.
        /// </summary>
        public TopoDS_Shape Oriented(TopAbs_Orientation Or)
        {
            var oriented = new TopoDS_Shape(this);
            oriented.Orientation(Or);
            return oriented;
        }
    }
}
