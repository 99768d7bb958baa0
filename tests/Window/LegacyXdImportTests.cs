/*
 * Saves a model as a document, then cuts the saved text down to the part starting at the first
 * brace. It checks that the native loader refuses that text as legacy plain text. It then checks
 * that the legacy import service loads it as an unsaved document with the same Guid and layers.
 */
using System;
using System.IO;
using System.Linq;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core;
using TELVIBEX.Core.Topology;
using TELVIBEX.Window;
using Xunit;

namespace TELVIBEX.Tests.Window;

public class LegacyXdImportTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, which Dispose deletes recursively with
    /// everything written into it.
    /// </summary>
    private readonly string _Folder = Directory.CreateTempSubdirectory("legacy-xd-").FullName;

    public void Dispose() => Directory.Delete(_Folder, true);

    [Fact]
    public void BareDocumentTextIsRefusedByTheNativeLoadAndImportedAsANewDocument()
    {
        var model = new Model();
        model.Layers.Add(new Layer { Name = "Legacy" });
        var path = Path.Combine(_Folder, "old.xd");
        Assert.True(model.SaveToFile(path), model.LastSaveException?.ToString());
        // The old format is the document's map alone, without the type header that carries the
        // file version.
        var text = File.ReadAllText(path);
        // Substring would throw if IndexOf found no brace and returned -1, so this relies on the
        // saved text containing a '{'.
        File.WriteAllText(path, text.Substring(text.IndexOf('{')));

        var refused = new SerializationContext(SerializationScope.Document);
        Assert.Null(Model.CreateFromFile(path, refused));
        Assert.Equal(SerializationResult.LegacyPlaintext, refused.Result);

        var context = new SerializationContext(SerializationScope.Document);
        var imported = LegacyXdImportService.Load(path, context);
        Assert.NotNull(imported);
        Assert.Equal(model.Guid, imported.Guid);
        Assert.Contains("Legacy", imported.Layers.Select(layer => layer.Name));
        // The imported model is expected to carry no file path, unlike a document opened by the
        // native load.
        Assert.True(string.IsNullOrEmpty(imported.FilePath));
    }
}
