using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using Xunit;

namespace TELVIBEX.Tests.Core;

public class ExtrudeTests
{
    /// <summary>
    /// Extruding a rectangle's body puts the extrusion on top of the stack with the rectangle as
    /// its profile; a new depth rebuilds it, and an extruded body is not extruded twice.
    /// </summary>
    [Fact]
    public void ExtrusionStacksOnTheProfileAndFollowsItsDepth()
    {
        var body = new Body();
        var rectangle = new Rectangle();
        Assert.True(body.AddShape(rectangle));

        var extrude = Extrude.Create(body)!;

        Assert.Same(extrude, body.Shape);
        Assert.Same(rectangle, extrude.Operands[0]);
        Assert.Equal(ShapeType.Solid, extrude.ShapeType);
        long signature = extrude.DisplaySignature;
        extrude.Depth = -0.5;
        Assert.NotEqual(signature, extrude.DisplaySignature);
        Assert.Null(Extrude.Create(body));
        Assert.Null(Extrude.Create(new Body()));
    }
}
