/*
 * Holds the relief engraving settings that seed a new settings component, stored in local settings
 * under SettingsKey. Values arrive either from an existing component through FromComponent or from
 * storage through LoadStored, and leave through ApplyToNewComponent. Each path runs Validate, so
 * out-of-range values throw instead of being copied. During deserialization every property setter
 * marks a bit in _readFields, so OnDeserialized rejects a stored record that repeats a field or
 * leaves out any of the eleven.
 */
using System;
using System.IO;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Relief;

namespace TELVIBEX.Core;

// Defaults for new Relief Engraving components only. Existing components keep their own
// serialized settings; callers apply these only when creating a brand-new component.
[SerializeType]
public sealed class ReliefDefaults : BaseObject
{
    public const string SettingsKey = "SOLROVIA.ReliefDefaults";

    /// <summary>
    /// One bit per serialized property tracks which fields a stored record supplied; a new property
    /// needs its own unused bit and must also be added to AllFields.
    /// </summary>
    private const int FieldLayerHeightMm = 1 << 0;
    private const int FieldRelief = 1 << 1;
    private const int FieldBottomUp = 1 << 2;
    private const int FieldMoveEveryNLayers = 1 << 3;
    private const int FieldMechanicalZStepModeIndex = 1 << 4;
    private const int FieldMechanicalZStepMm = 1 << 5;
    private const int FieldAngleIncDeg = 1 << 6;
    private const int FieldFillPatternIndex = 1 << 7;
    private const int FieldHatchMm = 1 << 8;
    private const int FieldUseAutoConnect = 1 << 9;
    private const int FieldContourEnabled = 1 << 10;
    /// <summary>
    /// Union of all eleven bits, 2047 (bits 0 through 10); OnDeserialized compares _readFields
    /// against it for exact equality.
    /// </summary>
    private const int AllFields =
        FieldLayerHeightMm |
        FieldRelief |
        FieldBottomUp |
        FieldMoveEveryNLayers |
        FieldMechanicalZStepModeIndex |
        FieldMechanicalZStepMm |
        FieldAngleIncDeg |
        FieldFillPatternIndex |
        FieldHatchMm |
        FieldUseAutoConnect |
        FieldContourEnabled;

    /// <summary>
    /// Bitmask of the fields seen in the current deserialization; OnBeginDeserializing resets it to
    /// zero.
    /// </summary>
    private int _readFields;

    // Ordinary relief settings.
    [SerializeMember] public double LayerHeightMm { get => field; set { RecordReadField(FieldLayerHeightMm); field = value; } } = 0.05;
    /// <summary>
    /// Each setter calls RecordReadField before storing, so values assigned by the serializer or by
    /// the Read* reader functions count toward completeness. Initial values such as 0.05 or 90 go
    /// straight to the backing field and are not recorded.
    /// </summary>
    [SerializeMember(ReaderFunc = nameof(ReadRelief))] public bool Relief { get => field; set { RecordReadField(FieldRelief); field = value; } }
    [SerializeMember(ReaderFunc = nameof(ReadBottomUp))] public bool BottomUp { get => field; set { RecordReadField(FieldBottomUp); field = value; } }
    [SerializeMember] public int MoveEveryNLayers { get => field; set { RecordReadField(FieldMoveEveryNLayers); field = value; } } = 1;
    [SerializeMember] public int MechanicalZStepModeIndex { get => field; set { RecordReadField(FieldMechanicalZStepModeIndex); field = value; } }
    [SerializeMember] public double MechanicalZStepMm { get => field; set { RecordReadField(FieldMechanicalZStepMm); field = value; } }
    [SerializeMember] public double AngleIncDeg { get => field; set { RecordReadField(FieldAngleIncDeg); field = value; } } = 90d;
    [SerializeMember] public int FillPatternIndex { get => field; set { RecordReadField(FieldFillPatternIndex); field = value; } }
    [SerializeMember] public double HatchMm { get => field; set { RecordReadField(FieldHatchMm); field = value; } } = 0.05d;
    [SerializeMember(ReaderFunc = nameof(ReadUseAutoConnect))] public bool UseAutoConnect { get => field; set { RecordReadField(FieldUseAutoConnect); field = value; } }
    [SerializeMember(ReaderFunc = nameof(ReadContourEnabled))] public bool ContourEnabled { get => field; set { RecordReadField(FieldContourEnabled); field = value; } }

    internal static ReliefDefaults? FromComponent(ReliefSettingsComponent source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Copies every setting through the property setters and then validates. An out-of-range
        // component value throws ArgumentException; it does not return null.
        var defaults = new ReliefDefaults
        {
            LayerHeightMm = source.LayerHeightMm,
            Relief = source.Relief,
            BottomUp = source.BottomUp,
            MoveEveryNLayers = source.MoveEveryNLayers,
            MechanicalZStepModeIndex = source.MechanicalZStepModeIndex,
            MechanicalZStepMm = source.MechanicalZStepMm,
            AngleIncDeg = source.AngleIncDeg,
            FillPatternIndex = source.FillPatternIndex,
            HatchMm = source.HatchMm,
            UseAutoConnect = source.UseAutoConnect,
            ContourEnabled = source.ContourEnabled
        };
        defaults.Validate();
        return defaults;
    }

