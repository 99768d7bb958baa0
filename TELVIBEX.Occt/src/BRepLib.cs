/*
 * Exposes static repair and query operations on edges, faces, solids and shapes. Each one reads
 * the NativeInstance pointer of every managed argument and forwards the pointers to a Module1
 * function. The class keeps no state of its own for these calls. Its instance constructors only
 * wrap an existing native BRepLib pointer through BRepLibBase, and by default they do not take
 * ownership. Shorter overloads write their default values inline and call the same Module1 entry
 * point as the full overload, so changing a default means editing each short overload. No method
 * checks for null, so a null wrapper argument throws NullReferenceException when its
 * NativeInstance is read.
 */
namespace TELVIBEX.Occt
{
    using System.Runtime.InteropServices;
    using System.Security;

    public sealed class BRepLib : TELVIBEX.Occt.BRepLibBase
    {
        /// <summary>
        /// This wrapper does not own the pointer: deleteOnFinalize is false, so Dispose or the
        /// finalizer only clears the pointer and never passes it to DeleteInstance.
        /// </summary>
        internal unsafe BRepLib(global::BRepLib* nativeInstance) : 
                base(nativeInstance, false)
        {
        }

        /// <summary>
        /// The caller decides ownership. With true, Dispose or the finalizer frees the native
        /// object through BRepLibBase.DeleteInstance.
        /// </summary>
        internal unsafe BRepLib(global::BRepLib* nativeInstance, bool deleteOnFinalize) : 
                base(nativeInstance, deleteOnFinalize)
        {
        }
        
        /// <summary>
        /// Returns the raw pointer held in the base class, which is null after Dispose. None of the
        /// static methods below read it.
        /// </summary>
        internal unsafe global::BRepLib* NativeInstance
        {
            get
            {
                return this._NativeInstance;
            }
        }
        
        /// <summary>
        /// The getter and setter share the name Precision and both call Module1.alje, which tells
        /// them apart only by argument list.
        /// </summary>
        public static double Precision()
        {
            double ret = Module1.alje();
            return ret;
        }

        public static void Precision(double P)
        {
            Module1.alje(P);
        }

        /// <summary>
        /// With no confusion value given, 1E-12 is passed, which is much tighter than the 1E-05
        /// default that SameRange uses.
        /// </summary>
        public static unsafe bool CheckSameRange(TELVIBEX.Occt.TopoDS_Edge E)
        {
            bool ret = Module1.aljc(E.NativeInstance, 1E-12d);
            return ret;
        }

        public static unsafe bool CheckSameRange(TELVIBEX.Occt.TopoDS_Edge E, double Confusion)
        {
            bool ret = Module1.aljc(E.NativeInstance, Confusion);
            return ret;
        }

        /// <summary>
        /// The default tolerance here is 1E-05. Most shortened overloads in this class use the same
        /// value; CheckSameRange, EncodeRegularity and EnsureNormalConsistency use different ones.
        /// </summary>
        public static unsafe void SameRange(TELVIBEX.Occt.TopoDS_Edge E)
        {
            Module1.aljb(E.NativeInstance, 1E-05d);
        }

        public static unsafe void SameRange(TELVIBEX.Occt.TopoDS_Edge E, double Tolerance)
        {
            Module1.aljb(E.NativeInstance, Tolerance);
        }

        public static unsafe bool BuildCurve3d(TELVIBEX.Occt.TopoDS_Edge E)
        {
            // Fills in Tolerance 1E-05, continuity GeomAbs_C1, MaxDegree 0xe (14) and MaxSegment
            // 0. The five-parameter overload shows which argument position each value takes.
            bool ret = Module1.alja(E.NativeInstance, 1E-05d, global::GeomAbs_Shape.GeomAbs_C1, 0xe, 0);
            return ret;
        }

        public static unsafe bool BuildCurve3d(TELVIBEX.Occt.TopoDS_Edge E, double Tolerance)
        {
            bool ret = Module1.alja(E.NativeInstance, Tolerance, global::GeomAbs_Shape.GeomAbs_C1, 0xe, 0);
            return ret;
        }

        public static unsafe bool BuildCurve3d(TELVIBEX.Occt.TopoDS_Edge E, double Tolerance, TELVIBEX.Occt.GeomAbs_Shape Continuity)
        {
            // The managed GeomAbs_Shape is cast to the native enum, not mapped, so both enums must
            // keep the same numeric value for each member. Otherwise the wrong continuity reaches
            // Module1.alja.
            bool ret = Module1.alja(E.NativeInstance, Tolerance, ((global::GeomAbs_Shape)(Continuity)), 0xe, 0);
            return ret;
        }

