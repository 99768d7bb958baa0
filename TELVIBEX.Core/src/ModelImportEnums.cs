namespace TELVIBEX.Core;

/// <summary>
/// What an importer brings into the document.
/// </summary>
public enum ModelImportKind
{
    Drawing,
    Vector,
    Model,
    Brep,
    Solid,
    Mesh,
    MeshOnly,
    Workpiece,
    Graph,
}

public enum ModelImportDiagnosticSeverity
{
    Warning,
    Error,
    Fatal,
}

/// <summary>
/// When a prepared import runs a publication step: before or after the document's
/// notifications went out.
/// </summary>
public enum ModelImportPublicationPhase
{
    BeforeNotifications,
    AfterNotifications,
}
