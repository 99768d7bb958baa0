using System;
using System.Collections.Generic;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Sews faces into shells. The stand-in kernel merges no edges: Perform gathers the added
    /// faces into one shell (a single face is given back as it is).
    /// </summary>
    public sealed class BRepBuilderAPI_Sewing : IDisposable
    {
        private readonly List<TopoDS_Shape> _shapes = new();
        private TopoDS_Shape _sewed;

        /// <summary>
        /// A sewing with the working tolerance tolerance.
        /// </summary>
        public BRepBuilderAPI_Sewing(double tolerance = 1e-6)
        {
            Tolerance = tolerance;
        }

        /// <summary>The working tolerance.</summary>
        public double Tolerance { get; }

        /// <summary>
        /// Adds a shape (its faces) to sew.
        /// </summary>
        public void Add(TopoDS_Shape shape)
        {
            _shapes.Add(new TopoDS_Shape(shape));
        }

        /// <summary>
        /// Sews the added faces.
        /// </summary>
        public void Perform()
        {
            var faces = new List<TopoDS_Shape>();
            foreach (var shape in _shapes)
            {
                using var explorer = new TopExp_Explorer(shape, TopAbs_ShapeEnum.FACE);
                for (; explorer.More(); explorer.Next()) faces.Add(explorer.Current());
            }
            if (faces.Count == 0)
            {
                _sewed = null;
                return;
            }
            if (faces.Count == 1)
            {
                _sewed = faces[0];
                return;
            }
            var shell = new TopoDS_Shell();
            using var builder = new BRep_Builder();
            builder.MakeShell(shell);
            foreach (var face in faces) builder.Add(shell, face);
            _sewed = shell;
        }

        /// <summary>
        /// The sewn shape; null before Perform or when nothing was added.
        /// </summary>
        public TopoDS_Shape SewedShape() => _sewed == null ? null : new TopoDS_Shape(_sewed);

        public void Dispose()
        {
            foreach (var shape in _shapes) shape.Dispose();
            _shapes.Clear();
        }
    }

    public sealed unsafe partial class TopoDS
    {
        public static TopoDS_Shell Shell(TopoDS_Shape S)
        {
            var type = S.ShapeType();
            if (type != TopAbs_ShapeEnum.SHELL && type != TopAbs_ShapeEnum.SHAPE)
                throw new InvalidCastException("Standard_TypeMismatch: the shape is a " + type + ", not a SHELL");
            return new TopoDS_Shell((global::TopoDS_Shell*)Module1.TopoDS_Shape_Copy(S.NativeInstance));
        }
    }

    public unsafe partial class BRepBuilderAPI_MakeSolid
    {
        /// <summary>
        /// A solid builder without shells yet; Add gives it its shells.
        /// </summary>
        public BRepBuilderAPI_MakeSolid()
            : base((BRepBuilderAPI_MakeShape.BRepBuilderAPI_MakeShape_*)Module1.MakeShape_New(), true)
        {
        }

        public TopoDS_Solid Solid()
        {
            if (!IsDone()) throw new InvalidOperationException("StdFail_NotDone: the builder made no solid");
            var solid = new TopoDS_Solid((global::TopoDS_Solid*)Module1.MakeShape_Shape(_NativeInstance));
            GC.KeepAlive(this);
            return solid;
        }
    }

    public unsafe partial class BRepCheck_Shell
    {
        /// <summary>
        /// A check of the shell.
        /// </summary>
        public BRepCheck_Shell(TopoDS_Shell S) : this(Module1.BRepCheck_Shell_Ctor((global::TopoDS_Shape*)S.NativeInstance))
        {
            GC.KeepAlive(S);
        }
    }

    public unsafe partial class BRepBuilderAPI_MakeFace
    {
        /// <summary>
        /// A face on the surface S over UMin..UMax x VMin..VMax.
        /// </summary>
        public BRepBuilderAPI_MakeFace(Geom_Surface S, double UMin, double UMax, double VMin, double VMax, double TolDegen)
            : base((BRepBuilderAPI_MakeShape.BRepBuilderAPI_MakeShape_*)Module1.MakeShape_New(), true)
        {
            Module1.MakeFace_OnSurface(_NativeInstance, S.NativeInstance, UMin, UMax, VMin, VMax);
            GC.KeepAlive(S);
        }

        /// <summary>
        /// A face on the whole (bounded) surface S.
        /// </summary>
        public BRepBuilderAPI_MakeFace(Geom_Surface S, double TolDegen)
            : base((BRepBuilderAPI_MakeShape.BRepBuilderAPI_MakeShape_*)Module1.MakeShape_New(), true)
        {
            double u1 = 0, u2 = 0, v1 = 0, v2 = 0;
            S.Bounds(ref u1, ref u2, ref v1, ref v2);
            Module1.MakeFace_OnSurface(_NativeInstance, S.NativeInstance, u1, u2, v1, v2);
            GC.KeepAlive(S);
        }
    }

    public unsafe partial class BRep_Builder
    {
        /// <summary>
        /// Makes F a face on the surface S with the tolerance Tol (no wires yet).
        /// </summary>
        public void MakeFace(TopoDS_Face F, Geom_Surface S, double Tol)
        {
            MakeFace(F);
            Module1.Face_SetSurface((global::TopoDS_Shape*)F.NativeInstance, S.NativeInstance);
            UpdateFace(F, Tol);
            GC.KeepAlive(S);
        }

        /// <summary>
        /// Gives the edge E the curve C on the face F, with the tolerance Tol. The stand-in keeps
        /// no curves on faces (on planes they are worked out when asked for): only the tolerance
        /// is updated.
        /// </summary>
        public void UpdateEdge(TopoDS_Edge E, Geom2d_Curve C, TopoDS_Face F, double Tol)
        {
            UpdateEdge(E, Tol);
        }
    }

    public unsafe partial class ShapeFix_Root
    {
        /// <summary>
        /// Sets the working precision.
        /// </summary>
        public void SetPrecision(double preci)
        {
            *(double*)((byte*)_NativeInstance + 32) = preci;
            GC.KeepAlive(this);
        }
    }

    public unsafe partial class ShapeFix_Edge
    {
        /// <summary>
        /// An edge fixer.
        /// </summary>
        public ShapeFix_Edge() : this((global::ShapeFix_Edge*)Module1.ShapeFix_New())
        {
        }
    }

    public unsafe partial class BRepLib_CheckCurveOnSurface
    {
        /// <summary>
        /// A check of the edge's curve on the face; Perform runs it.
        /// </summary>
        public BRepLib_CheckCurveOnSurface(TopoDS_Edge theEdge, TopoDS_Face theFace)
            : this((global::BRepLib_CheckCurveOnSurface*)Module1.CheckCurveOnSurface_New(), true)
        {
            Init(theEdge, theFace);
        }
    }
}
