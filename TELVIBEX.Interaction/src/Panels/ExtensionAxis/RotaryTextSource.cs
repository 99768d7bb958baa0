/*
 * Immutable record pairing a text shape with its body, body transform, child transforms and
 * ancestor shapes.
 */
using System.Collections.Generic;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis
{
    internal sealed record RotaryTextSource(
        Body Body,
        Text Text,
        TELVIBEX.Occt.Trsf BodyTransform,
        IReadOnlyList<gp_GTrsf> ChildTransforms,
        IReadOnlyList<Shape> Ancestors);
}
