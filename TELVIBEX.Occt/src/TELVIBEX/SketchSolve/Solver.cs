#pragma warning disable 649

using System;
using System.Collections.Generic;

namespace TELVIBEX.SketchSolve
{
    public class Solver
    {
        /// <summary>
        /// Moves the Variable parameters until every constraint holds, and writes the solved values
        /// back into the parameters. Fixed parameters keep their values. isFine asks for the tight
        /// tolerance. Returns false when the constraints could not all be met; the parameters then
        /// hold the closest values found.
        /// </summary>
        public unsafe bool Solve(List<Parameter> parameters, List<Constraint> constraints, bool isFine)
        {
            int count = parameters.Count;
            // Native memory: the solve core reads the constraints' pointers as 32-bit values.
            var values = (double*)global::Module1.ftk((uint)(Math.Max(count, 1) * sizeof(double)));
            var variables = (double**)global::Module1.ftk((uint)(Math.Max(count, 1) * sizeof(double*)));
            var natives = (global::constraint*)global::Module1.ftk((uint)(Math.Max(constraints.Count, 1) * ConstraintSize));
            var solver = (global::Solver*)global::Module1.ftk(8);
            try
            {
                int variableCount = 0;
                for (int i = 0; i < count; i++)
                {
                    values[i] = parameters[i].Value;
                    parameters[i].Pointer = values + i;
                    if (parameters[i].Usage == Usage.Variable)
                        variables[variableCount++] = values + i;
                }

                for (int i = 0; i < constraints.Count; i++)
                    ToNative(constraints[i], (global::constraint*)((byte*)natives + i * ConstraintSize), parameters);

                int result = global::Module1.ftx(solver, variables, variableCount, natives, constraints.Count, isFine ? 1 : 0);

                for (int i = 0; i < count; i++)
                    parameters[i].Value = values[i];
                return result == 0;
            }
            finally
            {
                for (int i = 0; i < count; i++)
                    parameters[i].Pointer = null;
                global::Module1.ftl(solver);
                global::Module1.ftl(natives);
                global::Module1.ftl(variables);
                global::Module1.ftl(values);
            }
        }

        // The native constraint: 208 bytes of 32-bit slots, cleared by fwi.
        private const int ConstraintSize = 208;

        private static unsafe void ToNative(Constraint source, global::constraint* target, List<Parameter> parameters)
        {
            byte* c = (byte*)global::Module1.fwi(target);
            *(int*)c = (int)source.Type;
            source.Point1.ToNative((global::point*)(c + 4), parameters);
            source.Point2.ToNative((global::point*)(c + 12), parameters);
            LineToNative(source.Line1, c + 20, parameters);
            LineToNative(source.Line2, c + 36, parameters);
            LineToNative(source.SymLine, c + 52, parameters);
            CircleToNative(source.Circle1, c + 68, parameters);
            CircleToNative(source.Circle2, c + 80, parameters);
            ArcToNative(source.Arc1, c + 132, parameters);
            ArcToNative(source.Arc2, c + 168, parameters);
            *(int*)(c + 204) = (int)(nint)parameters[source.Parameter].Pointer;
        }

        private static unsafe void LineToNative(Line line, byte* target, List<Parameter> parameters)
        {
            line.P1.ToNative((global::point*)target, parameters);
            line.P2.ToNative((global::point*)(target + 8), parameters);
        }

        private static unsafe void CircleToNative(Circle circle, byte* target, List<Parameter> parameters)
        {
            circle.Center.ToNative((global::point*)target, parameters);
            *(int*)(target + 8) = (int)(nint)parameters[circle.Radius].Pointer;
        }

        // The arc's three angle and radius slots stay null: the solver works from its points.
        private static unsafe void ArcToNative(Arc arc, byte* target, List<Parameter> parameters)
        {
            arc.Start.ToNative((global::point*)(target + 12), parameters);
            arc.End.ToNative((global::point*)(target + 20), parameters);
            arc.Center.ToNative((global::point*)(target + 28), parameters);
        }
    }
}
