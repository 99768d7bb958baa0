#nullable enable

namespace TELVIBEX.Window.SystemParameters
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptions(NumberHandling = global::System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::TELVIBEX.Window.SystemParameters.Mm3dCalibrationWizardState))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::TELVIBEX.Window.SystemParameters.Mm3dWizardTrialSettings))]
    internal partial class Mm3dTrialSnapshotJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
