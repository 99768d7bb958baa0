using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using TELVIBEX.Core.Laser.Calibration;

namespace TELVIBEX.Window.SystemParameters
{
    internal partial class Mm3dTrialSnapshotJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private void Mm3dXyMeasurementHistorySerializeHandler(Utf8JsonWriter writer, global::TELVIBEX.Window.SystemParameters.Mm3dXyMeasurementHistory value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_BaselineRevision, value.BaselineRevision);
            writer.WriteString(PropName_BasisCorSha256, value.BasisCorSha256);
            writer.WriteBase64String(PropName_BasisCor, value.BasisCor);
            writer.WritePropertyName(PropName_Method);
            JsonSerializer.Serialize(writer, value.Method, Mm3dWizardMethod);
            writer.WritePropertyName(PropName_Interpolation);
            JsonSerializer.Serialize(writer, value.Interpolation, Mm3dWizardInterpolation);
            writer.WritePropertyName(PropName_InputKind);
            JsonSerializer.Serialize(writer, value.InputKind, Mm3dWizardXyInputKind);
            writer.WriteNumber(PropName_FieldMm, value.FieldMm);
            writer.WriteNumber(PropName_K, value.K);
            writer.WriteNumber(PropName_CalibrationSpanMm, value.CalibrationSpanMm);
            writer.WriteNumber(PropName_RingCount, value.RingCount);
            writer.WriteNumber(PropName_GridSize, value.GridSize);
            writer.WriteBoolean(PropName_DirectProportional, value.DirectProportional);
            writer.WriteBoolean(PropName_SparseXyFit, value.SparseXyFit);
            writer.WriteBoolean(PropName_UsePhotoGridInverse, value.UsePhotoGridInverse);
            writer.WritePropertyName(PropName_ProportionalRows);
            ListMm3dWizardMeasurementRowSerializeHandler(writer, value.ProportionalRows);
            writer.WritePropertyName(PropName_GridRows);
            ListMm3dWizardMeasurementRowSerializeHandler(writer, value.GridRows);
            writer.WritePropertyName(PropName_ProportionalSources);
            ListStringSerializeHandler(writer, value.ProportionalSources);
            writer.WritePropertyName(PropName_GridSources);
            ListStringSerializeHandler(writer, value.GridSources);
            writer.WriteString(PropName_VisualInputsJson, value.VisualInputsJson);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<int> Int32
        {
            get => _Int32 ??= (JsonTypeInfo<int>)Options.GetTypeInfo(typeof(int));
        }

