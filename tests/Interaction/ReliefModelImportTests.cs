using System.Collections.Generic;
using System.IO;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Occt;
using Xunit;

namespace TELVIBEX.Tests.Interaction;

public class ReliefModelImportTests
{
    /// <summary>
    /// A relief model is a mesh file: a material library opens the OBJ beside it, a library with
    /// no OBJ is refused, and a file of any other kind is refused before anything is read.
    /// </summary>
    [Fact]
    public void ModelPathTakesMeshFilesOnly()
    {
        string dir = Path.Combine(Path.GetTempPath(), "relief-import-" + Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        try
        {
            string obj = Path.Combine(dir, "part.obj");
            File.WriteAllText(obj, "v 0 0 0\n");
            string las = Path.Combine(dir, "cloud.las");
            File.WriteAllText(las, "LASF");

            Assert.Equal(obj, ReliefMeshFileReader.ResolveModelPath(Path.Combine(dir, "part.mtl")));
            Assert.Throws<FileNotFoundException>(() => ReliefMeshFileReader.ResolveModelPath(Path.Combine(dir, "other.mtl")));
            Assert.Throws<InvalidDataException>(() => ReliefMeshFileReader.ResolveModelPath(Path.Combine(dir, "part.png")));
            Assert.Throws<InvalidDataException>(() => ReliefMeshFileReader.Read(las));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// A mesh with one non-finite coordinate has no usable size on any axis, so scaling it by its
    /// depth or height is refused instead of turning every X into NaN.
    /// </summary>
    [Fact]
    public void MeshWithANonFiniteCoordinateIsNotScaled()
    {
        var triangles = new List<(Pnt P1, Pnt P2, Pnt P3)>
        {
            (new Pnt(0, 0, 0), new Pnt(10, 0, 0), new Pnt(0, 10, 5)),
            (new Pnt(double.NaN, 0, 0), new Pnt(10, 10, 0), new Pnt(0, 10, 5)),
        };

        Assert.False(ReliefMeshTransform.TryScaleUniform(triangles, 20, ReliefModelScaleReference.Depth, out _, out _));
        Assert.False(ReliefMeshTransform.TryScaleUniform(triangles, 20, ReliefModelScaleReference.Height, out _, out _));
    }
}
