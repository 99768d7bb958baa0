namespace TELVIBEX.Occt
{
    /// <summary>
    /// Wraps a native viewer by pointer. Many members read or write fields at fixed byte offsets,
    /// so these offsets must match the native object layout exactly; a mismatch gives no error,
    /// only wrong values or corrupted memory.
    /// </summary>
    public sealed unsafe partial class V3d_Viewer : Standard_Transient
    {
        /// <summary>
        /// V3D_Viewer is a framework to define all the types of views,
        /// which will be attached to the viewer.<br />
        /// All these views will be defined automatically in the viewer. They have the same
        /// graphic parameters: background color, axis mode, etc.
        /// </summary>
        public V3d_Viewer(global::V3d_Viewer* nativeInstance) : base((global::Standard_Transient*)nativeInstance)
        {
        }

        /// <summary>
        /// Returns the pointer the base holds, cast to the viewer type. Nothing is copied and
        /// ownership does not change.
        /// </summary>
        public global::V3d_Viewer* NativeInstance {
            get {
                return (global::V3d_Viewer*)_NativeInstance;
            }
        }

        /// <summary>
        /// Returns true if there are more views active in the viewer.
        /// </summary>
        public bool IfMoreViews()
        {
            // Every native access is followed by GC.KeepAlive(this), which keeps this wrapper
            // reachable until the native call has returned. Without it, the wrapper could be
            // collected once _NativeInstance has been read, while native code is still using the
            // object.
            var arg_result = Module1.arut((global::V3d_Viewer*)(_NativeInstance));
            System.GC.KeepAlive(this);
            return arg_result;
        }

        /// <summary>
        /// Activates myCurrentView.
        /// </summary>
        public void SetViewOn()
        {
            Module1.arur((global::V3d_Viewer*)(_NativeInstance));
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Deactivates myCurrentView.
        /// </summary>
        public void SetViewOff()
        {
            Module1.aruq((global::V3d_Viewer*)(_NativeInstance));
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Redisplays all the activated views.
        /// </summary>
        public void Update()
        {
            Module1.arup((global::V3d_Viewer*)(_NativeInstance));
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Redisplays all the activated views.
        /// </summary>
        public void Redraw()
        {
            // Makes the same native call as Update, so the two methods behave the same.
            Module1.arup((global::V3d_Viewer*)(_NativeInstance));
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Flushes the graphic stream towards the viewer after having updated all the views.
        /// </summary>
        public void RedrawImmediate()
        {
            Module1.aruo((global::V3d_Viewer*)(_NativeInstance));
            System.GC.KeepAlive(this);
        }

        public void Invalidate()
        {
            Module1.arun((global::V3d_Viewer*)(_NativeInstance));
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Suppress all the views before deleting the viewer.
        /// </summary>
        public void Remove()
        {
            Module1.arum((global::V3d_Viewer*)(_NativeInstance));
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Definition of default rendering parameters
        /// for all views for a given viewer.
        ///
        /// These parameters can be customized for a given view,
        /// which can be assigned with its own rendering parameters
        /// via V3d_View::SetRenderingParams() method.
        /// </summary>
        public void SetDefaultRenderingParams(Graphic3d_RenderingParams theParams)
        {
            var arg_theParams = theParams.NativeInstance;
            // Passes the address of the viewer's embedded default rendering parameters, so the
            // native call works on the viewer's own field and not on a separate object.
            Module1.auoz((global::Graphic3d_RenderingParams*)((global::System.IntPtr)_NativeInstance + 228), arg_theParams);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// definition of the background color for all views
        ///
        /// can be one of the Predefined Colors
        /// - Quantity_NOC_WHITE (default)<br />
        /// - Quantity_NOC_BLUE<br />
        /// - Quantity_NOC_RED<br />
        /// - Quantity_NOC_GREEN<br />
        /// - etc...<br />
        /// </summary>
        public void SetDefaultBackgroundColor(Quantity_Color theColor)
        {
            var arg_theColor = theColor.NativeInstance;
            // The background at offset 164 gets the color by pointer, so theColor must be a live
            // wrapper.
            Module1.akec((global::Aspect_Background*)((global::System.IntPtr)_NativeInstance + 164), arg_theColor);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Set up default viewer background gradient colors for all views.
        /// @param[in] theColor1  the first  gradient color
        /// @param[in] theColor2  the second gradient color
        /// @param[in] theFillStyle  gradient filling method
        /// </summary>
        public void SetDefaultBgGradientColors(Quantity_Color theColor1, Quantity_Color theColor2)
        {
            global::Quantity_Color* arg_theColor2;
            var arg_theColor1 = theColor1.NativeInstance;
            arg_theColor2 = theColor2.NativeInstance;
            // This overload always uses Horizontal as the fill style.
            Module1.akdd((global::Aspect_GradientBackground*)((global::System.IntPtr)_NativeInstance + 176), arg_theColor1, arg_theColor2, (global::Aspect_GradientFillMethod)Aspect_GradientFillMethod.Horizontal);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Set up default viewer background gradient colors for all views.
        /// @param[in] theColor1  the first  gradient color
        /// @param[in] theColor2  the second gradient color
        /// @param[in] theFillStyle  gradient filling method
        /// </summary>
        public void SetDefaultBgGradientColors(Quantity_Color theColor1, Quantity_Color theColor2, Aspect_GradientFillMethod theFillStyle)
        {
            global::Quantity_Color* arg_theColor2;
            var arg_theColor1 = theColor1.NativeInstance;
            arg_theColor2 = theColor2.NativeInstance;
            Module1.akdd((global::Aspect_GradientBackground*)((global::System.IntPtr)_NativeInstance + 176), arg_theColor1, arg_theColor2, (global::Aspect_GradientFillMethod)(theFillStyle));
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Definition of default size for the extruded view
        /// </summary>
        public double DefaultViewSize()
        {
            // Reads the double at offset 208 directly, while SetDefaultViewSize goes through a
            // native call. The getter and setter are not symmetric.
            var arg_result = *(double*)((global::System.IntPtr)_NativeInstance + 208);
            System.GC.KeepAlive(this);
            return arg_result;
        }

        /// <summary>
        /// Definition of the default size for the extruded view
        /// theSize defines the projector parallel scale factor.<br />
        /// </summary>
        public void SetDefaultViewSize(double theSize)
        {
            Module1.arul((global::V3d_Viewer*)(_NativeInstance), theSize);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Definition of the angles of the axonometric projection established by
        /// default for views
        /// </summary>
        public V3d_TypeOfOrientation DefaultViewProj()
        {
            // This getter and its setter read and write the int at offset 216 directly. No native
            // code runs, so nothing checks the value or reacts to it. An out-of-range int comes
            // back as an undefined enum value and does not fail.
            var arg_result = (V3d_TypeOfOrientation)(*(int*)((global::System.IntPtr)_NativeInstance + 216));
            System.GC.KeepAlive(this);
            return arg_result;
        }

        /// <summary>
        /// Definition of the angles of the axonometric projection established by
        /// default for the view
        /// </summary>
        public void SetDefaultViewProj(V3d_TypeOfOrientation theOrientation)
        {
            *(int*)((global::System.IntPtr)_NativeInstance + 216) = (int)(theOrientation);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Definition of the default visualization mode (wireframe or shading)
        /// </summary>
        public V3d_TypeOfVisualization DefaultVisualization()
        {
            // The int at offset 220 is read and written directly, like the view projection above.
            var arg_result = (V3d_TypeOfVisualization)(*(int*)((global::System.IntPtr)_NativeInstance + 220));
            System.GC.KeepAlive(this);
            return arg_result;
        }

        /// <summary>
        /// Definition of the default visualization mode (wireframe or shading) <br />
        /// can be
        /// - W or Wireframe
        /// - S or Shading
        /// </summary>
        public void SetDefaultVisualization(V3d_TypeOfVisualization theType)
        {
            *(int*)((global::System.IntPtr)_NativeInstance + 220) = (int)(theType);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns default shading model defined in the viewer.
        /// </summary>
        public Graphic3d_TypeOfShadingModel DefaultShadingModel()
        {
            var arg_result = (Graphic3d_TypeOfShadingModel)(*(int*)((global::System.IntPtr)_NativeInstance + 232));
            System.GC.KeepAlive(this);
            return arg_result;
        }

        /// <summary>
        /// Set default shading model used by the Viewer for presentations by default.
        /// </summary>
        public void SetDefaultShadingModel(Graphic3d_TypeOfShadingModel theType)
        {
            *(int*)((global::System.IntPtr)_NativeInstance + 232) = (int)(theType);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Definition of the default type of view (isometric, axonometric, ...)
        /// </summary>
        public V3d_TypeOfView DefaultTypeOfView()
        {
            // The int at offset 224 is read and written directly, like the other default fields.
            var arg_result = (V3d_TypeOfView)(*(int*)((global::System.IntPtr)_NativeInstance + 224));
            System.GC.KeepAlive(this);
            return arg_result;
        }

        /// <summary>
        /// Definition of the default type of view (isometric, axonometric, ...)
        /// </summary>
        public void SetDefaultTypeOfView(V3d_TypeOfView theType)
        {
            *(int*)((global::System.IntPtr)_NativeInstance + 224) = (int)(theType);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Get default gradient colors of the viewer background.
        /// </summary>
        public void DefaultBgGradientColors(Quantity_Color theColor1, Quantity_Color theColor2)
        {
            global::Quantity_Color* arg_theColor2;
            var arg_theColor1 = theColor1.NativeInstance;
            arg_theColor2 = theColor2.NativeInstance;
            // The native call writes the two gradient colors into the passed wrappers' native
            // storage. They act as outputs, not inputs.
            Module1.akdc((global::Aspect_GradientBackground*)((global::System.IntPtr)_NativeInstance + 176), arg_theColor1, arg_theColor2);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns All Z layers
        /// </summary>
        public void GetAllZLayers(TColStd_SequenceOfInteger theLayerSeq)
        {
            // Results are written into the caller's sequence, so theLayerSeq must wrap a live
            // native sequence.
            Module1.aruk((global::V3d_Viewer*)(_NativeInstance), theLayerSeq.NativeInstance);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Remove custom (non-default) Z layer. This method will fail if
        /// layer contain any displayed objects.
        /// @param theLayerId layer index
        /// @return TRUE if layer has been removed.
        /// </summary>
        public bool RemoveZLayer(int theLayerId)
        {
            var arg_result = Module1.aruh((global::V3d_Viewer*)(_NativeInstance), theLayerId);
            System.GC.KeepAlive(this);
            return arg_result;
        }

        /// <summary>
        /// Set new Z layer settings.
        /// @param theLayerId layer index
        /// @param theSettings new settings
        /// </summary>
        public void SetZLayerSettings(int theLayerId, Graphic3d_ZLayerSettings theSettings)
        {
            var arg_theSettings = theSettings.NativeInstance;
            Module1.aruf((global::V3d_Viewer*)(_NativeInstance), theLayerId, arg_theSettings);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns true if the last active view is on in this viewer.
        /// </summary>
        public bool LastActiveView()
        {
            // Returns true only when the int at offset 120 is exactly 1. Any other value,
            // including other nonzero ones, gives false.
            var arg_result = *(int*)((global::System.IntPtr)_NativeInstance + 120) == 1;
            System.GC.KeepAlive(this);
            return arg_result;
        }

        /// <summary>
        /// Sets default lights (one positional + one ambient).
        /// </summary>
        public void SetDefaultLights()
        {
            Module1.arue((global::V3d_Viewer*)(_NativeInstance));
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Activates current light.
        /// </summary>
        public void SetLightOn()
        {
            Module1.arud((global::V3d_Viewer*)(_NativeInstance));
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Deactivates current light.
        /// </summary>
        public void SetLightOff()
        {
            Module1.aruc((global::V3d_Viewer*)(_NativeInstance));
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Redisplays all the views which contain the lights in the view list.
        /// </summary>
        public void UpdateLights()
        {
            Module1.artz((global::V3d_Viewer*)(_NativeInstance));
            System.GC.KeepAlive(this);
        }

        public void Erase()
        {
            Module1.artx((global::V3d_Viewer*)(_NativeInstance));
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Unhighlight selected or highlighted objects in all views of the viewer.
        /// </summary>
        public void UnHighlight()
        {
            Module1.artw((global::V3d_Viewer*)(_NativeInstance));
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns local computed rendering mode.
        /// </summary>
        public bool ComputedMode()
        {
            // The byte at offset 580 counts as true when it is nonzero. SetComputedMode stores a
            // bool there, and the default flag sits at the next byte, 581.
            var arg_result = *(byte*)((global::System.IntPtr)_NativeInstance + 580) != 0;
            System.GC.KeepAlive(this);
            return arg_result;
        }

        public void SetComputedMode(bool theMode)
        {
            *(bool*)((global::System.IntPtr)_NativeInstance + 580) = theMode;
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns default computed rendering mode.
        /// </summary>
        public bool DefaultComputedMode()
        {
            // Reads the byte at offset 581, next to ComputedMode's flag. Only 0 means false.
            var arg_result = *(byte*)((global::System.IntPtr)_NativeInstance + 581) != 0;
            System.GC.KeepAlive(this);
            return arg_result;
        }

        public void SetDefaultComputedMode(bool theMode)
        {
            *(bool*)((global::System.IntPtr)_NativeInstance + 581) = theMode;
            System.GC.KeepAlive(this);
        }

        public void DisplayPrivilegedPlane(bool theOnOff)
        {
            // Without a size, 1f is passed, which widens to a plane size of 1.0.
            Module1.artu((global::V3d_Viewer*)(_NativeInstance), theOnOff, 1f);
            System.GC.KeepAlive(this);
        }

        public void DisplayPrivilegedPlane(bool theOnOff, double theSize)
        {
            Module1.artu((global::V3d_Viewer*)(_NativeInstance), theOnOff, theSize);
            System.GC.KeepAlive(this);
        }

        public void ActivateGrid(Aspect_GridType aGridType, Aspect_GridDrawMode aGridDrawMode)
        {
            Module1.artt((global::V3d_Viewer*)(_NativeInstance), (global::Aspect_GridType)(aGridType), (global::Aspect_GridDrawMode)(aGridDrawMode));
            System.GC.KeepAlive(this);
        }

        public void DeactivateGrid()
        {
            Module1.arts((global::V3d_Viewer*)(_NativeInstance));
            System.GC.KeepAlive(this);
        }

        public void SetGridEcho()
        {
            // With no argument, the grid echo is turned on.
            Module1.artr((global::V3d_Viewer*)(_NativeInstance), true);
            System.GC.KeepAlive(this);
        }

        public void SetGridEcho(bool showGrid)
        {
            Module1.artr((global::V3d_Viewer*)(_NativeInstance), showGrid);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// returns status display echo
        /// </summary>
        public bool GridEcho()
        {
            // Echo status is the byte at offset 708, and GridType reads the int at 704. Only a
            // zero byte means false.
            var arg_result = *(byte*)((global::System.IntPtr)_NativeInstance + 708) != 0;
            System.GC.KeepAlive(this);
            return arg_result;
        }

        public bool IsGridActive()
        {
            // Makes the same native call as IsActive, so the two give the same result.
            var arg_result = Module1.artq((global::V3d_Viewer*)(_NativeInstance));
            System.GC.KeepAlive(this);
            return arg_result;
        }

        public Aspect_GridType GridType()
        {
            var arg_result = (Aspect_GridType)(*(int*)((global::System.IntPtr)_NativeInstance + 704));
            System.GC.KeepAlive(this);
            return arg_result;
        }

        public Aspect_GridDrawMode GridDrawMode()
        {
            // The native result is cast to the enum without a range check.
            var arg_result = Module1.artp((global::V3d_Viewer*)(_NativeInstance));
            System.GC.KeepAlive(this);
            return (Aspect_GridDrawMode)arg_result;
        }

        /// <summary>
        /// Sets values for a rectangular grid as displayed coordinate system.<br />
        /// At XOrigin and YOrigin, it is possible to set the position.<br />
        /// At XStep and YStep, the distance between lines along X and Y.<br />
        /// At RotationAngle, the angle between axis X of the grid and axis X of the viewer
        /// where the grid will be displayed.
        /// </summary>
        public void SetRectangularGridValues(double XOrigin, double YOrigin, double XStep, double YStep, double RotationAngle)
        {
            Module1.artn((global::V3d_Viewer*)(_NativeInstance), XOrigin, YOrigin, XStep, YStep, RotationAngle);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Sets values for a circular grid as displayed coordinate system.<br />
        /// At XOrigin and YOrigin, it is possible to set the position.<br />
        /// At YStep, the distance between circles of the grid.<br />
        /// At DivisionNumber, the number of segments by circles.<br />
        /// At RotationAngle, the angle between axis X of the grid and axis X of the viewer
        /// where the grid will be displayed.
        /// </summary>
        public void SetCircularGridValues(double XOrigin, double YOrigin, double RadiusStep, int DivisionNumber, double RotationAngle)
        {
            Module1.artl((global::V3d_Viewer*)(_NativeInstance), XOrigin, YOrigin, RadiusStep, DivisionNumber, RotationAngle);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Sets graphic values of display in mode "Circular Grid". <br />
        /// At Radius, the maximum size (radius in points) of grid during its display.<br />
        /// At OffSet, Increment in points on the last radius of the grid.
        /// </summary>
        public void SetCircularGridGraphicValues(double Radius, double OffSet)
        {
            Module1.artj((global::V3d_Viewer*)(_NativeInstance), Radius, OffSet);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Sets graphic values of display in mode "Rectangular Grid". <br />
        /// At XSize and YSize, the maximum size (in points) of grid during its display.<br />
        /// At OffSet, Increment in points.
        /// </summary>
        public void SetRectangularGridGraphicValues(double XSize, double YSize, double OffSet)
        {
            Module1.arth((global::V3d_Viewer*)(_NativeInstance), XSize, YSize, OffSet);
            System.GC.KeepAlive(this);
        }

        public bool IsActive()
        {
            // Makes the same native call as IsGridActive.
            var arg_result = Module1.artq((global::V3d_Viewer*)(_NativeInstance));
            System.GC.KeepAlive(this);
            return arg_result;
        }

        /// <summary>
        /// Initializes an iterator for the active views
        /// </summary>
        public void InitActiveViews()
        {
            // The active-view cursor lives at offsets 548 and 552. Init copies the int at 112 into
            // 548 and zeroes 552, so the cursor always starts from that source value.
            var arg_this = (global::V3d_Viewer*)(_NativeInstance);
            *(int*)((byte*)arg_this + 548) = *(int*)((byte*)arg_this + 112);
            *(int*)((byte*)arg_this + 548 + 4) = 0;
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns true if there is a "next" view
        /// </summary>
        public bool MoreActiveViews()
        {
            int arg_result;
            // Iteration ends as soon as the int at 548 is zero. If the source value at 112 was
            // zero, More returns false right after Init.
            if (*(int*)((global::System.IntPtr)_NativeInstance + 548) == 0) {
                arg_result = 0;
            }
            else {
                arg_result = 1;
            }
            System.GC.KeepAlive(this);
            return arg_result != 0;
        }

        /// <summary>
        /// Go to the "next" active view
        /// </summary>
        public void NextActiveViews()
        {
            // Advancing happens in native code on the cursor at 548. Call InitActiveViews first,
            // or Next starts from whatever the cursor held before.
            Module1.agze((global::V3d_Viewer*)(_NativeInstance));
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Initializes an iterator for the defined views
        /// </summary>
        public void InitDefinedViews()
        {
            // Uses the same scheme for defined views: the int at 92 seeds the cursor at 556, and
            // 560 is zeroed.
            var arg_this = (global::V3d_Viewer*)(_NativeInstance);
            *(int*)((byte*)arg_this + 556) = *(int*)((byte*)arg_this + 92);
            *(int*)((byte*)arg_this + 556 + 4) = 0;
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns true if there is a "next" defined view
        /// </summary>
        public bool MoreDefinedViews()
        {
            int arg_result;
            // Returns false once the cursor at 556 reaches zero, including right after Init from a
            // zero source.
            if (*(int*)((global::System.IntPtr)_NativeInstance + 556) == 0) {
                arg_result = 0;
            }
            else {
                arg_result = 1;
            }
            System.GC.KeepAlive(this);
            return arg_result != 0;
        }

        /// <summary>
        /// Go to the "next" defined view
        /// </summary>
        public void NextDefinedViews()
        {
            Module1.agyz((global::V3d_Viewer*)(_NativeInstance));
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Initializes an iterator for the active lights
        /// </summary>
        public void InitActiveLights()
        {
            // Uses the same scheme for active lights: the int at 152 seeds the cursor at 564, and
            // 568 is zeroed.
            var arg_this = (global::V3d_Viewer*)(_NativeInstance);
            *(int*)((byte*)arg_this + 564) = *(int*)((byte*)arg_this + 152);
            *(int*)((byte*)arg_this + 564 + 4) = 0;
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns true if there is a "next" active light
        /// </summary>
        public bool MoreActiveLights()
        {
            int arg_result;
            if (*(int*)((global::System.IntPtr)_NativeInstance + 564) == 0) {
                arg_result = 0;
            }
            else {
                arg_result = 1;
            }
            System.GC.KeepAlive(this);
            return arg_result != 0;
        }

        /// <summary>
        /// Initializes an iterator for the active defined lights
        /// </summary>
        public void InitDefinedLights()
        {
            // Uses the same scheme for defined lights: the int at 132 seeds the cursor at 572, and
            // 576 is zeroed.
            var arg_this = (global::V3d_Viewer*)(_NativeInstance);
            *(int*)((byte*)arg_this + 572) = *(int*)((byte*)arg_this + 132);
            *(int*)((byte*)arg_this + 572 + 4) = 0;
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns true if there is a "next" defined light
        /// </summary>
        public bool MoreDefinedLights()
        {
            int arg_result;
            if (*(int*)((global::System.IntPtr)_NativeInstance + 572) == 0) {
                arg_result = 0;
            }
            else {
                arg_result = 1;
            }
            System.GC.KeepAlive(this);
            return arg_result != 0;
        }

        /// <summary>
        /// Go to the "next" defined light
        /// </summary>
        public void NextDefinedLights()
        {
            // Advances the cursor at 572 in native code. InitDefinedLights must have run first.
            Module1.agyr((global::V3d_Viewer*)(_NativeInstance));
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Wraps the pointer with no type check, so the caller must pass an object that really is a
        /// viewer.
        /// </summary>
        public static V3d_Viewer CreateDowncasted(global::V3d_Viewer* instance)
        {
            return new V3d_Viewer(instance);
        }

    }
}
