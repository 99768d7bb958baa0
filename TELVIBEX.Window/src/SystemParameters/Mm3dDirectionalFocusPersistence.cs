/*
 * Checks saved calibration JSON that mentions directional focus before it is used, by capping its
 * character length and the total number of stored sample rows. It walks the parsed tree and passes
 * the running total to Mm3dDirectionalFocusSession.ValidateSampleBudget after each addition.
 */
using System.IO;
using System.Text.Json;
using TELVIBEX.Core.Laser.Calibration;

namespace TELVIBEX.Window.SystemParameters;

/// <summary>
/// Bounds configuration JSON structurally. The check is independent of document property order.
/// </summary>
internal static class Mm3dDirectionalFocusPersistence
{
    internal static void ValidateJsonBudget(string? json)
    {
        // Text without the ordinal substring DirectionalFocus, null included, is skipped with no
        // parse or size check.
        if (json == null || !json.Contains("DirectionalFocus",
                StringComparison.Ordinal)) return;
        // Length counts UTF-16 chars, so the cap is 8,388,608 characters, checked before parsing.
        if (json.Length > 8 * 1024 * 1024)
            throw new InvalidDataException("Directional focus data exceeds the x86 calibration memory budget.");
        using var document = JsonDocument.Parse(json);
        long samples = 0;
        Count(document.RootElement, false);
        // This final call also covers documents with no counted arrays, where samples stays 0.
        Mm3dDirectionalFocusSession.ValidateSampleBudget(samples);

        // draft turns true inside a PlaneFocusDrafts property and stays true below it, so Rows
        // arrays count only there, while PlaneRows and FocusValues count at any depth.
        void Count(JsonElement node, bool draft)
        {
            if (node.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in node.EnumerateArray()) Count(item, draft);
                return;
            }
            if (node.ValueKind != JsonValueKind.Object) return;
            foreach (var property in node.EnumerateObject())
            {
                // A matched array adds its length and is not descended into, so arrays nested
                // inside it are not counted.
                if (property.Value.ValueKind == JsonValueKind.Array &&
                    (property.NameEquals(nameof(Mm3dCalibrationWizardState.PlaneRows)) ||
                     property.NameEquals(nameof(Mm3dDirectionalFocusStoredValues.FocusValues)) ||
                     (draft && property.NameEquals(nameof(Mm3dPlaneFocusDraft.Rows)))))
                {
                    samples += property.Value.GetArrayLength();
                    Mm3dDirectionalFocusSession.ValidateSampleBudget(samples);
                }
                else Count(property.Value, draft || property.NameEquals(
                    nameof(Mm3dCalibrationWizardState.PlaneFocusDrafts)));
            }
        }
    }
}
