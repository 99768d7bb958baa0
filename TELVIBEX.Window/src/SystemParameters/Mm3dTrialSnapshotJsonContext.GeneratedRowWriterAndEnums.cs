/*
 * Part of a System.Text.Json source-generated context. It writes a wizard measurement row straight
 * to a Utf8JsonWriter and supplies serialization metadata for four enum types and a trial-settings
 * object. The row handler emits properties in a fixed order. Some properties are left out when
 * they hold their default or null, while the rest are always written, with null as a JSON null
 * literal. Each public property caches, in a backing field, the type info that Options resolves
 * for its type. Each Create_ method builds that info and marks this context as its originating
 * resolver.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace TELVIBEX.Window.SystemParameters;

internal partial class Mm3dTrialSnapshotJsonContext : JsonSerializerContext
{
    /// <summary>
    /// Fast-path writer that emits the row's properties directly, without per-property metadata
    /// lookups. Key order follows the statement order here, so moving a block changes the output
    /// layout.
    /// </summary>
    private void Mm3dWizardMeasurementRowSerializeHandler(Utf8JsonWriter writer, Mm3dWizardMeasurementRow? value)
    {
        // A null row becomes the JSON literal null rather than an empty object, and nothing
        // further is written.
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WriteNumber(PropName_Id, value.Id);
        writer.WriteString(PropName_Label, value.Label);
        // DirectionRingIndex is written only when it is non-zero. A ring index of 0 produces no
        // key at all, while 3 produces a key with the value 3.
        int valueDirectionRingIndex = value.DirectionRingIndex;
        if (!EqualityComparer<int>.Default.Equals(default, valueDirectionRingIndex))
        {
            writer.WriteNumber(PropName_DirectionRingIndex, valueDirectionRingIndex);
        }

        // DirectionAngleDegrees is left out entirely when it has no value, so a missing key and a
        // null angle mean the same thing in the output.
        double? valueDirectionAngleDegrees = value.DirectionAngleDegrees;
        if (valueDirectionAngleDegrees.HasValue)
        {
            writer.WritePropertyName(PropName_DirectionAngleDegrees);
            JsonSerializer.Serialize(writer, valueDirectionAngleDegrees, NullableDouble);
        }

        writer.WriteNumber(PropName_TargetX, value.TargetX);
        writer.WriteNumber(PropName_TargetY, value.TargetY);
        writer.WriteNumber(PropName_TargetZ, value.TargetZ);
        writer.WriteBoolean(PropName_Selected, value.Selected);
        // The measured coordinates and the A–D values are always written, even when null. A null
        // one appears as the JSON literal null, so these keys are present in every non-null row.
        writer.WritePropertyName(PropName_MeasuredX);
        JsonSerializer.Serialize(writer, value.MeasuredX, NullableDouble);

        writer.WritePropertyName(PropName_MeasuredY);
        JsonSerializer.Serialize(writer, value.MeasuredY, NullableDouble);

        writer.WritePropertyName(PropName_MeasuredZ);
        JsonSerializer.Serialize(writer, value.MeasuredZ, NullableDouble);

        writer.WritePropertyName(PropName_ValueA);
        JsonSerializer.Serialize(writer, value.ValueA, NullableDouble);

        writer.WritePropertyName(PropName_ValueB);
        JsonSerializer.Serialize(writer, value.ValueB, NullableDouble);

        writer.WritePropertyName(PropName_ValueC);
        JsonSerializer.Serialize(writer, value.ValueC, NullableDouble);

        writer.WritePropertyName(PropName_ValueD);
        JsonSerializer.Serialize(writer, value.ValueD, NullableDouble);

        // Each of the four segment values is written only when it has a value, like
        // DirectionAngleDegrees. A row with only SegmentA set therefore carries one segment key.
        double? valueSegmentA = value.SegmentA;
        if (valueSegmentA.HasValue)
        {
            writer.WritePropertyName(PropName_SegmentA);
            JsonSerializer.Serialize(writer, valueSegmentA, NullableDouble);
        }

        double? valueSegmentB = value.SegmentB;
        if (valueSegmentB.HasValue)
        {
            writer.WritePropertyName(PropName_SegmentB);
            JsonSerializer.Serialize(writer, valueSegmentB, NullableDouble);
        }

        double? valueSegmentC = value.SegmentC;
        if (valueSegmentC.HasValue)
        {
            writer.WritePropertyName(PropName_SegmentC);
            JsonSerializer.Serialize(writer, valueSegmentC, NullableDouble);
        }

        double? valueSegmentD = value.SegmentD;
        if (valueSegmentD.HasValue)
        {
            writer.WritePropertyName(PropName_SegmentD);
            JsonSerializer.Serialize(writer, valueSegmentD, NullableDouble);
        }

        // ReferenceRevision is always written. A null string appears as JSON null rather than
        // being omitted.
        writer.WriteString(PropName_ReferenceRevision, value.ReferenceRevision);
        writer.WriteBoolean(PropName_PositionConfirmed, value.PositionConfirmed);
        // The focus, mechanical-position and offset values always appear, with null written as a
        // JSON null literal.
        writer.WritePropertyName(PropName_FocusS);
        JsonSerializer.Serialize(writer, value.FocusS, NullableDouble);

        writer.WritePropertyName(PropName_FocusCompensationS);
        JsonSerializer.Serialize(writer, value.FocusCompensationS, NullableDouble);

        writer.WritePropertyName(PropName_MechanicalPositionMm);
        JsonSerializer.Serialize(writer, value.MechanicalPositionMm, NullableDouble);

        writer.WritePropertyName(PropName_OffsetXmm);
        JsonSerializer.Serialize(writer, value.OffsetXmm, NullableDouble);

        writer.WritePropertyName(PropName_OffsetYmm);
        JsonSerializer.Serialize(writer, value.OffsetYmm, NullableDouble);

        // Closes the object opened at the start. Every non-null path must reach this, or the
        // writer is left inside an unfinished object.
        writer.WriteEndObject();
    }

    public JsonTypeInfo<Mm3dWizardMethod> Mm3dWizardMethod
    {
        get
        {
            // The first read asks Options for the type info, and later reads return the cached
            // instance. The cast requires Options to return typed info for this enum.
            return _Mm3dWizardMethod ??= (JsonTypeInfo<Mm3dWizardMethod>)Options.GetTypeInfo(typeof(Mm3dWizardMethod));
        }
    }

    private JsonTypeInfo<Mm3dWizardMethod> Create_Mm3dWizardMethod(JsonSerializerOptions options)
    {
        // A converter registered for this type in the options at run time takes priority. Only
        // when none is found is the built-in enum converter used.
        if (!TryGetTypeInfoForRuntimeCustomConverter<Mm3dWizardMethod>(options, out JsonTypeInfo<Mm3dWizardMethod> jsonTypeInfo))
        {
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<Mm3dWizardMethod>(options,
                JsonMetadataServices.GetEnumConverter<Mm3dWizardMethod>(options));
        }

        // Records this context as the resolver that produced the info, whichever branch built it.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    public JsonTypeInfo<Mm3dWizardPattern> Mm3dWizardPattern
    {
        get
        {
            // Same lazy caching as the other enum properties, keyed on its own backing field.
            return _Mm3dWizardPattern ??= (JsonTypeInfo<Mm3dWizardPattern>)Options.GetTypeInfo(typeof(Mm3dWizardPattern));
        }
    }

    private JsonTypeInfo<Mm3dWizardPattern> Create_Mm3dWizardPattern(JsonSerializerOptions options)
    {
        // Same runtime-converter-first choice as the other enum types, with the built-in enum
        // converter as the fallback.
        if (!TryGetTypeInfoForRuntimeCustomConverter<Mm3dWizardPattern>(options, out JsonTypeInfo<Mm3dWizardPattern> jsonTypeInfo))
        {
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<Mm3dWizardPattern>(options,
                JsonMetadataServices.GetEnumConverter<Mm3dWizardPattern>(options));
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    public JsonTypeInfo<Mm3dWizardSpeedMode> Mm3dWizardSpeedMode
    {
        get
        {
            return _Mm3dWizardSpeedMode ??= (JsonTypeInfo<Mm3dWizardSpeedMode>)Options.GetTypeInfo(typeof(Mm3dWizardSpeedMode));
        }
    }

    private JsonTypeInfo<Mm3dWizardSpeedMode> Create_Mm3dWizardSpeedMode(JsonSerializerOptions options)
    {
        // Speed mode follows the same two-way choice: a registered runtime converter, otherwise
        // the built-in enum converter.
        if (!TryGetTypeInfoForRuntimeCustomConverter<Mm3dWizardSpeedMode>(options, out JsonTypeInfo<Mm3dWizardSpeedMode> jsonTypeInfo))
        {
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<Mm3dWizardSpeedMode>(options,
                JsonMetadataServices.GetEnumConverter<Mm3dWizardSpeedMode>(options));
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    public JsonTypeInfo<Mm3dWizardStage> Mm3dWizardStage
    {
        get
        {
            return _Mm3dWizardStage ??= (JsonTypeInfo<Mm3dWizardStage>)Options.GetTypeInfo(typeof(Mm3dWizardStage));
        }
    }

    private JsonTypeInfo<Mm3dWizardStage> Create_Mm3dWizardStage(JsonSerializerOptions options)
    {
        // Stage uses the same pattern: a runtime converter if one is registered, otherwise the
        // enum converter from the options.
        if (!TryGetTypeInfoForRuntimeCustomConverter<Mm3dWizardStage>(options, out JsonTypeInfo<Mm3dWizardStage> jsonTypeInfo))
        {
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<Mm3dWizardStage>(options,
                JsonMetadataServices.GetEnumConverter<Mm3dWizardStage>(options));
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    public JsonTypeInfo<Mm3dWizardTrialSettings> Mm3dWizardTrialSettings
    {
        get
        {
            // Cached like the enum properties, but the info it resolves describes an object with
            // properties rather than a single value.
            return _Mm3dWizardTrialSettings ??= (JsonTypeInfo<Mm3dWizardTrialSettings>)Options.GetTypeInfo(typeof(Mm3dWizardTrialSettings));
        }
    }

    private JsonTypeInfo<Mm3dWizardTrialSettings> Create_Mm3dWizardTrialSettings(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<Mm3dWizardTrialSettings>(options, out JsonTypeInfo<Mm3dWizardTrialSettings> jsonTypeInfo))
        {
            // Describes an object built through its parameterless constructor. Property metadata
            // comes from the property initializer, and no constructor parameters are bound. The
            // serialize handler gives writes a direct path.
            var objectInfo = new JsonObjectInfoValues<Mm3dWizardTrialSettings>
            {
                ObjectCreator = static () => new Mm3dWizardTrialSettings(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => Mm3dWizardTrialSettingsPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(Mm3dWizardTrialSettings).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, System.Array.Empty<Type>(), modifiers: null),
                SerializeHandler = Mm3dWizardTrialSettingsSerializeHandler
            };

            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            // A null NumberHandling leaves the number-handling rules to whatever the options
            // specify.
            jsonTypeInfo.NumberHandling = null;
        }

        // Set after both branches, so info from a runtime converter is also tagged with this
        // context.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
