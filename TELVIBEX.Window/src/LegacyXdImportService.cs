using System;
using System.IO;
using System.Text;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Window;

/// <summary>
/// Imports an older .xd document: bare serializer text, without the type header and file version
/// that <see cref="Model.CreateFromFile"/> requires (it answers LegacyPlaintext for such a file).
/// </summary>
internal static class LegacyXdImportService
{
    /// <summary>
    /// Null when the file cannot be read; the reason is in the context. The model is not given the
    /// path: it stays a new, unsaved document, so saving writes the current format.
    /// </summary>
    internal static Model? Load(string path, SerializationContext context)
    {
        string text;
        try
        {
            text = File.ReadAllText(path, Encoding.UTF8).TrimStart('\uFEFF');
        }
        catch (Exception exception)
        {
            context.AddErrors(exception.Message);
            return null;
        }

        try
        {
            // The old text may name no document type or an older one; it is read as a document, and
            // members this version no longer knows are skipped (the context keeps them as errors).
            return Serializer.Deserialize<Model>(
                new Reader(ref text, ReadOptions.AllowJsonTypeFallback | ReadOptions.SkipInvalidProperty | ReadOptions.AllowComments),
                context);
        }
        catch (Exception exception)
        {
            context.AddErrors(exception.Message);
            return null;
        }
    }
}
