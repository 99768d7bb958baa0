using System;

namespace TELVIBEX.Occt
{
    /// <exclude/>
    /// <summary>
    /// used for visualization of current view orientation and provides navigation functionality.
    /// Works similar to UCS dragger, but instead of letting the user manage the UCS (choosing arbitrary plane location
    /// and direction), the ViewCube fixes a number of specific positions for orienting the plane like One view of a
    /// box with both X Y Z axes pictured clickable with a label at the middle of its each face
    /// </summary>
    public unsafe partial class AIS_ViewCube : TELVIBEX.Occt.AIS_InteractiveObject
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe AIS_ViewCube(global::AIS_ViewCube* nativeInstance) : base((global::AIS_InteractiveObject*)nativeInstance)
        {
        }

        /// <summary>
        /// Gets the pointer to the native instance.
        /// </summary>
        public new global::AIS_ViewCube* NativeInstance
        {
            // Reinterprets the base wrapper's pointer as the view cube type. Every fixed byte
            // offset read below is relative to this address and must match the native class
            // layout.
            get { return (global::AIS_ViewCube*)_NativeInstance; }
        }

        /// <returns>
        /// True if theOrient is one of the box sides
        /// </returns>
        public static new bool IsBoxSide(TELVIBEX.Occt.V3d_TypeOfOrientation theOrient)
        {
            // The enum is passed by its numeric value, so the managed V3d_TypeOfOrientation must
            // keep the same values as the native one.
            return AIS_ViewCube_IsBoxSide((global::V3d_TypeOfOrientation)theOrient);
        }

        /// <returns>
        /// True if theOrient used for box edges
        /// </returns>
        public static new bool IsBoxEdge(TELVIBEX.Occt.V3d_TypeOfOrientation theOrient)
        {
            return AIS_ViewCube_IsBoxEdge((global::V3d_TypeOfOrientation)theOrient);
        }

        /// <returns>
        /// True if theOrient used for box corners
        /// </returns>
        public static new bool IsBoxCorner(TELVIBEX.Occt.V3d_TypeOfOrientation theOrient)
        {
            return AIS_ViewCube_IsBoxCorner((global::V3d_TypeOfOrientation)theOrient);
        }

