using System;

namespace TELVIBEX.Occt
{
    public unsafe partial class gp_GTrsf
    {
        /// <summary>
        /// The identity.
        /// </summary>
        public gp_GTrsf() : this(new Trsf())
        {
        }

        /// <summary>
        /// The general transformation equal to T.
        /// </summary>
        public gp_GTrsf(Trsf T) : this(Create(T), true)
        {
        }

        private static global::gp_GTrsf* Create(Trsf T)
        {
            double* matrix = stackalloc double[12];
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 4; c++)
                    matrix[r * 4 + c] = T.Value(r + 1, c + 1);
            return Module1.gp_GTrsf_Ctor(matrix);
        }
    }

    public unsafe partial class gp_Lin
    {
        /// <summary>
        /// The line through P along V.
        /// </summary>
        public gp_Lin(Pnt P, Dir V) : this(Module1.gp_Lin_Ctor(P.X, P.Y, P.Z, V.X, V.Y, V.Z))
        {
        }
    }
}
