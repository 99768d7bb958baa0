/*
 * Wraps a native text label. Most setters forward to exported native functions. The own-anchor
 * flag is instead read and written directly as a byte at a fixed offset in the native object, with
 * no native accessor involved.
 */
namespace TELVIBEX.Occt
{
    public sealed unsafe partial class AIS_TextLabel : AIS_InteractiveObject
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe AIS_TextLabel(global::AIS_TextLabel* nativeInstance) : base((global::AIS_InteractiveObject*)nativeInstance)
        {
        }

        public global::AIS_TextLabel* NativeInstance
        {
            get { return (global::AIS_TextLabel*)_NativeInstance; }
        }

        public void SetText(TCollection_ExtendedString theText)
        {
            // Passes the text wrapper's native pointer to Module1.ajph; a null theText throws
            // before the call is made.
            Module1.ajph((global::AIS_TextLabel*)_NativeInstance, theText.NativeInstance);
            System.GC.KeepAlive(this);
        }

        public void SetHJustification(Graphic3d_HorizontalTextAlignment theHJust)
        {
            // The alignment enums are cast to their native counterparts by numeric value, so the
            // two enum definitions must stay in step.
            Module1.TextLabel_SetHJustification((global::AIS_TextLabel*)_NativeInstance, (global::Graphic3d_HorizontalTextAlignment)theHJust);
            System.GC.KeepAlive(this);
        }

        public void SetVJustification(Graphic3d_VerticalTextAlignment theVJust)
        {
            Module1.TextLabel_SetVJustification((global::AIS_TextLabel*)_NativeInstance, (global::Graphic3d_VerticalTextAlignment)theVJust);
            System.GC.KeepAlive(this);
        }

        public void SetAngle(double theAngle)
        {
            Module1.TextLabel_SetAngle((global::AIS_TextLabel*)_NativeInstance, theAngle);
            System.GC.KeepAlive(this);
        }

        public void SetZoomable(bool theIsZoomable)
        {
            Module1.TextLabel_SetZoomable((global::AIS_TextLabel*)_NativeInstance, theIsZoomable);
            System.GC.KeepAlive(this);
        }

        public void SetHeight(double theHeight)
        {
            Module1.TextLabel_SetHeight((global::AIS_TextLabel*)_NativeInstance, theHeight);
            System.GC.KeepAlive(this);
        }

        public void SetFont(string theFont)
        {
            // Copies the managed string into a newly allocated unmanaged ANSI buffer, so the
            // import receives a zero-terminated sbyte pointer.
            sbyte* font = (sbyte*)System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(theFont);
            Module1.TextLabel_SetFont((global::AIS_TextLabel*)_NativeInstance, font);
            // The buffer is freed as soon as the import returns, so the pointer passed in is valid
            // only while TextLabel_SetFont runs.
            System.Runtime.InteropServices.Marshal.FreeHGlobal((nint)font);
            System.GC.KeepAlive(this);
        }

        public void UnsetOrientation3D()
        {
            Module1.TextLabel_UnsetOrientation3D((global::AIS_TextLabel*)_NativeInstance);
            System.GC.KeepAlive(this);
        }

        public bool HasOrientation3D()
        {
            bool hasOrientation = Module1.TextLabel_HasOrientation3D((global::AIS_TextLabel*)_NativeInstance);
            System.GC.KeepAlive(this);
            return hasOrientation;
        }

        public void SetFlipping(bool theIsFlipping)
        {
            Module1.TextLabel_SetFlipping((global::AIS_TextLabel*)_NativeInstance, theIsFlipping);
            System.GC.KeepAlive(this);
        }

        public bool HasFlipping()
        {
            bool hasFlipping = Module1.TextLabel_HasFlipping((global::AIS_TextLabel*)_NativeInstance);
            System.GC.KeepAlive(this);
            return hasFlipping;
        }

        public bool HasOwnAnchorPoint()
        {
            // Reads byte 401 of the native object; any nonzero value counts as true.
            bool hasOwnAnchor = *(byte*)((nint)_NativeInstance + 401) != 0;
            System.GC.KeepAlive(this);
            return hasOwnAnchor;
        }

        /// <summary>
        /// Writes the flag straight into byte 401, the same byte HasOwnAnchorPoint reads. No native
        /// function is called, so nothing beyond that byte changes.
        /// </summary>
        public void SetOwnAnchorPoint(bool theOwnAnchorPoint)
        {
            *(bool*)((nint)_NativeInstance + 401) = theOwnAnchorPoint;
            System.GC.KeepAlive(this);
        }

        public void SetDisplayType(Aspect_TypeOfDisplayText theDisplayType)
        {
            // Uses the same numeric enum cast as the justification setters.
            Module1.TextLabel_SetDisplayType((global::AIS_TextLabel*)_NativeInstance, (global::Aspect_TypeOfDisplayText)theDisplayType);
            System.GC.KeepAlive(this);
        }

        public void SetColorSubTitle(Quantity_Color theColor)
        {
            Module1.TextLabel_SetColorSubTitle((global::AIS_TextLabel*)_NativeInstance, theColor.NativeInstance);
            System.GC.KeepAlive(this);
        }

        public static AIS_TextLabel CreateDowncasted(global::AIS_TextLabel* instance)
        {
            return new AIS_TextLabel(instance);
        }
    }
}
