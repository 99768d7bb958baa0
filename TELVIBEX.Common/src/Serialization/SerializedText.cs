using System.IO;
using System.Text;

namespace TELVIBEX.Common.Serialization;

/// <summary>
/// Text produced by a Writer, kept as the writer's chunks so large documents need not become one
/// string before they are written out.
/// </summary>
public sealed class SerializedText
{
    private readonly ReadOnlyMemory<char>[] _Chunks;

    internal SerializedText(StringBuilder text)
    {
        var chunks = new List<ReadOnlyMemory<char>>();
        foreach (var chunk in text.GetChunks())
        {
            chunks.Add(chunk.ToArray());
        }
        _Chunks = chunks.ToArray();
        Length = text.Length;
    }

    private SerializedText(string text)
    {
        _Chunks = new[] { text.AsMemory() };
        Length = text.Length;
    }

    public int Length { get; }

    public void WriteTo(TextWriter writer)
    {
        foreach (var chunk in _Chunks)
        {
            writer.Write(chunk.Span);
        }
    }

    public override string ToString()
    {
        return string.Create(Length, _Chunks, static (span, chunks) =>
        {
            foreach (var chunk in chunks)
            {
                chunk.Span.CopyTo(span);
                span = span[chunk.Length..];
            }
        });
    }

    /// <summary>Lets a Reader be made from serialized text held as a string.</summary>
    public static implicit operator SerializedText(string text) => new(text ?? string.Empty);
}
