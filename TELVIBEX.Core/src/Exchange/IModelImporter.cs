namespace TELVIBEX.Core
{
  /// <summary>
  /// Reads a file into a model import result: bodies with diagnostics, for the kind of model its
  /// capabilities name.
  /// </summary>
  public interface IModelImporter
  {
    ModelImportCapabilities Capabilities { get; }

    ModelImportResult Import(ModelImportRequest request);
  }
}
