/*
 * Declares the 3MF and AMF importers, each self-registering through AutoRegister. Both report mesh
 * output with hierarchy and unit support, and both delegate parsing to XmlMeshImportHelper.Import
 * with a format tag and that helper's format-specific reader.
 */
using TELVIBEX.Core;

namespace TELVIBEX.Exchange;

/// <summary>
/// 3MF importer for fabrication mesh objects.
/// </summary>
public sealed class ThreeMfExchanger : ModelImporterBase
{
    public override string[] Extensions { get; } = [ "3mf" ];

    public override string Description =>
        TELVIBEX.Resources.Localization.Tr.T("Exchange_ThreeMfDescription");

    public override ModelImportCapabilities Capabilities { get; } = new()
    {
        Kind = ModelImportKind.Mesh,
        SupportsHierarchy = true,
        SupportsMaterials = false,
        SupportsUnits = true
    };

    [AutoRegister]
    internal static void Register() => ExchangeRegistry.Register(new ThreeMfExchanger());

    /// <summary>
    /// Passes "3mf" as the format tag and ReadThreeMf as the reader.
    /// </summary>
    public override ModelImportResult Import(ModelImportRequest request) =>
        XmlMeshImportHelper.Import(request, "3mf", XmlMeshImportHelper.ReadThreeMf);
}

/// <summary>
/// AMF importer for open additive-manufacturing meshes.
/// </summary>
public sealed class AmfExchanger : ModelImporterBase
{
    public override string[] Extensions { get; } = [ "amf" ];

    public override string Description =>
        TELVIBEX.Resources.Localization.Tr.T("Exchange_AmfDescription");

    public override ModelImportCapabilities Capabilities { get; } = new()
    {
        Kind = ModelImportKind.Mesh,
        SupportsHierarchy = true,
        SupportsMaterials = false,
        SupportsUnits = true
    };

    [AutoRegister]
    internal static void Register() => ExchangeRegistry.Register(new AmfExchanger());

    /// <summary>
    /// Same shared pipeline as the 3MF importer, using the "amf" tag and ReadAmf.
    /// </summary>
    public override ModelImportResult Import(ModelImportRequest request) =>
        XmlMeshImportHelper.Import(request, "amf", XmlMeshImportHelper.ReadAmf);
}
