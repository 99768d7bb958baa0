using TELVIBEX.Core.Shapes;
using Xunit;

namespace TELVIBEX.Tests.Interaction;

/// <summary>
/// The rules the WPF pages rest on (the pages themselves need WPF).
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
}
