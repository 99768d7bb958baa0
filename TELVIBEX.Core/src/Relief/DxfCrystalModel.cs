using System.Collections.Generic;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Relief
{
    /// <summary>
    /// Mesh or point-cloud geometry imported from a DXF.
    /// </summary>
    public sealed class DxfCrystalModel
    {
        /// <summary>The imported DXF contains points rather than triangles.</summary>
        public bool IsPointCloud => Points.Count > 0 && Triangles.Count == 0;

        /// <summary>
        /// Any triangle present makes the model a mesh, even when Points also has entries.
        /// </summary>
        public List<(Pnt P1, Pnt P2, Pnt P3)> Triangles { get; } = new List<(Pnt P1, Pnt P2, Pnt P3)>();
        public List<Pnt> Points { get; } = new List<Pnt>();
    }
}
