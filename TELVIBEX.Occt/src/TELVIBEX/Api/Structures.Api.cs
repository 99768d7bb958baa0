using System;

namespace TELVIBEX.Occt
{
    public unsafe partial class AIS_InteractiveContext
    {
        /// <summary>
        /// The presentation manager that holds the presentations of the displayed objects.
        /// </summary>
        public PrsMgr_PresentationManager MainPrsMgr()
        {
            var manager = new PrsMgr_PresentationManager(Module1.Context_MainPrsMgr(_NativeInstance));
            GC.KeepAlive(this);
            return manager;
        }

        /// <summary>
        /// Whether the object is displayed in the display mode. The stand-in kernel keeps no
        /// display modes, so this is whether it is displayed at all.
        /// </summary>
        public bool IsDisplayed(AIS_InteractiveObject theIObj, int theMode) => IsDisplayed(theIObj);

        /// <summary>
        /// The default display mode of the context.
        /// </summary>
        public int DisplayMode()
        {
            int mode = Module1.Context_DisplayMode(_NativeInstance);
            GC.KeepAlive(this);
            return mode;
        }
    }

    public unsafe partial class PrsMgr_PresentationManager
    {
        /// <summary>
        /// Whether the object has a computed presentation in the display mode.
        /// </summary>
        public bool HasPresentation(PrsMgr_PresentableObject thePrsObject, int theMode)
        {
            bool has = Module1.PrsMgr_HasPresentation((global::PrsMgr_PresentationManager*) _NativeInstance, thePrsObject.NativeInstance, theMode);
            GC.KeepAlive(thePrsObject);
            GC.KeepAlive(this);
            return has;
        }

        /// <summary>
        /// The object's presentation in the display mode, or null when it has none.
        /// </summary>
        public PrsMgr_Presentation Presentation(PrsMgr_PresentableObject thePrsObject, int theMode)
        {
            var presentation = Module1.PrsMgr_Presentation((global::PrsMgr_PresentationManager*) _NativeInstance, thePrsObject.NativeInstance, theMode);
            GC.KeepAlive(thePrsObject);
            GC.KeepAlive(this);
            return presentation == null ? null : new PrsMgr_Presentation(presentation);
        }
    }

    public unsafe partial class PrsMgr_Presentation
    {
        /// <summary>
        /// The number of primitive groups the presentation holds.
        /// </summary>
        public int NumberOfGroups()
        {
            int count = Module1.Structure_NumberOfGroups((global::Graphic3d_Structure*) _NativeInstance);
            GC.KeepAlive(this);
            return count;
        }
    }

    public unsafe partial class V3d_Viewer
    {
        /// <summary>
        /// The viewer's structure manager, in which new structures are created.
        /// </summary>
        public Graphic3d_StructureManager StructureManager()
        {
            var manager = new Graphic3d_StructureManager(Module1.V3d_Viewer_StructureManager((global::V3d_Viewer*) _NativeInstance));
            GC.KeepAlive(this);
            return manager;
        }
    }

    public unsafe partial class Graphic3d_PresentationAttributes
    {
        public Graphic3d_PresentationAttributes() : this(Module1.PresentationAttributes_Ctor())
        {
        }

        public void SetColor(Quantity_Color theColor)
        {
            Module1.PresentationAttributes_SetColor((global::Graphic3d_PresentationAttributes*) _NativeInstance, theColor.NativeInstance);
            GC.KeepAlive(theColor);
            GC.KeepAlive(this);
        }
    }

    public unsafe partial class Graphic3d_Structure
    {
        /// <summary>
        /// A new structure of the manager that shows the same groups as theLinked (a linked copy).
        /// </summary>
        public Graphic3d_Structure(Graphic3d_StructureManager theManager, Graphic3d_Structure theLinked)
            : this(Module1.Structure_Ctor(theManager.NativeInstance, (global::Graphic3d_Structure*) theLinked._NativeInstance))
        {
            GC.KeepAlive(theManager);
            GC.KeepAlive(theLinked);
        }

        public void Display()
        {
            Module1.Structure_Display((global::Graphic3d_Structure*) _NativeInstance);
            GC.KeepAlive(this);
        }

        public void Erase()
        {
            Module1.Structure_Erase((global::Graphic3d_Structure*) _NativeInstance);
            GC.KeepAlive(this);
        }

        public bool IsDisplayed()
        {
            bool displayed = Module1.Structure_IsDisplayed((global::Graphic3d_Structure*) _NativeInstance);
            GC.KeepAlive(this);
            return displayed;
        }

        public void Highlight(Graphic3d_PresentationAttributes theStyle, bool theToUpdateMgr)
        {
            Module1.Structure_Highlight((global::Graphic3d_Structure*) _NativeInstance, theStyle.NativeInstance);
            GC.KeepAlive(theStyle);
            GC.KeepAlive(this);
        }

        public bool IsHighlighted()
        {
            bool highlighted = Module1.Structure_IsHighlighted((global::Graphic3d_Structure*) _NativeInstance);
            GC.KeepAlive(this);
            return highlighted;
        }

        public void SetTransformation(TopLoc_Datum3D theTrsf)
        {
            Module1.Structure_SetTransformation((global::Graphic3d_Structure*) _NativeInstance, theTrsf.NativeInstance);
            GC.KeepAlive(theTrsf);
            GC.KeepAlive(this);
        }
    }
}
