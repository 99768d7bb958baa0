/*
 * Converts a location's transformation into an Ax3 frame from its rotation and translation.
 */
using TELVIBEX.Occt;

namespace TELVIBEX.Core
{
    public static class TopLocExtension
    {
        public static Ax3 ToAx3(this TopLoc_Location rotation)
        {
            var trsf = rotation.Transformation();
            return trsf.GetRotation().ToAx3(trsf.TranslationPart().ToPnt());
        }
    }
}