        private JsonTypeInfo<int> Create_Int32(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<int>(options, out JsonTypeInfo<int> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<int>(options, JsonMetadataServices.Int32Converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<int?> NullableInt32
        {
            get => _NullableInt32 ??= (JsonTypeInfo<int?>)Options.GetTypeInfo(typeof(int?));
        }

        private JsonTypeInfo<int?> Create_NullableInt32(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<int?>(options, out JsonTypeInfo<int?> jsonTypeInfo))
            {
                JsonConverter<int?> converter = JsonMetadataServices.GetNullableConverter<int>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<int?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<string> String
        {
            get => _String ??= (JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string));
        }

        private JsonTypeInfo<string> Create_String(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<string>(options, out JsonTypeInfo<string> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<string>(options, JsonMetadataServices.StringConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// The default <see cref="JsonSerializerOptions"/> associated with this context.
        /// </summary>
        protected override JsonSerializerOptions? GeneratedSerializerOptions { get; } = s_defaultOptions;

        /// <summary>
        /// Creates a new source-generation context instance using the provided options.
        /// </summary>
        public Mm3dTrialSnapshotJsonContext() : base(null)
        {
        }

        /// <summary>
        /// Creates a new source-generation context instance using the provided options.
        /// </summary>
        public Mm3dTrialSnapshotJsonContext(JsonSerializerOptions options) : base(options)
        {
        }

        private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(JsonSerializerOptions options, out JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
        {
            JsonConverter? converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
            if (converter != null)
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter)!;
                return true;
            }

            jsonTypeInfo = null;
            return false;
        }

        private static JsonConverter? GetRuntimeConverterForType(Type type, JsonSerializerOptions options)
        {
            for (int i = 0; i < options.Converters.Count; i++)
            {
                JsonConverter? converter = options.Converters[i];
                if (converter?.CanConvert(type) == true)
                {
                    return ExpandConverter(type, converter, options, validateCanConvert: false);
                }
            }
            return null;
        }

        private static JsonConverter ExpandConverter(Type type, JsonConverter converter, JsonSerializerOptions options, bool validateCanConvert = true)
        {
            if (validateCanConvert && !converter.CanConvert(type))
            {
                throw new InvalidOperationException(string.Format("The converter '{0}' is not compatible with the type '{1}'.", converter.GetType(), type));
            }

            if (converter is JsonConverterFactory factory)
            {
                converter = factory.CreateConverter(type, options);
                if (converter is null || converter is JsonConverterFactory)
                {
                    throw new InvalidOperationException(string.Format("The converter '{0}' cannot return null or a JsonConverterFactory instance.", factory.GetType()));
                }
            }

            return converter;
        }

        /// <inheritdoc/>
        public override JsonTypeInfo? GetTypeInfo(Type type)
        {
            Options.TryGetTypeInfo(type, out JsonTypeInfo? typeInfo);
            return typeInfo;
        }

        JsonTypeInfo? IJsonTypeInfoResolver.GetTypeInfo(Type type, JsonSerializerOptions options)
        {
            if (type == typeof(bool))
            {
                return Create_Boolean(options);
            }
            if (type == typeof(byte[]))
            {
                return Create_ByteArray(options);
            }
            if (type == typeof(double))
            {
                return Create_Double(options);
            }
            if (type == typeof(double?))
            {
                return Create_NullableDouble(options);
            }
            if (type == typeof(double[]))
            {
                return Create_DoubleArray(options);
            }
            if (type == typeof(Dictionary<string, string>))
            {
                return Create_DictionaryStringString(options);
            }
            if (type == typeof(List<global::TELVIBEX.Core.Laser.Calibration.Mm3dNativeSprayAngleScale>))
            {
                return Create_ListMm3dNativeSprayAngleScale(options);
            }
            if (type == typeof(List<global::TELVIBEX.Window.SystemParameters.Mm3dPlaneFocusDraft>))
            {
                return Create_ListMm3dPlaneFocusDraft(options);
            }
            if (type == typeof(List<global::TELVIBEX.Window.SystemParameters.Mm3dWizardMeasurementRow>))
            {
                return Create_ListMm3dWizardMeasurementRow(options);
            }
            if (type == typeof(List<global::TELVIBEX.Window.SystemParameters.Mm3dWizardStage>))
            {
                return Create_ListMm3dWizardStage(options);
            }
            if (type == typeof(List<global::TELVIBEX.Window.SystemParameters.Mm3dXyMeasurementHistory>))
            {
                return Create_ListMm3dXyMeasurementHistory(options);
            }
            if (type == typeof(List<string>))
            {
                return Create_ListString(options);
            }
            if (type == typeof(ObservableCollection<global::TELVIBEX.Window.SystemParameters.Mm3dWizardMeasurementRow>))
            {
                return Create_ObservableCollectionMm3dWizardMeasurementRow(options);
            }
            if (type == typeof(global::TELVIBEX.Core.Laser.Calibration.Mm3dFocusConfigValues))
            {
                return Create_Mm3dFocusConfigValues(options);
            }
            if (type == typeof(global::TELVIBEX.Core.Laser.Calibration.Mm3dNativeSprayAngleScale))
            {
                return Create_Mm3dNativeSprayAngleScale(options);
            }
            if (type == typeof(global::TELVIBEX.Core.Laser.LaserPhysicalType))
            {
                return Create_LaserPhysicalType(options);
            }
            if (type == typeof(global::TELVIBEX.Core.Laser.LaserPhysicalType?))
            {
                return Create_NullableLaserPhysicalType(options);
            }
            if (type == typeof(global::TELVIBEX.Window.SystemParameters.Mm3dCalibrationWizardState))
            {
                return Create_Mm3dCalibrationWizardState(options);
            }
            if (type == typeof(global::TELVIBEX.Window.SystemParameters.Mm3dDirectionalFocusSettings))
            {
                return Create_Mm3dDirectionalFocusSettings(options);
            }
            if (type == typeof(global::TELVIBEX.Window.SystemParameters.Mm3dDirectionalFocusStoredValues))
            {
                return Create_Mm3dDirectionalFocusStoredValues(options);
            }
            if (type == typeof(global::TELVIBEX.Window.SystemParameters.Mm3dPlaneFocusDraft))
            {
                return Create_Mm3dPlaneFocusDraft(options);
            }
            if (type == typeof(global::TELVIBEX.Window.SystemParameters.Mm3dPlaneFocusMethod))
            {
                return Create_Mm3dPlaneFocusMethod(options);
            }
            if (type == typeof(global::TELVIBEX.Window.SystemParameters.Mm3dPlaneTrialScope))
            {
                return Create_Mm3dPlaneTrialScope(options);
            }
            if (type == typeof(global::TELVIBEX.Window.SystemParameters.Mm3dPlaneTrialScope?))
            {
                return Create_NullableMm3dPlaneTrialScope(options);
            }
            if (type == typeof(global::TELVIBEX.Window.SystemParameters.Mm3dWizardHeightMode))
            {
                return Create_Mm3dWizardHeightMode(options);
            }
            if (type == typeof(global::TELVIBEX.Window.SystemParameters.Mm3dWizardHeightReferenceProbe))
            {
                return Create_Mm3dWizardHeightReferenceProbe(options);
            }
            if (type == typeof(global::TELVIBEX.Window.SystemParameters.Mm3dWizardHeightSubstep))
            {
                return Create_Mm3dWizardHeightSubstep(options);
            }
            if (type == typeof(global::TELVIBEX.Window.SystemParameters.Mm3dWizardInterpolation))
            {
                return Create_Mm3dWizardInterpolation(options);
            }
            if (type == typeof(global::TELVIBEX.Window.SystemParameters.Mm3dWizardMeasurementRow))
            {
                return Create_Mm3dWizardMeasurementRow(options);
            }
            if (type == typeof(global::TELVIBEX.Window.SystemParameters.Mm3dWizardMethod))
            {
                return Create_Mm3dWizardMethod(options);
            }
            if (type == typeof(global::TELVIBEX.Window.SystemParameters.Mm3dWizardPattern))
            {
                return Create_Mm3dWizardPattern(options);
            }
            if (type == typeof(global::TELVIBEX.Window.SystemParameters.Mm3dWizardSpeedMode))
            {
                return Create_Mm3dWizardSpeedMode(options);
            }
            if (type == typeof(global::TELVIBEX.Window.SystemParameters.Mm3dWizardStage))
            {
                return Create_Mm3dWizardStage(options);
            }
            if (type == typeof(global::TELVIBEX.Window.SystemParameters.Mm3dWizardTrialSettings))
            {
                return Create_Mm3dWizardTrialSettings(options);
            }
            if (type == typeof(global::TELVIBEX.Window.SystemParameters.Mm3dWizardXyInputKind))
            {
                return Create_Mm3dWizardXyInputKind(options);
            }
            if (type == typeof(global::TELVIBEX.Window.SystemParameters.Mm3dXyMeasurementHistory))
            {
                return Create_Mm3dXyMeasurementHistory(options);
            }
            if (type == typeof(int))
            {
                return Create_Int32(options);
            }
            if (type == typeof(int?))
            {
                return Create_NullableInt32(options);
            }
            if (type == typeof(string))
            {
                return Create_String(options);
            }
            return null;
        }
    }
}
