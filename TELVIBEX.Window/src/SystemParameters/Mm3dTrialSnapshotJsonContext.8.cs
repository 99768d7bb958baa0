using System.Text.Json.Serialization;

namespace TELVIBEX.Window.SystemParameters;

[JsonSourceGenerationOptions(NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals)]
[JsonSerializable(typeof(Mm3dCalibrationWizardState))]
[JsonSerializable(typeof(Mm3dWizardTrialSettings))]
internal partial class Mm3dTrialSnapshotJsonContext : JsonSerializerContext;
