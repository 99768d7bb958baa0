/*
 * Reads and writes the extension-axis settings and several mark-mode settings as JSON files, all
 * through one shared serializer options instance. ExtensionAxisConfig goes through the internal
 * ConfigDto: ConfigToDto flattens it for saving, and DtoToConfig rebuilds it on load starting from
 * ExtensionAxisConfig.CreateDefault. The nested mark-mode classes are serialized directly, so
 * their JSON keys come from the camelCase policy. Every loader returns a default object when the
 * file does not exist or when the JSON is the literal null. Malformed JSON or a value that does
 * not fit a property's type makes the deserializer throw, and the exception is not caught here.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TELVIBEX.Core.Shapes;

namespace TELVIBEX.Core.ExtensionAxis;

public static class ExtensionAxisConfigPersistence
{
    /// <summary>
    /// Shared by every save and load, so a change here alters the format of all files at once.
    /// Enums are written as member names, so renaming an enum member stops older files from loading
    /// that value. Property matching stays case-sensitive, so a key must match the camelCase or
    /// attribute name exactly; unknown keys are ignored.
    /// </summary>
    private static readonly JsonSerializerOptions _options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    // ── ConfigDto ──────────────────────────────────────────────────────────────

    internal class ConfigDto
    {
        /// <summary>
        /// The attributes fix each JSON key independently of the C# name. The deserializer sets
        /// only the keys present in the file, so each initializer below is the value used when a
        /// key is missing.
        /// </summary>
        [JsonPropertyName("isEnabled")]
        public bool IsEnabled { get; set; } = true;

        [JsonPropertyName("isRotaryAxis")]
        public bool IsRotaryAxis { get; set; } = true;

        [JsonPropertyName("invertDirection")]
        public bool InvertDirection { get; set; }

        /// <summary>
        /// Kept as long so that a file can hold values outside the uint range; DtoToConfig decides
        /// what reaches the model.
        /// </summary>
        [JsonPropertyName("pulsesPerRevolution")]
        public long PulsesPerRevolution { get; set; } = 3200;

        [JsonPropertyName("lengthPerRevolution")]
        public float LengthPerRevolution { get; set; } = 5f;

        [JsonPropertyName("reductionRatio")]
        public double ReductionRatio { get; set; } = 4.0;

        [JsonPropertyName("rotaryEncoderChannel")]
        public int RotaryEncoderChannel { get; set; } = -1;

        /// <summary>
        /// No initializer, so a file without this key loads 0.
        /// </summary>
        [JsonPropertyName("rotaryEncoderCountsPerRevolution")]
        public double RotaryEncoderCountsPerRevolution { get; set; }

        [JsonPropertyName("rotaryEncoderOnLoad")]
        public bool RotaryEncoderOnLoad { get; set; }

        [JsonPropertyName("rotaryEncoderReverse")]
        public bool RotaryEncoderReverse { get; set; }

        [JsonPropertyName("rotaryEncoderToleranceCounts")]
        public int RotaryEncoderToleranceCounts { get; set; } = 2;

        [JsonPropertyName("rotaryEncoderStableMilliseconds")]
        public int RotaryEncoderStableMilliseconds { get; set; } = 200;

        [JsonPropertyName("rotaryEncoderTimeoutMilliseconds")]
        public int RotaryEncoderTimeoutMilliseconds { get; set; } = 5000;

        [JsonPropertyName("workDiameter")]
        public double WorkDiameter { get; set; } = 50.0;

        /// <summary>
        /// The two bounds are stored exactly as read; nothing here checks that MinCoord is below
        /// MaxCoord.
        /// </summary>
        [JsonPropertyName("minCoord")]
        public float MinCoord { get; set; } = -1000f;

        [JsonPropertyName("maxCoord")]
        public float MaxCoord { get; set; } = 1000f;

        /// <summary>
        /// The speed and timeout fields are uint, so a negative number in the file makes
        /// deserialization throw rather than load.
        /// </summary>
        [JsonPropertyName("minSpeed")]
        public uint MinSpeed { get; set; } = 500;

        [JsonPropertyName("maxSpeed")]
        public uint MaxSpeed { get; set; } = 20000;

        [JsonPropertyName("startSpeed")]
        public uint StartSpeed { get; set; } = 500;

        [JsonPropertyName("runSpeed")]
        public uint RunSpeed { get; set; } = 12000;

        [JsonPropertyName("accelTime")]
        public float AccelTime { get; set; } = 300f;

        [JsonPropertyName("decelTime")]
        public float DecelTime { get; set; } = 300f;

        [JsonPropertyName("homeSpeed")]
        public uint HomeSpeed { get; set; } = 3000;

        [JsonPropertyName("homeTimeout")]
        public uint HomeTimeout { get; set; } = 30000;

        [JsonPropertyName("limitEnabled")]
        public bool LimitEnabled { get; set; }

        [JsonPropertyName("isAccurateZero")]
        public bool IsAccurateZero { get; set; }

        [JsonPropertyName("zeroOffset")]
        public double ZeroOffset { get; set; }

        [JsonPropertyName("scaleCompensation")]
        public double ScaleCompensation { get; set; } = 1.0;

        [JsonPropertyName("backlashCompensation")]
        public double BacklashCompensation { get; set; }

        [JsonPropertyName("misalignmentCompensation")]
        public double MisalignmentCompensation { get; set; }

        [JsonPropertyName("returnToStartAfterMark")]
        public bool ReturnToStartAfterMark { get; set; }

        [JsonPropertyName("focusLength")]
        public double FocusLength { get; set; } = 100.0;

        [JsonPropertyName("settleTimeMs")]
        public int SettleTimeMs { get; set; } = 50;

        [JsonPropertyName("axisIndex")]
        public int AxisIndex { get; set; }

        [JsonPropertyName("hasZeroSignal")]
        public bool HasZeroSignal { get; set; }

        [JsonPropertyName("zeroSignalNormallyClosed")]
        public bool ZeroSignalNormallyClosed { get; set; }

        /// <summary>
        /// Written as the enum member name because of the string enum converter in the shared
        /// options.
        /// </summary>
        [JsonPropertyName("rotaryAxisOrientation")]
        public RotaryAxisOrientation RotaryAxisOrientation { get; set; } = RotaryAxisOrientation.Z;

        [JsonPropertyName("cc3dHomeInputIndex")]
        public int Cc3dHomeInputIndex { get; set; } = -1;

        [JsonPropertyName("cc3dRStartActiveHigh")]
        public bool Cc3dRStartActiveHigh { get; set; }

        [JsonPropertyName("cc3dRStopActiveHigh")]
        public bool Cc3dRStopActiveHigh { get; set; }

        /// <summary>
        /// Output keys follow declaration order, so this key is written after the Cc3d fields above
        /// it.
        /// </summary>
        [JsonPropertyName("workLength")]
        public double WorkLength { get; set; } = 50.0;

        [JsonPropertyName("cc3dRotaryAxisConfigured")]
        public bool Cc3dRotaryAxisConfigured { get; set; }

        [JsonPropertyName("cc3dRHardwareVerified")]
        public bool Cc3dRHardwareVerified { get; set; }
    }

    // ── ExtensionAxisConfig ───────────────────────────────────────────────────

    public static void SaveConfig(ExtensionAxisConfig config, string filePath)
    {
        // Converting first means the written keys come from ConfigDto's attributes, not from
        // ExtensionAxisConfig's property names.
        var dto = ConfigToDto(config);
        var json = JsonSerializer.Serialize(dto, _options);
        // Creates the file or overwrites an existing one; the containing directory must already
        // exist or the call throws.
        File.WriteAllText(filePath, json);
    }

    public static ExtensionAxisConfig LoadConfig(string filePath)
    {
        // A missing file is not created here; it only exists after a later SaveConfig.
        if (!File.Exists(filePath))
            return ExtensionAxisConfig.CreateDefault();

        var json = File.ReadAllText(filePath);
        // JSON text that is just null yields a null DTO, which DtoToConfig turns into the default
        // configuration.
        var dto = JsonSerializer.Deserialize<ConfigDto>(json, _options);
        return DtoToConfig(dto);
    }

    // ── SupRulerConfig ─────────────────────────────────────────────────────────

    public class SupRulerConfig
    {
        /// <summary>
        /// No JSON attributes, so keys are the camelCase property names; renaming a property
        /// silently drops that value from files saved earlier.
        /// </summary>
        public RulerType RulerType { get; set; }
        public int AxisIndex { get; set; }
        public double WorkDiameter { get; set; }
        public double MoveDistance { get; set; }
        public bool ReverseDirection { get; set; }
        public bool ReturnToZero { get; set; }
        public bool ContinuousMark { get; set; }

        /// <summary>
        /// These counters are saved and loaded together with the settings above, and default to 0
        /// when absent.
        /// </summary>
        public int TotalCount { get; set; }
        public int TotalMarkCount { get; set; }
        public double TotalDistance { get; set; }
        public double TotalTime { get; set; }
    }

    /// Save SupRuler config to file.
    public static void SaveSupRulerConfig(SupRulerConfig config, string filePath)
    {
        // Serialized directly, without a DTO, so every public property is written.
        var json = JsonSerializer.Serialize(config, _options);
        File.WriteAllText(filePath, json);
    }

    /// Load SupRuler config from file.
    public static SupRulerConfig LoadSupRulerConfig(string filePath)
    {
        if (!File.Exists(filePath))
            return new SupRulerConfig();

        var json = File.ReadAllText(filePath);
        // The null-coalescing fallback covers a file whose content is the JSON literal null.
        return JsonSerializer.Deserialize<SupRulerConfig>(json, _options) ?? new SupRulerConfig();
    }

    // ── RotAngleMarkConfig ────────────────────────────────────────────────────

    public class RotAngleMarkConfig
    {
        /// <summary>
        /// Stored as the RotationMarkMode member name.
        /// </summary>
        public RotationMarkMode MarkMode { get; set; }
        public double AngleGap { get; set; }
        public int CircleCount { get; set; }
        public int AxisIndex { get; set; }
        public double WorkDiameter { get; set; }
        /// <summary>
        /// The initializer applies both to a new instance and to a loaded file that lacks this key.
        /// </summary>
        public double MoveDistance { get; set; } = 10.0;
        public bool ContinuousMark { get; set; }
        public bool SelectMark { get; set; }
        public bool InputTriggerEnabled { get; set; }
        public int InputPort { get; set; }
        public bool ReturnToStart { get; set; }
        public bool AccurateZero { get; set; }
        public int TotalMarkCount { get; set; }
        public int TotalCount { get; set; }
    }

    /// Save RotAngleMark config to file.
    public static void SaveRotAngleMarkConfig(RotAngleMarkConfig config, string filePath)
    {
        // Overwrites the whole file with the current values.
        var json = JsonSerializer.Serialize(config, _options);
        File.WriteAllText(filePath, json);
    }

    /// Load RotAngleMark config from file.
    public static RotAngleMarkConfig LoadRotAngleMarkConfig(string filePath)
    {
        if (!File.Exists(filePath))
            return new RotAngleMarkConfig();

        var json = File.ReadAllText(filePath);
        // Same fallback as the other loaders when the JSON is the literal null.
        return JsonSerializer.Deserialize<RotAngleMarkConfig>(json, _options) ?? new RotAngleMarkConfig();
    }

    // ── RotRingMarkConfig ────────────────────────────────────────────────────

    public class RotRingMarkConfig
    {
        /// <summary>
        /// These defaults also fill any key missing from a loaded file.
        /// </summary>
        public double OuterDiameter { get; set; } = 100.0;
        public double InnerDiameter { get; set; } = 50.0;
        public int LayerCount { get; set; } = 1;
        public double LayerStep { get; set; } = 5.0;
        public int AxisIndex { get; set; }
        public double WorkDiameter { get; set; } = 50.0;
        public double LaserOffsetX { get; set; }
        public double LaserOffsetY { get; set; }
        public bool ReturnToStart { get; set; }
        public int TotalMarkCount { get; set; }
    }

    /// Save RotRingMark config to file.
    public static void SaveRotRingMarkConfig(RotRingMarkConfig config, string filePath)
    {
        // Overwrites the whole file with the current values.
        var json = JsonSerializer.Serialize(config, _options);
        File.WriteAllText(filePath, json);
    }

    /// Load RotRingMark config from file.
    public static RotRingMarkConfig LoadRotRingMarkConfig(string filePath)
    {
        if (!File.Exists(filePath))
            return new RotRingMarkConfig();

        var json = File.ReadAllText(filePath);
        // Same fallback as the other loaders when the JSON is the literal null.
        return JsonSerializer.Deserialize<RotRingMarkConfig>(json, _options) ?? new RotRingMarkConfig();
    }

    // ── RotTextMarkConfig ─────────────────────────────────────────────────────

    public class RotTextMarkConfig
    {
        /// <summary>
        /// An explicit null in the file replaces the empty-string default with null.
        /// </summary>
        public string TextContent { get; set; } = "";
        public string FontName { get; set; } = "";
        public double CharSpacing { get; set; } = 2.0;
        public double TextHeight { get; set; } = 10.0;
        public double LineSpacing { get; set; } = 27.0;
        public double TextDirection { get; set; }
        public bool Clockwise { get; set; } = true;
        public bool SplitByCharacter { get; set; }
        public bool Rotate90 { get; set; }
        public double StartAngle { get; set; }
        public int AxisIndex { get; set; }
        public double WorkDiameter { get; set; } = 50.0;
        public double FieldWidthMm { get; set; } = 100.0;
        public bool ContinuousMark { get; set; }
        public bool SelectMark { get; set; }
        public int TotalCount { get; set; }
        public bool ReturnToStart { get; set; }
        public bool AccurateZero { get; set; }
        public int TotalMarkCount { get; set; }
        public bool FillEnabled { get; set; }
        /// <summary>
        /// The three fill slot groups are independent properties; nothing here links a slot's
        /// Enabled flag to its other values.
        /// </summary>
        public HatchStyle FillStyle { get; set; } = HatchStyle.ParallelNoConnect;
        public double FillSpacing { get; set; } = 0.10;
        public double FillAngle { get; set; }
        public bool FillCross { get; set; }
        public double FillOutlineMargin { get; set; }
        public bool FillBeforeOutline { get; set; } = true;
        public bool FillOutlineEnabled { get; set; } = true;
        public int FillActiveSlot { get; set; }
        public bool FillSlot2Enabled { get; set; }
        public HatchStyle FillSlot2Style { get; set; } = HatchStyle.ParallelNoConnect;
        public double FillSlot2Angle { get; set; } = 45.0;
        public double FillSlot2Spacing { get; set; } = 1.0;
        public double FillSlot2Margin { get; set; }
        public bool FillSlot3Enabled { get; set; }
        public HatchStyle FillSlot3Style { get; set; } = HatchStyle.ParallelNoConnect;
        public double FillSlot3Angle { get; set; } = 90.0;
        public double FillSlot3Spacing { get; set; } = 1.0;
        public double FillSlot3Margin { get; set; }
        public bool FillEdgeOnce { get; set; }
        public bool FillDistributeEvenly { get; set; }
        public double FillStartOffset { get; set; }
        public double FillEndOffset { get; set; }
        public double FillLineShorten { get; set; }
        public int FillLoopCount { get; set; }
        public double FillLoopSpacing { get; set; } = 0.5;
        public bool FillAutoRotate { get; set; }
        public double FillIncrementAngle { get; set; } = 10.0;
    }

    /// 保存 RotTextMark 配置
    public static void SaveRotTextMarkConfig(RotTextMarkConfig config, string filePath)
    {
        // Overwrites the whole file with the current values.
        var json = JsonSerializer.Serialize(config, _options);
        File.WriteAllText(filePath, json);
    }

    /// 加载 RotTextMark 配置
    public static RotTextMarkConfig LoadRotTextMarkConfig(string filePath)
    {
        // A missing file gives a new instance with the property initializers as values.
        if (!File.Exists(filePath))
            return new RotTextMarkConfig();

        var json = File.ReadAllText(filePath);
        return JsonSerializer.Deserialize<RotTextMarkConfig>(json, _options) ?? new RotTextMarkConfig();
    }

    // ── ProjectMarkConfig ──────────────────────────────────────────────

    public class ProjectMarkConfig
    {
        /// <summary>
        /// Defaults below are used for a new instance and for any key absent from a loaded file.
        /// </summary>
        public double FocusLength { get; set; } = 100.0;
        public double FocusOffset { get; set; }
        public int LayerCount { get; set; } = 1;
        public double LayerStep { get; set; }
        public double WorkDiameter { get; set; } = 50.0;
        public double ProjectionAngle { get; set; }
        public double ConeAngle { get; set; }
        public bool UseExtensionAxis { get; set; }
        public int AxisIndex { get; set; }
        public double AxisOffset { get; set; }
        public bool ContinuousMark { get; set; }
        public bool ReturnToStart { get; set; }
        public bool AccurateZero { get; set; }
        public int TotalMarkCount { get; set; }
    }

    public static void SaveProjectMarkConfig(ProjectMarkConfig config, string filePath)
    {
        // Overwrites the whole file with the current values.
        var json = JsonSerializer.Serialize(config, _options);
        File.WriteAllText(filePath, json);
    }

    public static ProjectMarkConfig LoadProjectMarkConfig(string filePath)
    {
        // Same pattern as the other loaders: default when the file is missing, default when the
        // JSON is the literal null.
        if (!File.Exists(filePath)) return new ProjectMarkConfig();
        var json = File.ReadAllText(filePath);
        return JsonSerializer.Deserialize<ProjectMarkConfig>(json, _options) ?? new ProjectMarkConfig();
    }

    // ── RotaryAxisMarkConfig ────────────────────────────────────────────────────

    public class RotaryAxisMarkConfig
    {
        /// <summary>
        /// A plain string rather than an enum, so any text in the file loads unchanged.
        /// </summary>
        public string AxisDirection { get; set; } = "X";
        public double MotionStep { get; set; } = 5.0;
        public double SplitSize { get; set; } = 50.0;
        public int AxisIndex { get; set; }
        public double WorkDiameter { get; set; } = 100.0;
        public double WorkLength { get; set; } = 50.0;
        public double FocusLength { get; set; } = 200.0;
        public bool SplitWhole { get; set; } = true;
        public int SettleTimeMs { get; set; } = 30;
        /// <summary>
        /// A missing key keeps the empty list; an explicit null in the file sets the property to
        /// null.
        /// </summary>
        public List<double> DivideLines { get; set; } = [];
        public bool ContinuousMark { get; set; }
        public bool SelectMark { get; set; }
        public bool MarkByDivideLine { get; set; }
        public int TotalCount { get; set; }
        public bool AxisReversed { get; set; }
        /// <summary>
        /// The nested options object is written with the same shared options; the explicit name
        /// matches what the camelCase policy would produce.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("surfaceFocus")]
        public RotarySurfaceFocusOptions SurfaceFocus { get; set; } = new();
    }

    /// Save RotaryAxisMark config to file.
    public static void SaveRotaryAxisMarkConfig(RotaryAxisMarkConfig config, string filePath)
    {
        // Overwrites the whole file with the current values.
        var json = JsonSerializer.Serialize(config, _options);
        File.WriteAllText(filePath, json);
    }

    /// Load RotaryAxisMark config from file.
    public static RotaryAxisMarkConfig LoadRotaryAxisMarkConfig(string filePath)
    {
        if (!File.Exists(filePath))
            return new RotaryAxisMarkConfig();

        var json = File.ReadAllText(filePath);
        // Same fallback as the other loaders when the JSON is the literal null.
        return JsonSerializer.Deserialize<RotaryAxisMarkConfig>(json, _options) ?? new RotaryAxisMarkConfig();
    }

    // ── Private helpers ───────────────────────────────────────────────────────

    private static ConfigDto ConfigToDto(ExtensionAxisConfig config)
    {
        // Copies each persisted field one to one; PulsesPerRevolution is widened from uint to
        // long. A new ExtensionAxisConfig property is saved only if it is added to ConfigDto, here
        // and in DtoToConfig.
        return new ConfigDto
        {
            IsEnabled = config.IsEnabled,
            IsRotaryAxis = config.IsRotaryAxis,
            InvertDirection = config.InvertDirection,
            PulsesPerRevolution = (long)config.PulsesPerRevolution,
            LengthPerRevolution = config.LengthPerRevolution,
            ReductionRatio = config.ReductionRatio,
            RotaryEncoderChannel = config.RotaryEncoderChannel,
            RotaryEncoderCountsPerRevolution = config.RotaryEncoderCountsPerRevolution,
            RotaryEncoderOnLoad = config.RotaryEncoderOnLoad,
            RotaryEncoderReverse = config.RotaryEncoderReverse,
            RotaryEncoderToleranceCounts = config.RotaryEncoderToleranceCounts,
            RotaryEncoderStableMilliseconds = config.RotaryEncoderStableMilliseconds,
            RotaryEncoderTimeoutMilliseconds = config.RotaryEncoderTimeoutMilliseconds,
            WorkDiameter = config.WorkDiameter,
            MinCoord = config.MinCoord,
            MaxCoord = config.MaxCoord,
            MinSpeed = config.MinSpeed,
            MaxSpeed = config.MaxSpeed,
            StartSpeed = config.StartSpeed,
            RunSpeed = config.RunSpeed,
            AccelTime = config.AccelTime,
            DecelTime = config.DecelTime,
            HomeSpeed = config.HomeSpeed,
            HomeTimeout = config.HomeTimeout,
            LimitEnabled = config.LimitEnabled,
            IsAccurateZero = config.IsAccurateZero,
            ZeroOffset = config.ZeroOffset,
            ScaleCompensation = config.ScaleCompensation,
            BacklashCompensation = config.BacklashCompensation,
            MisalignmentCompensation = config.MisalignmentCompensation,
            ReturnToStartAfterMark = config.ReturnToStartAfterMark,
            FocusLength = config.FocusLength,
            SettleTimeMs = config.SettleTimeMs,
            AxisIndex = config.AxisIndex,
            HasZeroSignal = config.HasZeroSignal,
            ZeroSignalNormallyClosed = config.ZeroSignalNormallyClosed,
            Cc3dHomeInputIndex = config.Cc3dHomeInputIndex,
            Cc3dRStartActiveHigh = config.Cc3dRStartActiveHigh,
            Cc3dRStopActiveHigh = config.Cc3dRStopActiveHigh,
            RotaryAxisOrientation = config.RotaryAxisOrientation,
            WorkLength = config.WorkLength,
            Cc3dRotaryAxisConfigured = config.Cc3dRotaryAxisConfigured,
            Cc3dRHardwareVerified = config.Cc3dRHardwareVerified
        };
    }

    /// <summary>
    /// Builds the model from a loaded DTO. Any model property this method does not assign keeps its
    /// CreateDefault value.
    /// </summary>
    private static ExtensionAxisConfig DtoToConfig(ConfigDto dto)
    {
        // Reached when the file content is the JSON literal null.
        if (dto == null) return ExtensionAxisConfig.CreateDefault();

        // Starting from defaults means a PulsesPerRevolution of zero or less keeps the default,
        // while a larger value is clamped to uint. For example, 5000000000 becomes 4294967295, and
        // 3200 is copied as is.
        var config = ExtensionAxisConfig.CreateDefault();
        config.IsEnabled = dto.IsEnabled;
        config.IsRotaryAxis = dto.IsRotaryAxis;
        config.InvertDirection = dto.InvertDirection;
        // JSON stores pulses per revolution as a long; uint is the public model type.
        if (dto.PulsesPerRevolution > 0)
            config.PulsesPerRevolution = dto.PulsesPerRevolution > uint.MaxValue
                ? uint.MaxValue
                : (uint)dto.PulsesPerRevolution;
        // The remaining fields are copied without range checks, so out-of-range values in the file
        // reach the model unchanged.
        config.LengthPerRevolution = dto.LengthPerRevolution;
        config.ReductionRatio = dto.ReductionRatio;
        config.RotaryEncoderChannel = dto.RotaryEncoderChannel;
        config.RotaryEncoderCountsPerRevolution = dto.RotaryEncoderCountsPerRevolution;
        config.RotaryEncoderOnLoad = dto.RotaryEncoderOnLoad;
        config.RotaryEncoderReverse = dto.RotaryEncoderReverse;
        config.RotaryEncoderToleranceCounts = dto.RotaryEncoderToleranceCounts;
        config.RotaryEncoderStableMilliseconds = dto.RotaryEncoderStableMilliseconds;
        config.RotaryEncoderTimeoutMilliseconds = dto.RotaryEncoderTimeoutMilliseconds;
        config.WorkDiameter = dto.WorkDiameter;
        config.MinCoord = dto.MinCoord;
        config.MaxCoord = dto.MaxCoord;
        config.MinSpeed = dto.MinSpeed;
        config.MaxSpeed = dto.MaxSpeed;
        config.StartSpeed = dto.StartSpeed;
        config.RunSpeed = dto.RunSpeed;
        config.AccelTime = dto.AccelTime;
        config.DecelTime = dto.DecelTime;
        config.HomeSpeed = dto.HomeSpeed;
        config.HomeTimeout = dto.HomeTimeout;
        config.LimitEnabled = dto.LimitEnabled;
        config.IsAccurateZero = dto.IsAccurateZero;
        config.ZeroOffset = dto.ZeroOffset;
        config.ScaleCompensation = dto.ScaleCompensation;
        config.BacklashCompensation = dto.BacklashCompensation;
        config.MisalignmentCompensation = dto.MisalignmentCompensation;
        config.ReturnToStartAfterMark = dto.ReturnToStartAfterMark;
        config.FocusLength = dto.FocusLength;
        config.SettleTimeMs = dto.SettleTimeMs;
        config.AxisIndex = dto.AxisIndex;
        config.HasZeroSignal = dto.HasZeroSignal;
        config.ZeroSignalNormallyClosed = dto.ZeroSignalNormallyClosed;
        // Enum value already parsed from its name by the string enum converter.
        config.RotaryAxisOrientation = dto.RotaryAxisOrientation;
        config.Cc3dHomeInputIndex = dto.Cc3dHomeInputIndex;
        config.Cc3dRStartActiveHigh = dto.Cc3dRStartActiveHigh;
        config.Cc3dRStopActiveHigh = dto.Cc3dRStopActiveHigh;
        config.WorkLength = dto.WorkLength;
        config.Cc3dRotaryAxisConfigured = dto.Cc3dRotaryAxisConfigured;
        config.Cc3dRHardwareVerified = dto.Cc3dRHardwareVerified;
        // Never null: both the null-DTO branch and this path return a populated configuration.
        return config;
    }
}
