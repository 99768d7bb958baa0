/*
 * Walks the sub-shapes of a shape through a native explorer: construct it or call Init, then loop
 * while More() is true, reading Current() and calling Next(). Each call passes the wrapper's
 * native pointer and then calls GC.KeepAlive, so the wrappers stay reachable until the native call
 * returns.
 */
using System;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Visits the sub-shapes of one type in a shape, depth first, skipping what lies inside
    /// shapes of the type to avoid.
    /// </summary>
    public sealed unsafe class TopExp_Explorer : ExplorerWrapper
    {
        internal TopExp_Explorer(global::TopExp_Explorer* nativeInstance) : base(nativeInstance, true)
        {
        }

        public TopExp_Explorer() : this(Module1.TopExp_Explorer_New())
        {
        }

        public TopExp_Explorer(TopoDS_Shape S, TopAbs_ShapeEnum ToFind)
            : this(S, ToFind, TopAbs_ShapeEnum.SHAPE)
        {
        }

        public TopExp_Explorer(TopoDS_Shape S, TopAbs_ShapeEnum ToFind, TopAbs_ShapeEnum ToAvoid)
            : this(Module1.TopExp_Explorer_New())
        {
            // A new empty native explorer is made first, and Init then sets the shape and the
            // shape types.
            Init(S, ToFind, ToAvoid);
        }

        internal global::TopExp_Explorer* NativeInstance => _NativeInstance;

        public void Init(TopoDS_Shape S, TopAbs_ShapeEnum ToFind, TopAbs_ShapeEnum ToAvoid = TopAbs_ShapeEnum.SHAPE)
        {
            Module1.TopExp_Explorer_Init(_NativeInstance, S.NativeInstance, ToFind, ToAvoid);
            // Keeps S reachable while the native explorer is being set on it.
            GC.KeepAlive(S);
            GC.KeepAlive(this);
        }

        public bool More()
        {
            bool more = Module1.TopExp_Explorer_More(_NativeInstance);
            GC.KeepAlive(this);
            return more;
        }

        public void Next()
        {
            Module1.TopExp_Explorer_Next(_NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// A new wrapper on the current sub-shape.
        /// </summary>
        public TopoDS_Shape Current()
        {
            // Checking More() first makes a call past the last sub-shape throw rather than read
            // the native current shape.
            if (!More()) throw new InvalidOperationException("Standard_NoSuchObject: TopExp_Explorer has no current shape");
            var current = new TopoDS_Shape(Module1.TopExp_Explorer_Current(_NativeInstance));
            GC.KeepAlive(this);
            return current;
        }

        public TopoDS_Shape Value() => Current();
    }
}
