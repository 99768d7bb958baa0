using System;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt;
unsafe public sealed partial class V3d_View : Standard_Transient
{
    /// <summary>
    /// The result wraps the pointer the native change accessor returns. Keep this view referenced
    /// for as long as the result is in use.
    /// </summary>
    public Graphic3d_RenderingParams ChangeRenderingParams ()
    {
        // The returned wrapper is built from the native pointer, not from a managed copy made
        // here.
        Graphic3d_RenderingParams ret = new Graphic3d_RenderingParams ( V3d_View_ChangeRenderingParams((global::V3d_View*) _NativeInstance));
        // GC.KeepAlive keeps this wrapper reachable until the native call above has returned, so
        // it cannot be collected while the raw pointer taken from it is still in use. It covers
        // only this call. It does not cover later use of the returned object, which is built from
        // a pointer the native view handed back.
        GC.KeepAlive (this);
        return ret;
    }
    #region Constructors
    /// <summary>
    /// The pointer is handed to the base as is, with no null check and no type check.
    /// </summary>
    internal V3d_View (global::V3d_View* nativeInstance) : base ((global::Standard_Transient*) nativeInstance)
    {
    }
    #endregion
    #region Properties
    /// <summary>
    /// Returns the base's stored pointer retyped as a view pointer. Its lifetime is tied to this
    /// wrapper.
    /// </summary>
    internal global::V3d_View* NativeInstance
    {
        get {
            return (global::V3d_View*)_NativeInstance;
        }
    }
    #endregion
    #region Methods
    /// <unmanaged>void V3d_View::Remove()</unmanaged>
    public void Remove ()
    {
        V3d_View_Remove((global::V3d_View*) _NativeInstance);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::Update() const</unmanaged>
    public void Update ()
    {
        V3d_View_Update((global::V3d_View*) _NativeInstance);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::Redraw() const</unmanaged>
    public void Redraw ()
    {
        V3d_View_Redraw((global::V3d_View*) _NativeInstance);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::Invalidate() const</unmanaged>
    public void Invalidate ()
    {
        V3d_View_Invalidate((global::V3d_View*) _NativeInstance);
        GC.KeepAlive(this);
    }
    /// <unmanaged>bool V3d_View::IsInvalidated() const</unmanaged>
    public bool IsInvalidated ()
    {
        // This goes through a native call, unlike IsInvalidatedImmediate, which reads the field
        // directly.
        var ret = V3d_View_IsInvalidated((global::V3d_View*) _NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }
    /// <unmanaged>bool V3d_View::IsInvalidatedImmediate() const</unmanaged>
    public bool IsInvalidatedImmediate ()
    {
        // Reads the native flag field directly instead of calling a native function. Any nonzero
        // byte is taken as true.
        var ret = ((global::V3d_View*) _NativeInstance)->myIsInvalidedImmediate != 0;
        GC.KeepAlive(this);
        return ret;
    }
    /// <unmanaged>void V3d_View::InvalidateImmediate()</unmanaged>
    public void InvalidateImmediate ()
    {
        ((global::V3d_View*) _NativeInstance)->myIsInvalidedImmediate = 1;
        // The flag was set by writing 1 into the native field above, with no native call. Keeping
        // the wrapper alive ensures the object is still there for that write.
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::MustBeResized()</unmanaged>
    public void MustBeResized ()
    {
        V3d_View_MustBeResized((global::V3d_View*) _NativeInstance);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::DoMapping()</unmanaged>
    public void DoMapping ()
    {
        V3d_View_DoMapping((global::V3d_View*) _NativeInstance);
        GC.KeepAlive(this);
    }
    /// <unmanaged>bool V3d_View::IsEmpty() const</unmanaged>
    public bool IsEmpty ()
    {
        var ret = V3d_View_IsEmpty((global::V3d_View*) _NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }
    /// <unmanaged>void V3d_View::UpdateLights()</unmanaged>
    public void UpdateLights ()
    {
        V3d_View_UpdateLights((global::V3d_View*) _NativeInstance);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::SetAutoZFitMode(Standard_Boolean theIsOn, const Standard_Real theScaleFactor)</unmanaged>
    public void SetAutoZFitMode (bool theIsOn, double theScaleFactor)
    {
        // The native entry takes Standard_Boolean as a byte, so true is sent as 1 and false as 0.
        // The same mapping is used wherever a bool crosses this boundary.
        V3d_View_SetAutoZFitMode((global::V3d_View*) _NativeInstance, (byte)(theIsOn ? 1 : 0), theScaleFactor);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::SetAutoZFitMode(Standard_Boolean theIsOn, const Standard_Real theScaleFactor)</unmanaged>
    public void SetAutoZFitMode (bool theIsOn)
    {
        // Defaults the scale factor to 1.0, meaning the fitted depth range is not enlarged or
        // shrunk.
        V3d_View_SetAutoZFitMode((global::V3d_View*) _NativeInstance, (byte)(theIsOn ? 1 : 0), 1.0);
        GC.KeepAlive(this);
    }
    /// <unmanaged>Standard_Boolean V3d_View::AutoZFitMode() const</unmanaged>
    public bool AutoZFitMode ()
    {
        // Read from the native field directly. Any nonzero value means the mode is on.
        var ret = ((global::V3d_View*) _NativeInstance)->myAutoZFitIsOn != 0;
        GC.KeepAlive(this);
        return ret;
    }
    /// <unmanaged>Standard_Real V3d_View::AutoZFitScaleFactor() const</unmanaged>
    public double AutoZFitScaleFactor ()
    {
        // Raw field read. It returns whatever factor was last stored, even while the auto Z-fit
        // mode is off.
        var ret = ((global::V3d_View*) _NativeInstance)->myAutoZFitScaleFactor;
        GC.KeepAlive(this);
        return ret;
    }
    /// <unmanaged>void V3d_View::AutoZFit()</unmanaged>
    public void AutoZFit ()
    {
        V3d_View_AutoZFit((global::V3d_View*) _NativeInstance);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::ZFitAll(Standard_Real theScaleFactor)</unmanaged>
    public void ZFitAll (double theScaleFactor)
    {
        V3d_View_ZFitAll((global::V3d_View*) _NativeInstance, theScaleFactor);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::ZFitAll()</unmanaged>
    public void ZFitAll ()
    {
        // Defaults the scale factor to 1.0, the same default as the one-argument SetAutoZFitMode.
        V3d_View_ZFitAll((global::V3d_View*) _NativeInstance, 1.0);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::SetBackgroundColor(const Quantity_Color& theColor)</unmanaged>
    public void SetBackgroundColor (Quantity_Color theColor)
    {
        // A null theColor throws NullReferenceException before the native call.
        V3d_View_SetBackgroundColor((global::V3d_View*) _NativeInstance, theColor.NativeInstance);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::SetBackgroundColor(const Quantity_TypeOfColor theType, const Standard_Real theV1, const Standard_Real theV2, const Standard_Real theV3)</unmanaged>
    public void SetBackgroundColor (Quantity_TypeOfColor theType, double theV1, double theV2, double theV3)
    {
        // The enum is cast by numeric value. The managed and native enum members must keep the
        // same values, or theType selects a different colour model for V1 to V3.
        V3d_View_SetBackgroundColor((global::V3d_View*) _NativeInstance, (global::Quantity_TypeOfColor) theType, theV1, theV2, theV3);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::SetBgGradientColors(const Quantity_Color& theColor1, const Quantity_Color& theColor2, const Aspect_GradientFillMethod theFillStyle, const Standard_Boolean theToUpdate)</unmanaged>
    public void SetBgGradientColors (Quantity_Color theColor1, Quantity_Color theColor2, Aspect_GradientFillMethod theFillStyle, bool theToUpdate)
    {
        // Both colour wrappers must be non-null, because their native pointers are read before the
        // call.
        V3d_View_SetBgGradientColors((global::V3d_View*) _NativeInstance, theColor1.NativeInstance, theColor2.NativeInstance, (global::Aspect_GradientFillMethod) theFillStyle, (byte)(theToUpdate ? 1 : 0));
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::SetBgGradientColors(const Quantity_Color& theColor1, const Quantity_Color& theColor2, const Aspect_GradientFillMethod theFillStyle, const Standard_Boolean theToUpdate)</unmanaged>
    public void SetBgGradientColors (Quantity_Color theColor1, Quantity_Color theColor2, Aspect_GradientFillMethod theFillStyle)
    {
        // theToUpdate defaults to 0 here and in the other background overloads, so no redraw
        // follows. FitAll and Reset default to 1 instead.
        V3d_View_SetBgGradientColors((global::V3d_View*) _NativeInstance, theColor1.NativeInstance, theColor2.NativeInstance, (global::Aspect_GradientFillMethod) theFillStyle, 0);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::SetBgGradientColors(const Quantity_Color& theColor1, const Quantity_Color& theColor2, const Aspect_GradientFillMethod theFillStyle, const Standard_Boolean theToUpdate)</unmanaged>
    public void SetBgGradientColors (Quantity_Color theColor1, Quantity_Color theColor2)
    {
        // Defaults to a horizontal gradient with no redraw.
        V3d_View_SetBgGradientColors((global::V3d_View*) _NativeInstance, theColor1.NativeInstance, theColor2.NativeInstance, (global::Aspect_GradientFillMethod) Aspect_GradientFillMethod.Aspect_GFM_HOR, 0);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::SetBgGradientStyle(const Aspect_GradientFillMethod theMethod, const Standard_Boolean theToUpdate)</unmanaged>
    public void SetBgGradientStyle (Aspect_GradientFillMethod theMethod, bool theToUpdate)
    {
        V3d_View_SetBgGradientStyle((global::V3d_View*) _NativeInstance, (global::Aspect_GradientFillMethod) theMethod, (byte)(theToUpdate ? 1 : 0));
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::SetBgGradientStyle(const Aspect_GradientFillMethod theMethod, const Standard_Boolean theToUpdate)</unmanaged>
    public void SetBgGradientStyle (Aspect_GradientFillMethod theMethod)
    {
        // Keeps the given method and requests no redraw.
        V3d_View_SetBgGradientStyle((global::V3d_View*) _NativeInstance, (global::Aspect_GradientFillMethod) theMethod, 0);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::SetBgGradientStyle(const Aspect_GradientFillMethod theMethod, const Standard_Boolean theToUpdate)</unmanaged>
    public void SetBgGradientStyle ()
    {
        // Defaults to a horizontal gradient with no redraw.
        V3d_View_SetBgGradientStyle((global::V3d_View*) _NativeInstance, (global::Aspect_GradientFillMethod) Aspect_GradientFillMethod.Aspect_GFM_HOR, 0);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::SetBackgroundImage(const char* theFileName, const Aspect_FillMethod theFillStyle, const Standard_Boolean theToUpdate)</unmanaged>
    public void SetBackgroundImage (string theFileName, Aspect_FillMethod theFillStyle, bool theToUpdate)
    {
        // Converts to a null-terminated string in the system ANSI code page. Characters outside
        // that page are replaced, so such a path may not name the intended file. A null string
        // gives a zero pointer.
        var arg0 = (sbyte*) Marshal.StringToHGlobalAnsi(theFileName);
        V3d_View_SetBackgroundImage((global::V3d_View*) _NativeInstance, arg0, (global::Aspect_FillMethod) theFillStyle, (byte)(theToUpdate ? 1 : 0));
        // The buffer is released as soon as the call returns, so the native side must not hold on
        // to this pointer. Freeing a zero pointer does nothing.
        Marshal.FreeHGlobal((IntPtr) arg0);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::SetBackgroundImage(const char* theFileName, const Aspect_FillMethod theFillStyle, const Standard_Boolean theToUpdate)</unmanaged>
    public void SetBackgroundImage (string theFileName, Aspect_FillMethod theFillStyle)
    {
        // Same conversion as the full overload. theToUpdate is fixed to 0, so no redraw is
        // requested.
        var arg0 = (sbyte*) Marshal.StringToHGlobalAnsi(theFileName);
        V3d_View_SetBackgroundImage((global::V3d_View*) _NativeInstance, arg0, (global::Aspect_FillMethod) theFillStyle, 0);
        Marshal.FreeHGlobal((IntPtr) arg0);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::SetBackgroundImage(const char* theFileName, const Aspect_FillMethod theFillStyle, const Standard_Boolean theToUpdate)</unmanaged>
    public void SetBackgroundImage (string theFileName)
    {
        // Same conversion as the full overload, with the pointer freed right after the call.
        var arg0 = (sbyte*) Marshal.StringToHGlobalAnsi(theFileName);
        // Defaults to a centered image with no redraw.
        V3d_View_SetBackgroundImage((global::V3d_View*) _NativeInstance, arg0, (global::Aspect_FillMethod) Aspect_FillMethod.Aspect_FM_CENTERED, 0);
        Marshal.FreeHGlobal((IntPtr) arg0);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::SetBgImageStyle(const Aspect_FillMethod theFillStyle, const Standard_Boolean theToUpdate)</unmanaged>
    public void SetBgImageStyle (Aspect_FillMethod theFillStyle, bool theToUpdate)
    {
        V3d_View_SetBgImageStyle((global::V3d_View*) _NativeInstance, (global::Aspect_FillMethod) theFillStyle, (byte)(theToUpdate ? 1 : 0));
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::SetBgImageStyle(const Aspect_FillMethod theFillStyle, const Standard_Boolean theToUpdate)</unmanaged>
    public void SetBgImageStyle (Aspect_FillMethod theFillStyle)
    {
        // No redraw is requested by this overload.
        V3d_View_SetBgImageStyle((global::V3d_View*) _NativeInstance, (global::Aspect_FillMethod) theFillStyle, 0);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::SetBackgroundSkydome(const Aspect_SkydomeBackground& theAspect, const Standard_Boolean theToUpdatePBREnv)</unmanaged>
    public void SetBackgroundSkydome (Aspect_SkydomeBackground theAspect, bool theToUpdatePBREnv)
    {
        // theAspect must be non-null, because its native pointer is read before the call.
        V3d_View_SetBackgroundSkydome((global::V3d_View*) _NativeInstance, theAspect.NativeInstance, (byte)(theToUpdatePBREnv ? 1 : 0));
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::SetBackgroundSkydome(const Aspect_SkydomeBackground& theAspect, const Standard_Boolean theToUpdatePBREnv)</unmanaged>
    public void SetBackgroundSkydome (Aspect_SkydomeBackground theAspect)
    {
        // Unlike the other background setters, this default passes 1, so the PBR environment is
        // updated.
        V3d_View_SetBackgroundSkydome((global::V3d_View*) _NativeInstance, theAspect.NativeInstance, 1);
        GC.KeepAlive(this);
    }
    /// <unmanaged>Standard_Boolean V3d_View::IsImageBasedLighting() const</unmanaged>
    public bool IsImageBasedLighting ()
    {
        var ret = V3d_View_IsImageBasedLighting((global::V3d_View*) _NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }
    /// <unmanaged>void V3d_View::SetImageBasedLighting(const Standard_Boolean theToEnableIBL, const Standard_Boolean theToUpdate)</unmanaged>
    public void SetImageBasedLighting (bool theToEnableIBL, bool theToUpdate)
    {
        V3d_View_SetImageBasedLighting((global::V3d_View*) _NativeInstance, (byte)(theToEnableIBL ? 1 : 0), (byte)(theToUpdate ? 1 : 0));
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::SetImageBasedLighting(const Standard_Boolean theToEnableIBL, const Standard_Boolean theToUpdate)</unmanaged>
    public void SetImageBasedLighting (bool theToEnableIBL)
    {
        // Lighting state changes, but no redraw is requested.
        V3d_View_SetImageBasedLighting((global::V3d_View*) _NativeInstance, (byte)(theToEnableIBL ? 1 : 0), 0);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::GeneratePBREnvironment(const Standard_Boolean theToUpdate)</unmanaged>
    public void GeneratePBREnvironment (bool theToUpdate)
    {
        // Forwards to the image-based-lighting entry with the enable flag fixed at 1.
        V3d_View_SetImageBasedLighting((global::V3d_View*) _NativeInstance, 1, (byte)(theToUpdate ? 1 : 0));
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::GeneratePBREnvironment(const Standard_Boolean theToUpdate)</unmanaged>
    public void GeneratePBREnvironment ()
    {
        // Same forwarding as above, with no redraw requested.
        V3d_View_SetImageBasedLighting((global::V3d_View*) _NativeInstance, 1, 0);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::ClearPBREnvironment(const Standard_Boolean theToUpdate)</unmanaged>
    public void ClearPBREnvironment (bool theToUpdate)
    {
        V3d_View_SetImageBasedLighting((global::V3d_View*) _NativeInstance, 0, (byte)(theToUpdate ? 1 : 0));
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::ClearPBREnvironment(const Standard_Boolean theToUpdate)</unmanaged>
    public void ClearPBREnvironment ()
    {
        V3d_View_SetImageBasedLighting((global::V3d_View*) _NativeInstance, 0, 0);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::SetAxis(const Standard_Real X, const Standard_Real Y, const Standard_Real Z, const Standard_Real Vx, const Standard_Real Vy, const Standard_Real Vz)</unmanaged>
    public void SetAxis (double X, double Y, double Z, double Vx, double Vy, double Vz)
    {
        V3d_View_SetAxis((global::V3d_View*) _NativeInstance, X, Y, Z, Vx, Vy, Vz);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::SetVisualization(const V3d_TypeOfVisualization theType)</unmanaged>
    public void SetVisualization (V3d_TypeOfVisualization theType)
    {
        V3d_View_SetVisualization((global::V3d_View*) _NativeInstance, (global::V3d_TypeOfVisualization) theType);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::SetLightOn()</unmanaged>
    public void SetLightOn ()
    {
        V3d_View_SetLightOn((global::V3d_View*) _NativeInstance);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::SetLightOff()</unmanaged>
    public void SetLightOff ()
    {
        V3d_View_SetLightOff((global::V3d_View*) _NativeInstance);
        GC.KeepAlive(this);
    }
    /// <unmanaged>Standard_Boolean V3d_View::SetImmediateUpdate(Standard_Boolean theImmediateUpdate)</unmanaged>
    public bool SetImmediateUpdate (bool theImmediateUpdate)
    {
        // The native return value is passed through unchanged. Any nonzero result becomes true.
        var ret = V3d_View_SetImmediateUpdate((global::V3d_View*) _NativeInstance, (byte)(theImmediateUpdate ? 1 : 0));
        GC.KeepAlive(this);
        return ret;
    }
    /// <unmanaged>void V3d_View::ZBufferTriedronSetup(const Quantity_Color& theXColor, const Quantity_Color& theYColor, const Quantity_Color& theZColor, const Standard_Real theSizeRatio, const Standard_Real theAxisDiametr, const Standard_Integer theNbFacettes)</unmanaged>
    public void ZBufferTriedronSetup (Quantity_Color theXColor, Quantity_Color theYColor, Quantity_Color theZColor, double theSizeRatio, double theAxisDiametr, int theNbFacettes)
    {
        // All three colour wrappers must be non-null, because their native pointers are read
        // before the call.
        V3d_View_ZBufferTriedronSetup((global::V3d_View*) _NativeInstance, theXColor.NativeInstance, theYColor.NativeInstance, theZColor.NativeInstance, theSizeRatio, theAxisDiametr, theNbFacettes);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::ZBufferTriedronSetup(const Quantity_Color& theXColor, const Quantity_Color& theYColor, const Quantity_Color& theZColor, const Standard_Real theSizeRatio, const Standard_Real theAxisDiametr, const Standard_Integer theNbFacettes)</unmanaged>
    public void ZBufferTriedronSetup (Quantity_Color theXColor, Quantity_Color theYColor, Quantity_Color theZColor, double theSizeRatio, double theAxisDiametr)
    {
        // Defaults the facet count to 12.
        V3d_View_ZBufferTriedronSetup((global::V3d_View*) _NativeInstance, theXColor.NativeInstance, theYColor.NativeInstance, theZColor.NativeInstance, theSizeRatio, theAxisDiametr, 12);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::ZBufferTriedronSetup(const Quantity_Color& theXColor, const Quantity_Color& theYColor, const Quantity_Color& theZColor, const Standard_Real theSizeRatio, const Standard_Real theAxisDiametr, const Standard_Integer theNbFacettes)</unmanaged>
    public void ZBufferTriedronSetup (Quantity_Color theXColor, Quantity_Color theYColor, Quantity_Color theZColor, double theSizeRatio)
    {
        // Defaults the axis diameter to 0.05 and the facet count to 12.
        V3d_View_ZBufferTriedronSetup((global::V3d_View*) _NativeInstance, theXColor.NativeInstance, theYColor.NativeInstance, theZColor.NativeInstance, theSizeRatio, 0.05, 12);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::ZBufferTriedronSetup(const Quantity_Color& theXColor, const Quantity_Color& theYColor, const Quantity_Color& theZColor, const Standard_Real theSizeRatio, const Standard_Real theAxisDiametr, const Standard_Integer theNbFacettes)</unmanaged>
    public void ZBufferTriedronSetup (Quantity_Color theXColor, Quantity_Color theYColor, Quantity_Color theZColor)
    {
        // Defaults to a size ratio of 0.8, an axis diameter of 0.05 and 12 facets.
        V3d_View_ZBufferTriedronSetup((global::V3d_View*) _NativeInstance, theXColor.NativeInstance, theYColor.NativeInstance, theZColor.NativeInstance, 0.8, 0.05, 12);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::TriedronDisplay(const Aspect_TypeOfTriedronPosition thePosition, const Quantity_Color& theColor, const Standard_Real theScale, const V3d_TypeOfVisualization theMode)</unmanaged>
    public void TriedronDisplay (Aspect_TypeOfTriedronPosition thePosition, Quantity_Color theColor, double theScale, V3d_TypeOfVisualization theMode)
    {
        V3d_View_TriedronDisplay((global::V3d_View*) _NativeInstance, (global::Aspect_TypeOfTriedronPosition) thePosition, theColor.NativeInstance, theScale, (global::V3d_TypeOfVisualization) theMode);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::TriedronDisplay(const Aspect_TypeOfTriedronPosition thePosition, const Quantity_Color& theColor, const Standard_Real theScale, const V3d_TypeOfVisualization theMode)</unmanaged>
    public void TriedronDisplay (Aspect_TypeOfTriedronPosition thePosition, Quantity_Color theColor, double theScale)
    {
        // Defaults to wireframe mode when no mode is given.
        V3d_View_TriedronDisplay((global::V3d_View*) _NativeInstance, (global::Aspect_TypeOfTriedronPosition) thePosition, theColor.NativeInstance, theScale, (global::V3d_TypeOfVisualization) V3d_TypeOfVisualization.WIREFRAME);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::TriedronDisplay(const Aspect_TypeOfTriedronPosition thePosition, const Quantity_Color& theColor, const Standard_Real theScale, const V3d_TypeOfVisualization theMode)</unmanaged>
    public void TriedronDisplay (Aspect_TypeOfTriedronPosition thePosition, Quantity_Color theColor)
    {
        // Defaults to a scale of 0.02 and wireframe mode.
        V3d_View_TriedronDisplay((global::V3d_View*) _NativeInstance, (global::Aspect_TypeOfTriedronPosition) thePosition, theColor.NativeInstance, 0.02, (global::V3d_TypeOfVisualization) V3d_TypeOfVisualization.WIREFRAME);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::TriedronErase()</unmanaged>
    public void TriedronErase ()
    {
        V3d_View_TriedronErase((global::V3d_View*) _NativeInstance);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::GraduatedTrihedronDisplay(const Graphic3d_GraduatedTrihedron& theTrihedronData)</unmanaged>
    public void GraduatedTrihedronDisplay (Graphic3d_GraduatedTrihedron theTrihedronData)
    {
        // theTrihedronData must be non-null, because its native pointer is read before the call.
        V3d_View_GraduatedTrihedronDisplay((global::V3d_View*) _NativeInstance, theTrihedronData.NativeInstance);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::GraduatedTrihedronErase()</unmanaged>
    public void GraduatedTrihedronErase ()
    {
        V3d_View_GraduatedTrihedronErase((global::V3d_View*) _NativeInstance);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::SetFront()</unmanaged>
    public void SetFront ()
    {
        V3d_View_SetFront((global::V3d_View*) _NativeInstance);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::Rotate(const Standard_Real Angle, const Standard_Boolean Start)</unmanaged>
    public void Rotate (double Angle, bool Start)
    {
        V3d_View_Rotate((global::V3d_View*) _NativeInstance, Angle, (byte)(Start ? 1 : 0));
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::Rotate(const Standard_Real Angle, const Standard_Boolean Start)</unmanaged>
    public void Rotate (double Angle)
    {
        // Start is always 1 in this overload, so each call begins a new motion from the current
        // state. Use the overload that takes Start to continue one motion.
        V3d_View_Rotate((global::V3d_View*) _NativeInstance, Angle, 1);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::Rotate(const V3d_TypeOfAxe Axe, const Standard_Real Angle, const Standard_Boolean Start)</unmanaged>
    public void Rotate (V3d_TypeOfAxe Axe, double Angle, bool Start)
    {
        V3d_View_Rotate((global::V3d_View*) _NativeInstance, (global::V3d_TypeOfAxe) Axe, Angle, (byte)(Start ? 1 : 0));
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::Rotate(const V3d_TypeOfAxe Axe, const Standard_Real Angle, const Standard_Boolean Start)</unmanaged>
    public void Rotate (V3d_TypeOfAxe Axe, double Angle)
    {
        // Start is fixed to 1, as in every short Rotate, Move, Translate and Turn overload below.
        V3d_View_Rotate((global::V3d_View*) _NativeInstance, (global::V3d_TypeOfAxe) Axe, Angle, 1);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::Rotate(const V3d_TypeOfAxe Axe, const Standard_Real Angle, const Standard_Real X, const Standard_Real Y, const Standard_Real Z, const Standard_Boolean Start)</unmanaged>
    public void Rotate (V3d_TypeOfAxe Axe, double Angle, double X, double Y, double Z, bool Start)
    {
        V3d_View_Rotate((global::V3d_View*) _NativeInstance, (global::V3d_TypeOfAxe) Axe, Angle, X, Y, Z, (byte)(Start ? 1 : 0));
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::Rotate(const V3d_TypeOfAxe Axe, const Standard_Real Angle, const Standard_Real X, const Standard_Real Y, const Standard_Real Z, const Standard_Boolean Start)</unmanaged>
    public void Rotate (V3d_TypeOfAxe Axe, double Angle, double X, double Y, double Z)
    {
        V3d_View_Rotate((global::V3d_View*) _NativeInstance, (global::V3d_TypeOfAxe) Axe, Angle, X, Y, Z, 1);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::Rotate(const Standard_Real Ax, const Standard_Real Ay, const Standard_Real Az, const Standard_Real X, const Standard_Real Y, const Standard_Real Z, const Standard_Boolean Start)</unmanaged>
    public void Rotate (double Ax, double Ay, double Az, double X, double Y, double Z, bool Start)
    {
        V3d_View_Rotate((global::V3d_View*) _NativeInstance, Ax, Ay, Az, X, Y, Z, (byte)(Start ? 1 : 0));
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::Rotate(const Standard_Real Ax, const Standard_Real Ay, const Standard_Real Az, const Standard_Real X, const Standard_Real Y, const Standard_Real Z, const Standard_Boolean Start)</unmanaged>
    public void Rotate (double Ax, double Ay, double Az, double X, double Y, double Z)
    {
        V3d_View_Rotate((global::V3d_View*) _NativeInstance, Ax, Ay, Az, X, Y, Z, 1);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::Rotate(const Standard_Real Ax, const Standard_Real Ay, const Standard_Real Az, const Standard_Boolean Start)</unmanaged>
    public void Rotate (double Ax, double Ay, double Az, bool Start)
    {
        V3d_View_Rotate((global::V3d_View*) _NativeInstance, Ax, Ay, Az, (byte)(Start ? 1 : 0));
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::Rotate(const Standard_Real Ax, const Standard_Real Ay, const Standard_Real Az, const Standard_Boolean Start)</unmanaged>
    public void Rotate (double Ax, double Ay, double Az)
    {
        V3d_View_Rotate((global::V3d_View*) _NativeInstance, Ax, Ay, Az, 1);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::Move(const Standard_Real Length, const Standard_Boolean Start)</unmanaged>
    public void Move (double Length, bool Start)
    {
        V3d_View_Move((global::V3d_View*) _NativeInstance, Length, (byte)(Start ? 1 : 0));
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::Move(const Standard_Real Length, const Standard_Boolean Start)</unmanaged>
    public void Move (double Length)
    {
        // Start fixed to 1, so the current camera state is taken as the new reference.
        V3d_View_Move((global::V3d_View*) _NativeInstance, Length, 1);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::Move(const V3d_TypeOfAxe Axe, const Standard_Real Length, const Standard_Boolean Start)</unmanaged>
    public void Move (V3d_TypeOfAxe Axe, double Length, bool Start)
    {
        V3d_View_Move((global::V3d_View*) _NativeInstance, (global::V3d_TypeOfAxe) Axe, Length, (byte)(Start ? 1 : 0));
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::Move(const V3d_TypeOfAxe Axe, const Standard_Real Length, const Standard_Boolean Start)</unmanaged>
    public void Move (V3d_TypeOfAxe Axe, double Length)
    {
        V3d_View_Move((global::V3d_View*) _NativeInstance, (global::V3d_TypeOfAxe) Axe, Length, 1);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::Move(const Standard_Real Dx, const Standard_Real Dy, const Standard_Real Dz, const Standard_Boolean Start)</unmanaged>
    public void Move (double Dx, double Dy, double Dz, bool Start)
    {
        V3d_View_Move((global::V3d_View*) _NativeInstance, Dx, Dy, Dz, (byte)(Start ? 1 : 0));
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::Move(const Standard_Real Dx, const Standard_Real Dy, const Standard_Real Dz, const Standard_Boolean Start)</unmanaged>
    public void Move (double Dx, double Dy, double Dz)
    {
        V3d_View_Move((global::V3d_View*) _NativeInstance, Dx, Dy, Dz, 1);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::Translate(const Standard_Real Length, const Standard_Boolean Start)</unmanaged>
    public void Translate (double Length, bool Start)
    {
        V3d_View_Translate((global::V3d_View*) _NativeInstance, Length, (byte)(Start ? 1 : 0));
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::Translate(const Standard_Real Length, const Standard_Boolean Start)</unmanaged>
    public void Translate (double Length)
    {
        V3d_View_Translate((global::V3d_View*) _NativeInstance, Length, 1);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::Translate(const V3d_TypeOfAxe Axe, const Standard_Real Length, const Standard_Boolean Start)</unmanaged>
    public void Translate (V3d_TypeOfAxe Axe, double Length, bool Start)
    {
        V3d_View_Translate((global::V3d_View*) _NativeInstance, (global::V3d_TypeOfAxe) Axe, Length, (byte)(Start ? 1 : 0));
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::Translate(const V3d_TypeOfAxe Axe, const Standard_Real Length, const Standard_Boolean Start)</unmanaged>
    public void Translate (V3d_TypeOfAxe Axe, double Length)
    {
        V3d_View_Translate((global::V3d_View*) _NativeInstance, (global::V3d_TypeOfAxe) Axe, Length, 1);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::Translate(const Standard_Real Dx, const Standard_Real Dy, const Standard_Real Dz, const Standard_Boolean Start)</unmanaged>
    public void Translate (double Dx, double Dy, double Dz, bool Start)
    {
        V3d_View_Translate((global::V3d_View*) _NativeInstance, Dx, Dy, Dz, (byte)(Start ? 1 : 0));
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::Translate(const Standard_Real Dx, const Standard_Real Dy, const Standard_Real Dz, const Standard_Boolean Start)</unmanaged>
    public void Translate (double Dx, double Dy, double Dz)
    {
        V3d_View_Translate((global::V3d_View*) _NativeInstance, Dx, Dy, Dz, 1);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::Place(const Standard_Integer theXp, const Standard_Integer theYp, const Standard_Real theZoomFactor)</unmanaged>
    public void Place (int theXp, int theYp, double theZoomFactor)
    {
        V3d_View_Place((global::V3d_View*) _NativeInstance, theXp, theYp, theZoomFactor);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::Place(const Standard_Integer theXp, const Standard_Integer theYp, const Standard_Real theZoomFactor)</unmanaged>
    public void Place (int theXp, int theYp)
    {
        // The zoom factor defaults to 1.0, which places the point without changing scale.
        V3d_View_Place((global::V3d_View*) _NativeInstance, theXp, theYp, 1.0);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::Turn(const Standard_Real Angle, const Standard_Boolean Start)</unmanaged>
    public void Turn (double Angle, bool Start)
    {
        V3d_View_Turn((global::V3d_View*) _NativeInstance, Angle, (byte)(Start ? 1 : 0));
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::Turn(const Standard_Real Angle, const Standard_Boolean Start)</unmanaged>
    public void Turn (double Angle)
    {
        V3d_View_Turn((global::V3d_View*) _NativeInstance, Angle, 1);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::Turn(const V3d_TypeOfAxe Axe, const Standard_Real Angle, const Standard_Boolean Start)</unmanaged>
    public void Turn (V3d_TypeOfAxe Axe, double Angle, bool Start)
    {
        V3d_View_Turn((global::V3d_View*) _NativeInstance, (global::V3d_TypeOfAxe) Axe, Angle, (byte)(Start ? 1 : 0));
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::Turn(const V3d_TypeOfAxe Axe, const Standard_Real Angle, const Standard_Boolean Start)</unmanaged>
    public void Turn (V3d_TypeOfAxe Axe, double Angle)
    {
        V3d_View_Turn((global::V3d_View*) _NativeInstance, (global::V3d_TypeOfAxe) Axe, Angle, 1);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::Turn(const Standard_Real Ax, const Standard_Real Ay, const Standard_Real Az, const Standard_Boolean Start)</unmanaged>
    public void Turn (double Ax, double Ay, double Az, bool Start)
    {
        V3d_View_Turn((global::V3d_View*) _NativeInstance, Ax, Ay, Az, (byte)(Start ? 1 : 0));
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::Turn(const Standard_Real Ax, const Standard_Real Ay, const Standard_Real Az, const Standard_Boolean Start)</unmanaged>
    public void Turn (double Ax, double Ay, double Az)
    {
        V3d_View_Turn((global::V3d_View*) _NativeInstance, Ax, Ay, Az, 1);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::SetTwist(const Standard_Real Angle)</unmanaged>
    public void SetTwist (double Angle)
    {
        V3d_View_SetTwist((global::V3d_View*) _NativeInstance, Angle);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::SetEye(const Standard_Real X, const Standard_Real Y, const Standard_Real Z)</unmanaged>
    public void SetEye (double X, double Y, double Z)
    {
        V3d_View_SetEye((global::V3d_View*) _NativeInstance, X, Y, Z);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::SetDepth(const Standard_Real Depth)</unmanaged>
    public void SetDepth (double Depth)
    {
        V3d_View_SetDepth((global::V3d_View*) _NativeInstance, Depth);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::SetProj(const V3d_TypeOfOrientation theOrientation, const Standard_Boolean theIsYup)</unmanaged>
    public void SetProj (V3d_TypeOfOrientation theOrientation, bool theIsYup)
    {
        V3d_View_SetProj((global::V3d_View*) _NativeInstance, (global::V3d_TypeOfOrientation) theOrientation, (byte)(theIsYup ? 1 : 0));
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::SetProj(const V3d_TypeOfOrientation theOrientation, const Standard_Boolean theIsYup)</unmanaged>
    public void SetProj (V3d_TypeOfOrientation theOrientation)
    {
        // Passes 0 for theIsYup. Callers that need the Y-up convention must use the two-argument
        // form.
        V3d_View_SetProj((global::V3d_View*) _NativeInstance, (global::V3d_TypeOfOrientation) theOrientation, 0);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::SetProj(const Standard_Real Vx, const Standard_Real Vy, const Standard_Real Vz)</unmanaged>
    public void SetProj (double Vx, double Vy, double Vz)
    {
        V3d_View_SetProj((global::V3d_View*) _NativeInstance, Vx, Vy, Vz);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::SetAt(const Standard_Real X, const Standard_Real Y, const Standard_Real Z)</unmanaged>
    public void SetAt (double X, double Y, double Z)
    {
        V3d_View_SetAt((global::V3d_View*) _NativeInstance, X, Y, Z);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::SetUp(const V3d_TypeOfOrientation Orientation)</unmanaged>
    public void SetUp (V3d_TypeOfOrientation Orientation)
    {
        V3d_View_SetUp((global::V3d_View*) _NativeInstance, (global::V3d_TypeOfOrientation) Orientation);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::SetUp(const Standard_Real Vx, const Standard_Real Vy, const Standard_Real Vz)</unmanaged>
    public void SetUp (double Vx, double Vy, double Vz)
    {
        V3d_View_SetUp((global::V3d_View*) _NativeInstance, Vx, Vy, Vz);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::SetViewOrientationDefault()</unmanaged>
    public void SetViewOrientationDefault ()
    {
        V3d_View_SetViewOrientationDefault((global::V3d_View*) _NativeInstance);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::ResetViewOrientation()</unmanaged>
    public void ResetViewOrientation ()
    {
        V3d_View_ResetViewOrientation((global::V3d_View*) _NativeInstance);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::Panning(const Standard_Real theDXv, const Standard_Real theDYv, const Standard_Real theZoomFactor, const Standard_Boolean theToStart)</unmanaged>
    public void Panning (double theDXv, double theDYv, double theZoomFactor, bool theToStart)
    {
        V3d_View_Panning((global::V3d_View*) _NativeInstance, theDXv, theDYv, theZoomFactor, (byte)(theToStart ? 1 : 0));
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::Panning(const Standard_Real theDXv, const Standard_Real theDYv, const Standard_Real theZoomFactor, const Standard_Boolean theToStart)</unmanaged>
    public void Panning (double theDXv, double theDYv, double theZoomFactor)
    {
        // Starts a new pan each call. The full overload is needed to continue one drag with
        // theToStart false.
        V3d_View_Panning((global::V3d_View*) _NativeInstance, theDXv, theDYv, theZoomFactor, 1);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::Panning(const Standard_Real theDXv, const Standard_Real theDYv, const Standard_Real theZoomFactor, const Standard_Boolean theToStart)</unmanaged>
    public void Panning (double theDXv, double theDYv)
    {
        // Defaults to a zoom factor of 1.0 and starts a new pan.
        V3d_View_Panning((global::V3d_View*) _NativeInstance, theDXv, theDYv, 1.0, 1);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::SetCenter(const Standard_Integer theXp, const Standard_Integer theYp)</unmanaged>
    public void SetCenter (int theXp, int theYp)
    {
        V3d_View_SetCenter((global::V3d_View*) _NativeInstance, theXp, theYp);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::SetSize(const Standard_Real theSize)</unmanaged>
    public void SetSize (double theSize)
    {
        V3d_View_SetSize((global::V3d_View*) _NativeInstance, theSize);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::SetZSize(const Standard_Real SetZSize)</unmanaged>
    public void SetZSize (double SetZSize)
    {
        V3d_View_SetZSize((global::V3d_View*) _NativeInstance, SetZSize);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::SetZoom(const Standard_Real Coef, const Standard_Boolean Start)</unmanaged>
    public void SetZoom (double Coef, bool Start)
    {
        V3d_View_SetZoom((global::V3d_View*) _NativeInstance, Coef, (byte)(Start ? 1 : 0));
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::SetZoom(const Standard_Real Coef, const Standard_Boolean Start)</unmanaged>
    public void SetZoom (double Coef)
    {
        V3d_View_SetZoom((global::V3d_View*) _NativeInstance, Coef, 1);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::SetScale(const Standard_Real Coef)</unmanaged>
    public void SetScale (double Coef)
    {
        V3d_View_SetScale((global::V3d_View*) _NativeInstance, Coef);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::SetAxialScale(const Standard_Real Sx, const Standard_Real Sy, const Standard_Real Sz)</unmanaged>
    public void SetAxialScale (double Sx, double Sy, double Sz)
    {
        V3d_View_SetAxialScale((global::V3d_View*) _NativeInstance, Sx, Sy, Sz);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::FitAll(const Standard_Real theMinXv, const Standard_Real theMinYv, const Standard_Real theMaxXv, const Standard_Real theMaxYv)</unmanaged>
    public void FitAll (double theMinXv, double theMinYv, double theMaxXv, double theMaxYv)
    {
        V3d_View_FitAll((global::V3d_View*) _NativeInstance, theMinXv, theMinYv, theMaxXv, theMaxYv);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::FitAll(const Bnd_Box& theBox, const Standard_Real theMargin, const Standard_Boolean theToUpdate)</unmanaged>
    public void FitAll (Bnd_Box theBox, double theMargin, bool theToUpdate)
    {
        // theBox must be non-null, because its native pointer is read here.
        V3d_View_FitAll((global::V3d_View*) _NativeInstance, theBox.NativeInstance, theMargin, (byte)(theToUpdate ? 1 : 0));
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::FitAll(const Bnd_Box& theBox, const Standard_Real theMargin, const Standard_Boolean theToUpdate)</unmanaged>
    public void FitAll (Bnd_Box theBox, double theMargin)
    {
        // The box overloads redraw by default, unlike the background setters.
        V3d_View_FitAll((global::V3d_View*) _NativeInstance, theBox.NativeInstance, theMargin, 1);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::FitAll(const Bnd_Box& theBox, const Standard_Real theMargin, const Standard_Boolean theToUpdate)</unmanaged>
    public void FitAll (Bnd_Box theBox)
    {
        // The default margin of 0.01 is a fraction of the view, not a model length.
        V3d_View_FitAll((global::V3d_View*) _NativeInstance, theBox.NativeInstance, 0.01, 1);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::FitAll(const Standard_Real theMargin, const Standard_Boolean theToUpdate)</unmanaged>
    public void FitAll (double theMargin, bool theToUpdate)
    {
        V3d_View_FitAll((global::V3d_View*) _NativeInstance, theMargin, (byte)(theToUpdate ? 1 : 0));
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::FitAll(const Standard_Real theMargin, const Standard_Boolean theToUpdate)</unmanaged>
    public void FitAll (double theMargin)
    {
        // The margin is a fraction of the view. A redraw is requested.
        V3d_View_FitAll((global::V3d_View*) _NativeInstance, theMargin, 1);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::FitAll(const Standard_Real theMargin, const Standard_Boolean theToUpdate)</unmanaged>
    public void FitAll ()
    {
        // Uses a 0.01 margin and redraws.
        V3d_View_FitAll((global::V3d_View*) _NativeInstance, 0.01, 1);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::DepthFitAll(const Standard_Real Aspect, const Standard_Real Margin)</unmanaged>
    public void DepthFitAll (double Aspect, double Margin)
    {
        V3d_View_DepthFitAll((global::V3d_View*) _NativeInstance, Aspect, Margin);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::DepthFitAll(const Standard_Real Aspect, const Standard_Real Margin)</unmanaged>
    public void DepthFitAll (double Aspect)
    {
        // The margin defaults to 0.01.
        V3d_View_DepthFitAll((global::V3d_View*) _NativeInstance, Aspect, 0.01);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::DepthFitAll(const Standard_Real Aspect, const Standard_Real Margin)</unmanaged>
    public void DepthFitAll ()
    {
        // Both the aspect and the margin default to 0.01.
        V3d_View_DepthFitAll((global::V3d_View*) _NativeInstance, 0.01, 0.01);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::WindowFit(const Standard_Integer theMinXp, const Standard_Integer theMinYp, const Standard_Integer theMaxXp, const Standard_Integer theMaxYp)</unmanaged>
    public void WindowFit (int theMinXp, int theMinYp, int theMaxXp, int theMaxYp)
    {
        V3d_View_WindowFit((global::V3d_View*) _NativeInstance, theMinXp, theMinYp, theMaxXp, theMaxYp);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::SetViewMappingDefault()</unmanaged>
    public void SetViewMappingDefault ()
    {
        V3d_View_SetViewMappingDefault((global::V3d_View*) _NativeInstance);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::ResetViewMapping()</unmanaged>
    public void ResetViewMapping ()
    {
        V3d_View_ResetViewMapping((global::V3d_View*) _NativeInstance);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::Reset(const Standard_Boolean theToUpdate)</unmanaged>
    public void Reset (bool theToUpdate)
    {
        V3d_View_Reset((global::V3d_View*) _NativeInstance, (byte)(theToUpdate ? 1 : 0));
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::Reset(const Standard_Boolean theToUpdate)</unmanaged>
    public void Reset ()
    {
        // Redraws by default.
        V3d_View_Reset((global::V3d_View*) _NativeInstance, 1);
        GC.KeepAlive(this);
    }
    /// <unmanaged>Standard_Integer V3d_View::Convert(const Standard_Real Vv) const</unmanaged>
    public int Convert (double Vv)
    {
        // Overloads are chosen by argument type. A double view length returns whole pixels, and an
        // int pixel count returns a view length. Passing a literal such as 10 picks the
        // pixel-to-view form; 10.0 picks the other.
        var ret = V3d_View_Convert((global::V3d_View*) _NativeInstance, Vv);
        GC.KeepAlive(this);
        return ret;
    }
    /// <unmanaged>Standard_Real V3d_View::Convert(const Standard_Integer Vp) const</unmanaged>
    public double Convert (int Vp)
    {
        // Converts a pixel count back to view units. Rounding in the other direction means a round
        // trip need not return the starting value.
        var ret = V3d_View_Convert((global::V3d_View*) _NativeInstance, Vp);
        GC.KeepAlive(this);
        return ret;
    }
    /// <unmanaged>void V3d_View::Convert(const Standard_Integer Xp, const Standard_Integer Yp, Standard_Real& X, Standard_Real& Y, Standard_Real& Z) const</unmanaged>
    public void Convert (int Xp, int Yp, ref double X, ref double Y, ref double Z)
    {
        // The pixel's point on the view plane, in world coordinates.
        fixed (double* x = &X, y = &Y, z = &Z)
            V3d_View_Convert((global::V3d_View*) _NativeInstance, Xp, Yp, x, y, z);
        GC.KeepAlive(this);
    }
    /// <unmanaged>const Handle(Graphic3d_Camera)& V3d_View::Camera() const</unmanaged>
    public Graphic3d_Camera Camera ()
    {
        // The view's own camera: a new wrapper each call around the same native camera.
        Graphic3d_Camera ret = new Graphic3d_Camera ( V3d_View_Camera((global::V3d_View*) _NativeInstance));
        GC.KeepAlive (this);
        return ret;
    }
    /// <unmanaged>void V3d_View::GradientBackgroundColors(Quantity_Color& theColor1, Quantity_Color& theColor2)</unmanaged>
    public void GradientBackgroundColors (Quantity_Color theColor1, Quantity_Color theColor2)
    {
        // The native signature takes both colours by non-const reference. The two wrappers passed
        // in receive the current gradient colours, so the caller must supply live objects.
        V3d_View_GradientBackgroundColors((global::V3d_View*) _NativeInstance, theColor1.NativeInstance, theColor2.NativeInstance);
        GC.KeepAlive(this);
    }
    /// <unmanaged>Standard_Real V3d_View::Scale() const</unmanaged>
    public double Scale ()
    {
        var ret = V3d_View_Scale((global::V3d_View*) _NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }
    /// <unmanaged>void V3d_View::AxialScale(const Standard_Integer Dx, const Standard_Integer Dy, const V3d_TypeOfAxe Axis)</unmanaged>
    public void AxialScale (int Dx, int Dy, V3d_TypeOfAxe Axis)
    {
        V3d_View_AxialScale((global::V3d_View*) _NativeInstance, Dx, Dy, (global::V3d_TypeOfAxe) Axis);
        GC.KeepAlive(this);
    }
    /// <unmanaged>Standard_Real V3d_View::ZSize() const</unmanaged>
    public double ZSize ()
    {
        var ret = V3d_View_ZSize((global::V3d_View*) _NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }
    /// <unmanaged>Standard_Real V3d_View::Depth() const</unmanaged>
    public double Depth ()
    {
        var ret = V3d_View_Depth((global::V3d_View*) _NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }
    /// <unmanaged>void V3d_View::Eye(Standard_Real& X, Standard_Real& Y, Standard_Real& Z) const</unmanaged>
    public void Eye (ref double X, ref double Y, ref double Z)
    {
        fixed (double* x = &X, y = &Y, z = &Z)
            V3d_View_Eye((global::V3d_View*) _NativeInstance, x, y, z);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::At(Standard_Real& X, Standard_Real& Y, Standard_Real& Z) const</unmanaged>
    public void At (ref double X, ref double Y, ref double Z)
    {
        fixed (double* x = &X, y = &Y, z = &Z)
            V3d_View_At((global::V3d_View*) _NativeInstance, x, y, z);
        GC.KeepAlive(this);
    }
    /// <unmanaged>Standard_Real V3d_View::Twist() const</unmanaged>
    public double Twist ()
    {
        var ret = V3d_View_Twist((global::V3d_View*) _NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }
    /// <unmanaged>Graphic3d_TypeOfShadingModel V3d_View::ShadingModel() const</unmanaged>
    public Graphic3d_TypeOfShadingModel ShadingModel ()
    {
        // The native enum value is cast by number. The managed and native members must stay in
        // step.
        var ret = V3d_View_ShadingModel((global::V3d_View*) _NativeInstance);
        GC.KeepAlive(this);
        return (Graphic3d_TypeOfShadingModel) ret;
    }
    /// <unmanaged>void V3d_View::SetShadingModel(const Graphic3d_TypeOfShadingModel theShadingModel)</unmanaged>
    public void SetShadingModel (Graphic3d_TypeOfShadingModel theShadingModel)
    {
        V3d_View_SetShadingModel((global::V3d_View*) _NativeInstance, (global::Graphic3d_TypeOfShadingModel) theShadingModel);
        GC.KeepAlive(this);
    }
    /// <unmanaged>V3d_TypeOfVisualization V3d_View::Visualization() const</unmanaged>
    public V3d_TypeOfVisualization Visualization ()
    {
        var ret = V3d_View_Visualization((global::V3d_View*) _NativeInstance);
        GC.KeepAlive(this);
        // Cast by numeric value, as in ShadingModel.
        return (V3d_TypeOfVisualization) ret;
    }
    /// <unmanaged>Standard_Integer V3d_View::LightLimit() const</unmanaged>
    public int LightLimit ()
    {
        var ret = V3d_View_LightLimit((global::V3d_View*) _NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }
    /// <unmanaged>Standard_Boolean V3d_View::IfWindow() const</unmanaged>
    public bool IfWindow ()
    {
        var ret = V3d_View_IfWindow((global::V3d_View*) _NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }
    /// <unmanaged>V3d_TypeOfView V3d_View::Type() const</unmanaged>
    public V3d_TypeOfView Type ()
    {
        var ret = V3d_View_Type((global::V3d_View*) _NativeInstance);
        GC.KeepAlive(this);
        // Cast by numeric value, as in ShadingModel.
        return (V3d_TypeOfView) ret;
    }
    /// <unmanaged>void V3d_View::Pan(const Standard_Integer theDXp, const Standard_Integer theDYp, const Standard_Real theZoomFactor, const Standard_Boolean theToStart)</unmanaged>
    public void Pan (int theDXp, int theDYp, double theZoomFactor, bool theToStart)
    {
        V3d_View_Pan((global::V3d_View*) _NativeInstance, theDXp, theDYp, theZoomFactor, (byte)(theToStart ? 1 : 0));
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::Pan(const Standard_Integer theDXp, const Standard_Integer theDYp, const Standard_Real theZoomFactor, const Standard_Boolean theToStart)</unmanaged>
    public void Pan (int theDXp, int theDYp, double theZoomFactor)
    {
        // Starts a new pan with the given zoom factor.
        V3d_View_Pan((global::V3d_View*) _NativeInstance, theDXp, theDYp, theZoomFactor, 1);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::Pan(const Standard_Integer theDXp, const Standard_Integer theDYp, const Standard_Real theZoomFactor, const Standard_Boolean theToStart)</unmanaged>
    public void Pan (int theDXp, int theDYp)
    {
        // Defaults to a zoom factor of 1.0 and starts a new pan.
        V3d_View_Pan((global::V3d_View*) _NativeInstance, theDXp, theDYp, 1.0, 1);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::Zoom(const Standard_Integer theXp1, const Standard_Integer theYp1, const Standard_Integer theXp2, const Standard_Integer theYp2)</unmanaged>
    public void Zoom (int theXp1, int theYp1, int theXp2, int theYp2)
    {
        V3d_View_Zoom((global::V3d_View*) _NativeInstance, theXp1, theYp1, theXp2, theYp2);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::StartZoomAtPoint(const Standard_Integer theXp, const Standard_Integer theYp)</unmanaged>
    public void StartZoomAtPoint (int theXp, int theYp)
    {
        V3d_View_StartZoomAtPoint((global::V3d_View*) _NativeInstance, theXp, theYp);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::ZoomAtPoint(const Standard_Integer theMouseStartX, const Standard_Integer theMouseStartY, const Standard_Integer theMouseEndX, const Standard_Integer theMouseEndY)</unmanaged>
    public void ZoomAtPoint (int theMouseStartX, int theMouseStartY, int theMouseEndX, int theMouseEndY)
    {
        V3d_View_ZoomAtPoint((global::V3d_View*) _NativeInstance, theMouseStartX, theMouseStartY, theMouseEndX, theMouseEndY);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::StartRotation(const Standard_Integer X, const Standard_Integer Y, const Standard_Real zRotationThreshold)</unmanaged>
    public void StartRotation (int X, int Y, double zRotationThreshold)
    {
        V3d_View_StartRotation((global::V3d_View*) _NativeInstance, X, Y, zRotationThreshold);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::StartRotation(const Standard_Integer X, const Standard_Integer Y, const Standard_Real zRotationThreshold)</unmanaged>
    public void StartRotation (int X, int Y)
    {
        // Defaults the Z-rotation threshold to 0.0.
        V3d_View_StartRotation((global::V3d_View*) _NativeInstance, X, Y, 0.0);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::Rotation(const Standard_Integer X, const Standard_Integer Y)</unmanaged>
    public void Rotation (int X, int Y)
    {
        V3d_View_Rotation((global::V3d_View*) _NativeInstance, X, Y);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::SetFocale(const Standard_Real Focale)</unmanaged>
    public void SetFocale (double Focale)
    {
        V3d_View_SetFocale((global::V3d_View*) _NativeInstance, Focale);
        GC.KeepAlive(this);
    }
    /// <unmanaged>Standard_Real V3d_View::Focale() const</unmanaged>
    public double Focale ()
    {
        var ret = V3d_View_Focale((global::V3d_View*) _NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }
    /// <unmanaged>void V3d_View::SetComputedMode(const Standard_Boolean theMode)</unmanaged>
    public void SetComputedMode (bool theMode)
    {
        V3d_View_SetComputedMode((global::V3d_View*) _NativeInstance, (byte)(theMode ? 1 : 0));
        GC.KeepAlive(this);
    }
    /// <unmanaged>Standard_Boolean V3d_View::ComputedMode() const</unmanaged>
    public bool ComputedMode ()
    {
        var ret = V3d_View_ComputedMode((global::V3d_View*) _NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }
    /// <unmanaged>void V3d_View::WindowFitAll(const Standard_Integer Xmin, const Standard_Integer Ymin, const Standard_Integer Xmax, const Standard_Integer Ymax)</unmanaged>
    public void WindowFitAll (int Xmin, int Ymin, int Xmax, int Ymax)
    {
        // Forwards to the same native entry as WindowFit with the same four pixel bounds. The two
        // methods behave alike.
        V3d_View_WindowFit((global::V3d_View*) _NativeInstance, Xmin, Ymin, Xmax, Ymax);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::SetGridActivity(const Standard_Boolean aFlag)</unmanaged>
    public void SetGridActivity (bool aFlag)
    {
        V3d_View_SetGridActivity((global::V3d_View*) _NativeInstance, (byte)(aFlag ? 1 : 0));
        GC.KeepAlive(this);
    }
    /// <unmanaged>Standard_Boolean V3d_View::ToPixMap(Image_PixMap& theImage, const V3d_ImageDumpOptions& theParams)</unmanaged>
    public bool ToPixMap (Image_PixMap theImage, V3d_ImageDumpOptions theParams)
    {
        // The image is reached through its native pointer and filled in place. The returned flag
        // is the native result, passed through unchanged.
        var arg0 = theImage.NativeInstance;
        var ret = V3d_View_ToPixMap((global::V3d_View*) _NativeInstance, arg0, theParams.NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }
    /// <unmanaged>void V3d_View::SetBackFacingModel(const Graphic3d_TypeOfBackfacingModel theModel)</unmanaged>
    public void SetBackFacingModel (Graphic3d_TypeOfBackfacingModel theModel)
    {
        V3d_View_SetBackFacingModel((global::V3d_View*) _NativeInstance, (global::Graphic3d_TypeOfBackfacingModel) theModel);
        GC.KeepAlive(this);
    }
    /// <unmanaged>void V3d_View::SetBackFacingModel(const Graphic3d_TypeOfBackfacingModel theModel)</unmanaged>
    public void SetBackFacingModel ()
    {
        // Defaults to the Auto back-facing model.
        V3d_View_SetBackFacingModel((global::V3d_View*) _NativeInstance, (global::Graphic3d_TypeOfBackfacingModel) Graphic3d_TypeOfBackfacingModel.Auto);
        GC.KeepAlive(this);
    }
    /// <unmanaged>Graphic3d_TypeOfBackfacingModel V3d_View::BackFacingModel() const</unmanaged>
    public Graphic3d_TypeOfBackfacingModel BackFacingModel ()
    {
        var ret = V3d_View_BackFacingModel((global::V3d_View*) _NativeInstance);
        GC.KeepAlive(this);
        // Cast by numeric value, as in ShadingModel.
        return (Graphic3d_TypeOfBackfacingModel) ret;
    }
    /// <unmanaged>Standard_Integer V3d_View::PlaneLimit() const</unmanaged>
    public int PlaneLimit ()
    {
        var ret = V3d_View_PlaneLimit((global::V3d_View*) _NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }
    /// <unmanaged>Standard_Boolean V3d_View::IsCullingEnabled() const</unmanaged>
    public bool IsCullingEnabled ()
    {
        // Only the On state counts as enabled. Any other culling state reads as false, so this is
        // not the inverse of an "is Off" check.
        var ret = V3d_View_RenderingParams((global::V3d_View*) _NativeInstance)->FrustumCullingState == global::Graphic3d_RenderingParams.FrustumCulling.Graphic3d_RenderingParams_FrustumCulling_On;
        GC.KeepAlive(this);
        return ret;
    }
    /// <unmanaged>void V3d_View::SetFrustumCulling(const Standard_Boolean theMode)</unmanaged>
    public void SetFrustumCulling (bool theMode)
    {
        // Only the On and Off states are ever written here. A view left in any other culling state
        // is overwritten with one of these two.
        global::Graphic3d_RenderingParams.FrustumCulling arg0 = theMode ? global::Graphic3d_RenderingParams.FrustumCulling.Graphic3d_RenderingParams_FrustumCulling_On : global::Graphic3d_RenderingParams.FrustumCulling.Graphic3d_RenderingParams_FrustumCulling_Off;
        // This writes straight into the parameter block returned by the native change accessor. No
        // redraw or invalidation is issued in this method.
        V3d_View_ChangeRenderingParams((global::V3d_View*) _NativeInstance)->FrustumCullingState = arg0;
        GC.KeepAlive(this);
    }
    /// <unmanaged>Standard_Boolean V3d_View::IsSubview() const</unmanaged>
    public bool IsSubview ()
    {
        // A view is a subview exactly when its parent pointer is non-null. No other state is
        // consulted.
        var ret = ((global::V3d_View*) _NativeInstance)->myParentView != null;
        GC.KeepAlive(this);
        return ret;
    }
    /// <unmanaged>Handle(V3d_View) V3d_View::ParentView() const</unmanaged>
    public V3d_View ParentView ()
    {
        // The parent pointer is read straight from the native field, not through a native
        // accessor.
        var arg0 = ((global::V3d_View*) _NativeInstance)->myParentView;
        GC.KeepAlive(this);
        // A null parent pointer yields null. Otherwise a new wrapper is built on every call, so
        // two calls for the same parent give two distinct objects. Compare the NativeInstance
        // values, not the references.
        var result = arg0 == null ? null : new V3d_View(arg0);
        return result;
    }
    /// <unmanaged>Standard_Boolean V3d_View::RemoveSubview(const Handle(V3d_View)& theView)</unmanaged>
    public bool RemoveSubview (V3d_View theView)
    {
        // A null theView throws NullReferenceException here, before any native call is made.
        var arg0 = (global::V3d_View*) theView._NativeInstance;
        var ret = V3d_View_RemoveSubview((global::V3d_View*) _NativeInstance, arg0);
        GC.KeepAlive(this);
        return ret;
    }
    /// <unmanaged>Standard_Boolean V3d_View::IfMoreLights() const</unmanaged>
    public bool IfMoreLights ()
    {
        var ret = V3d_View_IfMoreLights((global::V3d_View*) _NativeInstance);
        GC.KeepAlive(this);
        return ret;
    }
    /// <unmanaged>void V3d_View::InitActiveLights()</unmanaged>
    public void InitActiveLights ()
    {
        var view = (global::V3d_View*) _NativeInstance;
        // Starts the active-light walk. The index is set to the maximum active-light count and the
        // iterator to 0. When that maximum is 0, MoreActiveLights is false at once.
        view->myIdxActiveLight = view->myMaxActiveLights;
        view->myActiveLightIter = 0;
        GC.KeepAlive(this);
    }
    /// <unmanaged>Standard_Boolean V3d_View::MoreActiveLights() const</unmanaged>
    public bool MoreActiveLights ()
    {
        // True while the index is nonzero. After InitActiveLights with a maximum of 3, this stays
        // true until something brings the index down to 0.
        var ret = ((global::V3d_View*) _NativeInstance)->myIdxActiveLight != 0;
        GC.KeepAlive(this);
        return ret;
    }
    /// <summary>
    /// Always builds a plain V3d_View wrapper around the given pointer. The native object's actual
    /// type is not inspected, and a null pointer is not rejected.
    /// </summary>
    internal static V3d_View CreateDowncasted (global::V3d_View* instance)
    {
        // A new wrapper is made per call. Two calls with the same pointer give different managed
        // objects.
        return new V3d_View(instance);
    }

    #endregion
}
