using System.Text.Json;
using System.Text.Json.Serialization;
using TELVIBEX.Core.Laser.Calibration;

namespace TELVIBEX.Window.SystemParameters;

[JsonSourceGenerationOptions(NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals)]
[JsonSerializable(typeof(Mm3dWizardTrialSettings))]
[JsonSerializable(typeof(Mm3dCalibrationWizardState))]
internal partial class Mm3dTrialSnapshotJsonContext : JsonSerializerContext;
