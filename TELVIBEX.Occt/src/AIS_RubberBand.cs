/*
 * Wraps a native rubber band object; each method except the factory forwards to an exported native
 * function that takes the native pointer first. Together they cover the rectangle or point list,
 * line and fill styling, and the closed-polygon flag. No state is kept on the managed side, so
 * each getter reflects the native object at the moment of the call.
 */
namespace TELVIBEX.Occt
{
    public sealed unsafe partial class AIS_RubberBand : AIS_InteractiveObject
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe AIS_RubberBand(global::AIS_RubberBand* nativeInstance) : base((global::AIS_InteractiveObject*)nativeInstance)
        {
        }

        public global::AIS_RubberBand* NativeInstance
        {
            get { return (global::AIS_RubberBand*)_NativeInstance; }
        }

        /// <summary>
        /// The four ints go through unchanged; this wrapper neither reorders nor compares them.
        /// </summary>
        public void SetRectangle(int theMinX, int theMinY, int theMaxX, int theMaxY)
        {
            Module1.RubberBand_SetRectangle((global::AIS_RubberBand*)_NativeInstance, theMinX, theMinY, theMaxX, theMaxY);
            System.GC.KeepAlive(this);
        }

        public void AddPoint(Graphic3d_Vec2i thePoint)
        {
            // Passes the point wrapper's native pointer, cast to the vector type the import
            // expects, rather than copying its coordinates.
            Module1.RubberBand_AddPoint((global::AIS_RubberBand*)_NativeInstance, (global::Graphic3d_Vec2i*)thePoint.NativeInstance);
            System.GC.KeepAlive(this);
        }

        public void RemoveLastPoint()
        {
            Module1.RubberBand_RemoveLastPoint((global::AIS_RubberBand*)_NativeInstance);
            System.GC.KeepAlive(this);
        }

        public void ClearPoints()
        {
            Module1.RubberBand_ClearPoints((global::AIS_RubberBand*)_NativeInstance);
            System.GC.KeepAlive(this);
        }

        public void SetLineColor(Quantity_Color theColor)
        {
            Module1.RubberBand_SetLineColor((global::AIS_RubberBand*)_NativeInstance, theColor.NativeInstance);
            System.GC.KeepAlive(this);
        }

        public void SetFillColor(Quantity_Color theColor)
        {
            // Same pointer-passing pattern as SetLineColor, but it reaches a separate native
            // function.
            Module1.RubberBand_SetFillColor((global::AIS_RubberBand*)_NativeInstance, theColor.NativeInstance);
            System.GC.KeepAlive(this);
        }

        public void SetLineWidth(double theWidth)
        {
            Module1.RubberBand_SetLineWidth((global::AIS_RubberBand*)_NativeInstance, theWidth);
            System.GC.KeepAlive(this);
        }

        public double LineWidth()
        {
            double width = Module1.RubberBand_LineWidth((global::AIS_RubberBand*)_NativeInstance);
            System.GC.KeepAlive(this);
            return width;
        }

        public void SetLineType(Aspect_TypeOfLine theType)
        {
            // The managed enum is cast straight to the native enum, so both must keep identical
            // numeric values; LineType casts back the same way.
            Module1.RubberBand_SetLineType((global::AIS_RubberBand*)_NativeInstance, (global::Aspect_TypeOfLine)theType);
            System.GC.KeepAlive(this);
        }

        public Aspect_TypeOfLine LineType()
        {
            global::Aspect_TypeOfLine type = Module1.RubberBand_LineType((global::AIS_RubberBand*)_NativeInstance);
            System.GC.KeepAlive(this);
            return (Aspect_TypeOfLine)type;
        }

        public void SetFillTransparency(double theValue)
        {
            Module1.RubberBand_SetFillTransparency((global::AIS_RubberBand*)_NativeInstance, theValue);
            System.GC.KeepAlive(this);
        }

        public double FillTransparency()
        {
            double transparency = Module1.RubberBand_FillTransparency((global::AIS_RubberBand*)_NativeInstance);
            System.GC.KeepAlive(this);
            return transparency;
        }

        public void SetFilling(Quantity_Color theColor, double theTransparency)
        {
            // Dereferencing the color pointer copies the whole native color struct into the call,
            // which matches the import taking Quantity_Color by value. The color setters above
            // pass a pointer instead.
            Module1.RubberBand_SetFilling((global::AIS_RubberBand*)_NativeInstance, *theColor.NativeInstance, theTransparency);
            System.GC.KeepAlive(this);
        }

        public void SetFilling(bool theIsFilling)
        {
            // This overload takes only a flag, which the import marshals as one byte.
            Module1.RubberBand_SetFilling((global::AIS_RubberBand*)_NativeInstance, theIsFilling);
            System.GC.KeepAlive(this);
        }

        public bool IsFilling()
        {
            // The import's return marshalling reads a single byte, so the native function must
            // return a one-byte bool.
            bool isFilling = Module1.RubberBand_IsFilling((global::AIS_RubberBand*)_NativeInstance);
            System.GC.KeepAlive(this);
            return isFilling;
        }

        public bool IsPolygonClosed()
        {
            bool isClosed = Module1.RubberBand_IsPolygonClosed((global::AIS_RubberBand*)_NativeInstance);
            System.GC.KeepAlive(this);
            return isClosed;
        }

        public void SetPolygonClosed(bool theIsPolygonClosed)
        {
            Module1.RubberBand_SetPolygonClosed((global::AIS_RubberBand*)_NativeInstance, theIsPolygonClosed);
            System.GC.KeepAlive(this);
        }

        public static AIS_RubberBand CreateDowncasted(global::AIS_RubberBand* instance)
        {
            return new AIS_RubberBand(instance);
        }
    }
}