    internal static ReliefDefaults? LoadStored(CoreContext? context)
    {
        // Returns null when no context is given; otherwise it returns whatever LoadLocalSettings
        // yields for SettingsKey.
        return context?.LoadLocalSettings<ReliefDefaults>(SettingsKey);
    }

    internal void ApplyToNewComponent(ReliefSettingsComponent target)
    {
        ArgumentNullException.ThrowIfNull(target);

        // Validating before the first assignment means invalid defaults throw with the target left
        // unchanged, not half-updated.
        Validate();

        target.LayerHeightMm = LayerHeightMm;
        target.Relief = Relief;
        target.BottomUp = BottomUp;
        target.MoveEveryNLayers = MoveEveryNLayers;
        target.MechanicalZStepModeIndex = MechanicalZStepModeIndex;
        target.MechanicalZStepMm = MechanicalZStepMm;
        target.AngleIncDeg = AngleIncDeg;
        target.FillPatternIndex = FillPatternIndex;
        target.HatchMm = HatchMm;
        target.UseAutoConnect = UseAutoConnect;
        target.ContourEnabled = ContourEnabled;
    }

    internal void Validate()
    {
        // Accepted ranges: layer height and hatch at least 0.0001 mm, move interval at least 1, Z
        // step mode 0 or 1, Z step non-negative, fill pattern 0 to 3, and any finite angle. NaN or
        // infinity fails every double check. For example, MechanicalZStepModeIndex 2 or
        // LayerHeightMm 0 throws; the flags are not checked.
        if (!double.IsFinite(LayerHeightMm) || LayerHeightMm < 0.0001 ||
            MoveEveryNLayers < 1 ||
            MechanicalZStepModeIndex is < 0 or > 1 ||
            !double.IsFinite(MechanicalZStepMm) || MechanicalZStepMm < 0d ||
            !double.IsFinite(AngleIncDeg) ||
            FillPatternIndex is < 0 or > 3 ||
            !double.IsFinite(HatchMm) || HatchMm < 0.0001)
        {
            throw new ArgumentException("Invalid ordinary relief defaults.");
        }
    }

    private void RecordReadField(int field)
    {
        // Outside deserialization the setters are plain assignments.
        if (!IsDeserializing)
        {
            return;
        }

        // A second write to the same property within one read throws; for example, HatchMm
        // appearing twice finds bit 256 already set.
        if ((_readFields & field) != 0)
        {
            throw new InvalidDataException("The relief defaults contain a duplicate field.");
        }

        _readFields |= field;
    }

    private static bool ReadBoolean(Reader reader)
    {
        // Only the exact strings True and False are accepted; any other casing, a number or empty
        // text throws InvalidDataException.
        return reader.ReadValueString() switch
        {
            "True" => true,
            "False" => false,
            _ => throw new InvalidDataException("The relief defaults contain an invalid flag.")
        };
    }

    /// <summary>
    /// The four flag readers assign through their properties rather than the backing fields, so
    /// RecordReadField still marks each flag as read.
    /// </summary>
    private bool ReadRelief(Reader reader, SerializationContext context)
    {
        Relief = ReadBoolean(reader);
        return true;
    }

    private bool ReadBottomUp(Reader reader, SerializationContext context)
    {
        BottomUp = ReadBoolean(reader);
        return true;
    }

    private bool ReadUseAutoConnect(Reader reader, SerializationContext context)
    {
        UseAutoConnect = ReadBoolean(reader);
        return true;
    }

    private bool ReadContourEnabled(Reader reader, SerializationContext context)
    {
        ContourEnabled = ReadBoolean(reader);
        return true;
    }

    public override void OnBeginSerializing(SerializationContext context)
    {
        // Validation runs before the base call, so invalid values throw before serialization
        // begins.
        Validate();
        base.OnBeginSerializing(context);
    }

    public override void OnBeginDeserializing(SerializationContext context)
    {
        base.OnBeginDeserializing(context);
        // Reset after the base call so each read starts with no fields recorded, even when the
        // same instance is read again.
        _readFields = 0;
    }

    public override void OnDeserialized(SerializationContext context)
    {
        // A missing field leaves its bit clear; for example, a record without ContourEnabled gives
        // 1023, not 2047, and throws.
        if (_readFields != AllFields)
        {
            throw new InvalidDataException("The relief defaults are incomplete.");
        }

        // Completeness is checked before the value ranges, so a partial record is reported as
        // incomplete rather than invalid.
        Validate();
        base.OnDeserialized(context);
    }
}
