/*
 * Keeps a checked, read-only snapshot of pen settings and optional per-object engraving settings,
 * keyed by property name. Each key and value type is checked against defaults taken from a fresh
 * PenConfig and from EngravingConfig.MaterialValueTypes. Presets never change after construction:
 * Capture reads values from live configs, and WithValue returns a new preset. Apply checks that
 * every target shape still belongs to the model, then prepares pen edits and optional per-shape
 * engraving edits, and commits them together through ObjectEditTransaction. Format and TryParse
 * turn single values into invariant-culture text and back, with the defaults table choosing the
 * type to parse.
 */
using TELVIBEX.Common;
using System.Collections.ObjectModel;
using Shapes = TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Core.Laser;

/// <summary>Stores editable pen and engraving material settings.</summary>
public sealed class EngravingMaterialPreset {
    public IReadOnlyDictionary<string, object> PenValues { get; }
    public IReadOnlyDictionary<string, object> ObjectValues { get; }
    /// <summary>
    /// True only when at least one object value was supplied; Apply uses it to decide whether
    /// engraving edits are prepared at all.
    /// </summary>
    public bool HasObjectSettings => ObjectValues.Count > 0;
    public static IReadOnlyDictionary<string, object> DefaultPenValues => PenDefaults;
    public static IReadOnlyDictionary<string, object> DefaultObjectValues => ObjectDefaults;

    public EngravingMaterialPreset(IReadOnlyDictionary<string, object> penValues,
        IReadOnlyDictionary<string, object>? objectValues = null) {
        // A null objectValues freezes to an empty dictionary, which leaves HasObjectSettings
        // false.
        PenValues = Freeze(penValues, PenDefaults);
        ObjectValues = Freeze(objectValues, ObjectDefaults);
    }

    /// <summary>
    /// Copies values into a new read-only dictionary and throws ArgumentException at the first bad
    /// entry. A key is bad if it is absent from defaults, its value is null, or its runtime type
    /// differs exactly from the default's type, so an int given for a double key fails. Non-finite
    /// doubles and Colors with any non-finite channel are also rejected. Null input yields an empty
    /// dictionary.
    /// </summary>
    private static IReadOnlyDictionary<string, object> Freeze(
        IReadOnlyDictionary<string, object>? values,
        IReadOnlyDictionary<string, object> defaults) {
        var frozen = new Dictionary<string, object>();
        foreach (var (name, value) in values ?? new Dictionary<string, object>()) {
            if (!defaults.TryGetValue(name, out var defaultValue) ||
                value == null || value.GetType() != defaultValue.GetType() ||
                ((value is double number && !double.IsFinite(number)) ||
                 (value is Color color &&
                  (!float.IsFinite(color.Red) || !float.IsFinite(color.Green) ||
                   !float.IsFinite(color.Blue))))) {
                throw new ArgumentException($"Invalid material parameter: {name}");
            }
            frozen.Add(name, value);
        }
        return new ReadOnlyDictionary<string, object>(frozen);
    }

    public static EngravingMaterialPreset Capture(PenConfig pen,
        Shapes.EngravingConfig? engraving = null) {
        ArgumentNullException.ThrowIfNull(pen);
        return new EngravingMaterialPreset(pen.CaptureMaterialValues(),
            engraving?.CaptureMaterialValues());
    }

    /// <summary>
    /// Copies the chosen side, sets or adds the name, and rebuilds through the constructor, so the
    /// new value passes through Freeze. An unknown name or a wrong type therefore throws
    /// ArgumentException, and this instance is left as it was.
    /// </summary>
    public EngravingMaterialPreset WithValue(bool objectSetting, string name, object value) {
        var penValues = (objectSetting ? ObjectValues : PenValues)
            .ToDictionary(pair => pair.Key, pair => pair.Value);
        penValues[name] = value;
        return objectSetting
            ? new EngravingMaterialPreset(PenValues, penValues)
            : new EngravingMaterialPreset(penValues, ObjectValues);
    }

    public PenConfig CreatePen() {
        var pen = new PenConfig();
        pen.InstallMaterialValues(PenValues);
        return pen;
    }

    /// <summary>
    /// Writes each stored pen value onto the target through reflection on the PenConfig property of
    /// the same name. ColorArgb is skipped, so the target keeps its own color.
    /// </summary>
    public void ApplyPenValues(PenConfig target) {
        ArgumentNullException.ThrowIfNull(target);
        foreach (var (name, value) in PenValues) {
            if (name != nameof(PenConfig.ColorArgb))
                typeof(PenConfig).GetProperty(name)!.SetValue(target, value);
        }
    }

