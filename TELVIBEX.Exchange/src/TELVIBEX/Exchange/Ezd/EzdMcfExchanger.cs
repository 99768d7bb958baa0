/*
 * Registers an importer for ".ezd" workpiece files that passes every import to
 * McfImporter.ImportDetached. The body-only path builds a request from a file name and unpacks
 * that result. Clipboard transfer is refused.
 */
using System.Collections.Generic;

using TELVIBEX.Core;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Exchange.Ezd;

public sealed class EzdMcfExchanger : IModelImporter, IBodyImporter, IExchanger
{
    /// <summary>
    /// No settings are exposed: the getter returns null and any assigned value is dropped.
    /// </summary>
    IExchangerSettings IExchanger.Settings { get => null; set { } }
    public bool CanExportToClipboard() { return false; }
    public bool CanImportFromClipboard(Clipboard clipboard) { return false; }
    public string Description { get; } = "EZCAD File";
    public string[] Extensions { get; } = ["ezd"];
    public ModelImportCapabilities Capabilities { get; } = new ModelImportCapabilities()
    {
        Kind = ModelImportKind.Workpiece,
        SupportsHierarchy = true,
    };

    [AutoRegister] internal static void Register() => ExchangeRegistry.Register(new EzdMcfExchanger());

    public ModelImportResult Import(ModelImportRequest request) => McfImporter.ImportDetached(request);
    bool IBodyImporter.DoImport(string fileName, out IEnumerable<Body> bodies)
    {
        var result = Import(new ModelImportRequest(fileName));
        // The out value is taken from the result whether or not the import succeeded, so callers
        // should check the return value first.
        bodies = result.Bodies;
        return result.Success;
    }
}