        public static unsafe bool BuildCurve3d(TELVIBEX.Occt.TopoDS_Edge E, double Tolerance, TELVIBEX.Occt.GeomAbs_Shape Continuity, int MaxDegree)
        {
            bool ret = Module1.alja(E.NativeInstance, Tolerance, ((global::GeomAbs_Shape)(Continuity)), MaxDegree, 0);
            return ret;
        }

        public static unsafe bool BuildCurve3d(TELVIBEX.Occt.TopoDS_Edge E, double Tolerance, TELVIBEX.Occt.GeomAbs_Shape Continuity, int MaxDegree, int MaxSegment)
        {
            bool ret = Module1.alja(E.NativeInstance, Tolerance, ((global::GeomAbs_Shape)(Continuity)), MaxDegree, MaxSegment);
            return ret;
        }

        public static unsafe bool BuildCurves3d(TELVIBEX.Occt.TopoDS_Shape S)
        {
            // Unlike the other BuildCurves3d overloads, this one passes only the shape to a
            // separate Module1.aliz overload. It does not supply the 1E-05, GeomAbs_C1, 0xe and 0
            // values that the longer overloads pass.
            bool ret = Module1.aliz(S.NativeInstance);
            return ret;
        }

        public static unsafe bool BuildCurves3d(TELVIBEX.Occt.TopoDS_Shape S, double Tolerance)
        {
            // Uses the same defaults as single-edge BuildCurve3d: tolerance 1E-05, GeomAbs_C1,
            // MaxDegree 0xe and MaxSegment 0.
            bool ret = Module1.aliz(S.NativeInstance, Tolerance, global::GeomAbs_Shape.GeomAbs_C1, 0xe, 0);
            return ret;
        }

        public static unsafe bool BuildCurves3d(TELVIBEX.Occt.TopoDS_Shape S, double Tolerance, TELVIBEX.Occt.GeomAbs_Shape Continuity)
        {
            bool ret = Module1.aliz(S.NativeInstance, Tolerance, ((global::GeomAbs_Shape)(Continuity)), 0xe, 0);
            return ret;
        }

        public static unsafe bool BuildCurves3d(TELVIBEX.Occt.TopoDS_Shape S, double Tolerance, TELVIBEX.Occt.GeomAbs_Shape Continuity, int MaxDegree)
        {
            bool ret = Module1.aliz(S.NativeInstance, Tolerance, ((global::GeomAbs_Shape)(Continuity)), MaxDegree, 0);
            return ret;
        }

        public static unsafe bool BuildCurves3d(TELVIBEX.Occt.TopoDS_Shape S, double Tolerance, TELVIBEX.Occt.GeomAbs_Shape Continuity, int MaxDegree, int MaxSegment)
        {
            bool ret = Module1.aliz(S.NativeInstance, Tolerance, ((global::GeomAbs_Shape)(Continuity)), MaxDegree, MaxSegment);
            return ret;
        }

        public static unsafe void BuildPCurveForEdgeOnPlane(TELVIBEX.Occt.TopoDS_Edge theE, TELVIBEX.Occt.TopoDS_Face theF)
        {
            Module1.aliy(theE.NativeInstance, theF.NativeInstance);
        }

        /// <summary>
        /// Both bounds go to Module1.alix unchanged and in the order given, so nothing here catches
        /// a call site that swaps them.
        /// </summary>
        public static unsafe bool UpdateEdgeTol(TELVIBEX.Occt.TopoDS_Edge E, double MinToleranceRequest, double MaxToleranceToCheck)
        {
            bool ret = Module1.alix(E.NativeInstance, MinToleranceRequest, MaxToleranceToCheck);
            return ret;
        }

        /// <summary>
        /// The shape-level counterpart of UpdateEdgeTol. It forwards the same two bounds to
        /// Module1.aliw instead of Module1.alix.
        /// </summary>
        public static unsafe bool UpdateEdgeTolerance(TELVIBEX.Occt.TopoDS_Shape S, double MinToleranceRequest, double MaxToleranceToCheck)
        {
            bool ret = Module1.aliw(S.NativeInstance, MinToleranceRequest, MaxToleranceToCheck);
            return ret;
        }

        public static unsafe void SameParameter(TELVIBEX.Occt.TopoDS_Shape S, TELVIBEX.Occt.BRepTools_ReShape theReshaper)
        {
            // The reshaper overloads pass theReshaper.NativeInstance as the second argument, so a
            // null reshaper throws on that read before any native call. The defaults are tolerance
            // 1E-05 and forced false.
            Module1.aliv(S.NativeInstance, theReshaper.NativeInstance, 1E-05d, false);
        }

