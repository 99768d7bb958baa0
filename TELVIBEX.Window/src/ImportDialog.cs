using System.IO;
using System.Linq;
using TELVIBEX.Core;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Interaction.Dialogs;

/// <summary>
/// The filters of the open and import file dialogs, and the importer that reads a spatial model
/// (a mesh or a solid) by its file extension.
/// </summary>
public static class ImportDialog
{
    /// <summary>
    /// Model documents first, then the formats Open imports, as the import filter lists them: one
    /// entry that takes every format, then one for each importer.
    /// </summary>
    public static string CreateOpenModelFilter()
        => $"*.{Model.FileExtension}|*.{Model.FileExtension}|" + ExchangeCommands._ImportFilter();

    /// <summary>
    /// One entry under the description given that takes the extensions of every spatial-model
    /// importer.
    /// </summary>
    public static string CreateSpatialModelFilter(string description)
    {
        var patterns = string.Join(";", SpatialModelImporters()
            .SelectMany(importer => ((IExchanger)importer).Extensions ?? [])
            .Select(extension => "*." + extension)
            .Distinct(StringComparer.OrdinalIgnoreCase));
        return $"{description} ({patterns})|{patterns}";
    }

    /// <summary>
    /// The first spatial-model importer that lists the file's extension; null when none does.
    /// </summary>
    public static IModelImporter? FindSpatialModelImporter(string fileName)
    {
        var extension = Path.GetExtension(fileName)?.TrimStart('.');
        return SpatialModelImporters().FirstOrDefault(importer =>
            ((IExchanger)importer).Extensions?.Any(item => string.Equals(item, extension, StringComparison.OrdinalIgnoreCase)) == true);
    }

    static IEnumerable<IModelImporter> SpatialModelImporters() =>
        ExchangeRegistry.EnumerateExchanger<IModelImporter>().Where(importer => importer is IExchanger &&
            importer.Capabilities?.Kind is ModelImportKind.Brep or ModelImportKind.Solid or ModelImportKind.Mesh
                or ModelImportKind.MeshOnly or ModelImportKind.Model);
}
