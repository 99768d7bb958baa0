using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Diagnostics.CodeAnalysis;
#pragma warning disable 1591

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Wrapper over a native presentation-settings object. Several accessor pairs under different
    /// names share one native field: line and edge type at 580, line and edge width at 584, and
    /// text style, display type and angle at 600, 604 and 612.
    /// </summary>
    public unsafe partial class Graphic3d_Aspects : Standard_Transient
    {
        /// <summary>
        /// Reinterprets the stored base pointer as the native aspects type; no check is made that
        /// it really is one.
        /// </summary>
        public new global::Graphic3d_Aspects* NativeInstance => (global::Graphic3d_Aspects*)_NativeInstance;

        /// <summary>
        /// Wraps the given pointer; the native object itself is not copied.
        /// </summary>
        public Graphic3d_Aspects(global::Graphic3d_Aspects* nativeInstance) : base((global::Standard_Transient*)nativeInstance)
        {
        }

        public Aspect_InteriorStyle InteriorStyle()
        {
            // Every accessor reads or writes a field at a fixed byte offset into the native
            // object. These offsets must match the native class layout exactly, or reads return
            // garbage and writes corrupt neighbouring fields.
            var __ret = *(Aspect_InteriorStyle*) ((IntPtr) _NativeInstance + 560);
            // Keeps this wrapper reachable until the raw pointer access is finished, so the GC
            // cannot collect it while native memory is still in use.
            GC.KeepAlive(this);
            return __ret;
        }

        public void SetInteriorStyle(Aspect_InteriorStyle theStyle)
        {
            *(Aspect_InteriorStyle*) ((IntPtr) _NativeInstance + 560) = theStyle;
            GC.KeepAlive(this);
        }

        public Graphic3d_TypeOfShadingModel ShadingModel()
        {
            var __ret = *(Graphic3d_TypeOfShadingModel*) ((IntPtr) _NativeInstance + 564);
            GC.KeepAlive(this);
            return __ret;
        }

        public void SetShadingModel(Graphic3d_TypeOfShadingModel theShadingModel)
        {
            *(Graphic3d_TypeOfShadingModel*) ((IntPtr) _NativeInstance + 564) = theShadingModel;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Alpha mode (572) and cutoff (576) sit next to each other and are always set together by
        /// SetAlphaMode.
        /// </summary>
        public Graphic3d_AlphaMode AlphaMode()
        {
            var __ret = *(Graphic3d_AlphaMode*) ((IntPtr) _NativeInstance + 572);
            GC.KeepAlive(this);
            return __ret;
        }

        public float AlphaCutoff()
        {
            var __ret = *(float*) ((IntPtr) _NativeInstance + 576);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Sets alpha mode for transparency;
        /// @param theMode        [in] the alpha mode
        /// </summary>
        public void SetAlphaMode(Graphic3d_AlphaMode theMode)
        {
            // The cutoff defaults to 0.5 when only the mode is given.
            SetAlphaMode(theMode, 0.5f);
        }

        /// <summary>
        /// Sets alpha mode for transparency;
        /// @param theMode        [in] the alpha mode
        /// @param theAlphaCutoff [in] the alpha cutoff
        /// </summary>
        public void SetAlphaMode(Graphic3d_AlphaMode theMode, float theAlphaCutoff)
        {
            // Both fields are written in one call, so mode and cutoff never come from different
            // calls.
            var __native = (global::Graphic3d_Aspects*)_NativeInstance;
            *(Graphic3d_AlphaMode*) ((IntPtr) __native + 572) = theMode;
            *(float*) ((IntPtr) __native + 576) = theAlphaCutoff;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns a copy of the front material in newly allocated native memory, not a view into
        /// this aspect.
        /// </summary>
        public Graphic3d_MaterialAspect ChangeFrontMaterial()
        {
            Graphic3d_MaterialAspect __ret;
            // 236 bytes must equal the native material object's size. That size is also the gap
            // between the front material at 28 and the back material at 264.
            var __memory = (global::Graphic3d_MaterialAspect*) OCCTProxy.AllocateMemory(236u);
            global::Graphic3d_MaterialAspect* __result0;
            try
            {
                // A null allocation leaves the result null, and the method then returns null
                // instead of a wrapper.
                __result0 = __memory == null ? null : OCCTProxy.ConstructMaterialAspect(__memory);
            }
            catch
            {
                // If the native constructor throws, the raw block is released before rethrowing,
                // so a failed construction does not leak the allocation.
                OCCTProxy.FreeTrace(__memory);
                throw;
            }
            // The copy runs from the aspect's front material at offset 28 into the new object. The
            // first argument is the destination, as in SetFrontMaterial, so the wrapper returned
            // here owns a separate copy. Edits to it do not reach this aspect until it is passed
            // back through SetFrontMaterial.
            OCCTProxy.AssignMaterialAspect(__result0, (global::Graphic3d_MaterialAspect*) ((IntPtr) _NativeInstance + 28));
            GC.KeepAlive(this);
            __ret = __result0 == null ? null : new Graphic3d_MaterialAspect(__result0);
            return __ret;
        }

        /// <summary>
        /// Sets material defining reflected colors;
        /// @param theMaterial [in] the material to set as front material
        /// </summary>
        public void SetFrontMaterial(Graphic3d_MaterialAspect theMaterial)
        {
            // theMaterial must not be null; its native pointer is read before the call.
            var __arg0 = theMaterial.NativeInstance;
            // Copies the given material's contents into the aspect; the caller's material stays a
            // separate object.
            OCCTProxy.AssignMaterialAspect((global::Graphic3d_MaterialAspect*) ((IntPtr) _NativeInstance + 28), __arg0);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Same as ChangeFrontMaterial, but copies the back material.
        /// </summary>
        public Graphic3d_MaterialAspect ChangeBackMaterial()
        {
            Graphic3d_MaterialAspect __ret;
            var __memory = (global::Graphic3d_MaterialAspect*) OCCTProxy.AllocateMemory(236u);
            global::Graphic3d_MaterialAspect* __result0;
            try
            {
                __result0 = __memory == null ? null : OCCTProxy.ConstructMaterialAspect(__memory);
            }
            catch
            {
                OCCTProxy.FreeTrace(__memory);
                throw;
            }
            // The back material lives at offset 264, which is 28 + 236. It starts right after the
            // front material and uses the same size as the allocation above.
            OCCTProxy.AssignMaterialAspect(__result0, (global::Graphic3d_MaterialAspect*) ((IntPtr) _NativeInstance + 264));
            GC.KeepAlive(this);
            __ret = __result0 == null ? null : new Graphic3d_MaterialAspect(__result0);
            return __ret;
        }

        /// <summary>
        /// Sets back material defining reflected colors;
        /// @param theMaterial [in] the material to set as back material
        /// </summary>
        public void SetBackMaterial(Graphic3d_MaterialAspect theMaterial)
        {
            // theMaterial must not be null.
            var __arg0 = theMaterial.NativeInstance;
            OCCTProxy.AssignMaterialAspect((global::Graphic3d_MaterialAspect*) ((IntPtr) _NativeInstance + 264), __arg0);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// @return currently set culling method
        /// </summary>
        public Graphic3d_TypeOfBackfacingModel FaceCulling()
        {
            // Returns the raw culling value. A caller that only needs a yes or no should use
            // ToSuppressBackFaces, which also counts Auto as culled.
            var __ret = *(Graphic3d_TypeOfBackfacingModel*) ((IntPtr) _NativeInstance + 568);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Sets culling method.
        /// </summary>
        public void SetFaceCulling(Graphic3d_TypeOfBackfacingModel theCulling)
        {
            *(Graphic3d_TypeOfBackfacingModel*) ((IntPtr) _NativeInstance + 568) = theCulling;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns true if interior edges have to be suppressed.
        /// </summary>
        [return: MarshalAs(UnmanagedType.I1)]
        public bool Distinguish()
        {
            // Flags are stored as one byte each. Any non-zero byte reads as true, and setters
            // store only 0 or 1.
            var __ret = *(byte*) ((IntPtr) _NativeInstance + 617) != 0;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Sets whether interior edges should be suppressed or not.
        /// </summary>
        /// <param name="toDistinguish">True/False value</param>
        public void SetDistinguish([MarshalAs(UnmanagedType.I1)] bool toDistinguish)
        {
            *(byte*) ((IntPtr) _NativeInstance + 617) = toDistinguish ? (byte) 1 : (byte) 0;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Writes the same byte as SetDistinguish(true).
        /// </summary>
        public void SetDistinguishOn()
        {
            *(sbyte*) ((IntPtr) _NativeInstance + 617) = 1;
            GC.KeepAlive(this);
        }

        public void SetDistinguishOff()
        {
            *(sbyte*) ((IntPtr) _NativeInstance + 617) = 0;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// ToMapTexture and TextureMapState read the same byte at 620 and always agree.
        /// </summary>
        [return: MarshalAs(UnmanagedType.I1)]
        public bool ToMapTexture()
        {
            var __ret = *(byte*) ((IntPtr) _NativeInstance + 620) != 0;
            GC.KeepAlive(this);
            return __ret;
        }

        [return: MarshalAs(UnmanagedType.I1)]
        public bool TextureMapState()
        {
            var __ret = *(byte*) ((IntPtr) _NativeInstance + 620) != 0;
            GC.KeepAlive(this);
            return __ret;
        }

        public void SetTextureMapOn()
        {
            *(sbyte*) ((IntPtr) _NativeInstance + 620) = 1;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Same byte as SetTextureMapOn() and SetTextureMapOff(), chosen by theToMap.
        /// </summary>
        public void SetTextureMapOn([MarshalAs(UnmanagedType.I1)] bool theToMap)
        {
            *(byte*) ((IntPtr) _NativeInstance + 620) = theToMap ? (byte) 1 : (byte) 0;
            GC.KeepAlive(this);
        }

        public void SetTextureMapOff()
        {
            *(sbyte*) ((IntPtr) _NativeInstance + 620) = 0;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Activates polygon offset fill mode of a specific type.
        /// The polygon offset factor and units get default values (1. and 0, respectively).
        /// @param theMode [in] polygon offset mode
        /// </summary>
        public void SetPolygonOffsets(int theMode)
        {
            // Only the low four bits of theMode are kept; for example 19 is stored as 3. The
            // factor defaults to 1 and the units to 0.
            var __native = (global::Graphic3d_Aspects*)_NativeInstance;
            *(int*) ((IntPtr) __native + 548) = theMode & 15;
            *(float*) ((IntPtr) __native + 552) = 1f;
            *(float*) ((IntPtr) __native + 556) = 0f;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Activates polygon offset fill mode of a specific type with the given factor.
        /// The polygon offset units get the default value 0.
        /// @param theMode [in] polygon offset mode
        /// @param theFactor [in] polygon offset factor
        /// </summary>
        public void SetPolygonOffsets(int theMode, float theFactor)
        {
            // Same mode masking as above, with the units reset to 0.
            var __native = (global::Graphic3d_Aspects*)_NativeInstance;
            *(int*) ((IntPtr) __native + 548) = theMode & 15;
            *(float*) ((IntPtr) __native + 552) = theFactor;
            *(float*) ((IntPtr) __native + 556) = 0f;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Activates polygon offset fill mode of a specific type with the given factor and units.
        /// @param theMode [in] polygon offset mode
        /// @param theFactor [in] polygon offset factor
        /// @param theUnits [in] polygon offset units
        /// </summary>
        public void SetPolygonOffsets(int theMode, float theFactor, float theUnits)
        {
            // Mode is masked to its low four bits; factor and units are stored unchanged.
            var __native = (global::Graphic3d_Aspects*)_NativeInstance;
            *(int*) ((IntPtr) __native + 548) = theMode & 15;
            *(float*) ((IntPtr) __native + 552) = theFactor;
            *(float*) ((IntPtr) __native + 556) = theUnits;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Return line type for drawing polylines.
        /// </summary>
        public Aspect_TypeOfLine LineType()
        {
            var __ret = *(Aspect_TypeOfLine*) ((IntPtr) _NativeInstance + 580);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Sets line type for drawing wire, linear edges and polylines.
        /// </summary>
        public void SetLineType(Aspect_TypeOfLine theType)
        {
            var __native = (global::Graphic3d_Aspects*)_NativeInstance;
            *(Aspect_TypeOfLine*) ((IntPtr) __native + 580) = theType;
            ushort __tempwhile0;
            // The switch key is the enum's integer value plus one. Case 0 is therefore reached
            // only when theType is -1. Keep this table equal to DefaultLinePatternForType so both
            // give the same pattern for a type.
            switch ((int)theType + 1)
            {
            case 0:
                __tempwhile0 = 0;
                break;
            case 1:
                __tempwhile0 = 65535;
                break;
            case 2:
                __tempwhile0 = 65472;
                break;
            case 3:
                __tempwhile0 = 52428;
                break;
            case 4:
                __tempwhile0 = 65304;
                break;
            case 5:
                __tempwhile0 = 65316;
                break;
            // Any type not listed gets 65535, the same pattern as the solid entry.
            default:
                __tempwhile0 = 65535;
                break;
            }
            *(ushort*) ((IntPtr) __native + 590) = __tempwhile0;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// @return custom user-defined line stipple pattern
        /// </summary>
        public ushort LinePattern()
        {
            // Holds the pattern from the last SetLineType, SetEdgeLineType or SetLinePattern call.
            var __ret = *(ushort*) ((IntPtr) _NativeInstance + 590);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Sets custom user-defined line stipple pattern.
        /// </summary>
        public void SetLinePattern(ushort thePattern)
        {
            // Goes through a native setter instead of a direct field write, unlike SetLineType.
            OCCTProxy.SetAspectsLinePattern((global::Graphic3d_Aspects*) _NativeInstance, thePattern);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Return line stipple factor for drawing curve.
        /// </summary>
        public ushort LineStippleFactor()
        {
            // The stipple factor is a 16-bit value at 588, directly before the pattern at 590.
            var __ret = *(ushort*) ((IntPtr) _NativeInstance + 588);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Sets line stipple factor for drawing curve.
        /// </summary>
        public void SetLineStippleFactor(ushort theFactor)
        {
            OCCTProxy.SetAspectsLineStippleFactor((global::Graphic3d_Aspects*) _NativeInstance, theFactor);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Return curve width.
        /// </summary>
        public float LineWidth()
        {
            var __ret = *(float*) ((IntPtr) _NativeInstance + 584);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Sets width for drawing curve.
        /// </summary>
        public void SetLineWidth(float theWidth)
        {
            // Width at 584 is the same field as EdgeWidth; setting one changes the other.
            OCCTProxy.SetAspectsLineWidth((global::Graphic3d_Aspects*) _NativeInstance, theWidth);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns default stipple pattern for specified line type (Aspect_TypeOfLine).
        /// @param theType line type
        /// @return uint16_t stipple pattern
        /// </summary>
        public static ushort DefaultLinePatternForType(Aspect_TypeOfLine theType)
        {
            ushort __ret;
            {
                // Types not listed fall back to 65535, so they cannot be told apart from SOLID by
                // their pattern alone.
                __ret = theType switch
                {
                    Aspect_TypeOfLine.Aspect_TOL_EMPTY => 0,
                    Aspect_TypeOfLine.Aspect_TOL_SOLID => 65535,
                    Aspect_TypeOfLine.Aspect_TOL_DASH => 65472,
                    Aspect_TypeOfLine.Aspect_TOL_DOT => 52428,
                    Aspect_TypeOfLine.Aspect_TOL_DOTDASH => 65304,
                    Aspect_TypeOfLine.Aspect_TOL_USERDEFINED => 65316,
                    _ => 65535,
                };
            }
            return __ret;
        }

        /// <summary>
        /// Returns line type (Aspect_TypeOfLine) for the specified pattern.
        /// @param thePattern stipple pattern
        /// @return Aspect_TypeOfLine line type
        /// </summary>
        public static Aspect_TypeOfLine DefaultLineTypeForPattern(ushort thePattern)
        {
            // This is the reverse of DefaultLinePatternForType. Both 65316 and any unlisted
            // pattern map to USERDEFINED, so a custom pattern such as 12345 reads back as
            // USERDEFINED. The round trip type→pattern→type holds for every listed type.
            return thePattern switch
            {
                65316 => Aspect_TypeOfLine.Aspect_TOL_USERDEFINED,
                0 => Aspect_TypeOfLine.Aspect_TOL_EMPTY,
                52428 => Aspect_TypeOfLine.Aspect_TOL_DOT,
                65304 => Aspect_TypeOfLine.Aspect_TOL_DOTDASH,
                65472 => Aspect_TypeOfLine.Aspect_TOL_DASH,
                65535 => Aspect_TypeOfLine.Aspect_TOL_SOLID,
                _ => Aspect_TypeOfLine.Aspect_TOL_USERDEFINED,
            };
        }

        /// <summary>
        /// Return marker type for drawing points.
        /// </summary>
        public Aspect_TypeOfMarker MarkerType()
        {
            var __ret = *(Aspect_TypeOfMarker*) ((IntPtr) _NativeInstance + 592);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Sets marker type for drawing points.
        /// </summary>
        public void SetMarkerType(Aspect_TypeOfMarker theType)
        {
            *(Aspect_TypeOfMarker*) ((IntPtr) _NativeInstance + 592) = theType;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Return marker scale for drawing points.
        /// </summary>
        public float MarkerScale()
        {
            var __ret = *(float*) ((IntPtr) _NativeInstance + 596);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Sets marker scale for drawing points.
        /// </summary>
        public void SetMarkerScale(float theScale)
        {
            OCCTProxy.SetAspectsMarkerScale((global::Graphic3d_Aspects*) _NativeInstance, theScale);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Indicates that marker is defined using separate custom image file
        /// (aka sprite) instead of marker style from Aspect_TypeOfMarker enumeration.
        /// </summary>
        [return: MarshalAs(UnmanagedType.I1)]
        public bool IsMarkerSprite()
        {
            // Decided in native code; no field is read here.
            var __ret = OCCTProxy.IsAspectsMarkerSprite((global::Graphic3d_Aspects*) _NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// @return type of text display (normal, subtitle, etc.)
        /// </summary>
        public Aspect_TypeOfDisplayText TextDisplayType()
        {
            var __ret = *(Aspect_TypeOfDisplayText*) ((IntPtr) _NativeInstance + 604);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Set the type of text display (normal, subtitle, etc.)
        /// </summary>
        public void SetTextDisplayType(Aspect_TypeOfDisplayText theType)
        {
            *(Aspect_TypeOfDisplayText*) ((IntPtr) _NativeInstance + 604) = theType;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Return true if the text is zoomable.
        /// </summary>
        [return: MarshalAs(UnmanagedType.I1)]
        public bool IsTextZoomable()
        {
            var __ret = *(byte*) ((IntPtr) _NativeInstance + 621) != 0;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Sets <em>text zoomable</em> attribute
        /// </summary>
        public void SetTextZoomable([MarshalAs(UnmanagedType.I1)] bool theFlag)
        {
            *(byte*) ((IntPtr) _NativeInstance + 621) = theFlag ? (byte) 1 : (byte) 0;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns the text drawing style.
        /// </summary>
        public Aspect_TypeOfStyleText TextStyle()
        {
            var __ret = *(Aspect_TypeOfStyleText*) ((IntPtr) _NativeInstance + 600);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Sets the text drawing style.
        /// @param theStyle the text style to be set
        /// </summary>
        public void SetTextStyle(Aspect_TypeOfStyleText theStyle)
        {
            *(Aspect_TypeOfStyleText*) ((IntPtr) _NativeInstance + 600) = theStyle;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Return tilt angle (in radians) for text at drawing.
        /// </summary>
        public float TextAngle()
        {
            var __ret = *(float*) ((IntPtr) _NativeInstance + 612);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Sets the text tilt angle (in radians) for text at drawing.
        /// </summary>
        public void SetTextAngle(float theAngle)
        {
            *(float*) ((IntPtr) _NativeInstance + 612) = theAngle;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// @return true if edges have to be displayed
        /// </summary>
        [return: MarshalAs(UnmanagedType.I1)]
        public bool ToDrawEdges()
        {
            sbyte __ret;
            var __native = (global::Graphic3d_Aspects*)_NativeInstance;
            // Edges count as drawn only when the flag at 618 is non-zero and the edge line type at
            // 580 is not EMPTY. Setting the flag alone is not enough if the type is EMPTY.
            if (*(byte*) ((IntPtr) __native + 618) != 0 && *(Aspect_TypeOfLine*) ((IntPtr) __native + 580) != Aspect_TypeOfLine.Aspect_TOL_EMPTY)
            {
                __ret = 1;
            }
            else
            {
                __ret = 0;
            }
            GC.KeepAlive(this);
            return __ret != 0;
        }

        /// <summary>
        /// Sets whether edges should be displayed or not.
        /// </summary>
        /// <param name="theToDraw">[in] Checker to show edges</param>
        public void SetDrawEdges([MarshalAs(UnmanagedType.I1)] bool theToDraw)
        {
            var __native = (global::Graphic3d_Aspects*)_NativeInstance;
            *(byte*) ((IntPtr) __native + 618) = theToDraw ? (byte) 1 : (byte) 0;
            // An EMPTY line type is replaced by SOLID whatever theToDraw is, so turning edges off
            // also leaves a non-EMPTY type behind.
            if (*(Aspect_TypeOfLine*) ((IntPtr) __native + 580) == Aspect_TypeOfLine.Aspect_TOL_EMPTY)
            {
                *(Aspect_TypeOfLine*) ((IntPtr) __native + 580) = Aspect_TypeOfLine.Aspect_TOL_SOLID;
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Same effect as SetDrawEdges(true).
        /// </summary>
        public void SetEdgeOn()
        {
            var __native = (global::Graphic3d_Aspects*)_NativeInstance;
            *(sbyte*) ((IntPtr) __native + 618) = 1;
            if (*(Aspect_TypeOfLine*) ((IntPtr) __native + 580) == Aspect_TypeOfLine.Aspect_TOL_EMPTY)
            {
                *(Aspect_TypeOfLine*) ((IntPtr) __native + 580) = Aspect_TypeOfLine.Aspect_TOL_SOLID;
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Like SetDrawEdges(false), this clears the flag and still turns an EMPTY line type into
        /// SOLID.
        /// </summary>
        public void SetEdgeOff()
        {
            var __native = (global::Graphic3d_Aspects*)_NativeInstance;
            *(sbyte*) ((IntPtr) __native + 618) = 0;
            if (*(Aspect_TypeOfLine*) ((IntPtr) __native + 580) == Aspect_TypeOfLine.Aspect_TOL_EMPTY)
            {
                *(Aspect_TypeOfLine*) ((IntPtr) __native + 580) = Aspect_TypeOfLine.Aspect_TOL_SOLID;
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Return line type to draw edges with.
        /// </summary>
        public Aspect_TypeOfLine EdgeLineType()
        {
            // Same field as LineType, so edge type and line type cannot differ.
            var __ret = *(Aspect_TypeOfLine*) ((IntPtr) _NativeInstance + 580);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Sets line type to draw edges with.
        /// </summary>
        public void SetEdgeLineType(Aspect_TypeOfLine theType)
        {
            // Uses the same type-to-pattern table as SetLineType and overwrites the pattern at
            // 590.
            var __native = (global::Graphic3d_Aspects*)_NativeInstance;
            *(Aspect_TypeOfLine*) ((IntPtr) __native + 580) = theType;
            ushort __tempwhile0;
            switch ((int)theType + 1)
            {
            case 0:
                __tempwhile0 = 0;
                break;
            case 1:
                __tempwhile0 = 65535;
                break;
            case 2:
                __tempwhile0 = 65472;
                break;
            case 3:
                __tempwhile0 = 52428;
                break;
            case 4:
                __tempwhile0 = 65304;
                break;
            case 5:
                __tempwhile0 = 65316;
                break;
            default:
                __tempwhile0 = 65535;
                break;
            }
            *(ushort*) ((IntPtr) __native + 590) = __tempwhile0;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Return edge width (in pixels).
        /// </summary>
        public float EdgeWidth()
        {
            // Same field as LineWidth.
            var __ret = *(float*) ((IntPtr) _NativeInstance + 584);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Sets width of edge lines (in pixels).
        /// </summary>
        public void SetEdgeWidth(double theWidth)
        {
            // The double is narrowed to float before storing, so precision beyond float is lost.
            OCCTProxy.SetAspectsLineWidth((global::Graphic3d_Aspects*) _NativeInstance, (float)theWidth);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// @return true if first edge should be suppressed; should not be used as part of material definition.
        /// </summary>
        [return: MarshalAs(UnmanagedType.I1)]
        public bool ToSkipFirstEdge()
        {
            // Flag bytes run from 616 to 621: skip first edge, distinguish, draw edges,
            // silhouette, texture map, text zoomable.
            var __ret = *(byte*) ((IntPtr) _NativeInstance + 616) != 0;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Setup first edge should be suppressed when edges should be displayed;
        /// should not be used as part of material definition.
        /// </summary>
        public void SetSkipFirstEdge([MarshalAs(UnmanagedType.I1)] bool theToSkipFirstEdge)
        {
            *(byte*) ((IntPtr) _NativeInstance + 616) = theToSkipFirstEdge ? (byte) 1 : (byte) 0;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// @return true if silhouette of the object should be drawn
        /// </summary>
        [return: MarshalAs(UnmanagedType.I1)]
        public bool ToDrawSilhouette()
        {
            var __ret = *(byte*) ((IntPtr) _NativeInstance + 619) != 0;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Sets whether silhouette of the object should be drawn or not.
        /// </summary>
        /// <param name="theToDraw">[in] Checker to show silhouette</param>
        public void SetDrawSilhouette([MarshalAs(UnmanagedType.I1)] bool theToDraw)
        {
            *(byte*) ((IntPtr) _NativeInstance + 619) = theToDraw ? (byte) 1 : (byte) 0;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Sets the hatch style of the faces area fill.
        /// @param theStyle the style
        /// </summary>
        public void SetHatchStyle(Aspect_HatchStyle theStyle)
        {
            // The managed hatch style is cast straight to the native enum, so both enums must keep
            // the same values.
            OCCTProxy.SetAspectsHatchStyle((global::Graphic3d_Aspects*) _NativeInstance, (global::Aspect_HatchStyle) theStyle);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns true if the given aspects are equal to this one.
        /// </summary>
        [return: MarshalAs(UnmanagedType.I1)]
        public bool IsEqual(Graphic3d_Aspects theOther)
        {
            // theOther must not be null; its native pointer is read directly. Equality is decided
            // by content in native code.
            var __arg0 = (global::Graphic3d_Aspects*) theOther._NativeInstance;
            var __ret = OCCTProxy.IsAspectsEqual((global::Graphic3d_Aspects*) _NativeInstance, __arg0);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// @return true if back faces are suppressed
        /// </summary>
        [return: MarshalAs(UnmanagedType.I1)]
        public bool ToSuppressBackFaces()
        {
            // True for both BackCulled and Auto. SetSuppressBackFaces(true) and SuppressBackFace
            // write Auto, so they read back as true here. SetSuppressBackFaces(false) and
            // AllowBackFace write DoubleSided, which reads back as false.
            var __culling = *(Graphic3d_TypeOfBackfacingModel*) ((IntPtr) _NativeInstance + 568);
            var __ret = __culling == Graphic3d_TypeOfBackfacingModel.BackCulled
                || __culling == Graphic3d_TypeOfBackfacingModel.Auto;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Sets whether back faces should be suppressed or drawn.
        /// </summary>
        public void SetSuppressBackFaces([MarshalAs(UnmanagedType.I1)] bool theToSuppress)
        {
            *(Graphic3d_TypeOfBackfacingModel*) ((IntPtr) _NativeInstance + 568) = theToSuppress
                ? Graphic3d_TypeOfBackfacingModel.Auto
                : Graphic3d_TypeOfBackfacingModel.DoubleSided;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// @return true if back faces are suppressed
        /// </summary>
        [return: MarshalAs(UnmanagedType.I1)]
        public bool BackFace()
        {
            // Same test as ToSuppressBackFaces: BackCulled or Auto count as suppressed.
            var __culling = *(Graphic3d_TypeOfBackfacingModel*) ((IntPtr) _NativeInstance + 568);
            var __ret = __culling == Graphic3d_TypeOfBackfacingModel.BackCulled
                || __culling == Graphic3d_TypeOfBackfacingModel.Auto;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Allows drawing of back faces.
        /// </summary>
        public void AllowBackFace()
        {
            *(Graphic3d_TypeOfBackfacingModel*) ((IntPtr) _NativeInstance + 568) = Graphic3d_TypeOfBackfacingModel.DoubleSided;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Suppresses drawing of back faces.
        /// </summary>
        public void SuppressBackFace()
        {
            *(Graphic3d_TypeOfBackfacingModel*) ((IntPtr) _NativeInstance + 568) = Graphic3d_TypeOfBackfacingModel.Auto;
            GC.KeepAlive(this);
        }

        public static Graphic3d_Aspects CreateDowncasted(global::Graphic3d_Aspects* instance)
        {
            // A null native pointer gives a null wrapper instead of an exception.
            if (instance == null)
            {
                return null;
            }
            // The kinds are tested in this order, and the first match decides the wrapper type.
            // Reordering changes the result for any object that matches more than one kind.
            if (OCCTProxy.IsTransientKind((global::Standard_Transient*) instance, OCCTProxy.AspectFillArea3dTypeDescriptor()))
            {
                return new Graphic3d_AspectFillArea3d((global::Graphic3d_AspectFillArea3d*) instance);
            }
            if (OCCTProxy.IsTransientKind((global::Standard_Transient*) instance, OCCTProxy.AspectLine3dTypeDescriptor()))
            {
                return new Graphic3d_AspectLine3d((global::Graphic3d_AspectLine3d*) instance);
            }
            if (OCCTProxy.IsTransientKind((global::Standard_Transient*) instance, OCCTProxy.AspectMarker3dTypeDescriptor()))
            {
                return new Graphic3d_AspectMarker3d((global::Graphic3d_AspectMarker3d*) instance);
            }
            if (OCCTProxy.IsTransientKind((global::Standard_Transient*) instance, OCCTProxy.AspectText3dTypeDescriptor()))
            {
                return new Graphic3d_AspectText3d((global::Graphic3d_AspectText3d*) instance);
            }
            // A native object of none of the four kinds still gets a base wrapper, never null.
            return new Graphic3d_Aspects(instance);
        }

        /// <summary>
        /// Equality is by native settings content, not by wrapper identity.
        /// </summary>
        [return: MarshalAs(UnmanagedType.I1)]
        public override bool Equals(object obj)
        {
            // The same wrapper is equal to itself without calling into native code.
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // Null is never equal.
            if (ReferenceEquals(null, obj))
            {
                GC.KeepAlive(this);
                return false;
            }
            var __thisType = GetType();
            var __otherType = obj.GetType();
            // obj must be this wrapper's exact type or derived from it. A base-typed wrapper
            // compared from a derived one returns false here before any native comparison.
            if (!__thisType.Equals(__otherType) && !__otherType.IsSubclassOf(__thisType))
            {
                GC.KeepAlive(this);
                return false;
            }
            // The native comparison decides equality by content, so two distinct wrappers over
            // equal settings compare equal.
            var __arg0 = (global::Graphic3d_Aspects*) ((Graphic3d_Aspects) obj)._NativeInstance;
            var __ret = OCCTProxy.IsAspectsEqual((global::Graphic3d_Aspects*) _NativeInstance, __arg0);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Equality is decided by native content, so all wrappers share one hash value.
        /// </summary>
        public override int GetHashCode()
        {
            return 0;
        }
    }

    public sealed unsafe partial class Graphic3d_AspectFillArea3d : Graphic3d_Aspects
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe Graphic3d_AspectFillArea3d(global::Graphic3d_AspectFillArea3d* nativeInstance) : base((global::Graphic3d_Aspects*)nativeInstance)
        {
        }

        public new global::Graphic3d_AspectFillArea3d* NativeInstance => (global::Graphic3d_AspectFillArea3d*)_NativeInstance;

        /// <summary>
        /// @return true if edges displaying requested
        /// </summary>
        [return: MarshalAs(UnmanagedType.I1)]
        public bool Edge()
        {
            sbyte __ret;
            var __native = (global::Graphic3d_AspectFillArea3d*)_NativeInstance;
            // Same rule as ToDrawEdges: flag at 618 set and line type at 580 not EMPTY.
            if (*(byte*) ((IntPtr) __native + 618) != 0 && *(Aspect_TypeOfLine*) ((IntPtr) __native + 580) != Aspect_TypeOfLine.Aspect_TOL_EMPTY)
            {
                __ret = 1;
            }
            else
            {
                __ret = 0;
            }
            GC.KeepAlive(this);
            return __ret != 0;
        }

        /// <summary>
        /// Wraps without a kind check; the caller must pass an object of this kind.
        /// </summary>
        public static Graphic3d_AspectFillArea3d CreateDowncasted(global::Graphic3d_AspectFillArea3d* instance)
        {
            return new Graphic3d_AspectFillArea3d(instance);
        }
    }

    public sealed unsafe partial class Graphic3d_AspectLine3d : Graphic3d_Aspects
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe Graphic3d_AspectLine3d(global::Graphic3d_AspectLine3d* nativeInstance) : base((global::Graphic3d_Aspects*)nativeInstance)
        {
        }

        public new global::Graphic3d_AspectLine3d* NativeInstance => (global::Graphic3d_AspectLine3d*)_NativeInstance;

        /// <summary>
        /// Return line type for drawing polylines.
        /// </summary>
        public Aspect_TypeOfLine Type()
        {
            // Same field as LineType in the base class.
            var __ret = *(Aspect_TypeOfLine*) ((IntPtr) _NativeInstance + 580);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Sets line type for drawing wire, linear edges and polylines.
        /// </summary>
        public void SetType(Aspect_TypeOfLine theType)
        {
            var __native = (global::Graphic3d_AspectLine3d*)_NativeInstance;
            *(Aspect_TypeOfLine*) ((IntPtr) __native + 580) = theType;
            ushort __tempwhile0;
            // Same type-to-pattern table as SetLineType; keep the three copies equal.
            switch ((int)theType + 1)
            {
            case 0:
                __tempwhile0 = 0;
                break;
            case 1:
                __tempwhile0 = 65535;
                break;
            case 2:
                __tempwhile0 = 65472;
                break;
            case 3:
                __tempwhile0 = 52428;
                break;
            case 4:
                __tempwhile0 = 65304;
                break;
            case 5:
                __tempwhile0 = 65316;
                break;
            default:
                __tempwhile0 = 65535;
                break;
            }
            *(ushort*) ((IntPtr) __native + 590) = __tempwhile0;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Return curve width.
        /// </summary>
        public float Width()
        {
            var __ret = *(float*) ((IntPtr) _NativeInstance + 584);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Sets width for drawing curve.
        /// </summary>
        public void SetWidth(float theWidth)
        {
            OCCTProxy.SetAspectsLineWidth((global::Graphic3d_Aspects*) _NativeInstance, theWidth);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Narrowed to float before the native call.
        /// </summary>
        public void SetWidth(double theWidth)
        {
            OCCTProxy.SetAspectsLineWidth((global::Graphic3d_Aspects*) _NativeInstance, (float)theWidth);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// No kind check; the pointer must already be of this kind.
        /// </summary>
        public static Graphic3d_AspectLine3d CreateDowncasted(global::Graphic3d_AspectLine3d* instance)
        {
            return new Graphic3d_AspectLine3d(instance);
        }
    }

    public sealed unsafe partial class Graphic3d_AspectMarker3d : Graphic3d_Aspects
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe Graphic3d_AspectMarker3d(global::Graphic3d_AspectMarker3d* nativeInstance) : base((global::Graphic3d_Aspects*)nativeInstance)
        {
        }

        public new global::Graphic3d_AspectMarker3d* NativeInstance => (global::Graphic3d_AspectMarker3d*)_NativeInstance;

        /// <summary>
        /// Return marker scale for drawing points.
        /// </summary>
        public float Scale()
        {
            // Same field as MarkerScale.
            var __ret = *(float*) ((IntPtr) _NativeInstance + 596);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Sets marker scale for drawing points.
        /// </summary>
        public void SetScale(double theScale)
        {
            // Narrowed to float before the native call.
            OCCTProxy.SetAspectsMarkerScale((global::Graphic3d_Aspects*) _NativeInstance, (float)theScale);
            GC.KeepAlive(this);
        }

        public void SetScale(float theScale)
        {
            OCCTProxy.SetAspectsMarkerScale((global::Graphic3d_Aspects*) _NativeInstance, theScale);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Return marker type for drawing points.
        /// </summary>
        public Aspect_TypeOfMarker Type()
        {
            var __ret = *(Aspect_TypeOfMarker*) ((IntPtr) _NativeInstance + 592);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Sets marker type for drawing points.
        /// </summary>
        public void SetType(Aspect_TypeOfMarker theType)
        {
            *(Aspect_TypeOfMarker*) ((IntPtr) _NativeInstance + 592) = theType;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// No kind check; the pointer must already be of this kind.
        /// </summary>
        public static Graphic3d_AspectMarker3d CreateDowncasted(global::Graphic3d_AspectMarker3d* instance)
        {
            return new Graphic3d_AspectMarker3d(instance);
        }
    }

    public sealed unsafe partial class Graphic3d_AspectText3d : Graphic3d_Aspects
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe Graphic3d_AspectText3d(global::Graphic3d_AspectText3d* nativeInstance) : base((global::Graphic3d_Aspects*)nativeInstance)
        {
        }

        public new global::Graphic3d_AspectText3d* NativeInstance => (global::Graphic3d_AspectText3d*)_NativeInstance;

        /// <summary>
        /// Sets the text font.
        /// </summary>
        public void SetFont(TCollection_AsciiString theFont)
        {
            // theFont must not be null; its native pointer is read before the call.
            OCCTProxy.SetAspectText3dFont((global::Graphic3d_AspectText3d*) _NativeInstance, theFont.NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns the text drawing style.
        /// </summary>
        public Aspect_TypeOfStyleText Style()
        {
            // Same field as TextStyle in the base class.
            var __ret = *(Aspect_TypeOfStyleText*) ((IntPtr) _NativeInstance + 600);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Sets the text drawing style.
        /// @param theStyle the text style to be set
        /// </summary>
        public void SetStyle(Aspect_TypeOfStyleText theStyle)
        {
            *(Aspect_TypeOfStyleText*) ((IntPtr) _NativeInstance + 600) = theStyle;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns the type of text display (normal, subtitle, etc.)
        /// </summary>
        public Aspect_TypeOfDisplayText DisplayType()
        {
            var __ret = *(Aspect_TypeOfDisplayText*) ((IntPtr) _NativeInstance + 604);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Set the type of text display (normal, subtitle, etc.)
        /// </summary>
        public void SetDisplayType(Aspect_TypeOfDisplayText theDisplayType)
        {
            *(Aspect_TypeOfDisplayText*) ((IntPtr) _NativeInstance + 604) = theDisplayType;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Same byte as IsTextZoomable.
        /// </summary>
        [return: MarshalAs(UnmanagedType.I1)]
        public bool GetTextZoomable()
        {
            var __ret = *(byte*) ((IntPtr) _NativeInstance + 621) != 0;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// @return tilt angle (in radians) for text at drawing.
        /// </summary>
        public float GetTextAngle()
        {
            var __ret = *(float*) ((IntPtr) _NativeInstance + 612);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Narrowed to float and written to the same field as the float overload.
        /// </summary>
        public void SetTextAngle(double theAngle)
        {
            *(float*) ((IntPtr) _NativeInstance + 612) = (float)theAngle;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// No kind check; the pointer must already be of this kind.
        /// </summary>
        public static Graphic3d_AspectText3d CreateDowncasted(global::Graphic3d_AspectText3d* instance)
        {
            return new Graphic3d_AspectText3d(instance);
        }
    }
}
