/*
 * Adds one visible and one hidden rectangle to a model and exports the drawing as DXF. It then
 * reads the file back with the same DxfExchanger and checks that exactly four segments return,
 * each lying on a side of the visible rectangle.
 */
using System.IO;
using System.Linq;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using Xunit;

namespace TELVIBEX.Tests.Interaction;

public class DrawingExportTests
{
    /// <summary>
    /// The export writes the outlines of the document's visible 2D objects: the DXF importer reads
    /// the file back to the rectangle's four sides. A hidden object is left out.
    /// </summary>
    [Fact]
    public void ExportedDxfReadsBackToTheOutlines()
    {
        var model = new Model();
        var rectangle = new Rectangle { DimensionX = 20, DimensionY = 10 };
        // The hidden rectangle would add four more segments if it were exported, which would break
        // the count of four.
        foreach (var (shape, visible) in new[] { ((Shape)rectangle, true), (new Rectangle { DimensionX = 50 }, false) })
        {
            var body = new Body { Name = "Sketch", IsVisible = visible };
            Assert.True(body.AddShape(shape));
            model.Add(body, addHistory: true);
        }
        var exchanger = new TELVIBEX.Exchange.DxfExchanger();

        var (points, segments) = TELVIBEX.Tests.Exchange.Files.With(".dxf", null, path =>
        {
            Assert.True(ExchangeCommands.ExportDrawingTo(model, path, exchanger));
            return TELVIBEX.Tests.Exchange.Files.Sketch(exchanger, ".dxf", File.ReadAllText(path));
        });
        var corners = new[] { rectangle.Point0, rectangle.Point1, rectangle.Point2, rectangle.Point3 };
        // Pairs each corner with the next one, and % 4 wraps the last corner back to the first.
        var sides = corners.Select((corner, i) => (corner, corners[(i + 1) % 4])).ToList();
        Assert.Equal(4, segments.Count);
        Assert.All(segments, segment =>
        {
            var (a, b) = (points[segment.Points[0]], points[segment.Points[1]]);
            // A segment may run in either direction along a side, with both ends within 1e-9.
            Assert.Contains(sides, side => a.Distance(side.Item1) < 1e-9 && b.Distance(side.Item2) < 1e-9
                || a.Distance(side.Item2) < 1e-9 && b.Distance(side.Item1) < 1e-9);
        });
    }
}