        public static unsafe void SameParameter(TELVIBEX.Occt.TopoDS_Shape S, TELVIBEX.Occt.BRepTools_ReShape theReshaper, double Tolerance)
        {
            Module1.aliv(S.NativeInstance, theReshaper.NativeInstance, Tolerance, false);
        }

        public static unsafe void SameParameter(TELVIBEX.Occt.TopoDS_Shape S, TELVIBEX.Occt.BRepTools_ReShape theReshaper, double Tolerance, [MarshalAs(UnmanagedType.U1)] bool forced)
        {
            Module1.aliv(S.NativeInstance, theReshaper.NativeInstance, Tolerance, forced);
        }

        /// <summary>
        /// Without a reshaper the call goes to a Module1.aliv overload that takes only the shape,
        /// tolerance and forced flag, again defaulting to 1E-05 and false.
        /// </summary>
        public static unsafe void SameParameter(TELVIBEX.Occt.TopoDS_Shape S)
        {
            Module1.aliv(S.NativeInstance, 1E-05d, false);
        }

        public static unsafe void SameParameter(TELVIBEX.Occt.TopoDS_Shape S, double Tolerance)
        {
            Module1.aliv(S.NativeInstance, Tolerance, false);
        }

        public static unsafe void SameParameter(TELVIBEX.Occt.TopoDS_Shape S, double Tolerance, [MarshalAs(UnmanagedType.U1)] bool forced)
        {
            Module1.aliv(S.NativeInstance, Tolerance, forced);
        }

        /// <summary>
        /// The edge overloads have no forced flag, and the shortened one passes 1E-05 as the
        /// tolerance.
        /// </summary>
        public static unsafe void SameParameter(TELVIBEX.Occt.TopoDS_Edge theEdge)
        {
            Module1.aliv(theEdge.NativeInstance, 1E-05d);
        }

        public static unsafe void SameParameter(TELVIBEX.Occt.TopoDS_Edge theEdge, double Tolerance)
        {
            Module1.aliv(theEdge.NativeInstance, Tolerance);
        }

        public static unsafe void UpdateTolerances(TELVIBEX.Occt.TopoDS_Shape S, TELVIBEX.Occt.BRepTools_ReShape theReshaper)
        {
            // verifyFaceTolerance defaults to false in both the reshaper overload and the plain
            // shape overload.
            Module1.aliu(S.NativeInstance, theReshaper.NativeInstance, false);
        }

        public static unsafe void UpdateTolerances(TELVIBEX.Occt.TopoDS_Shape S, TELVIBEX.Occt.BRepTools_ReShape theReshaper, [MarshalAs(UnmanagedType.U1)] bool verifyFaceTolerance)
        {
            Module1.aliu(S.NativeInstance, theReshaper.NativeInstance, verifyFaceTolerance);
        }

        public static unsafe void UpdateTolerances(TELVIBEX.Occt.TopoDS_Shape S)
        {
            Module1.aliu(S.NativeInstance, false);
        }

        public static unsafe void UpdateTolerances(TELVIBEX.Occt.TopoDS_Shape S, [MarshalAs(UnmanagedType.U1)] bool verifyFaceTolerance)
        {
            Module1.aliu(S.NativeInstance, verifyFaceTolerance);
        }

        public static unsafe void UpdateInnerTolerances(TELVIBEX.Occt.TopoDS_Shape S)
        {
            Module1.alit(S.NativeInstance);
        }

        public static unsafe bool OrientClosedSolid(TELVIBEX.Occt.TopoDS_Solid solid)
        {
            bool ret = Module1.alis(solid.NativeInstance);
            return ret;
        }

        public static unsafe TELVIBEX.Occt.GeomAbs_Shape ContinuityOfFaces(TELVIBEX.Occt.TopoDS_Edge theEdge, TELVIBEX.Occt.TopoDS_Face theFace1, TELVIBEX.Occt.TopoDS_Face theFace2, double theAngleTol)
        {
            // The native result is cast back to the managed GeomAbs_Shape. A value with no
            // matching managed member comes back as an unnamed enum value, not as an error.
            TELVIBEX.Occt.GeomAbs_Shape ret = ((TELVIBEX.Occt.GeomAbs_Shape)(Module1.alir(theEdge.NativeInstance, theFace1.NativeInstance, theFace2.NativeInstance, theAngleTol)));
            return ret;
        }

