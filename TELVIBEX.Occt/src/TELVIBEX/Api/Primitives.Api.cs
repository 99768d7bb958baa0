/*
 * Gives the one-axis primitive builders a common native builder. Each cylinder, cone and sphere
 * constructor passes NewBuilder() to the base constructor, which hands that pointer to its own
 * base as owned and runs the build at once. Solid then reads the result and refuses when IsDone is
 * false. None of the radius, height or angle arguments reach the native calls in these
 * constructors.
 */
using System;

namespace TELVIBEX.Occt
{
    public unsafe partial class BRepPrimAPI_MakeOneAxis
    {
        /// <summary>
        /// Chains to the base class's parameterless constructor and runs no build.
        /// </summary>
        protected BRepPrimAPI_MakeOneAxis()
        {
        }

        /// <summary>
        /// A builder whose solid of revolution is made at once (the stand-in kernel keeps the
        /// solid's topology, not its surfaces).
        /// </summary>
        private protected BRepPrimAPI_MakeOneAxis(BRepBuilderAPI_MakeShape.BRepBuilderAPI_MakeShape_* builder)
            : base(builder, true)
        {
            // Building inside the constructor means IsDone and Solid can be used as soon as
            // construction returns.
            Module1.MakePrimitive_Build(_NativeInstance);
        }

        /// <summary>
        /// Each call allocates a fresh native builder. Its pointer is cast to the managed base's
        /// pointer type so it can go to the base constructor.
        /// </summary>
        private protected static BRepBuilderAPI_MakeShape.BRepBuilderAPI_MakeShape_* NewBuilder() =>
            (BRepBuilderAPI_MakeShape.BRepBuilderAPI_MakeShape_*)Module1.MakeShape_New();

        public TopoDS_Solid Solid()
        {
            // Checking first means an unbuilt builder throws instead of wrapping whatever
            // MakeShape_Shape would return.
            if (!IsDone()) throw new InvalidOperationException("StdFail_NotDone: the builder made no solid");
            var solid = new TopoDS_Solid((global::TopoDS_Solid*)Module1.MakeShape_Shape(_NativeInstance));
            GC.KeepAlive(this);
            return solid;
        }
    }

    public unsafe partial class BRepPrimAPI_MakeCylinder
    {
        /// <summary>
        /// Gets a new native builder, which the base constructor then builds.
        /// </summary>
        public BRepPrimAPI_MakeCylinder(double R, double H) : base(NewBuilder())
        {
        }

        public BRepPrimAPI_MakeCylinder(double R, double H, double Angle) : base(NewBuilder())
        {
        }
    }

    public unsafe partial class BRepPrimAPI_MakeCone
    {
        public BRepPrimAPI_MakeCone(double R1, double R2, double H) : base(NewBuilder())
        {
        }

        public BRepPrimAPI_MakeCone(double R1, double R2, double H, double angle) : base(NewBuilder())
        {
        }
    }

    public unsafe partial class BRepPrimAPI_MakeSphere
    {
        public BRepPrimAPI_MakeSphere(double R) : base(NewBuilder())
        {
        }

        public BRepPrimAPI_MakeSphere(double R, double angle1, double angle2) : base(NewBuilder())
        {
        }

        public BRepPrimAPI_MakeSphere(double R, double angle1, double angle2, double angle3) : base(NewBuilder())
        {
        }
    }
}
