/*
 * Int-backed counter indices numbered one after another from 0 to 26: two plain totals, three byte
 * estimates, then a not-culled block and an immediate block of the same layout.
 */
namespace TELVIBEX.Occt
{
    public enum Graphic3d_FrameStatsCounter : int
    {
        NbLayers = 0,
        NbStructs = 1,
        EstimatedBytesGeom = 2,
        EstimatedBytesFbos = 3,
        EstimatedBytesTextures = 4,
        /// <summary>
        /// Values 5 to 15 are the not-culled counters: layers, structures, groups, elements with
        /// their fill, line, point and text splits, then triangles, lines and points.
        /// </summary>
        NbLayersNotCulled = 5,
        NbStructsNotCulled = 6,
        NbGroupsNotCulled = 7,
        /// <summary>All non-culled elements</summary>
        NbElemsNotCulled = 8,
        NbElemsFillNotCulled = 9,
        NbElemsLineNotCulled = 10,
        NbElemsPointNotCulled = 11,
        NbElemsTextNotCulled = 12,
        NbTrianglesNotCulled = 13,
        NbLinesNotCulled = 14,
        NbPointsNotCulled = 15,
        /// <summary>
        /// Each immediate counter sits 11 above its not-culled twin; for example
        /// NbTrianglesNotCulled is 13 and NbTrianglesImmediate is 24.
        /// </summary>
        NbLayersImmediate = 16,
        NbStructsImmediate = 17,
        NbGroupsImmediate = 18,
        NbElemsImmediate = 19,
        NbElemsFillImmediate = 20,
        NbElemsLineImmediate = 21,
        NbElemsPointImmediate = 22,
        NbElemsTextImmediate = 23,
        NbTrianglesImmediate = 24,
        NbLinesImmediate = 25,
        NbPointsImmediate = 26,
    }
}