        public static unsafe void EncodeRegularity(TELVIBEX.Occt.TopoDS_Edge E, TELVIBEX.Occt.TopoDS_Face F1, TELVIBEX.Occt.TopoDS_Face F2)
        {
            // The angular tolerance defaults to 1E-10 in every EncodeRegularity form: edge with
            // two faces, shape with an edge list, and whole shape.
            Module1.aliq(E.NativeInstance, F1.NativeInstance, F2.NativeInstance, 1E-10d);
        }

        public static unsafe void EncodeRegularity(TELVIBEX.Occt.TopoDS_Edge E, TELVIBEX.Occt.TopoDS_Face F1, TELVIBEX.Occt.TopoDS_Face F2, double TolAng)
        {
            Module1.aliq(E.NativeInstance, F1.NativeInstance, F2.NativeInstance, TolAng);
        }

        public static unsafe void EncodeRegularity(TELVIBEX.Occt.TopoDS_Shape S, TELVIBEX.Occt.TopTools_ListOfShape LE)
        {
            // The pointer of the list wrapper LE is passed as is; the shape-only overloads pass no
            // list at all.
            Module1.aliq(S.NativeInstance, LE.NativeInstance, 1E-10d);
        }

        public static unsafe void EncodeRegularity(TELVIBEX.Occt.TopoDS_Shape S, TELVIBEX.Occt.TopTools_ListOfShape LE, double TolAng)
        {
            Module1.aliq(S.NativeInstance, LE.NativeInstance, TolAng);
        }

        public static unsafe void EncodeRegularity(TELVIBEX.Occt.TopoDS_Shape S)
        {
            Module1.aliq(S.NativeInstance, 1E-10d);
        }

        public static unsafe void EncodeRegularity(TELVIBEX.Occt.TopoDS_Shape S, double TolAng)
        {
            Module1.aliq(S.NativeInstance, TolAng);
        }

        public static unsafe void SortFaces(TELVIBEX.Occt.TopoDS_Shape S, TELVIBEX.Occt.TopTools_ListOfShape LF)
        {
            // SortFaces and ReverseSortFaces take the same shape and list wrappers and differ only
            // in the Module1 entry point, alip versus alio.
            Module1.alip(S.NativeInstance, LF.NativeInstance);
        }

        public static unsafe void ReverseSortFaces(TELVIBEX.Occt.TopoDS_Shape S, TELVIBEX.Occt.TopTools_ListOfShape LF)
        {
            Module1.alio(S.NativeInstance, LF.NativeInstance);
        }

        public static unsafe bool EnsureNormalConsistency(TELVIBEX.Occt.TopoDS_Shape S)
        {
            // Defaults to an angular tolerance of 0.001 with ForceComputeNormals false, and
            // returns the result of Module1.alin directly.
            bool ret = Module1.alin(S.NativeInstance, 0.001d, false);
            return ret;
        }

        public static unsafe bool EnsureNormalConsistency(TELVIBEX.Occt.TopoDS_Shape S, double theAngTol)
        {
            bool ret = Module1.alin(S.NativeInstance, theAngTol, false);
            return ret;
        }

        public static unsafe bool EnsureNormalConsistency(TELVIBEX.Occt.TopoDS_Shape S, double theAngTol, [MarshalAs(UnmanagedType.U1)] bool ForceComputeNormals)
        {
            bool ret = Module1.alin(S.NativeInstance, theAngTol, ForceComputeNormals);
            return ret;
        }

        public static unsafe void UpdateDeflection(TELVIBEX.Occt.TopoDS_Shape S)
        {
            Module1.alim(S.NativeInstance);
        }

        public static unsafe void ExtendFace(TELVIBEX.Occt.TopoDS_Face theF, double theExtVal, [MarshalAs(UnmanagedType.U1)] bool theExtUMin, [MarshalAs(UnmanagedType.U1)] bool theExtUMax, [MarshalAs(UnmanagedType.U1)] bool theExtVMin, [MarshalAs(UnmanagedType.U1)] bool theExtVMax, TELVIBEX.Occt.TopoDS_Face theFExtended)
        {
            // The caller supplies theFExtended, whose pointer is passed after the source face, so
            // it must be a live wrapper before the call. The four flags are passed in UMin, UMax,
            // VMin, VMax order.
            Module1.alij(theF.NativeInstance, theExtVal, theExtUMin, theExtUMax, theExtVMin, theExtVMax, theFExtended.NativeInstance);
        }
    }
}
