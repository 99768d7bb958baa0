/*
 * Declares one read-only list contract per element type, each pairing an indexed Value accessor
 * with IEnumerable<T>, so callers can fetch one element by position or walk all of them. No
 * interface carries a count, bounds or mutators, so enumerating is the only way to learn how many
 * elements exist. Every interface has the same two-member shape, so calling code can treat them
 * alike apart from the element type. Some are internal and the rest public, which decides whether
 * code outside this assembly can name them.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Read-only indexed views that can also be enumerated. These interfaces expose no count or
    /// lower bound, and the base of theIndex is set by the implementing type. Iterate with foreach
    /// rather than counting up from 0.
    /// </summary>
    internal interface IAisInteractiveObjectList : IEnumerable<AIS_InteractiveObject>
    {
        AIS_InteractiveObject Value(int theIndex);
    }

    /// <summary>
    /// IEnumerable&lt;T&gt; extends the non-generic IEnumerable, so an implementer must supply both
    /// the generic and the non-generic GetEnumerator along with Value, as for every interface here.
    /// </summary>
    public interface IAspectTrackedDevicePoseList : IEnumerable<Aspect_TrackedDevicePose>
    {
        Aspect_TrackedDevicePose Value(int theIndex);
    }

    public interface IAx1List : IEnumerable<Ax1>
    {
        Ax1 Value(int theIndex);
    }

    /// <summary>
    /// Internal, like the AIS_InteractiveObject, Geom_BSplineSurface, Graphic3d_Structure,
    /// SelectMgr_EntityOwner and TColgp_HArray1OfPnt2d lists, so code outside this assembly cannot
    /// refer to this interface by name even when a public type implements it.
    /// </summary>
    internal interface IBRepAdaptorCurveList : IEnumerable<BRepAdaptor_Curve>
    {
        BRepAdaptor_Curve Value(int theIndex);
    }

    public interface IBRepExtremaSolutionElemList : IEnumerable<BRepExtrema_SolutionElem>
    {
        BRepExtrema_SolutionElem Value(int theIndex);
    }

    public interface IBRepFillEdgeFaceAndOrderList : IEnumerable<BRepFill_EdgeFaceAndOrder>
    {
        BRepFill_EdgeFaceAndOrder Value(int theIndex);
    }

    public interface IBRepFillFaceAndOrderList : IEnumerable<BRepFill_FaceAndOrder>
    {
        BRepFill_FaceAndOrder Value(int theIndex);
    }

    public interface IBRepFillSectionList : IEnumerable<BRepFill_Section>
    {
        BRepFill_Section Value(int theIndex);
    }

    public interface IBndBoxList : IEnumerable<Bnd_Box>
    {
        Bnd_Box Value(int theIndex);
    }

    public interface IBndBox2dList : IEnumerable<Bnd_Box2d>
    {
        Bnd_Box2d Value(int theIndex);
    }

    public interface IBndSphereList : IEnumerable<Bnd_Sphere>
    {
        Bnd_Sphere Value(int theIndex);
    }

    public interface IDir2dList : IEnumerable<Dir2d>
    {
        Dir2d Value(int theIndex);
    }

    public interface IDirList : IEnumerable<Dir>
    {
        Dir Value(int theIndex);
    }

    public interface IExtremaPOnCurvList : IEnumerable<Extrema_POnCurv>
    {
        Extrema_POnCurv Value(int theIndex);
    }

    public interface IExtremaPOnCurv2dList : IEnumerable<Extrema_POnCurv2d>
    {
        Extrema_POnCurv2d Value(int theIndex);
    }

    public interface IExtremaPOnSurfList : IEnumerable<Extrema_POnSurf>
    {
        Extrema_POnSurf Value(int theIndex);
    }

    public interface IGeom2dConvertPPointList : IEnumerable<Geom2dConvert_PPoint>
    {
        Geom2dConvert_PPoint Value(int theIndex);
    }

    internal interface IGeomBSplineSurfaceList : IEnumerable<Geom_BSplineSurface>
    {
        Geom_BSplineSurface Value(int theIndex);
    }

    public interface IGraphic3dAttributeList : IEnumerable<Graphic3d_Attribute>
    {
        Graphic3d_Attribute Value(int theIndex);
    }

    public interface IGraphic3dCLightList : IEnumerable<Graphic3d_CLight>
    {
        Graphic3d_CLight Value(int theIndex);
    }

    public interface IGraphic3dShaderAttributeList : IEnumerable<Graphic3d_ShaderAttribute>
    {
        Graphic3d_ShaderAttribute Value(int theIndex);
    }

    internal interface IGraphic3dStructureList : IEnumerable<Graphic3d_Structure>
    {
        Graphic3d_Structure Value(int theIndex);
    }

    public interface IGraphic3dTextureMapList : IEnumerable<Graphic3d_TextureMap>
    {
        Graphic3d_TextureMap Value(int theIndex);
    }

    public interface IPnt2dList : IEnumerable<Pnt2d>
    {
        Pnt2d Value(int theIndex);
    }

    public interface IPntList : IEnumerable<Pnt>
    {
        Pnt Value(int theIndex);
    }

    public interface IQuantityColorList : IEnumerable<Quantity_Color>
    {
        Quantity_Color Value(int theIndex);
    }

    internal interface ISelectMgrEntityOwnerList : IEnumerable<SelectMgr_EntityOwner>
    {
        SelectMgr_EntityOwner Value(int theIndex);
    }

    public interface ISelectMgrSelectionList : IEnumerable<SelectMgr_Selection>
    {
        SelectMgr_Selection Value(int theIndex);
    }

    public interface IShapeAnalysisFreeBoundDataList : IEnumerable<ShapeAnalysis_FreeBoundData>
    {
        ShapeAnalysis_FreeBoundData Value(int theIndex);
    }

    public interface IStandardTransientList : IEnumerable<Standard_Transient>
    {
        Standard_Transient Value(int theIndex);
    }

    public interface ITColStdSequenceOfRealList : IEnumerable<TColStd_SequenceOfReal>
    {
        TColStd_SequenceOfReal Value(int theIndex);
    }

    public interface ITColgpHArray1OfPntList : IEnumerable<TColgp_HArray1OfPnt>
    {
        TColgp_HArray1OfPnt Value(int theIndex);
    }

    /// <summary>
    /// Internal, while the TColgp_HArray1OfPnt list just above is public, so the two differ in who
    /// can use them even though their members match.
    /// </summary>
    internal interface ITColgpHArray1OfPnt2dList : IEnumerable<TColgp_HArray1OfPnt2d>
    {
        TColgp_HArray1OfPnt2d Value(int theIndex);
    }

    public interface ITColgpHSequenceOfPntList : IEnumerable<TColgp_HSequenceOfPnt>
    {
        TColgp_HSequenceOfPnt Value(int theIndex);
    }

    public interface ITCollectionAsciiStringList : IEnumerable<TCollection_AsciiString>
    {
        TCollection_AsciiString Value(int theIndex);
    }

    public interface ITCollectionExtendedStringList : IEnumerable<TCollection_ExtendedString>
    {
        TCollection_ExtendedString Value(int theIndex);
    }

    public interface ITCollectionHAsciiStringList : IEnumerable<TCollection_HAsciiString>
    {
        TCollection_HAsciiString Value(int theIndex);
    }

    public interface ITCollectionHExtendedStringList : IEnumerable<TCollection_HExtendedString>
    {
        TCollection_HExtendedString Value(int theIndex);
    }

    public interface ITopToolsSequenceOfShapeList : IEnumerable<TopTools_SequenceOfShape>
    {
        TopTools_SequenceOfShape Value(int theIndex);
    }

    public interface ITopoDSShapeList : IEnumerable<TopoDS_Shape>
    {
        TopoDS_Shape Value(int theIndex);
    }

    public interface IVec2dList : IEnumerable<Vec2d>
    {
        Vec2d Value(int theIndex);
    }

    public interface IVecList : IEnumerable<Vec>
    {
        Vec Value(int theIndex);
    }

    public interface IXYList : IEnumerable<XY>
    {
        XY Value(int theIndex);
    }

    public interface IXYZList : IEnumerable<XYZ>
    {
        XYZ Value(int theIndex);
    }

    public interface IGpCirc2dList : IEnumerable<gp_Circ2d>
    {
        gp_Circ2d Value(int theIndex);
    }

    public interface IGpLin2dList : IEnumerable<gp_Lin2d>
    {
        gp_Lin2d Value(int theIndex);
    }

    /// <summary>
    /// This is the only interface here whose Value carries a marshalling attribute; every other
    /// Value method uses default marshalling for its return type.
    /// </summary>
    public interface IBoolList : IEnumerable<bool>
    {
        /// <summary>
        /// Marshalled as a single byte to match a native one-byte bool. Without U1, a bool return
        /// is marshalled as a four-byte value.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        bool Value(int theIndex);
    }

    /// <summary>
    /// Elements are signed bytes, so each value returned lies between -128 and 127.
    /// </summary>
    public interface ISbyteList : IEnumerable<sbyte>
    {
        sbyte Value(int theIndex);
    }

    /// <summary>
    /// Value returns a double here, while IFloatList below returns a single-precision float, so
    /// pick the interface whose element width matches the data being read.
    /// </summary>
    public interface IDoubleList : IEnumerable<double>
    {
        double Value(int theIndex);
    }

    public interface IFloatList : IEnumerable<float>
    {
        float Value(int theIndex);
    }

    /// <summary>
    /// As in every list here, theIndex is a plain int with no stated range. What happens for an
    /// index below the implementing type's base or past its last element depends entirely on that
    /// implementation.
    /// </summary>
    public interface IIntList : IEnumerable<int>
    {
        int Value(int theIndex);
    }
}