        /// <summary>
        /// Retrieve flag for animation at view change; FALSE by default.
        /// </summary>
        public bool ToAutoStartAnimation()
        {
            // Reads the flag straight from native memory at offset 456 instead of calling the
            // library, and any nonzero byte counts as true. Bytes 456 to 459 hold the four
            // animation and camera flags used in this class.
            var ret = *((byte*)NativeInstance + 456) != 0;
            // Keeps the wrapper reachable until the raw read has finished, so the finalizer cannot
            // free the native object while it is still being read. Every member here ends the same
            // way.
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Enable/disable animation at view change.
        /// </summary>
        public void SetAutoStartAnimation(bool theToEnable)
        {
            *(bool*)((byte*)NativeInstance + 456) = theToEnable;
            // The store above writes the flag in place and requests no presentation update, unlike
            // the draw flags.
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns TRUE if animation is running in loop mode with fixed animation timeout.
        /// </summary>
        /// <returns>
        /// Returns TRUE if animation is running in loop mode with fixed animation timeout.
        /// </returns>
        public bool IsFixedAnimationLoop()
        {
            var ret = *((byte*)NativeInstance + 457) != 0;
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Sets animation loop mode. Setting <paramref name="theToEnable"/> to TRUE would mean smooth rotation till
        /// destination is reached. Default value is FALSE that defines animation in timeout interval mode.
        /// </summary>
        public void SetFixedAnimationLoop(bool theToEnable)
        {
            *(bool*)((byte*)NativeInstance + 457) = theToEnable;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Resets all styles.
        /// </summary>
        public void ResetStyles()
        {
            AIS_ViewCube_ResetStyles(NativeInstance);
            GC.KeepAlive(this);
        }

        /// <returns>
        /// The size of the cube.
        /// </returns>
        public double Size()
        {
            // The size is read from offset 360 but written only through the native setter, which
            // can also rescale the dependent sizes.
            var ret = *(double*)((byte*)NativeInstance + 360);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Manages geometry size of the View Cube. All another sizes are adapted automatically on
        /// <paramref name="theValue"/> and current font height to keep proportions
        /// </summary>
        public void SetSize(double theValue)
        {
            // Passes true for theToAdaptAnother, so the other sizes are recalculated from the new
            // value and the current font height.
            AIS_ViewCube_SetSize(NativeInstance, theValue, true);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Manage geometry size of the View Cube. All another sizes are adapted automatically on
        /// <paramref name="theValue"/> and current font height to keep proportions
        /// </summary>
        public void SetSize(double theValue, bool theToAdaptAnother)
        {
            AIS_ViewCube_SetSize(NativeInstance, theValue, theToAdaptAnother);
            GC.KeepAlive(this);
        }

        /// <returns>
        /// The box facet extension value.
        /// </returns>
        public double BoxFacetExtension()
        {
            // The sizes are doubles 8 bytes apart, from offset 360 to 432. Getters read them
            // directly, while setters go through native calls.
            var ret = *(double*)((byte*)NativeInstance + 384);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Manage box facet extension to make view cube sides depressed or protruded.
        /// </summary>
        public void SetBoxFacetExtension(double theValue)
        {
            AIS_ViewCube_SetBoxFacetExtension(NativeInstance, theValue);
            GC.KeepAlive(this);
        }

        /// <returns>
        /// The axes cone and sphere padding.
        /// </returns>
        public double AxesPadding()
        {
            // The padding is a factor of Size(): a value of 0.1 with a size of 100 gives a padding
            // of 10.
            var ret = *(double*)((byte*)NativeInstance + 392);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Manage padding for axes cone and sphere calculated as <paramref name="theValue"/> *
        /// Size()
        /// </summary>
        public void SetAxesPadding(double theValue)
        {
            AIS_ViewCube_SetAxesPadding(NativeInstance, theValue);
            GC.KeepAlive(this);
        }

        /// <returns>
        /// The box edge gap value.
        /// </returns>
        public double BoxEdgeGap()
        {
            var ret = *(double*)((byte*)NativeInstance + 376);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Manage the gap between box edges.
        /// </summary>
        public void SetBoxEdgeGap(double theValue)
        {
            AIS_ViewCube_SetBoxEdgeGap(NativeInstance, theValue);
            GC.KeepAlive(this);
        }

        /// <returns>
        /// The minimal box edge size.
        /// </returns>
        public double BoxEdgeMinSize()
        {
            var ret = *(double*)((byte*)NativeInstance + 368);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Manage box edge minimal size when dynamic facet extension resizing is performed.
        /// </summary>
        public void SetBoxEdgeMinSize(double theValue)
        {
            AIS_ViewCube_SetBoxEdgeMinSize(NativeInstance, theValue);
            GC.KeepAlive(this);
        }

        /// <returns>
        /// The box corner minimal size value.
        /// </returns>
        public double BoxCornerMinSize()
        {
            var ret = *(double*)((byte*)NativeInstance + 424);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Manage box corner minimal size when dynamic facet extension resizing is performed.
        /// </summary>
        public void SetBoxCornerMinSize(double theValue)
        {
            AIS_ViewCube_SetBoxCornerMinSize(NativeInstance, theValue);
            GC.KeepAlive(this);
        }

        /// <returns>
        /// The round edges and corners radius value.
        /// </returns>
        public double RoundRadius()
        {
            var ret = *(double*)((byte*)NativeInstance + 432);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Manage radius of box edges and corners when the prs is shown as rounded.
        /// </summary>
        public void SetRoundRadius(double theValue)
        {
            AIS_ViewCube_SetRoundRadius(NativeInstance, theValue);
            GC.KeepAlive(this);
        }

        /// <returns>
        /// Returns the axes radius for representation
        /// </returns>
        public double AxesRadius()
        {
            var ret = *(double*)((byte*)NativeInstance + 400);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Sets radius for axes cylinder.
        /// </summary>
        public void SetAxesRadius(double theRadius)
        {
            AIS_ViewCube_SetAxesRadius(NativeInstance, theRadius);
            GC.KeepAlive(this);
        }

        /// <returns>
        /// Returns the axes cone radius for representation
        /// </returns>
        public double AxesConeRadius()
        {
            var ret = *(double*)((byte*)NativeInstance + 408);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Sets radius for axes cone.
        /// </summary>
        public void SetAxesConeRadius(double theRadius)
        {
            AIS_ViewCube_SetAxesConeRadius(NativeInstance, theRadius);
            GC.KeepAlive(this);
        }

        /// <returns>
        /// Returns the axes sphere radius for representation
        /// </returns>
        public double AxesSphereRadius()
        {
            var ret = *(double*)((byte*)NativeInstance + 416);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Sets radius for axes sphere.
        /// </summary>
        public void SetAxesSphereRadius(double theRadius)
        {
            AIS_ViewCube_SetAxesSphereRadius(NativeInstance, theRadius);
            GC.KeepAlive(this);
        }

        /// <returns>
        /// The value of axes visibility flag
        /// </returns>
        public bool ToDrawAxes()
        {
            // Bytes 440 to 443 hold the axes, edges, vertices and Y-up flags.
            var ret = *((byte*)NativeInstance + 440) != 0;
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Manages axes drawning flag
        /// </summary>
        public void SetDrawAxes(bool theValue)
        {
            global::AIS_ViewCube* ptr = NativeInstance;
            // Compares against the byte form of the new value, so the presentation is invalidated
            // only when the flag really changes. Setting the same value again costs no
            // recomputation.
            if (*((byte*)ptr + 440) != (theValue ? (byte)1 : (byte)0))
            {
                *(bool*)((byte*)ptr + 440) = theValue;
                // Marks the presentation as needing recomputation, since this flag changes what is
                // drawn.
                PrsMgr_PresentableObject_SetToUpdate((global::PrsMgr_PresentableObject*)ptr, -1);
            }
            GC.KeepAlive(this);
        }

        /// <returns>
        /// The value of edge visibility flag
        /// </returns>
        public bool ToDrawEdges()
        {
            var ret = *((byte*)NativeInstance + 441) != 0;
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Manage edge drawning.
        /// </summary>
        public void SetDrawEdges(bool theValue)
        {
            global::AIS_ViewCube* ptr = NativeInstance;
            if (*((byte*)ptr + 441) != (theValue ? (byte)1 : (byte)0))
            {
                *(bool*)((byte*)ptr + 441) = theValue;
                // Same change check and update request as SetDrawAxes, for the edges flag at
                // offset 441.
                PrsMgr_PresentableObject_SetToUpdate((global::PrsMgr_PresentableObject*)ptr, -1);
            }
            GC.KeepAlive(this);
        }

        /// <returns>
        /// The value of vertex visibility flag
        /// </returns>
        public bool ToDrawVertices()
        {
            var ret = *((byte*)NativeInstance + 442) != 0;
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Manage vertices drawning
        /// </summary>
        public void SetDrawVertices(bool theValue)
        {
            global::AIS_ViewCube* ptr = NativeInstance;
            if (*((byte*)ptr + 442) != (theValue ? (byte)1 : (byte)0))
            {
                *(bool*)((byte*)ptr + 442) = theValue;
                // Same change check and update request as SetDrawAxes, for the vertices flag at
                // offset 442.
                PrsMgr_PresentableObject_SetToUpdate((global::PrsMgr_PresentableObject*)ptr, -1);
            }
            GC.KeepAlive(this);
        }

        /// <returns>
        /// The value of Y-direction flag
        /// </returns>
        public bool IsYup()
        {
            // The Y-up flag is read directly but written only through the native SetYup, which can
            // also update the side labels.
            var ret = *((byte*)NativeInstance + 443) != 0;
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Manage is Y-direction up flag, i.e. upper side of View cube will have
        /// focus parameters like 0,+1,0 instead of 0,0,+1.
        /// </summary>
        public void SetYup(bool theIsYup)
        {
            // Passes true for theToUpdateLabels, so the side labels follow the new up direction.
            AIS_ViewCube_SetYup(NativeInstance, theIsYup, true);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Manage is Y-direction up flag, i.e. upper side of View cube will have
        /// focus parameters like 0,+1,0 instead of 0,0,+1.
        /// </summary>
        public void SetYup(bool theIsYup, bool theToUpdateLabels)
        {
            AIS_ViewCube_SetYup(NativeInstance, theIsYup, theToUpdateLabels);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Sets color of the box.
        /// </summary>
        public void SetBoxColor(TELVIBEX.Occt.Quantity_Color theColor)
        {
            // A null color throws NullReferenceException here, before any native call.
            AIS_ViewCube_SetBoxColor(NativeInstance, theColor.NativeInstance);
            GC.KeepAlive(this);
        }

        /// <returns>
        /// value of Alpha channel (transparency coefficient) for the box.
        /// </returns>
        public double BoxTransparency()
        {
            // Transparency is not read from a fixed offset; it is queried through the native call.
            var ret = AIS_ViewCube_BoxTransparency(NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Sets transparency value for the box.
        /// </summary>
        public void SetBoxTransparency(double theValue)
        {
            AIS_ViewCube_SetBoxTransparency(NativeInstance, theValue);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Sets color of the inner part of the cube.
        /// </summary>
        public void SetInnerColor(TELVIBEX.Occt.Quantity_Color theColor)
        {
            AIS_ViewCube_SetInnerColor(NativeInstance, theColor.NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Sets text label for cube side.
        /// </summary>
        public void SetBoxSideLabel(TELVIBEX.Occt.V3d_TypeOfOrientation theSide, TELVIBEX.Occt.TCollection_AsciiString theLabel)
        {
            // The label is handed over as a native string pointer. A null label throws
            // NullReferenceException before the call.
            AIS_ViewCube_SetBoxSideLabel(NativeInstance, (global::V3d_TypeOfOrientation)theSide, theLabel.NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Sets color of text labels in box sides.
        /// </summary>
        public void SetTextColor(TELVIBEX.Occt.Quantity_Color theColor)
        {
            AIS_ViewCube_SetTextColor(NativeInstance, theColor.NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Manage font for text display.
        /// </summary>
        public void SetFont(TELVIBEX.Occt.TCollection_AsciiString theFont)
        {
            AIS_ViewCube_SetFont(NativeInstance, theFont.NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Manage height of the font.
        /// </summary>
        public void SetFontHeight(double theValue)
        {
            AIS_ViewCube_SetFontHeight(NativeInstance, theValue);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Set custom axes labels
        /// </summary>
        public void SetAxesLabels(TELVIBEX.Occt.TCollection_AsciiString theX, TELVIBEX.Occt.TCollection_AsciiString theY, TELVIBEX.Occt.TCollection_AsciiString theZ)
        {
            // All three labels are required, and any null one throws before the native call.
            AIS_ViewCube_SetAxesLabels(NativeInstance, theX.NativeInstance, theY.NativeInstance, theZ.NativeInstance);
            GC.KeepAlive(this);
        }

        /// <returns>
        /// animation duration.
        /// </returns>
        public double Duration()
        {
            // Duration is queried natively rather than read from an offset.
            var ret = AIS_ViewCube_Duration(NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Manage duration of the animation when orientation is changed.
        /// </summary>
        public void SetDuration(double theValue)
        {
            AIS_ViewCube_SetDuration(NativeInstance, theValue);
            GC.KeepAlive(this);
        }

        /// <returns>
        /// value of camera up vector needs to be reseted or not.
        /// </returns>
        public bool ToResetCameraUp()
        {
            var ret = *((byte*)NativeInstance + 459) != 0;
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Resets camera up vector when orientation is changed.
        /// </summary>
        public void SetResetCamera(bool theToReset)
        {
            // Stores the byte directly at offset 459 without requesting a presentation update,
            // unlike the draw flags.
            global::AIS_ViewCube* ptr = NativeInstance;
            *(bool*)((byte*)ptr + 459) = theToReset;
            GC.KeepAlive(this);
        }

        /// <returns>
        /// value of flag for fit view for selected presentation.
        /// </returns>
        public bool ToFitSelected()
        {
            var ret = *((byte*)NativeInstance + 458) != 0;
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Fit all for the selected presentation when orientation is changed
        /// </summary>
        public void SetFitSelected(bool theToFitSelected)
        {
            // Same direct store, at offset 458, also with no update request.
            global::AIS_ViewCube* ptr = NativeInstance;
            *(bool*)((byte*)ptr + 458) = theToFitSelected;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Method which return true if object has animation that may be used by AIS_AnimationCamera
        /// </summary>
        public new bool HasAnimation()
        {
            var ret = AIS_ViewCube_HasAnimation(NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <exclude/>
        public static new AIS_ViewCube CreateDowncasted(global::AIS_ViewCube* instance)
        {
            // A null native pointer maps to a null wrapper rather than to a wrapper around null.
            if (instance == (void*)IntPtr.Zero)
                return null;
            return new AIS_ViewCube(instance);
        }
    }
}
