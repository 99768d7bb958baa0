// Pointer constructors of wrapper classes whose files kept none, and the two base classes those
// files derive from but that no file declares (BRepCheck_Result, Graphic3d_CubeMap), written like the
// neighbours (WrapperConstructors.cs): the pointer form owns the native instance.
namespace TELVIBEX.Occt
{
    /// <summary>
    /// Managed base of the shape-check results (vertex, wire, shell, solid): the derived classes
    /// reinterpret the stored pointer as their own native type.
    /// </summary>
    public unsafe partial class BRepCheck_Result : Standard_Transient
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal BRepCheck_Result(global::BRepCheck_Result* nativeInstance) : base((global::Standard_Transient*)nativeInstance, true)
        {
        }

        internal new global::BRepCheck_Result* NativeInstance => (global::BRepCheck_Result*)_NativeInstance;

        /// <summary>
        /// Wraps the pointer as-is; a null pointer yields null.
        /// </summary>
        internal static BRepCheck_Result CreateDowncasted(global::BRepCheck_Result* instance)
        {
            return instance == null ? null : new BRepCheck_Result(instance);
        }
    }

    /// <summary>
    /// Managed base of the cube-map textures (packed and separate).
    /// </summary>
    public unsafe partial class Graphic3d_CubeMap : Graphic3d_TextureMap
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal Graphic3d_CubeMap(global::Graphic3d_CubeMap* nativeInstance) : base((global::Graphic3d_TextureMap*)nativeInstance)
        {
        }

        internal new global::Graphic3d_CubeMap* NativeInstance => (global::Graphic3d_CubeMap*)_NativeInstance;

        /// <summary>
        /// Wraps the pointer as-is; a null pointer yields null.
        /// </summary>
        internal static Graphic3d_CubeMap CreateDowncasted(global::Graphic3d_CubeMap* instance)
        {
            return instance == null ? null : new Graphic3d_CubeMap(instance);
        }
    }

    public unsafe partial class Aspect_AspectFillAreaDefinitionError
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal Aspect_AspectFillAreaDefinitionError(global::Aspect_AspectFillAreaDefinitionError* nativeInstance) : base((global::Standard_OutOfRange*)nativeInstance)
        {
        }
    }

    public unsafe partial class Aspect_AspectMarkerDefinitionError
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal Aspect_AspectMarkerDefinitionError(global::Aspect_AspectMarkerDefinitionError* nativeInstance) : base((global::Standard_OutOfRange*)nativeInstance)
        {
        }
    }

    public unsafe partial class Aspect_AspectLineDefinitionError
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal Aspect_AspectLineDefinitionError(global::Aspect_AspectLineDefinitionError* nativeInstance) : base((global::Standard_OutOfRange*)nativeInstance)
        {
        }
    }

    public unsafe partial class Aspect_DisplayConnectionDefinitionError
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal Aspect_DisplayConnectionDefinitionError(global::Aspect_DisplayConnectionDefinitionError* nativeInstance) : base((global::Standard_OutOfRange*)nativeInstance)
        {
        }
    }

    public unsafe partial class Aspect_GraphicDeviceDefinitionError
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal Aspect_GraphicDeviceDefinitionError(global::Aspect_GraphicDeviceDefinitionError* nativeInstance) : base((global::Standard_OutOfRange*)nativeInstance)
        {
        }
    }

    public unsafe partial class Aspect_IdentDefinitionError
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal Aspect_IdentDefinitionError(global::Aspect_IdentDefinitionError* nativeInstance) : base((global::Standard_OutOfRange*)nativeInstance)
        {
        }
    }

    public unsafe partial class Aspect_WindowDefinitionError
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal Aspect_WindowDefinitionError(global::Aspect_WindowDefinitionError* nativeInstance) : base((global::Standard_OutOfRange*)nativeInstance)
        {
        }
    }

    public unsafe partial class Aspect_WindowError
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal Aspect_WindowError(global::Aspect_WindowError* nativeInstance) : base((global::Standard_OutOfRange*)nativeInstance)
        {
        }
    }

    public unsafe partial class Graphic3d_StructureDefinitionError
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal Graphic3d_StructureDefinitionError(global::Graphic3d_StructureDefinitionError* nativeInstance) : base((global::Standard_OutOfRange*)nativeInstance)
        {
        }
    }

    public unsafe partial class Graphic3d_MaterialDefinitionError
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal Graphic3d_MaterialDefinitionError(global::Graphic3d_MaterialDefinitionError* nativeInstance) : base((global::Standard_OutOfRange*)nativeInstance)
        {
        }
    }

    public unsafe partial class Graphic3d_PriorityDefinitionError
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal Graphic3d_PriorityDefinitionError(global::Graphic3d_PriorityDefinitionError* nativeInstance) : base((global::Standard_OutOfRange*)nativeInstance)
        {
        }
    }

    public unsafe partial class Graphic3d_GroupDefinitionError
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal Graphic3d_GroupDefinitionError(global::Graphic3d_GroupDefinitionError* nativeInstance) : base((global::Standard_OutOfRange*)nativeInstance)
        {
        }
    }

    public unsafe partial class Geom_UndefinedValue
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal Geom_UndefinedValue(global::Geom_UndefinedValue* nativeInstance) : base((global::Standard_DomainError*)nativeInstance)
        {
        }
    }

    public unsafe partial class Geom_UndefinedDerivative
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal Geom_UndefinedDerivative(global::Geom_UndefinedDerivative* nativeInstance) : base((global::Standard_DomainError*)nativeInstance)
        {
        }
    }

    public unsafe partial class Geom2d_UndefinedDerivative
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal Geom2d_UndefinedDerivative(global::Geom2d_UndefinedDerivative* nativeInstance) : base((global::Standard_DomainError*)nativeInstance)
        {
        }
    }

    public unsafe partial class Geom2d_UndefinedValue
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal Geom2d_UndefinedValue(global::Geom2d_UndefinedValue* nativeInstance) : base((global::Standard_DomainError*)nativeInstance)
        {
        }
    }

    public unsafe partial class GProp_UndefinedAxis
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal GProp_UndefinedAxis(global::GProp_UndefinedAxis* nativeInstance) : base((global::Standard_DomainError*)nativeInstance)
        {
        }
    }

    public unsafe partial class BRepExtrema_UnCompatibleShape
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal BRepExtrema_UnCompatibleShape(global::BRepExtrema_UnCompatibleShape* nativeInstance) : base((global::Standard_DomainError*)nativeInstance)
        {
        }
    }

    public unsafe partial class BRepCheck_Solid
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal BRepCheck_Solid(global::BRepCheck_Solid* nativeInstance) : base((global::BRepCheck_Result*)nativeInstance)
        {
        }
    }

    public unsafe partial class BRepCheck_Vertex
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal BRepCheck_Vertex(global::BRepCheck_Vertex* nativeInstance) : base((global::BRepCheck_Result*)nativeInstance)
        {
        }
    }

    public unsafe partial class BRepCheck_Shell
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal BRepCheck_Shell(global::BRepCheck_Shell* nativeInstance) : base((global::BRepCheck_Result*)nativeInstance)
        {
        }
    }

    public unsafe partial class BRepCheck_Wire
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal BRepCheck_Wire(global::BRepCheck_Wire* nativeInstance) : base((global::BRepCheck_Result*)nativeInstance)
        {
        }
    }

    public unsafe partial class Graphic3d_CubeMapSeparate
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal Graphic3d_CubeMapSeparate(global::Graphic3d_CubeMapSeparate* nativeInstance) : base((global::Graphic3d_CubeMap*)nativeInstance)
        {
        }
    }

    public unsafe partial class Graphic3d_CubeMapPacked
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal Graphic3d_CubeMapPacked(global::Graphic3d_CubeMapPacked* nativeInstance) : base((global::Graphic3d_CubeMap*)nativeInstance)
        {
        }
    }

    public unsafe partial class BRepClass3d_SolidClassifier
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal BRepClass3d_SolidClassifier(global::BRepClass3d_SolidClassifier* nativeInstance) : base((global::BRepClass3d_SClassifier*)nativeInstance, true)
        {
        }
    }

    public unsafe partial class BRepFeat_Builder
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal BRepFeat_Builder(global::BRepFeat_Builder* nativeInstance) : base((global::BOPAlgo_BOP*)nativeInstance)
        {
        }
    }

    public unsafe partial class BRepTools_ShapeSet
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal BRepTools_ShapeSet(global::BRepTools_ShapeSet* nativeInstance) : base((global::TopTools_ShapeSet*)nativeInstance)
        {
        }
    }

    public unsafe partial class BRepFeat_MakeCylindricalHole
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal BRepFeat_MakeCylindricalHole(global::BRepFeat_MakeCylindricalHole* nativeInstance) : base((global::BRepFeat_Builder*)nativeInstance)
        {
        }
    }

    public unsafe partial class BRepFill_ShapeLaw
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal BRepFill_ShapeLaw(global::BRepFill_ShapeLaw* nativeInstance) : base((global::BRepFill_SectionLaw*)nativeInstance)
        {
        }
    }

    public unsafe partial class ShapeUpgrade_ShapeDivideAngle
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal ShapeUpgrade_ShapeDivideAngle(global::ShapeUpgrade_ShapeDivideAngle* nativeInstance) : base((global::ShapeUpgrade_ShapeDivide*)nativeInstance)
        {
        }
    }

    public unsafe partial class ShapeUpgrade_ShapeDivideArea
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal ShapeUpgrade_ShapeDivideArea(global::ShapeUpgrade_ShapeDivideArea* nativeInstance) : base((global::ShapeUpgrade_ShapeDivide*)nativeInstance)
        {
        }
    }

    public unsafe partial class ShapeUpgrade_ShapeDivideClosed
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal ShapeUpgrade_ShapeDivideClosed(global::ShapeUpgrade_ShapeDivideClosed* nativeInstance) : base((global::ShapeUpgrade_ShapeDivide*)nativeInstance)
        {
        }
    }

    public unsafe partial class ShapeUpgrade_ShapeDivideClosedEdges
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal ShapeUpgrade_ShapeDivideClosedEdges(global::ShapeUpgrade_ShapeDivideClosedEdges* nativeInstance) : base((global::ShapeUpgrade_ShapeDivide*)nativeInstance)
        {
        }
    }

    public unsafe partial class ShapeUpgrade_ShapeDivideContinuity
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal ShapeUpgrade_ShapeDivideContinuity(global::ShapeUpgrade_ShapeDivideContinuity* nativeInstance) : base((global::ShapeUpgrade_ShapeDivide*)nativeInstance)
        {
        }
    }
}
