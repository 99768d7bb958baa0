// Stand-in: converting a 3ds Max scene (.max) to OBJ needs 3ds Max itself, which is outside code
// not here. This stand-in converts nothing; every .max import is refused with a plain message.
using System;
using System.IO;

namespace TELVIBEX.Interaction.Panels.Relief;

internal static class MaxSceneModelConverter
{
    /// <summary>The converted OBJ; disposing it deletes the temporary file.</summary>
    internal sealed class ConvertedModel : IDisposable
    {
        internal ConvertedModel(string path) => Path = path;

        public string Path { get; }

        public void Dispose()
        {
            try { File.Delete(Path); } catch { }
        }
    }

    internal static ConvertedModel ConvertToObj(string maxPath)
        => throw new InvalidDataException("3ds Max scenes (.max) cannot be converted here: no 3ds Max converter is installed. Export the model as OBJ or STL.");
}
