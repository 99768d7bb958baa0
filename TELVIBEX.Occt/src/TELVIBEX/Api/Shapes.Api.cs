using System;

namespace TELVIBEX.Occt
{
    public unsafe partial class TopoDS_Shape
    {
        /// <summary>
        /// A shape on the same TShape, location and orientation as theOther.
        /// </summary>
        public TopoDS_Shape(TopoDS_Shape theOther) : this(Module1.TopoDS_Shape_Copy(theOther.NativeInstance))
        {
            GC.KeepAlive(theOther);
        }

        /// <summary>
        /// The Closed flag of the TShape; false for a null shape.
        /// </summary>
        public bool Closed()
        {
            byte* tshape = (byte*)(nint)(*(int*)_NativeInstance);
            bool closed = tshape != null && (*(int*)(tshape + 28) & (int)TopoDS_TShape.TopoDS_TShape_Flags.Closed) != 0;
            GC.KeepAlive(this);
            return closed;
        }

        /// <summary>
        /// The type of the shape; SHAPE for a null shape.
        /// </summary>
        public TopAbs_ShapeEnum ShapeType()
        {
            var type = Module1.TopoDS_Shape_ShapeType(_NativeInstance);
            GC.KeepAlive(this);
            return type;
        }

        /// <summary>
        /// A new shape on the same TShape and location with the reversed orientation.
        /// </summary>
        public TopoDS_Shape Reversed()
        {
            var reversed = new TopoDS_Shape(this);
            reversed.Reverse();
            return reversed;
        }

        /// <summary>
        /// The location of the shape.
        /// </summary>
        public TopLoc_Location Location()
        {
            var location = new TopLoc_Location(Module1.TopoDS_Shape_Location(_NativeInstance));
            GC.KeepAlive(this);
            return location;
        }

        /// <summary>
        /// A new shape on the same TShape, moved by thePosition (composed with its own location).
        /// </summary>
        public TopoDS_Shape Moved(TopLoc_Location thePosition)
        {
            var moved = new TopoDS_Shape(Module1.TopoDS_Shape_Located(_NativeInstance, thePosition.NativeInstance, true));
            GC.KeepAlive(this);
            GC.KeepAlive(thePosition);
            return moved;
        }

        /// <summary>
        /// A new shape on the same TShape, placed at theLoc instead of its own location.
        /// </summary>
        public TopoDS_Shape Located(TopLoc_Location theLoc)
        {
            var located = new TopoDS_Shape(Module1.TopoDS_Shape_Located(_NativeInstance, theLoc.NativeInstance, false));
            GC.KeepAlive(this);
            GC.KeepAlive(theLoc);
            return located;
        }
    }

    public unsafe partial class TopoDS_Compound
    {
        /// <summary>
        /// A null compound, to be made by a builder.
        /// </summary>
        public TopoDS_Compound() : this((global::TopoDS_Compound*)Module1.TopoDS_Shape_Ctor())
        {
        }
    }

    public unsafe partial class TopoDS_Vertex
    {
        public TopoDS_Vertex() : this((global::TopoDS_Vertex*)Module1.TopoDS_Shape_Ctor())
        {
        }
    }

    public unsafe partial class TopoDS_Edge
    {
        public TopoDS_Edge() : this((global::TopoDS_Edge*)Module1.TopoDS_Shape_Ctor())
        {
        }
    }

    public unsafe partial class TopoDS_Wire
    {
        public TopoDS_Wire() : this((global::TopoDS_Wire*)Module1.TopoDS_Shape_Ctor())
        {
        }
    }

    public unsafe partial class TopoDS_Face
    {
        public TopoDS_Face() : this((global::TopoDS_Face*)Module1.TopoDS_Shape_Ctor())
        {
        }
    }

    public unsafe partial class TopoDS_Shell
    {
        public TopoDS_Shell() : this((global::TopoDS_Shell*)Module1.TopoDS_Shape_Ctor())
        {
        }
    }

    public unsafe partial class TopLoc_Location
    {
        /// <summary>
        /// The identity.
        /// </summary>
        public TopLoc_Location() : this(Module1.TopLoc_Location_Identity())
        {
        }

        /// <summary>
        /// The location of the transformation.
        /// </summary>
        public TopLoc_Location(Trsf T) : this(Create(T))
        {
        }

        private static global::TopLoc_Location* Create(Trsf T)
        {
            double* matrix = stackalloc double[12];
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 4; c++)
                    matrix[r * 4 + c] = T.Value(r + 1, c + 1);
            return Module1.TopLoc_Location_Ctor(matrix);
        }

