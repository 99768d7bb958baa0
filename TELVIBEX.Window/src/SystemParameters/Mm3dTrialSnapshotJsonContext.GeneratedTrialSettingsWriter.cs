#pragma warning disable CS0162
#pragma warning disable CS0219
#pragma warning disable CS0419
#pragma warning disable CS1573
#pragma warning disable CS1591
#pragma warning disable CS1712
#pragma warning disable IL2026
#pragma warning disable IL2111
#pragma warning disable SYSLIB1104
#pragma warning disable SYSLIB1223
namespace TELVIBEX.Window.SystemParameters
{
    internal partial class Mm3dTrialSnapshotJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private void Mm3dWizardTrialSettingsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::TELVIBEX.Window.SystemParameters.Mm3dWizardTrialSettings? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            global::TELVIBEX.Window.SystemParameters.Mm3dWizardSpeedMode __value_SpeedMode = value.SpeedMode;
            if (!global::System.Collections.Generic.EqualityComparer<global::TELVIBEX.Window.SystemParameters.Mm3dWizardSpeedMode>.Default.Equals(global::TELVIBEX.Window.SystemParameters.Mm3dWizardSpeedMode.Normal, __value_SpeedMode))
            {
                writer.WritePropertyName(PropName_SpeedMode);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_SpeedMode, Mm3dWizardSpeedMode);
            }
            writer.WriteNumber(PropName_SprayStepMm, value.SprayStepMm);
            writer.WriteNumber(PropName_SprayDelayMilliseconds, value.SprayDelayMilliseconds);
            writer.WriteNumber(PropName_SprayPulseCount, value.SprayPulseCount);
            writer.WriteNumber(PropName_SprayIntervalMilliseconds, value.SprayIntervalMilliseconds);
            writer.WriteBoolean(PropName_NativeZeroJumpBypass, value.NativeZeroJumpBypass);
            writer.WriteNumber(PropName_NativeHomeXmm, value.NativeHomeXmm);
            writer.WriteNumber(PropName_NativeHomeYmm, value.NativeHomeYmm);
            writer.WriteNumber(PropName_NativeHomeZmm, value.NativeHomeZmm);
            global::System.Collections.Generic.List<global::TELVIBEX.Core.Laser.Calibration.Mm3dNativeSprayAngleScale>? __value_SprayCornerTable = value.SprayCornerTable;
            if (__value_SprayCornerTable != null)
            {
                writer.WritePropertyName(PropName_SprayCornerTable);
                ListMm3dNativeSprayAngleScaleSerializeHandler(writer, __value_SprayCornerTable);
            }

            bool __value_SprayForceCornerReset = value.SprayForceCornerReset;
            if (!global::System.Collections.Generic.EqualityComparer<bool>.Default.Equals(false, __value_SprayForceCornerReset))
            {
                writer.WriteBoolean(PropName_SprayForceCornerReset, __value_SprayForceCornerReset);
            }

            bool __value_SpraySuppressCornerReset = value.SpraySuppressCornerReset;
            if (!global::System.Collections.Generic.EqualityComparer<bool>.Default.Equals(false, __value_SpraySuppressCornerReset))
            {
                writer.WriteBoolean(PropName_SpraySuppressCornerReset, __value_SpraySuppressCornerReset);
            }

            global::System.Nullable<global::TELVIBEX.Window.SystemParameters.Mm3dPlaneTrialScope> __value_PlaneScope = value.PlaneScope;
            if (__value_PlaneScope.HasValue)
            {
                writer.WritePropertyName(PropName_PlaneScope);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_PlaneScope, NullableMm3dPlaneTrialScope);
            }

            double __value_PlaneUniformS = value.PlaneUniformS;
            if (!global::System.Collections.Generic.EqualityComparer<double>.Default.Equals(0, __value_PlaneUniformS))
            {
                writer.WriteNumber(PropName_PlaneUniformS, __value_PlaneUniformS);
            }

            bool __value_PlaneLocalProbe = value.PlaneLocalProbe;
            if (!global::System.Collections.Generic.EqualityComparer<bool>.Default.Equals(false, __value_PlaneLocalProbe))
            {
                writer.WriteBoolean(PropName_PlaneLocalProbe, __value_PlaneLocalProbe);
            }

            global::System.Nullable<global::TELVIBEX.Core.Laser.LaserPhysicalType> __value_LaserType = value.LaserType;
            if (__value_LaserType.HasValue)
            {
                writer.WritePropertyName(PropName_LaserType);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_LaserType, NullableLaserPhysicalType);
            }

            global::System.Nullable<int> __value_CopiedPenNumber = value.CopiedPenNumber;
            if (__value_CopiedPenNumber.HasValue)
            {
                writer.WritePropertyName(PropName_CopiedPenNumber);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_CopiedPenNumber, NullableInt32);
            }

            global::System.Nullable<double> __value_LaserOnDelayUs = value.LaserOnDelayUs;
            if (__value_LaserOnDelayUs.HasValue)
            {
                writer.WritePropertyName(PropName_LaserOnDelayUs);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_LaserOnDelayUs, NullableDouble);
            }

            global::System.Nullable<double> __value_LaserOffDelayUs = value.LaserOffDelayUs;
            if (__value_LaserOffDelayUs.HasValue)
            {
                writer.WritePropertyName(PropName_LaserOffDelayUs);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_LaserOffDelayUs, NullableDouble);
            }

            global::System.Nullable<double> __value_JumpDelayUs = value.JumpDelayUs;
            if (__value_JumpDelayUs.HasValue)
            {
                writer.WritePropertyName(PropName_JumpDelayUs);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_JumpDelayUs, NullableDouble);
            }

            global::System.Nullable<double> __value_PolygonDelayUs = value.PolygonDelayUs;
            if (__value_PolygonDelayUs.HasValue)
            {
                writer.WritePropertyName(PropName_PolygonDelayUs);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_PolygonDelayUs, NullableDouble);
            }

            global::System.Nullable<double> __value_EndWaitUs = value.EndWaitUs;
            if (__value_EndWaitUs.HasValue)
            {
                writer.WritePropertyName(PropName_EndWaitUs);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_EndWaitUs, NullableDouble);
            }

            bool __value_ContinuousWave = value.ContinuousWave;
            if (!global::System.Collections.Generic.EqualityComparer<bool>.Default.Equals(false, __value_ContinuousWave))
            {
                writer.WriteBoolean(PropName_ContinuousWave, __value_ContinuousWave);
            }

            bool __value_FiberPrrContinuous = value.FiberPrrContinuous;
            if (!global::System.Collections.Generic.EqualityComparer<bool>.Default.Equals(false, __value_FiberPrrContinuous))
            {
                writer.WriteBoolean(PropName_FiberPrrContinuous, __value_FiberPrrContinuous);
            }
            writer.WriteNumber(PropName_FiberMoOpenDelayMilliseconds, value.FiberMoOpenDelayMilliseconds);
            writer.WriteNumber(PropName_FiberPowerLatchMicroseconds, value.FiberPowerLatchMicroseconds);

            bool __value_UvPowerDuty = value.UvPowerDuty;
            if (!global::System.Collections.Generic.EqualityComparer<bool>.Default.Equals(false, __value_UvPowerDuty))
            {
                writer.WriteBoolean(PropName_UvPowerDuty, __value_UvPowerDuty);
            }

            writer.WritePropertyName(PropName_Pattern);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Pattern, Mm3dWizardPattern);
            writer.WriteBoolean(PropName_SelectedOnly, value.SelectedOnly);
            writer.WriteBoolean(PropName_ShowPointNumbers, value.ShowPointNumbers);
            writer.WriteNumber(PropName_FocusHalfCount, value.FocusHalfCount);
            writer.WriteNumber(PropName_MarkSpeedMmPerSecond, value.MarkSpeedMmPerSecond);
            writer.WriteNumber(PropName_JumpSpeedMmPerSecond, value.JumpSpeedMmPerSecond);
            writer.WriteNumber(PropName_PowerPercent, value.PowerPercent);
            writer.WriteNumber(PropName_FrequencyKhz, value.FrequencyKhz);
            writer.WriteNumber(PropName_PulseWidthNs, value.PulseWidthNs);
            writer.WriteNumber(PropName_FeatureSizeMm, value.FeatureSizeMm);
            writer.WriteNumber(PropName_FillSpacingMm, value.FillSpacingMm);
            global::System.Nullable<double> __value_GridZLineSpacingMm = value.GridZLineSpacingMm;
            if (__value_GridZLineSpacingMm.HasValue)
            {
                writer.WritePropertyName(PropName_GridZLineSpacingMm);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_GridZLineSpacingMm, NullableDouble);
            }

            global::System.Nullable<double> __value_GridZLineHeightMm = value.GridZLineHeightMm;
            if (__value_GridZLineHeightMm.HasValue)
            {
                writer.WritePropertyName(PropName_GridZLineHeightMm);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_GridZLineHeightMm, NullableDouble);
            }
            writer.WriteNumber(PropName_RepeatCount, value.RepeatCount);
            writer.WriteNumber(PropName_TestZMm, value.TestZMm);

            writer.WriteEndObject();
        }
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TELVIBEX.Window.SystemParameters.Mm3dWizardXyInputKind> Create_Mm3dWizardXyInputKind(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::TELVIBEX.Window.SystemParameters.Mm3dWizardXyInputKind>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TELVIBEX.Window.SystemParameters.Mm3dWizardXyInputKind> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::TELVIBEX.Window.SystemParameters.Mm3dWizardXyInputKind>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::TELVIBEX.Window.SystemParameters.Mm3dWizardXyInputKind>(options));
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TELVIBEX.Window.SystemParameters.Mm3dWizardXyInputKind> Mm3dWizardXyInputKind
        {
            get => _Mm3dWizardXyInputKind ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TELVIBEX.Window.SystemParameters.Mm3dWizardXyInputKind>)Options.GetTypeInfo(typeof(global::TELVIBEX.Window.SystemParameters.Mm3dWizardXyInputKind));
        }
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TELVIBEX.Window.SystemParameters.Mm3dXyMeasurementHistory> Create_Mm3dXyMeasurementHistory(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::TELVIBEX.Window.SystemParameters.Mm3dXyMeasurementHistory>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TELVIBEX.Window.SystemParameters.Mm3dXyMeasurementHistory> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::TELVIBEX.Window.SystemParameters.Mm3dXyMeasurementHistory> objectInfo = new()
                {
                    ObjectCreator = () => new global::TELVIBEX.Window.SystemParameters.Mm3dXyMeasurementHistory(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => Mm3dXyMeasurementHistoryPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::TELVIBEX.Window.SystemParameters.Mm3dXyMeasurementHistory).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = Mm3dXyMeasurementHistorySerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::TELVIBEX.Window.SystemParameters.Mm3dXyMeasurementHistory>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TELVIBEX.Window.SystemParameters.Mm3dXyMeasurementHistory> Mm3dXyMeasurementHistory
        {
            get => _Mm3dXyMeasurementHistory ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TELVIBEX.Window.SystemParameters.Mm3dXyMeasurementHistory>)Options.GetTypeInfo(typeof(global::TELVIBEX.Window.SystemParameters.Mm3dXyMeasurementHistory));
        }
    }
}
#pragma warning restore CS0162
#pragma warning restore CS0219
#pragma warning restore CS0419
#pragma warning restore CS1573
#pragma warning restore CS1591
#pragma warning restore CS1712
#pragma warning restore IL2026
#pragma warning restore IL2111
#pragma warning restore SYSLIB1104
#pragma warning restore SYSLIB1223
