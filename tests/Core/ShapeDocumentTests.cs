using System.IO;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Core.Topology;
using Xunit;

namespace TELVIBEX.Tests.Core;

public class ShapeDocumentTests
{
    /// <summary>
    /// A document with a body whose array stacks on a rectangle: saved and loaded back, the stack,
    /// the parameters and the array's geometry come back.
    /// </summary>
    [Fact]
    public void ShapeStackLoadsBackEqual()
    {
        var folder = Directory.CreateTempSubdirectory("core-shapes-").FullName;
        try
        {
            var model = new Model();
            var layer = new Layer { Name = "Mark" };
            model.Layers.Add(layer);
            var body = new Body { Name = "Body_1", Layer = layer };
            var rectangle = new Rectangle();
            Assert.True(body.AddShape(rectangle));
            rectangle.DimensionX = 20;
            var array = MatrixArrayShape.Create(body, body, 3, 1, 25, 0)!;
            model.Add(body, addHistory: true);
            model.UndoHandler.Commit();
            var path = Path.Combine(folder, "shapes.xd");

            Assert.True(model.SaveToFile(path), model.LastSaveException?.ToString());
            var context = new SerializationContext(SerializationScope.Document);
            var loaded = Model.CreateFromFile(path, context);

            Assert.NotNull(loaded);
            Assert.False(context.HasErrors, string.Join("; ", context.Errors));
            var loadedBody = Assert.IsType<Body>(loaded.FindInstance(body.Guid));
            var loadedArray = Assert.IsType<MatrixArrayShape>(loadedBody.Shape);
            var loadedRectangle = Assert.IsType<Rectangle>(loadedArray.Predecessor);
            Assert.Equal(20, loadedRectangle.DimensionX, 6);
            Assert.Equal(layer.Guid, loadedBody.Layer?.Guid);
            Assert.Equal(array.GetDisplayPolylines().Count, loadedArray.GetDisplayPolylines().Count);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    /// <summary>A vector shape of one horizontal line is as wide as the line.</summary>
    [Fact]
    public void AHorizontalVectorLineKeepsItsWidth()
    {
        var shape = VectorShape.Create([(new TELVIBEX.Occt.Pnt2d(10, 5), new TELVIBEX.Occt.Pnt2d(60, 5))], null, null);
        Assert.Equal(50, shape.Width, 6);
    }

    /// <summary>
    /// The content a Codabar bar code encodes with its checksum on carries the modulo 16 check
    /// character: after plain data ("123" sums to 6, so '-'), and before the stop character of
    /// data with its own start and stop characters ("A123B" sums to 39, so '9').
    /// </summary>
    [Fact]
    public void CodabarChecksumIsAdded()
    {
        Assert.Equal("123-", ChecksumHelper.AddCodabarChecksum("123"));
        Assert.Equal("A1239B", ChecksumHelper.AddCodabarChecksum("A123B"));
    }
}
