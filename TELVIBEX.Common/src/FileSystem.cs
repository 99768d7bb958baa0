using System.IO;
using System.IO.Compression;

namespace TELVIBEX.Common;

/// <summary>
/// A container of named binary entries, kept as a zip archive. Shapes store their caches in it
/// (e.g. "name.selection.brep", "name.json") next to the document data.
/// </summary>
public sealed class FileSystem : IDisposable
{
    private readonly ZipArchive _Archive;

    /// <summary>
    /// Opens the archive held in the stream. A writable stream is opened for update (an empty
    /// stream starts an empty archive); a read-only stream can only be read. The stream stays
    /// open after Dispose.
    /// </summary>
    public FileSystem(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        _Archive = new ZipArchive(stream, stream.CanWrite ? ZipArchiveMode.Update : ZipArchiveMode.Read,
            leaveOpen: true);
    }

    /// <summary>
    /// Stores the bytes under the name, replacing an entry of the same name.
    /// </summary>
    public void Write(string name, byte[] data)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentNullException.ThrowIfNull(data);
        _Archive.GetEntry(name)?.Delete();
        using var stream = _Archive.CreateEntry(name, CompressionLevel.Fastest).Open();
        stream.Write(data, 0, data.Length);
    }

    /// <summary>
    /// Opens the named entry for reading and gives its uncompressed length. A missing entry gives
    /// null and a length of 0.
    /// </summary>
    public Stream? OpenRead(string name, out long length)
    {
        var entry = _Archive.GetEntry(name);
        if (entry == null)
        {
            length = 0;
            return null;
        }
        // An entry opened for update is seekable and knows its length even after it was written
        // in this session; a read-only entry reports the length recorded in the archive.
        var stream = entry.Open();
        length = stream.CanSeek ? stream.Length : entry.Length;
        return stream;
    }

    /// <summary>
    /// Writes the archive's directory to the stream.
    /// </summary>
    public void Dispose() => _Archive.Dispose();
}
