using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using TELVIBEX.Common.Serialization;

namespace TELVIBEX.Core.Topology;

/// <summary>
/// Per-layer rules for waiting for external input and/or writing a digital
/// output after the layer has been processed. Unlisted bits are deliberately
/// ignored so a four-bit XY2-100 master does not disturb high-bank expansion
/// modules.
/// </summary>
[SerializeType]
public sealed record LayerIoSettings
{
    public static LayerIoSettings Disabled { get; } = new();

    public LayerInputMode InputMode { get; init; } = LayerInputMode.Disabled;

    /// <summary>1-based bit numbers to inspect. Bit 1 corresponds to controller bit 0.</summary>
    public ushort InputMask { get; init; }

    /// <summary>Required values in the selected bits; only meaningful in wait-all mode.</summary>
    public ushort InputExpected { get; init; }

    /// <summary>Milliseconds, or <see cref="Timeout.Infinite"/> for indefinite waiting.</summary>
    public int InputTimeoutMilliseconds { get; init; } = Timeout.Infinite;

    public LayerOutputTrigger OutputTrigger { get; init; } = LayerOutputTrigger.Disabled;

    /// <summary>1-based output selection. Ignored only when <see cref="OutputWholePort"/> is true.</summary>
    public ushort OutputMask { get; init; }

    /// <summary>Values for selected bits in an outgoing command.</summary>
    public ushort OutputValue { get; init; }

    public bool OutputWholePort { get; init; }

    public bool ClearOutputAutomatically { get; init; }

    /// <summary>Delay before automatic clear; non-negative milliseconds.</summary>
    public int OutputDelayMilliseconds { get; init; }

    /// <summary>
    /// Derived flags are excluded from JSON; they are recomputed from the stored fields.
    /// </summary>
    [JsonIgnore]
    public bool HasInput => InputMode != LayerInputMode.Disabled;

    [JsonIgnore]
    public bool HasOutput => OutputTrigger != LayerOutputTrigger.Disabled && (OutputWholePort || OutputMask != 0);

    [JsonIgnore]
    public bool IsEnabled => HasInput || HasOutput;

    /// <summary>
    /// Applies the same DTO invariant at create, update, import, and export
    /// boundaries, independent of the storage serializer.
    /// </summary>
    public void Validate()
    {
        if (!Enum.IsDefined(InputMode) || !Enum.IsDefined(OutputTrigger))
            throw new ArgumentOutOfRangeException(nameof(LayerIoSettings), "Unknown layer I/O mode.");
        // Timeout is checked only in wait mode; -1 means infinite, and anything below it is
        // rejected.
        if (InputMode == LayerInputMode.Wait && InputTimeoutMilliseconds < Timeout.Infinite)
            throw new ArgumentOutOfRangeException(nameof(InputTimeoutMilliseconds), "Layer input timeout must be -1 or a non-negative number of milliseconds.");
        // A negative delay is tolerated while output or automatic clearing is off.
        if (HasOutput && ClearOutputAutomatically && OutputDelayMilliseconds < 0)
            throw new ArgumentOutOfRangeException(nameof(OutputDelayMilliseconds), "Layer output clearing delay cannot be negative.");
    }

    internal string ToStorageString() => JsonSerializer.Serialize(new Storage
    {
        Version = StorageVersion,
        Settings = this
    });

    internal static LayerIoSettings FromStorageString(string value)
    {
        try
        {
            var storage = JsonSerializer.Deserialize<Storage>(value);
            // Rejects other versions and a JSON null, which deserializes to a null wrapper.
            if (storage?.Version != StorageVersion || storage.Settings == null)
                throw new InvalidDataException("Unsupported or missing layer I/O settings.");
            // Numeric enum values outside the defined set deserialize without error, so they are
            // checked here.
            if (!Enum.IsDefined(storage.Settings.InputMode)
                || !Enum.IsDefined(storage.Settings.OutputTrigger))
                throw new InvalidDataException("Unknown stored layer I/O mode.");

            return storage.Settings;
        }
        catch (JsonException ex)
        {
            // Parse errors surface as InvalidDataException, matching the version and enum failures
            // above.
            throw new InvalidDataException("Invalid layer I/O settings.", ex);
        }
    }

    private const int StorageVersion = 1;

    /// <summary>
    /// Envelope that stores the settings next to their format version.
    /// </summary>
    private sealed class Storage
    {
        public int Version { get; set; }
        public LayerIoSettings? Settings { get; set; }
    }
}
