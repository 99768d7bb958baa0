/*
 * Exposes two native thick-solid builders on top of the offset-shape wrapper; each forwards its
 * arguments to one native routine and keeps the wrapper reachable until that routine returns.
 */
using System;
using static Module1;
namespace TELVIBEX.Occt
{
	public sealed class BRepOffsetAPI_MakeThickSolid : BRepOffsetAPI_MakeOffsetShape
	{
		internal unsafe global::BRepOffsetAPI_MakeThickSolid* NativeInstance
		{
			get
			{
				return (global::BRepOffsetAPI_MakeThickSolid*)_NativeInstance;
			}
		}

		public unsafe void MakeThickSolidBySimple(TopoDS_Shape theS, double theOffsetValue)
		{
			alnb((global::BRepOffsetAPI_MakeThickSolid*)_NativeInstance, theS.NativeInstance, theOffsetValue);
			GC.KeepAlive(this);
		}

		public unsafe void MakeThickSolidByJoin(TopoDS_Shape S, TopTools_ListOfShape ClosingFaces, double Offset, double Tol, BRepOffset_Mode Mode, bool Intersection, bool SelfInter, GeomAbs_JoinType Join, bool RemoveIntEdges, Message_ProgressRange theRange)
		{
			// Managed enums are cast to their native counterparts with numeric values kept. Each
			// argument's NativeInstance is read first, so a null shape, list or range throws
			// before the native call.
			alna((global::BRepOffsetAPI_MakeThickSolid*)_NativeInstance, S.NativeInstance, ClosingFaces.NativeInstance, Offset, Tol, (global::BRepOffset_Mode)Mode, Intersection, SelfInter, (global::GeomAbs_JoinType)Join, RemoveIntEdges, theRange.NativeInstance);
			GC.KeepAlive(this);
		}
	}
}
