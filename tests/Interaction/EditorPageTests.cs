using TELVIBEX.Core.Shapes;
using Xunit;

namespace TELVIBEX.Tests.Interaction;

/// <summary>
/// The rules the WPF pages and toolbars rest on (the pages themselves need WPF).
/// </summary>
public class EditorPageTests
{
    /// <summary>
    /// The array editors open the array page for a body whose shape is a matrix or ring array,
    /// and for no other.
    /// </summary>
    [Fact]
    public void ArrayPageOpensForArrayBodies()
    {
        Assert.True(ObjectArrayEditing.IsArray(new MatrixArrayShape()));
        Assert.True(ObjectArrayEditing.IsArray(new RingArrayShape()));
        Assert.False(ObjectArrayEditing.IsArray(Rectangle.Create(40, 20)));
    }

    /// <summary>
    /// A width typed into the transform toolbar, with the aspect locked, resizes the selected
    /// rectangle through its dimensions: 40 × 20 set to width 60 becomes 60 × 30.
    /// </summary>
    [Fact]
    public void TypedWidthScalesRectangle()
    {
        var rectangle = Rectangle.Create(40, 20);
        IResizableShape resizable = rectangle;
        resizable.GetDimensions(out var width, out var height);
        resizable.SetDimensions(60, height * 60 / width);
        resizable.GetDimensions(out width, out height);
        Assert.Equal(60, width, 9);
        Assert.Equal(30, height, 9);
    }
}
