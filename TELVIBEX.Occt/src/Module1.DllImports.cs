    internal static unsafe partial class Module1
    {
/// <summary>
/// Each import takes the native object pointer as its first argument, named thiz, and is resolved
/// by method name from the DLL in its attribute on first call. The two plane trihedron functions
/// and AsciiString_Assign are bound to TKIVtkDraw.dll; the rest of this class is split between
/// TKVCAF.dll and TKV3d.dll.
/// </summary>
[System.Runtime.InteropServices.DllImport(@"TKIVtkDraw.dll")]
public extern static void PlaneTrihedron_SetLength(global::AIS_PlaneTrihedron* thiz, double theLength);
[System.Runtime.InteropServices.DllImport(@"TKIVtkDraw.dll")]
public extern static double PlaneTrihedron_GetLength(global::AIS_PlaneTrihedron* thiz);
/// <summary>
/// The destination here is a string member that AIS_PlaneTrihedron locates by offset inside its
/// native object, and the source is the label's native pointer. Both are raw pointers with no
/// marshalling.
/// </summary>
[System.Runtime.InteropServices.DllImport(@"TKIVtkDraw.dll")]
public extern static void AsciiString_Assign(global::TCollection_AsciiString* thiz, global::TCollection_AsciiString* theLabel);
/// <summary>
/// The rubber band imports start here. Ints and doubles are blittable and pass through unchanged.
/// </summary>
[System.Runtime.InteropServices.DllImport(@"TKVCAF.dll")]
public extern static void RubberBand_SetRectangle(global::AIS_RubberBand* thiz, int theMinX, int theMinY, int theMaxX, int theMaxY);
/// <summary>
/// The point arrives as a pointer to the native vector, not as copied coordinates.
/// </summary>
[System.Runtime.InteropServices.DllImport(@"TKVCAF.dll")]
public extern static void RubberBand_AddPoint(global::AIS_RubberBand* thiz, global::Graphic3d_Vec2i* thePoint);
[System.Runtime.InteropServices.DllImport(@"TKVCAF.dll")]
public extern static void RubberBand_RemoveLastPoint(global::AIS_RubberBand* thiz);
[System.Runtime.InteropServices.DllImport(@"TKVCAF.dll")]
public extern static void RubberBand_ClearPoints(global::AIS_RubberBand* thiz);
[System.Runtime.InteropServices.DllImport(@"TKVCAF.dll")]
public extern static void RubberBand_SetLineColor(global::AIS_RubberBand* thiz, global::Quantity_Color* theColor);
[System.Runtime.InteropServices.DllImport(@"TKVCAF.dll")]
public extern static void RubberBand_SetFillColor(global::AIS_RubberBand* thiz, global::Quantity_Color* theColor);
[System.Runtime.InteropServices.DllImport(@"TKVCAF.dll")]
public extern static void RubberBand_SetLineWidth(global::AIS_RubberBand* thiz, double theWidth);
[System.Runtime.InteropServices.DllImport(@"TKVCAF.dll")]
public extern static double RubberBand_LineWidth(global::AIS_RubberBand* thiz);
/// <summary>
/// Enum parameters and results cross as their underlying integer, so the managed and native enum
/// definitions must match numerically.
/// </summary>
[System.Runtime.InteropServices.DllImport(@"TKVCAF.dll")]
public extern static void RubberBand_SetLineType(global::AIS_RubberBand* thiz, global::Aspect_TypeOfLine theType);
[System.Runtime.InteropServices.DllImport(@"TKVCAF.dll")]
public extern static global::Aspect_TypeOfLine RubberBand_LineType(global::AIS_RubberBand* thiz);
[System.Runtime.InteropServices.DllImport(@"TKVCAF.dll")]
public extern static void RubberBand_SetFillTransparency(global::AIS_RubberBand* thiz, double theValue);
[System.Runtime.InteropServices.DllImport(@"TKVCAF.dll")]
public extern static double RubberBand_FillTransparency(global::AIS_RubberBand* thiz);
/// <summary>
/// This SetFilling overload takes the color by value, so the native struct is copied into the call.
/// It differs from the bool overload below only in parameter types, which is how the wrapper picks
/// between them.
/// </summary>
[System.Runtime.InteropServices.DllImport(@"TKVCAF.dll")]
public extern static void RubberBand_SetFilling(global::AIS_RubberBand* thiz, global::Quantity_Color theColor, double theTransparency);
/// <summary>
/// MarshalAs U1 sends the bool as a single byte holding 0 or 1 instead of the default four-byte
/// Win32 BOOL, so it must match a one-byte native bool parameter.
/// </summary>
[System.Runtime.InteropServices.DllImport(@"TKVCAF.dll")]
public extern static void RubberBand_SetFilling(global::AIS_RubberBand* thiz, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool theIsFilling);
/// <summary>
/// The return attribute applies the same one-byte rule to results: a single byte is read, and zero
/// means false.
/// </summary>
[System.Runtime.InteropServices.DllImport(@"TKVCAF.dll")]
[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
public extern static bool RubberBand_IsFilling(global::AIS_RubberBand* thiz);
[System.Runtime.InteropServices.DllImport(@"TKVCAF.dll")]
[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
public extern static bool RubberBand_IsPolygonClosed(global::AIS_RubberBand* thiz);
[System.Runtime.InteropServices.DllImport(@"TKVCAF.dll")]
public extern static void RubberBand_SetPolygonClosed(global::AIS_RubberBand* thiz, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool theIsPolygonClosed);
/// <summary>
/// Returns the native type descriptor handle that AIS_TypeFilter.CreateDowncasted passes to
/// Module1.ajbs when deciding whether to build an AIS_SignatureFilter.
/// </summary>
[System.Runtime.InteropServices.DllImport(@"TKVCAF.dll")]
public extern static global::Handle_Standard_Type* SignatureFilter_TypeDescriptor();
/// <summary>
/// The text label imports begin here. Most come from TKV3d.dll, but TextLabel_SetAngle is bound to
/// TKVCAF.dll.
/// </summary>
[System.Runtime.InteropServices.DllImport(@"TKV3d.dll")]
public extern static void TextLabel_SetHJustification(global::AIS_TextLabel* thiz, global::Graphic3d_HorizontalTextAlignment theHJust);
[System.Runtime.InteropServices.DllImport(@"TKV3d.dll")]
public extern static void TextLabel_SetVJustification(global::AIS_TextLabel* thiz, global::Graphic3d_VerticalTextAlignment theVJust);
[System.Runtime.InteropServices.DllImport(@"TKVCAF.dll")]
public extern static void TextLabel_SetAngle(global::AIS_TextLabel* thiz, double theAngle);
/// <summary>
/// The text label bool setters use the same one-byte marshalling as the rubber band ones.
/// </summary>
[System.Runtime.InteropServices.DllImport(@"TKV3d.dll")]
public extern static void TextLabel_SetZoomable(global::AIS_TextLabel* thiz, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool theIsZoomable);
[System.Runtime.InteropServices.DllImport(@"TKV3d.dll")]
public extern static void TextLabel_SetHeight(global::AIS_TextLabel* thiz, double theHeight);
/// <summary>
/// The font arrives as an sbyte pointer to a zero-terminated ANSI buffer, which
/// AIS_TextLabel.SetFont frees right after this returns.
/// </summary>
[System.Runtime.InteropServices.DllImport(@"TKV3d.dll")]
public extern static void TextLabel_SetFont(global::AIS_TextLabel* thiz, sbyte* theFont);
[System.Runtime.InteropServices.DllImport(@"TKV3d.dll")]
public extern static void TextLabel_UnsetOrientation3D(global::AIS_TextLabel* thiz);
[System.Runtime.InteropServices.DllImport(@"TKV3d.dll")]
[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
public extern static bool TextLabel_HasOrientation3D(global::AIS_TextLabel* thiz);
[System.Runtime.InteropServices.DllImport(@"TKV3d.dll")]
public extern static void TextLabel_SetFlipping(global::AIS_TextLabel* thiz, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool theIsFlipping);
[System.Runtime.InteropServices.DllImport(@"TKV3d.dll")]
[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
public extern static bool TextLabel_HasFlipping(global::AIS_TextLabel* thiz);
[System.Runtime.InteropServices.DllImport(@"TKV3d.dll")]
public extern static void TextLabel_SetDisplayType(global::AIS_TextLabel* thiz, global::Aspect_TypeOfDisplayText theDisplayType);
/// <summary>
/// The color is passed as a pointer to the native struct here, unlike the by-value
/// RubberBand_SetFilling.
/// </summary>
[System.Runtime.InteropServices.DllImport(@"TKV3d.dll")]
public extern static void TextLabel_SetColorSubTitle(global::AIS_TextLabel* thiz, global::Quantity_Color* theColor);
/// <summary>
/// The textured shape imports all come from TKV3d.dll except TexturedShape_ShowTriangles, which
/// comes from TKVCAF.dll.
/// </summary>
[System.Runtime.InteropServices.DllImport(@"TKV3d.dll")]
public extern static void TexturedShape_SetTextureMapOn(global::AIS_TexturedShape* thiz);
[System.Runtime.InteropServices.DllImport(@"TKV3d.dll")]
public extern static void TexturedShape_SetTextureMapOff(global::AIS_TexturedShape* thiz);
[System.Runtime.InteropServices.DllImport(@"TKV3d.dll")]
public extern static void TexturedShape_UpdateAttributes(global::AIS_TexturedShape* thiz);
[System.Runtime.InteropServices.DllImport(@"TKV3d.dll")]
public extern static void TexturedShape_EnableTextureModulate(global::AIS_TexturedShape* thiz);
[System.Runtime.InteropServices.DllImport(@"TKV3d.dll")]
public extern static void TexturedShape_DisableTextureModulate(global::AIS_TexturedShape* thiz);
/// <summary>
/// The repeat, origin and scale imports each take a one-byte flag followed by U and V doubles. The
/// managed overloads always supply both doubles, filling in defaults when they are omitted.
/// </summary>
[System.Runtime.InteropServices.DllImport(@"TKV3d.dll")]
public extern static void TexturedShape_SetTextureRepeat(global::AIS_TexturedShape* thiz, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool theToRepeat, double theURepeat, double theVRepeat);
[System.Runtime.InteropServices.DllImport(@"TKV3d.dll")]
public extern static void TexturedShape_SetTextureOrigin(global::AIS_TexturedShape* thiz, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool theToSetTextureOrigin, double theUOrigin, double theVOrigin);
[System.Runtime.InteropServices.DllImport(@"TKV3d.dll")]
public extern static void TexturedShape_SetTextureScale(global::AIS_TexturedShape* thiz, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool theToSetTextureScale, double theScaleU, double theScaleV);
[System.Runtime.InteropServices.DllImport(@"TKVCAF.dll")]
public extern static void TexturedShape_ShowTriangles(global::AIS_TexturedShape* thiz, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool theToShowTriangles);
/// <summary>
/// The trihedron imports all come from TKVCAF.dll and cover only size, colors and arrow drawing;
/// the wrapper reads and writes its other state directly in native memory.
/// </summary>
[System.Runtime.InteropServices.DllImport(@"TKVCAF.dll")]
public extern static double Trihedron_Size(global::AIS_Trihedron* thiz);
[System.Runtime.InteropServices.DllImport(@"TKVCAF.dll")]
public extern static void Trihedron_SetSize(global::AIS_Trihedron* thiz, double theValue);
[System.Runtime.InteropServices.DllImport(@"TKVCAF.dll")]
public extern static void Trihedron_UnsetSize(global::AIS_Trihedron* thiz);
/// <summary>
/// SetTextColor and SetArrowColor each have a per-part import and an all-parts import. They are
/// told apart by whether a Prs3d_DatumParts argument comes before the color pointer.
/// </summary>
[System.Runtime.InteropServices.DllImport(@"TKVCAF.dll")]
public extern static void Trihedron_SetTextColor(global::AIS_Trihedron* thiz, global::Prs3d_DatumParts thePart, global::Quantity_Color* theColor);
[System.Runtime.InteropServices.DllImport(@"TKVCAF.dll")]
public extern static void Trihedron_SetTextColor(global::AIS_Trihedron* thiz, global::Quantity_Color* theColor);
[System.Runtime.InteropServices.DllImport(@"TKVCAF.dll")]
public extern static void Trihedron_SetArrowColor(global::AIS_Trihedron* thiz, global::Prs3d_DatumParts thePart, global::Quantity_Color* theColor);
[System.Runtime.InteropServices.DllImport(@"TKVCAF.dll")]
public extern static void Trihedron_SetArrowColor(global::AIS_Trihedron* thiz, global::Quantity_Color* theColor);
[System.Runtime.InteropServices.DllImport(@"TKVCAF.dll")]
public extern static void Trihedron_SetDatumPartColor(global::AIS_Trihedron* thiz, global::Prs3d_DatumParts thePart, global::Quantity_Color* theColor);
[System.Runtime.InteropServices.DllImport(@"TKVCAF.dll")]
public extern static void Trihedron_SetOriginColor(global::AIS_Trihedron* thiz, global::Quantity_Color* theColor);
[System.Runtime.InteropServices.DllImport(@"TKVCAF.dll")]
public extern static void Trihedron_SetXAxisColor(global::AIS_Trihedron* thiz, global::Quantity_Color* theColor);
[System.Runtime.InteropServices.DllImport(@"TKVCAF.dll")]
public extern static void Trihedron_SetYAxisColor(global::AIS_Trihedron* thiz, global::Quantity_Color* theColor);
[System.Runtime.InteropServices.DllImport(@"TKVCAF.dll")]
public extern static void Trihedron_SetAxisColor(global::AIS_Trihedron* thiz, global::Quantity_Color* theColor);
/// <summary>
/// The one-byte result is returned unchanged by AIS_Trihedron.ToDrawArrows.
/// </summary>
[System.Runtime.InteropServices.DllImport(@"TKVCAF.dll")]
[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
public extern static bool Trihedron_ToDrawArrows(global::AIS_Trihedron* thiz);
[System.Runtime.InteropServices.DllImport(@"TKVCAF.dll")]
public extern static void Trihedron_SetDrawArrows(global::AIS_Trihedron* thiz, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool theToDraw);
/// <summary>
/// The destination is a label slot that AIS_Trihedron.SetLabel computes as 300 plus 8 times the
/// part value; the source is the name's native pointer.
/// </summary>
[System.Runtime.InteropServices.DllImport(@"TKVCAF.dll")]
public extern static void ExtendedString_Assign(global::TCollection_ExtendedString* thiz, global::TCollection_ExtendedString* theName);
    }
