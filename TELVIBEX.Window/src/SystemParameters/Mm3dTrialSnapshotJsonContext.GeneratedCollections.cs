using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace TELVIBEX.Window.SystemParameters;

/// <summary>
/// Source Generator 기반 JSON 직렬화 컨텍스트.
/// 리플렉션 접근 없이 컴파일 타임에 직렬화 코드가 생성된다.
/// </summary>
[JsonSourceGenerationOptions(NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals)]
[JsonSerializable(typeof(Mm3dCalibrationWizardState))]
[JsonSerializable(typeof(Mm3dWizardTrialSettings))]
[GeneratedCode("System.Text.Json.SourceGeneration", "9.0.15.404")]
internal partial class Mm3dTrialSnapshotJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
{
    private JsonTypeInfo<bool>? _Boolean;
    private const BindingFlags InstanceMemberBindingFlags = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;
    public JsonTypeInfo<bool> Boolean => _Boolean ??= (JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool));

    private JsonTypeInfo<bool> Create_Boolean(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out JsonTypeInfo<bool> jsonTypeInfo))
        {
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<bool>(options, JsonMetadataServices.BooleanConverter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    private JsonTypeInfo<byte[]>? _ByteArray;
    public JsonTypeInfo<byte[]> ByteArray => _ByteArray ??= (JsonTypeInfo<byte[]>)Options.GetTypeInfo(typeof(byte[]));

    private JsonTypeInfo<byte[]> Create_ByteArray(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<byte[]>(options, out JsonTypeInfo<byte[]> jsonTypeInfo))
        {
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<byte[]>(options, JsonMetadataServices.ByteArrayConverter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    private JsonTypeInfo<double>? _Double;
    public JsonTypeInfo<double> Double => _Double ??= (JsonTypeInfo<double>)Options.GetTypeInfo(typeof(double));

    private JsonTypeInfo<double> Create_Double(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<double>(options, out JsonTypeInfo<double> jsonTypeInfo))
        {
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<double>(options, JsonMetadataServices.DoubleConverter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    private JsonTypeInfo<double?>? _NullableDouble;
    public JsonTypeInfo<double?> NullableDouble => _NullableDouble ??= (JsonTypeInfo<double?>)Options.GetTypeInfo(typeof(double?));

    private JsonTypeInfo<double?> Create_NullableDouble(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<double?>(options, out JsonTypeInfo<double?> jsonTypeInfo))
        {
            JsonConverter<double?> numberConverter = JsonMetadataServices.GetNullableConverter<double>(options);
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<double?>(options, numberConverter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    private JsonTypeInfo<double[]>? _DoubleArray;
    public JsonTypeInfo<double[]> DoubleArray => _DoubleArray ??= (JsonTypeInfo<double[]>)Options.GetTypeInfo(typeof(double[]));

    private JsonTypeInfo<double[]> Create_DoubleArray(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<double[]>(options, out JsonTypeInfo<double[]> jsonTypeInfo))
        {
            JsonCollectionInfoValues<double[]> jsonCollectionInfo = new JsonCollectionInfoValues<double[]>
            {                 ObjectCreator = null,
                SerializeHandler = DoubleArraySerializeHandler            };
            jsonTypeInfo = JsonMetadataServices.CreateArrayInfo<double>(options, jsonCollectionInfo);
            jsonTypeInfo.NumberHandling = default;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    private void DoubleArraySerializeHandler(Utf8JsonWriter writer, double[]? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        for (int i = 0; i < value.Length; i++)
        {
            writer.WriteNumberValue(value[i]);
        }

        writer.WriteEndArray();
    }

    private JsonTypeInfo<Dictionary<string, string>>? _DictionaryStringString;
    public JsonTypeInfo<Dictionary<string, string>> DictionaryStringString => _DictionaryStringString ??= (JsonTypeInfo<Dictionary<string, string>>)Options.GetTypeInfo(typeof(Dictionary<string, string>));

    private JsonTypeInfo<Dictionary<string, string>> Create_DictionaryStringString(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<Dictionary<string, string>>(options, out JsonTypeInfo<Dictionary<string, string>> jsonTypeInfo))
        {
            JsonCollectionInfoValues<Dictionary<string, string>> jsonCollectionInfo = new JsonCollectionInfoValues<Dictionary<string, string>>
            {                 ObjectCreator = () => new Dictionary<string, string>(),
                SerializeHandler = DictionaryStringStringSerializeHandler            };
            jsonTypeInfo = JsonMetadataServices.CreateDictionaryInfo<Dictionary<string, string>, string, string>(options, jsonCollectionInfo);
            jsonTypeInfo.NumberHandling = default;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    private void DictionaryStringStringSerializeHandler(Utf8JsonWriter writer, Dictionary<string, string>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        foreach (KeyValuePair<string, string> item in value)
        {
            writer.WriteString(item.Key, item.Value);
        }

        writer.WriteEndObject();
    }
    private JsonTypeInfo<List<TELVIBEX.Core.Laser.Calibration.Mm3dNativeSprayAngleScale>>? _ListMm3dNativeSprayAngleScale;
    public JsonTypeInfo<List<TELVIBEX.Core.Laser.Calibration.Mm3dNativeSprayAngleScale>> ListMm3dNativeSprayAngleScale => _ListMm3dNativeSprayAngleScale ??= (JsonTypeInfo<List<TELVIBEX.Core.Laser.Calibration.Mm3dNativeSprayAngleScale>>)Options.GetTypeInfo(typeof(List<TELVIBEX.Core.Laser.Calibration.Mm3dNativeSprayAngleScale>));

    private JsonTypeInfo<List<TELVIBEX.Core.Laser.Calibration.Mm3dNativeSprayAngleScale>> Create_ListMm3dNativeSprayAngleScale(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<List<TELVIBEX.Core.Laser.Calibration.Mm3dNativeSprayAngleScale>>(options, out JsonTypeInfo<List<TELVIBEX.Core.Laser.Calibration.Mm3dNativeSprayAngleScale>> jsonTypeInfo))
        {
            JsonCollectionInfoValues<List<TELVIBEX.Core.Laser.Calibration.Mm3dNativeSprayAngleScale>> jsonCollectionInfo = new JsonCollectionInfoValues<List<TELVIBEX.Core.Laser.Calibration.Mm3dNativeSprayAngleScale>>
            {                 ObjectCreator = () => new List<TELVIBEX.Core.Laser.Calibration.Mm3dNativeSprayAngleScale>(),
                SerializeHandler = ListMm3dNativeSprayAngleScaleSerializeHandler            };
            jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<TELVIBEX.Core.Laser.Calibration.Mm3dNativeSprayAngleScale>, TELVIBEX.Core.Laser.Calibration.Mm3dNativeSprayAngleScale>(options, jsonCollectionInfo);
            jsonTypeInfo.NumberHandling = default;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    private void ListMm3dNativeSprayAngleScaleSerializeHandler(Utf8JsonWriter writer, List<TELVIBEX.Core.Laser.Calibration.Mm3dNativeSprayAngleScale>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        for (int i = 0; i < value.Count; i++)
        {
            Mm3dNativeSprayAngleScaleSerializeHandler(writer, value[i]);
        }

        writer.WriteEndArray();
    }

    private JsonTypeInfo<List<Mm3dPlaneFocusDraft>>? _ListMm3dPlaneFocusDraft;
    public JsonTypeInfo<List<Mm3dPlaneFocusDraft>> ListMm3dPlaneFocusDraft => _ListMm3dPlaneFocusDraft ??= (JsonTypeInfo<List<Mm3dPlaneFocusDraft>>)Options.GetTypeInfo(typeof(List<Mm3dPlaneFocusDraft>));

    private JsonTypeInfo<List<Mm3dPlaneFocusDraft>> Create_ListMm3dPlaneFocusDraft(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<List<Mm3dPlaneFocusDraft>>(options, out JsonTypeInfo<List<Mm3dPlaneFocusDraft>> jsonTypeInfo))
        {
            JsonCollectionInfoValues<List<Mm3dPlaneFocusDraft>> jsonCollectionInfo = new JsonCollectionInfoValues<List<Mm3dPlaneFocusDraft>>
            {                 ObjectCreator = () => new List<Mm3dPlaneFocusDraft>(),
                SerializeHandler = ListMm3dPlaneFocusDraftSerializeHandler            };
            jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<Mm3dPlaneFocusDraft>, Mm3dPlaneFocusDraft>(options, jsonCollectionInfo);
            jsonTypeInfo.NumberHandling = default;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    private void ListMm3dPlaneFocusDraftSerializeHandler(Utf8JsonWriter writer, List<Mm3dPlaneFocusDraft>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        for (int i = 0; i < value.Count; i++)
        {
            Mm3dPlaneFocusDraftSerializeHandler(writer, value[i]);
        }

        writer.WriteEndArray();
    }

    private JsonTypeInfo<List<Mm3dWizardMeasurementRow>>? _ListMm3dWizardMeasurementRow;
    public JsonTypeInfo<List<Mm3dWizardMeasurementRow>> ListMm3dWizardMeasurementRow => _ListMm3dWizardMeasurementRow ??= (JsonTypeInfo<List<Mm3dWizardMeasurementRow>>)Options.GetTypeInfo(typeof(List<Mm3dWizardMeasurementRow>));

    private JsonTypeInfo<List<Mm3dWizardMeasurementRow>> Create_ListMm3dWizardMeasurementRow(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<List<Mm3dWizardMeasurementRow>>(options, out JsonTypeInfo<List<Mm3dWizardMeasurementRow>> jsonTypeInfo))
        {
            JsonCollectionInfoValues<List<Mm3dWizardMeasurementRow>> jsonCollectionInfo = new JsonCollectionInfoValues<List<Mm3dWizardMeasurementRow>>
            {                 ObjectCreator = () => new List<Mm3dWizardMeasurementRow>(),
                SerializeHandler = ListMm3dWizardMeasurementRowSerializeHandler            };
            jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<Mm3dWizardMeasurementRow>, Mm3dWizardMeasurementRow>(options, jsonCollectionInfo);
            jsonTypeInfo.NumberHandling = default;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    private void ListMm3dWizardMeasurementRowSerializeHandler(Utf8JsonWriter writer, List<Mm3dWizardMeasurementRow>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        for (int i = 0; i < value.Count; i++)
        {
            Mm3dWizardMeasurementRowSerializeHandler(writer, value[i]);
        }

        writer.WriteEndArray();
    }

    private JsonTypeInfo<List<Mm3dWizardStage>>? _ListMm3dWizardStage;
    public JsonTypeInfo<List<Mm3dWizardStage>> ListMm3dWizardStage => _ListMm3dWizardStage ??= (JsonTypeInfo<List<Mm3dWizardStage>>)Options.GetTypeInfo(typeof(List<Mm3dWizardStage>));

    private JsonTypeInfo<List<Mm3dWizardStage>> Create_ListMm3dWizardStage(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<List<Mm3dWizardStage>>(options, out JsonTypeInfo<List<Mm3dWizardStage>> jsonTypeInfo))
        {
            JsonCollectionInfoValues<List<Mm3dWizardStage>> jsonCollectionInfo = new JsonCollectionInfoValues<List<Mm3dWizardStage>>
            {                 ObjectCreator = () => new List<Mm3dWizardStage>(),
                SerializeHandler = ListMm3dWizardStageSerializeHandler            };
            jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<Mm3dWizardStage>, Mm3dWizardStage>(options, jsonCollectionInfo);
            jsonTypeInfo.NumberHandling = default;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    private void ListMm3dWizardStageSerializeHandler(Utf8JsonWriter writer, List<Mm3dWizardStage>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        for (int i = 0; i < value.Count; i++)
        {
            JsonSerializer.Serialize(writer, value[i], Mm3dWizardStage);
        }

        writer.WriteEndArray();
    }

    private JsonTypeInfo<List<Mm3dXyMeasurementHistory>>? _ListMm3dXyMeasurementHistory;
    public JsonTypeInfo<List<Mm3dXyMeasurementHistory>> ListMm3dXyMeasurementHistory => _ListMm3dXyMeasurementHistory ??= (JsonTypeInfo<List<Mm3dXyMeasurementHistory>>)Options.GetTypeInfo(typeof(List<Mm3dXyMeasurementHistory>));

    private JsonTypeInfo<List<Mm3dXyMeasurementHistory>> Create_ListMm3dXyMeasurementHistory(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<List<Mm3dXyMeasurementHistory>>(options, out JsonTypeInfo<List<Mm3dXyMeasurementHistory>> jsonTypeInfo))
        {
            JsonCollectionInfoValues<List<Mm3dXyMeasurementHistory>> jsonCollectionInfo = new JsonCollectionInfoValues<List<Mm3dXyMeasurementHistory>>
            {                 ObjectCreator = () => new List<Mm3dXyMeasurementHistory>(),
                SerializeHandler = ListMm3dXyMeasurementHistorySerializeHandler            };
            jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<Mm3dXyMeasurementHistory>, Mm3dXyMeasurementHistory>(options, jsonCollectionInfo);
            jsonTypeInfo.NumberHandling = default;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    private void ListMm3dXyMeasurementHistorySerializeHandler(Utf8JsonWriter writer, List<Mm3dXyMeasurementHistory>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        for (int i = 0; i < value.Count; i++)
        {
            Mm3dXyMeasurementHistorySerializeHandler(writer, value[i]);
        }

        writer.WriteEndArray();
    }

    private JsonTypeInfo<List<string>>? _ListString;
    public JsonTypeInfo<List<string>> ListString => _ListString ??= (JsonTypeInfo<List<string>>)Options.GetTypeInfo(typeof(List<string>));

    private JsonTypeInfo<List<string>> Create_ListString(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<List<string>>(options, out JsonTypeInfo<List<string>> jsonTypeInfo))
        {
            JsonCollectionInfoValues<List<string>> jsonCollectionInfo = new JsonCollectionInfoValues<List<string>>
            {                 ObjectCreator = () => new List<string>(),
                SerializeHandler = ListStringSerializeHandler            };
            jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<string>, string>(options, jsonCollectionInfo);
            jsonTypeInfo.NumberHandling = default;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    private void ListStringSerializeHandler(Utf8JsonWriter writer, List<string>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        for (int i = 0; i < value.Count; i++)
        {
            writer.WriteStringValue(value[i]);
        }

        writer.WriteEndArray();
    }
    private JsonTypeInfo<ObservableCollection<Mm3dWizardMeasurementRow>>? _ObservableCollectionMm3dWizardMeasurementRow;
    private JsonTypeInfo<TELVIBEX.Core.Laser.Calibration.Mm3dFocusConfigValues>? _Mm3dFocusConfigValues;
    private JsonTypeInfo<TELVIBEX.Core.Laser.Calibration.Mm3dNativeSprayAngleScale>? _Mm3dNativeSprayAngleScale;
    private JsonTypeInfo<TELVIBEX.Core.Laser.LaserPhysicalType>? _LaserPhysicalType;
    private JsonTypeInfo<TELVIBEX.Core.Laser.LaserPhysicalType?>? _NullableLaserPhysicalType;
    private JsonTypeInfo<Mm3dCalibrationWizardState>? _Mm3dCalibrationWizardState;
    private JsonTypeInfo<Mm3dDirectionalFocusSettings>? _Mm3dDirectionalFocusSettings;
    private JsonTypeInfo<Mm3dDirectionalFocusStoredValues>? _Mm3dDirectionalFocusStoredValues;
    private JsonTypeInfo<Mm3dPlaneFocusDraft>? _Mm3dPlaneFocusDraft;
    private JsonTypeInfo<Mm3dPlaneFocusMethod>? _Mm3dPlaneFocusMethod;
    private JsonTypeInfo<Mm3dPlaneTrialScope>? _Mm3dPlaneTrialScope;
    private JsonTypeInfo<Mm3dPlaneTrialScope?>? _NullableMm3dPlaneTrialScope;
    private JsonTypeInfo<Mm3dWizardHeightMode>? _Mm3dWizardHeightMode;
    private JsonTypeInfo<Mm3dWizardHeightReferenceProbe>? _Mm3dWizardHeightReferenceProbe;
    private JsonTypeInfo<Mm3dWizardHeightSubstep>? _Mm3dWizardHeightSubstep;
    private JsonTypeInfo<Mm3dWizardInterpolation>? _Mm3dWizardInterpolation;
    private JsonTypeInfo<Mm3dWizardMeasurementRow>? _Mm3dWizardMeasurementRow;
    private JsonTypeInfo<Mm3dWizardMethod>? _Mm3dWizardMethod;
    private JsonTypeInfo<Mm3dWizardPattern>? _Mm3dWizardPattern;
    private JsonTypeInfo<Mm3dWizardSpeedMode>? _Mm3dWizardSpeedMode;
    private JsonTypeInfo<Mm3dWizardStage>? _Mm3dWizardStage;
    private JsonTypeInfo<Mm3dWizardTrialSettings>? _Mm3dWizardTrialSettings;
    private JsonTypeInfo<Mm3dWizardXyInputKind>? _Mm3dWizardXyInputKind;
    private JsonTypeInfo<Mm3dXyMeasurementHistory>? _Mm3dXyMeasurementHistory;
    private JsonTypeInfo<int>? _Int32;
    private JsonTypeInfo<int?>? _NullableInt32;
    private JsonTypeInfo<string>? _String;
}