    /// <summary>
    /// Every shape is checked before any edit is prepared, so one stale shape throws
    /// InvalidOperationException and nothing is changed. Duplicate shapes are dropped. With null or
    /// empty sources, only the given pen is edited. Returns the result of
    /// ObjectEditTransaction.Apply.
    /// </summary>
    public bool Apply(TELVIBEX.Core.Topology.Model owner, PenConfig pen,
        IEnumerable<Shapes.Shape>? sources) {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(pen);
        var shapes = sources?.Distinct().ToArray() ?? [];
        foreach (var shape in shapes) {
            if (shape is not Shapes.IEngravable { Engraving: not null }
                || shape.Body?.Model != owner || !owner.Contains(shape.Body)
                || owner.FindInstance(shape.Guid) != shape) {
                throw new InvalidOperationException("The material target object no longer belongs to this document.");
            }
        }
        // Expands each shape through ObjectProcessSelectionValues.Shapes and looks up the pen for
        // each body's PenNumber, dropping lookups that return null. The given pen is then appended
        // and the list is de-duplicated with PenConfig's equality, so each pen gets one
        // PrepareMaterialEdit with PenValues.
        var parts = shapes
            .SelectMany(ObjectProcessSelectionValues.Shapes)
            .Where(shape => shape.Body != null)
            .Select(shape => owner.Pens.GetPen(shape.Body!.PenNumber))
            .Where(value => value != null).Append(pen)
            .Distinct().ToArray()
            .Select(value => value.PrepareMaterialEdit(owner, PenValues)).ToList();
        // Object edits come after the pen edits, one for each distinct source shape and not for
        // the expanded shapes.
        if (HasObjectSettings) {
            foreach (var shape in shapes) {
                parts.Add(((Shapes.IEngravable)shape).Engraving!.PrepareMaterialEdit(
                    owner, shape, ObjectValues));
            }
        }
        return ObjectEditTransaction.Apply(owner, parts);
    }

    /// <summary>
    /// Gives the text TryParse reads back. "R" round-trips floats and doubles; a Color becomes
    /// three channels such as "1,0.5,0"; bools become lowercase "true" or "false".
    /// </summary>
    public static string Format(object value) => value switch {
        Color color => string.Join(",", color.Red.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
            color.Green.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
            color.Blue.ToString("R", System.Globalization.CultureInfo.InvariantCulture)),
        double number => number.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
        float number => number.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
        bool enabled => enabled ? "true" : "false",
        _ => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)!
    };

    /// <summary>
    /// The default registered under the name fixes the target type. An unknown name or null text
    /// returns false with value null.
    /// </summary>
    public static bool TryParse(bool objectSetting, string name, string text, out object? value) {
        value = null;
        if (!(objectSetting ? ObjectDefaults : PenDefaults)
            .TryGetValue(name, out var defaultValue) || text == null) {
            return false;
        }
        var type = defaultValue.GetType();
        if (type == typeof(bool)) {
            if (bool.TryParse(text, out var parsedBool)) {
                value = parsedBool;
                return true;
            }
            // Besides the case-insensitive words that bool.TryParse accepts, "1" gives true and
            // "0" gives false.
            if (text is "0" or "1") {
                value = text == "1";
                return true;
            }
            return false;
        }
        // Parsing is case-sensitive and also accepts numeric text, so Enum.IsDefined rejects
        // undefined numbers. ObjectProcessField is the exception and accepts any value that
        // parses.
        if (type.IsEnum) {
            if (!Enum.TryParse(type, text, false, out value)) {
                return false;
            }
            return type == typeof(Shapes.ObjectProcessField) || Enum.IsDefined(type, value);
        }
        if (type == typeof(Color)) {
            // "0.2,0.4,1" gives Color(0.2f, 0.4f, 1f). A different part count or a non-finite
            // channel such as "NaN" returns false.
            var parts = text.Split(',');
            if (parts.Length != 3) {
                return false;
            }
            var channels = new float[3];
            for (var i = 0; i < 3; i++) {
                if (!float.TryParse(parts[i],
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out channels[i]) || !float.IsFinite(channels[i])) {
                    return false;
                }
            }
            value = new Color(channels[0], channels[1], channels[2]);
            return true;
        }
        // Every other type goes through Convert.ChangeType, and its three conversion exceptions
        // become false. Doubles must be finite, so text such as "NaN" converts but is rejected.
        try {
            value = Convert.ChangeType(text, type,
                System.Globalization.CultureInfo.InvariantCulture);
            return value is not double number || double.IsFinite(number);
        } catch (FormatException) {
            return false;
        } catch (OverflowException) {
            return false;
        } catch (InvalidCastException) {
            return false;
        }
    }

    /// <summary>
    /// Built once from a new PenConfig, this table fixes which pen keys exist and their value
    /// types, for both Freeze and TryParse.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, object> PenDefaults =
        new ReadOnlyDictionary<string, object>(new PenConfig().CaptureMaterialValues());

    private static readonly IReadOnlyDictionary<string, object> ObjectDefaults =
        new ReadOnlyDictionary<string, object>(Shapes.EngravingConfig.MaterialValueTypes());
}
