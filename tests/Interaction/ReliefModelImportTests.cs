using System.IO;
using TELVIBEX.Interaction.Panels.Relief;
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
}
