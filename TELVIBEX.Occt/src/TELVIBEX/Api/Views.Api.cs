using System;

namespace TELVIBEX.Occt
{
    public unsafe partial class V3d_View
    {
        /// <summary>
        /// The driver's view behind this view; its identification tells the views apart.
        /// </summary>
        public Graphic3d_CView View()
        {
            var view = new Graphic3d_CView(Module1.V3d_View_View((global::V3d_View*) _NativeInstance));
            GC.KeepAlive(this);
            return view;
        }

        /// <summary>
        /// The window the view draws into, or null before one is set.
        /// </summary>
        public Aspect_Window Window()
        {
            var window = Module1.V3d_View_Window((global::V3d_View*) _NativeInstance);
            GC.KeepAlive(this);
            return window == null ? null : new Aspect_Window(window);
        }
    }

    public unsafe partial class V3d_Viewer
    {
        /// <summary>
        /// A viewer on the kernel's own graphic driver.
        /// </summary>
        public V3d_Viewer() : this(Module1.V3d_Viewer_Ctor())
        {
        }

        /// <summary>
        /// A new view of the viewer, with no window yet.
        /// </summary>
        public V3d_View CreateView()
        {
            var view = new V3d_View(Module1.V3d_Viewer_CreateView((global::V3d_Viewer*) _NativeInstance));
            GC.KeepAlive(this);
            return view;
        }
    }

    public unsafe partial class Aspect_Window
    {
        /// <summary>
        /// The window's size in pixels.
        /// </summary>
        public void Size(ref int theWidth, ref int theHeight)
        {
            int width = 0, height = 0;
            Module1.Aspect_Window_Size((global::Aspect_Window*) _NativeInstance, &width, &height);
            theWidth = width;
            theHeight = height;
            GC.KeepAlive(this);
        }
    }

    public unsafe partial class Graphic3d_TransformPers
    {
        /// <summary>
        /// Persistence of the mode around the anchor point.
        /// </summary>
        public Graphic3d_TransformPers(Graphic3d_TransModeFlags theMode, Pnt thePnt)
            : this(Module1.TransformPers_Ctor((int) theMode, thePnt.X, thePnt.Y, thePnt.Z))
        {
        }
    }

    public unsafe partial class Graphic3d_ViewAffinity
    {
        /// <summary>
        /// Shows or hides the object in every view at once (all bits of the mask at offset 8).
        /// </summary>
        public void SetVisible(bool theIsVisible)
        {
            ((uint*) ((nint) _NativeInstance + 8))[0] = theIsVisible ? uint.MaxValue : 0u;
            GC.KeepAlive(this);
        }
    }

    public unsafe partial class PrsMgr_PresentableObject
    {
        public void SetTransformPersistence(Graphic3d_TransformPers theTrsfPers)
        {
            Module1.Presentable_SetTransformPersistence(_NativeInstance, theTrsfPers?.NativeInstance);
            GC.KeepAlive(theTrsfPers);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The object's own view affinity: the views it is shown in. A new object is shown in
        /// every view.
        /// </summary>
        public Graphic3d_ViewAffinity ViewAffinity()
        {
            var affinity = new Graphic3d_ViewAffinity(Module1.Presentable_ViewAffinity(_NativeInstance));
            GC.KeepAlive(this);
            return affinity;
        }
    }

    public unsafe partial class AIS_InteractiveObject
    {
        /// <summary>
        /// Sets the colour; the stand-in kernel keeps no presentation to recompute, so
        /// theToUpdate changes nothing.
        /// </summary>
        public void SetColor(Quantity_Color theColor, bool theToUpdate) => SetColor(theColor);
    }

    public unsafe partial class AIS_InteractiveContext
    {
        /// <summary>
        /// An interactive context that displays its objects in the viewer.
        /// </summary>
        public AIS_InteractiveContext(V3d_Viewer theViewer) : this(Module1.AIS_InteractiveContext_Ctor(theViewer.NativeInstance))
        {
            GC.KeepAlive(theViewer);
        }

        /// <summary>
        /// Shows or hides the object in the one view, leaving its other views as they are.
        /// </summary>
        public void SetViewAffinity(AIS_InteractiveObject theIObj, V3d_View theView, bool theIsVisible)
        {
            using var view = theView.View();
            using var affinity = theIObj.ViewAffinity();
            affinity.SetVisible(view.Identification(), theIsVisible);
            GC.KeepAlive(this);
        }
    }
}
