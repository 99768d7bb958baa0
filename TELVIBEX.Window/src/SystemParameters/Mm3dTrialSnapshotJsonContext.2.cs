#nullable enable

using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using TELVIBEX.Core.Laser.Calibration;

namespace TELVIBEX.Window.SystemParameters;

[JsonSourceGenerationOptions(NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals)]
[JsonSerializable(typeof(Mm3dCalibrationWizardState))]
[JsonSerializable(typeof(Mm3dWizardTrialSettings))]
internal partial class Mm3dTrialSnapshotJsonContext : JsonSerializerContext;