        /// <summary>
        /// The transformation of the location; the identity for an empty one.
        /// </summary>
        public Trsf Transformation()
        {
            double* m = stackalloc double[12];
            var result = new Trsf();
            if (Module1.TopLoc_Location_Matrix(_NativeInstance, m))
                result.SetValues(m[0], m[1], m[2], m[3], m[4], m[5], m[6], m[7], m[8], m[9], m[10], m[11]);
            GC.KeepAlive(this);
            return result;
        }
    }

    public unsafe partial class Bnd_Box
    {
        /// <summary>
        /// A void box.
        /// </summary>
        public Bnd_Box() : this(Module1.Bnd_Box_Ctor())
        {
        }

        /// <summary>
        /// The bounds, widened by the gap; an open side gives the largest value. A void box throws,
        /// as the kernel does.
        /// </summary>
        public void Get(ref double theXmin, ref double theYmin, ref double theZmin, ref double theXmax, ref double theYmax, ref double theZmax)
        {
            double* b = (double*)_NativeInstance;
            int flags = *(int*)((nint)_NativeInstance + 56);
            if ((flags & 1) != 0)
                throw new InvalidOperationException("Bnd_Box is void");
            double gap = b[6];
            theXmin = (flags & 2) != 0 ? -double.MaxValue : b[0] - gap;
            theXmax = (flags & 4) != 0 ? double.MaxValue : b[1] + gap;
            theYmin = (flags & 8) != 0 ? -double.MaxValue : b[2] - gap;
            theYmax = (flags & 16) != 0 ? double.MaxValue : b[3] + gap;
            theZmin = (flags & 32) != 0 ? -double.MaxValue : b[4] - gap;
            theZmax = (flags & 64) != 0 ? double.MaxValue : b[5] + gap;
            GC.KeepAlive(this);
        }

        public Pnt CornerMin()
        {
            double xmin = 0, ymin = 0, zmin = 0, xmax = 0, ymax = 0, zmax = 0;
            Get(ref xmin, ref ymin, ref zmin, ref xmax, ref ymax, ref zmax);
            return new Pnt(xmin, ymin, zmin);
        }

        public Pnt CornerMax()
        {
            double xmin = 0, ymin = 0, zmin = 0, xmax = 0, ymax = 0, zmax = 0;
            Get(ref xmin, ref ymin, ref zmin, ref xmax, ref ymax, ref zmax);
            return new Pnt(xmax, ymax, zmax);
        }
    }

    public unsafe partial class BRep_Tool
    {
        /// <summary>
        /// The point of the vertex, in the vertex's location.
        /// </summary>
        public static Pnt Pnt(TopoDS_Vertex V)
        {
            double* xyz = stackalloc double[3];
            if (!Module1.BRep_Tool_Pnt((global::TopoDS_Shape*)V.NativeInstance, xyz))
                throw new InvalidOperationException("BRep_Tool::Pnt: the shape is not a vertex");
            GC.KeepAlive(V);
            return new Pnt(xyz[0], xyz[1], xyz[2]);
        }
    }
}

namespace TELVIBEX.Occt
{
    public unsafe partial class BRep_Builder
    {
        /// <summary>
        /// Makes V a vertex at P with the tolerance Tol.
        /// </summary>
        public void MakeVertex(TopoDS_Vertex V, Pnt P, double Tol)
        {
            Module1.BRep_Builder_MakeVertex(this.NativeInstance, V.NativeInstance, P.X, P.Y, P.Z, Tol);
            GC.KeepAlive(V);
            GC.KeepAlive(this);
        }
    }
}

namespace TELVIBEX.Occt
{
    public unsafe partial class TopoDS_Iterator
    {
        /// <summary>
        /// An iterator on the sub-shapes of S, composing their orientation and location with S's.
        /// </summary>
        public TopoDS_Iterator(TopoDS_Shape S, bool cumOri = true, bool cumLoc = true) : this(Module1.TopoDS_Iterator_New())
        {
            Initialize(S, cumOri, cumLoc);
        }

        /// <summary>
        /// A new wrapper on the current sub-shape.
        /// </summary>
        public TopoDS_Shape Value()
        {
            if (!More()) throw new InvalidOperationException("Standard_NoSuchObject: TopoDS_Iterator has no current shape");
            var value = new TopoDS_Shape(Module1.TopoDS_Shape_Copy(Module1.TopoDS_Iterator_Value(this.NativeInstance)));
            GC.KeepAlive(this);
            return value;
        }
    }
}

namespace TELVIBEX.Occt
{
    public unsafe partial class TopTools_IndexedMapOfShape
    {
        /// <summary>
        /// An empty map.
        /// </summary>
        public TopTools_IndexedMapOfShape() : this(Module1.TopTools_IndexedMapOfShape_New())
        {
        }

        /// <summary>
        /// The 1-based index of the key, 0 when it is not in the map.
        /// </summary>
        public int FindIndex(TopoDS_Shape theKey1)
        {
            int index = Module1.IndexedMap_FindIndex(_NativeInstance, theKey1.NativeInstance);
            GC.KeepAlive(theKey1);
            GC.KeepAlive(this);
            return index;
        }
    }
}
