/*
 * Holds the saved configuration of a laser marking application as one serializable object:
 * scan-field calibration, laser timing and power mapping, IO port roles, red-light and test-laser
 * options. The root "Flat" calibration properties are a working copy of one entry in
 * CalibrationScenes. These properties cover area size, offsets, angle, correction file, axis swap
 * and reverse, and scale and distortion coefficients. LoadCalibrationSceneIntoFlat copies a scene
 * into the root, and SaveFlatIntoCalibrationScene writes the root back into a scene. OpticalScene
 * picks the scene the optics use and falls back to LaserType when unset, so
 * SetLaserTypePreservingOptics can change the laser type without moving the optics. The serializer
 * reads FiberModel through ReadFiberModel, and the OnBeginDeserializing hook changes the DA
 * full-scale voltages in this hook.
 */
using System;
using System.Collections.Generic;
using TELVIBEX.Common.Serialization;

namespace TELVIBEX.Window
{
    /// <summary>
    /// Represents the application settings that are serialized.
    /// </summary>
    [SerializeType]
    public sealed class ConfigParametersSettings : ISerializable
    {
        /// <summary>
        /// Offsets, angle, axis flags and the R4 coefficients below are part of the Flat mirror.
        /// Both copy methods transfer them field by field, so a new calibration field must be added
        /// to both methods as well.
        /// </summary>
        [SerializeMember] public double OffsetXMm { get; set; } = 0.00f;
        [SerializeMember] public double OffsetYMm { get; set; } = 0.00f;
        [SerializeMember] public double AngleDeg { get; set; } = 0.00f;
        [SerializeMember] public bool UseCorrectionFile { get; set; } = false;
        [SerializeMember] public bool SwapXY { get; set; } = false;
        [SerializeMember] public bool ReverseX { get; set; } = false;
        [SerializeMember] public bool ReverseY { get; set; } = false;
        [SerializeMember] public double XBarrelR4Coef { get; set; }
        [SerializeMember] public double YBarrelR4Coef { get; set; }
        [SerializeMember] public bool UseConfigFile { get; set; }
        /// <summary>
        /// 光学场景；未指定时使用 <see cref="LaserType"/>。
        /// </summary>
        [SerializeMember]
        public LaserDeviceType? OpticalScene { get; set; }

        /// <summary>
        /// Null OpticalScene means "follow the laser type". For example, with OpticalScene null and
        /// LaserType UV, this yields UV, and it changes whenever LaserType changes.
        /// </summary>
        public LaserDeviceType ActiveOpticalScene => OpticalScene ?? LaserType;

        /// <summary>
        /// Pins the current fallback so that later LaserType changes no longer move the active
        /// optical scene. An already set OpticalScene is left untouched.
        /// </summary>
        public void EnsureOpticalScene() => OpticalScene ??= LaserType;
        /// <summary>
        /// Goes through GetCalibrationScene, so it may fill in missing default scenes as a side
        /// effect.
        /// </summary>
        public CalibrationSet GetOpticalCalibration() => GetCalibrationScene(ActiveOpticalScene);

        /// <summary>切换激光光路技术时保留当前 Flat 光学曝光（OpticalScene）。</summary>
        public void SetLaserTypePreservingOptics(LaserDeviceType type)
        {
            // Must run before LaserType is assigned. Example: with OpticalScene null and LaserType
            // Fiber, calling with UV pins OpticalScene to Fiber and then sets LaserType to UV, so
            // ActiveOpticalScene stays Fiber. Swapping the two lines would pin UV instead.
            EnsureOpticalScene();
            LaserType = type;
        }
        /// <summary>
        /// ReaderFunc routes the saved text of this member through ReadFiberModel instead of the
        /// default enum reading.
        /// </summary>
        [SerializeMember(ReaderFunc = nameof(ReadFiberModel))]
        public FiberLaserModel FiberModel { get; set; }

        private bool ReadFiberModel(Reader reader, SerializationContext context)
        {
            // The value is read as a string, so names that no longer match an enum member can
            // still be handled instead of failing the parse.
            var rawModel = reader.ReadValueString();
            // This one saved name is matched case-insensitively and mapped straight to the
            // reserved model without recording an error.
            if (string.Equals(rawModel, "IPG_YLP_E", StringComparison.OrdinalIgnoreCase))
            {
                FiberModel = FiberLaserModel.UnsupportedReserved11;
                return true;
            }

            // TryParse also accepts numeric strings. IsDefined then rejects a number that is not a
            // declared member, so only real members pass. For example, "ipg_ylp" parses to IPG_YLP
            // because case is ignored.
            if (Enum.TryParse<FiberLaserModel>(rawModel, ignoreCase: true, out var model) &&
                Enum.IsDefined(typeof(FiberLaserModel), model))
            {
                FiberModel = model;
                return true;
            }

            // Any other text, including an empty string, falls back to the reserved model. The raw
            // text is reported through the context when a context is supplied.
            FiberModel = FiberLaserModel.UnsupportedReserved11;
            context?.AddErrors($"Unsupported fiber laser model in saved settings: {rawModel}.");
            // Every path returns true. The only difference for an unrecognized name is the error
            // added to the context.
            return true;
        }
        [SerializeMember] public bool Cc3dFiberPrrContinuous { get; set; }
        [SerializeMember] public bool Cc3dFiberFirstPulseSuppressionEnabled { get; set; }
        [SerializeMember] public bool Cc3dFiberAnalogOutputEnabled { get; set; }

        /// <summary>
        /// Both DA full-scale voltages are set to 4 V here, replacing the 10 V from their
        /// initializers. A freshly constructed object keeps 10 V; a deserialized one starts from 4
        /// V before any saved value is applied.
        /// </summary>
        void ISerializable.OnBeginDeserializing(SerializationContext context)
        {
            Cc3dDa1FullScaleVolts = Cc3dDa2FullScaleVolts = 4d;
        }

        /// <summary>
        /// No work is done after reading; calibration scenes are not filled in here, so callers
        /// rely on EnsureCalibrationScenes.
        /// </summary>
        void ISerializable.OnDeserialized(SerializationContext context)
        {

        }

        void ISerializable.OnBeginSerializing(SerializationContext context)
        {

        }

        void ISerializable.OnSerialized(SerializationContext context)
        {
           
        }

        [SerializeMember]
        public List<double> Cc3dDa1VoltageMapping { get; set; }
        [SerializeMember]
        public List<double> Cc3dDa2VoltageMapping { get; set; }
        [SerializeMember] public bool Cc3dManualDaUseVoltageMapping { get; set; }
        [SerializeMember] public bool LeakageHandling { get; set; }
        [SerializeMember] public int LaserStatusPort { get; set; }
        [SerializeMember] public bool EnablePreIonization { get; set; }
        [SerializeMember] public bool EnablePowerRamp { get; set; }
        [SerializeMember] public bool EnableCurrentOutput { get; set; }
        [SerializeMember] public bool OpenQSwitchAfterSuppress { get; set; }
        [SerializeMember] public bool InvertPulseWidth { get; set; }
        [SerializeMember] public bool UvSimulateRedMode { get; set; }
        [SerializeMember] public double MinQPulseWidthUs { get; set; }
        [SerializeMember] public double TestLaserOnDelayUs { get; set; }
        [SerializeMember] public double TestLaserOffDelayUs { get; set; }
        [SerializeMember] public int TestLaserOnTriggerMode { get; set; }
        [SerializeMember] public int TestLaserOffTriggerMode { get; set; }
        /// <summary>
        /// The default CurrentMappingDaValues table pairs index by index with the eleven
        /// CurrentMappingPercents. Each value is the output voltage divided by 10 and multiplied by
        /// 4095, truncated. For example, 97% gives 9.7 V, which is 3972.15, stored as 3972; 50%
        /// gives 2047.5, stored as 2047.
        /// </summary>
        [SerializeMember] public bool CurrentMappingUseDaMap { get; set; }
        [SerializeMember] public double StartMarkDelayMs { get; set; }
        [SerializeMember] public double EndMarkDelayMs { get; set; }
        [SerializeMember] public bool AutoResetPartCount { get; set; }
        [SerializeMember] public bool LimitProcessingByTargetCount { get; set; }
        [SerializeMember] public bool AutoSaveOnPowerLoss { get; set; }
        /// <summary>
        /// A ushort holds 16 bits. StopIoMessages defaults to sixteen empty strings, the same
        /// count. The default InputIoMask of 0x000F sets bits 0 to 3, and the default OutputIoMask
        /// of 0x00C3 sets bits 0, 1, 6 and 7.
        /// </summary>
        [SerializeMember] public ushort StopIoHighMask { get; set; }
        [SerializeMember] public ushort StopIoLowMask { get; set; }
        [SerializeMember] public bool EnablePauseMode { get; set; }
        [SerializeMember] public RedLightStyle RedLightStyle { get; set; }
        [SerializeMember] public double RedLightOffsetXMm { get; set; }
        [SerializeMember] public double RedLightOffsetYMm { get; set; }
        [SerializeMember] public bool BuiltinRedLightMode { get; set; }
        [SerializeMember] public bool AlwaysOnRedLight { get; set; }

        /// <summary>
        /// Guarantees that a scene exists for each of CO2, YAG, Fiber and UV, adding a default for
        /// any that is absent. Existing entries, null entries and duplicates are left as they are.
        /// </summary>
        public void EnsureCalibrationScenes()
        {
            // Deserialized data can leave the list null, so it is recreated before any lookup.
            CalibrationScenes ??= new List<CalibrationSet>();
            foreach (var t in new[]
                     {
                         LaserDeviceType.CO2,
                         LaserDeviceType.YAG,
                         LaserDeviceType.Fiber,
                         LaserDeviceType.UV
                     })
            {
                // Null entries are skipped when matching, so a list holding a null still gets a
                // real default for that type.
                if (!CalibrationScenes.Exists(c => c != null && c.Scene == t))
                    CalibrationScenes.Add(CalibrationSet.CreateDefault(t));
            }
        }

        /// <summary>
        /// Returns the first non-null scene whose Scene equals the type. For a type outside the
        /// four that are ensured, a fresh default is returned but not stored, so edits to it are
        /// lost.
        /// </summary>
        public CalibrationSet GetCalibrationScene(LaserDeviceType t)
        {
            EnsureCalibrationScenes();
            return CalibrationScenes.Find(c => c != null && c.Scene == t)
                   ?? CalibrationSet.CreateDefault(t);
        }

        /// <summary>将某场景校正复制到根属性（工程场号、加工等与 Flat 共用同一套镜场）。</summary>
        public void LoadCalibrationSceneIntoFlat(LaserDeviceType t)
        {
            // The scene's Scene value is not copied; only the 19 calibration fields move into the
            // root properties.
            var s = GetCalibrationScene(t);
            AreaSizeMm = s.AreaSizeMm;
            OffsetXMm = s.OffsetXMm;
            OffsetYMm = s.OffsetYMm;
            AngleDeg = s.AngleDeg;
            UseCorrectionFile = s.UseCorrectionFile;
            // A null scene path becomes an empty string, so the root CorrectionFilePath never
            // turns null through this method.
            CorrectionFilePath = s.CorrectionFilePath ?? string.Empty;
            SwapXY = s.SwapXY;
            ReverseX = s.ReverseX;
            ReverseY = s.ReverseY;
            XScalePercent = s.XScalePercent;
            XBarrelCoef = s.XBarrelCoef;
            XPincushionCoef = s.XPincushionCoef;
            XTrapezoidCoef = s.XTrapezoidCoef;
            YScalePercent = s.YScalePercent;
            YBarrelCoef = s.YBarrelCoef;
            YPincushionCoef = s.YPincushionCoef;
            YTrapezoidCoef = s.YTrapezoidCoef;
            XBarrelR4Coef = s.XBarrelR4Coef;
            YBarrelR4Coef = s.YBarrelR4Coef;
        }

        /// <summary>把根上 Flat 镜场写回某场景（保存参数或离开某类型标签时）。</summary>
        public void SaveFlatIntoCalibrationScene(LaserDeviceType t)
        {
            // Unlike GetCalibrationScene, this method stores a newly created default in the list.
            // That makes a save for any type persistent, including types outside the four ensured
            // ones.
            EnsureCalibrationScenes();
            var s = CalibrationScenes.Find(x => x != null && x.Scene == t);
            if (s == null)
            {
                s = CalibrationSet.CreateDefault(t);
                CalibrationScenes.Add(s);
            }

            // Re-asserts the key, which matters for a default that was just created and is
            // harmless for a found entry.
            s.Scene = t;
            s.AreaSizeMm = AreaSizeMm;
            s.OffsetXMm = OffsetXMm;
            s.OffsetYMm = OffsetYMm;
            s.AngleDeg = AngleDeg;
            s.UseCorrectionFile = UseCorrectionFile;
            // The stored path is null-coalesced, while the next call receives the raw root path,
            // which may be null.
            s.CorrectionFilePath = CorrectionFilePath ?? string.Empty;
            // Called with the area size and path together, so it records the path against that
            // particular area size.
            s.RememberThreeDCorrectionFilePath(AreaSizeMm, CorrectionFilePath);
            s.SwapXY = SwapXY;
            s.ReverseX = ReverseX;
            s.ReverseY = ReverseY;
            s.XScalePercent = XScalePercent;
            s.XBarrelCoef = XBarrelCoef;
            s.XPincushionCoef = XPincushionCoef;
            s.XTrapezoidCoef = XTrapezoidCoef;
            s.YScalePercent = YScalePercent;
            s.YBarrelCoef = YBarrelCoef;
            s.YPincushionCoef = YPincushionCoef;
            s.YTrapezoidCoef = YTrapezoidCoef;
            s.XBarrelR4Coef = XBarrelR4Coef;
            s.YBarrelR4Coef = YBarrelR4Coef;
            // Runs after every field has been copied, so it sees the scene's final values rather
            // than a half-updated set.
            s.RememberCurrentAreaCorrection();
        }

        #region 2D版面参数相关
        /// <summary>
        /// The 2D field parameters start as a neutral set: a 120 mm area, 100% scale and
        /// coefficients of 1.
        /// </summary>
        [SerializeMember]
        public double AreaSizeMm { get; set; } = 120f;
        [SerializeMember]
        public string CorrectionFilePath { get; set; } = string.Empty;
        [SerializeMember]
        public double XScalePercent { get; set; } = 100d;
        [SerializeMember]
        public double XBarrelCoef { get; set; } = 1d;
        [SerializeMember]
        public double XPincushionCoef { get; set; } = 1d;
        [SerializeMember]
        public double XTrapezoidCoef { get; set; } = 1d;
        [SerializeMember]
        public double YScalePercent { get; set; } = 100d;
        [SerializeMember]
        public double YBarrelCoef { get; set; } = 1d;
        [SerializeMember]
        public double YPincushionCoef { get; set; } = 1d;
        [SerializeMember]
        public double YTrapezoidCoef { get; set; } = 1d;
        /// <summary>
        /// Starts empty. The four default scenes appear only when EnsureCalibrationScenes runs,
        /// either directly or through GetCalibrationScene or SaveFlatIntoCalibrationScene.
        /// </summary>
        [SerializeMember]
        public List<CalibrationSet> CalibrationScenes { get; set; } = new List<CalibrationSet>();
        [SerializeMember]
        public List<string> RemovedThreeDLensEntries { get; set; } = new List<string>();
        #endregion
        #region 参数
        [SerializeMember]
        public string ConfigFilePath { get; set; } = string.Empty;
        [SerializeMember]
        public int PostProcessPosition { get; set; } = 1;//后处理方式
        [SerializeMember]
        public double PostProcessX { get; set; } = 20;
        [SerializeMember]
        public double PostProcessY { get; set; } = 20;
        #endregion
        #region 激光器相关参数配置

        /// <summary>
        /// Defaults to Fiber. The MaxPwmKHz and MinPwmKHz defaults below are taken from the IPG_YLP
        /// entry of FiberLaserPwmProfiles each time a new instance is constructed.
        /// </summary>
        [SerializeMember]
        public LaserDeviceType LaserType { get; set; } = LaserDeviceType.Fiber;
        [SerializeMember]
        public double FiberPrrHighWidthUs { get; set; } = 1d;
        [SerializeMember]
        public double Cc3dFiberFirstPulseSuppressionUs { get; set; } = 20d;
        [SerializeMember]
        public double Cc3dFiberPowerLatchUs { get; set; } = 1d;
        [SerializeMember]
        public int Cc3dDa1CodeAt4V { get; set; } = 1023;
        [SerializeMember]
        public int Cc3dDa2CodeAt4V { get; set; } = 1023;
        /// <summary>
        /// The 10 V default applies only to objects built directly. Deserialization first goes
        /// through OnBeginDeserializing, which sets 4 V.
        /// </summary>
        [SerializeMember]
        public double Cc3dDa1FullScaleVolts { get; set; } = 10d;
        [SerializeMember]
        public double Cc3dDa2FullScaleVolts { get; set; } = 10d;
        [SerializeMember]
        public int MopaAuxHalfCycles { get; set; } = 2400;
        [SerializeMember]
        public int MopaAuxPreGuardUs { get; set; } = 10;
        [SerializeMember]
        public int MopaAuxPostGuardUs { get; set; } = 10;
        //１　
        //当前激光器是否启用频率输出
        [SerializeMember]
        public bool EnablePwmOutput { get; set; } = true;
        //２
        //频率最大
        [SerializeMember]
        public double MaxPwmKHz { get; set; } = FiberLaserPwmProfiles.Get(FiberLaserModel.IPG_YLP).MaxPwmKHz;
        //３激光器频率最小

        [SerializeMember]
        public double MinPwmKHz { get; set; } = FiberLaserPwmProfiles.Get(FiberLaserModel.IPG_YLP).MinPwmKHz;
        //0: 激光器具备工作回传功能 1：激光器无工作回传(默认)
        [SerializeMember]
        public bool NoLaserFeedback { get; set; } = true;
        //4激光器开门延时时间ms
        [SerializeMember]
        public double MoOpenDelayMs { get; set; } = 8f;//默认值

        //５激光器状态端口

        [SerializeMember]
        public bool LaserStatusPortHighValid { get; set; } = true;

        //７预电脉冲宽度us
        [SerializeMember]
        public double PreIonPulseWidthUs { get; set; } = 1;//紫外最小宽度
        //８预电脉冲频率KHz
        [SerializeMember]
        public double PreIonPulseFreqKHz { get; set; } = 5;//KHz

        //１０ 起始功率百分比
        [SerializeMember]
        public double StartPowerPercent { get; set; } = 100d;
        //１１ 功率递增百分比

        [SerializeMember]
        public double PowerIncrementPercent { get; set; } = 1;

        //１２ 是否启用功率模拟量输出
        [SerializeMember]
        public bool EnablePowerAnalogOutput { get; set; } = true;
        //１３ 是否启动峰值抑制
        [SerializeMember]
        public bool EnableVioletFirstPulseSuppression { get; set; } = true;
        //１４ 峰值抑制延时us
        [SerializeMember]
        public double FirstPulseSuppressUs { get; set; } = 20f;
        //15
        [SerializeMember]
        public bool EnablePulseWidthSetting { get; set; } = true;

        //16 脉冲宽度最大值
        [SerializeMember]
        public double MaxQPulseWidthUs { get; set; } = 200f;
        //９激光器测试频率KHz
        [SerializeMember]
        public double TestLaserFreqKHz { get; set; } = 20f;
        //１５激光器测试功率百分比
        [SerializeMember]
        public double TestLaserPowerPercent { get; set; } = 10f;
        //１６激光器测试脉冲宽度us
        [SerializeMember]
        public double TestLaserPulseWidthUs { get; set; } = 10f;

        //１７激光器测试开激光持续时间ms
        [SerializeMember]
        public double TestLaserOnTimeMs { get; set; } = 10f;

        [SerializeMember]
        public int TestLaserOnPort { get; set; } = 2;
        [SerializeMember]
        public int TestLaserOffPort { get; set; } = 3;
        //19功率映射百分比
            [SerializeMember]
        public List<double> PowerMappingPercents { get; set; } = new List<double>() { 10f, 15f, 20f, 30f, 40f, 50f, 60f, 70f, 80f, 90f, 97f };  //十一个点对应的百分比数值
        //20电流映射百分比
            [SerializeMember]
        public List<double> CurrentMappingPercents { get; set; } = new List<double>() { 10f, 15f, 20f, 30f, 40f, 50f, 60f, 70f, 80f, 90f, 97f };
        //21电流映射百分比对应的DA值：输出电压/10*4095，其电压为（0-10）V
        [SerializeMember]
        public List<int> CurrentMappingDaValues { get; set; } = new List<int>() { 409, 614, 819, 1228, 1638, 2047, 2457, 2866, 3276, 3685, 3972 }; //十一个点对应的DA值           
        //22最大运动速度
            [SerializeMember]
        public double MaxSpeedMmPerS { get; set; } = 10000f;//最大速度
        //23最小运动速度
            [SerializeMember]
        public double MinSpeedMmPerS { get; set; } = 1f;//最小速度
        //24是否显示文件加载后的开始切割对话框
        [SerializeMember]
        public bool ShowStartMarkDialog { get; set; } = true;
        //29输入IO检测端口
        //输入IO状态掩码，指示哪些端口被检测

        [SerializeMember]
        public ushort InputIoMask { get; set; } = 0x000f;
        //30输出IO端口设置
        [SerializeMember]
        public ushort OutputIoMask { get; set; } = 0x00C3;
        //31停机对应IO信号设置
        [SerializeMember]
        public string[] StopIoMessages { get; set; } = new string[16] {
            "","", "", "", "", "", "", "", "", "", "", "", "", "", "", ""
            };

        /// <summary>
        /// Each port role property gets its own instance per settings object, so editing one
        /// object's port configuration never changes another object's. Only the listed properties,
        /// such as ActiveHigh and PortIndex, differ from the type defaults.
        /// </summary>
        [SerializeMember]
        public PulsedPortRole StopAckOutput { get; set; } = new PulsedPortRole();
        //33 门信号输入及电平配置
        [SerializeMember]
        public PortRole DoorInput { get; set; } = new PortRole { ActiveHigh = true };
        //34暂停信号输入及电平配置
        [SerializeMember]
        public PortRole PauseSignalInput { get; set; } = new PortRole { PortIndex = 1, ActiveHigh = false };
        //35激光使能输出端口及电平设置
        [SerializeMember]
        public PortRole LaserPowerOutput { get; set; } = new PortRole();
        //36红光输出端口及电平设置
        [SerializeMember]
        public PortRole RedLightOutput { get; set; } = new PortRole();
        //38红光输入信号端口及电平配置
        [SerializeMember]
        public PortRole RedLightInput { get; set; } = new PortRole { ActiveHigh = false };
        //39打标过程信号输出及电平配置
        [SerializeMember]
        public PortRole MarkingOutput { get; set; } = new PortRole();
        //40打标结束信号1输出端口及电平配置
        [SerializeMember]
        public PulsedPortRole MarkEndOutput1 { get; set; } = new PulsedPortRole();
      

        //42 激光准备完成信号输出端口及电平配置
        [SerializeMember]
        public PortRole LaserReadyOutput { get; set; } = new PortRole();
        //43激光准备完成信号输入端口及电平配置
        [SerializeMember]
        public PortRole LaserReadyInput { get; set; } = new PortRole {  ActiveHigh = false };
        //44开始加工信号输入及电平配置
        [SerializeMember]
        public PortRole StartMarkInput { get; set; } = new PortRole { ActiveHigh = false };
        //45开始加工信号类型
        [SerializeMember]
        public bool StartMarkPulseMode { get; set; } = true;
        /// <summary>
        /// Sixteen separate LaserAlarmEntry objects are created, one per slot, so the entries are
        /// independent and the list starts with a fixed count of 16.
        /// </summary>
        [SerializeMember]
        public List<LaserAlarmEntry> LaserAlarms { get; set; } = new List<LaserAlarmEntry>
        {
         new LaserAlarmEntry(),new LaserAlarmEntry(),new LaserAlarmEntry(),new LaserAlarmEntry(),
new LaserAlarmEntry(),new LaserAlarmEntry(),new LaserAlarmEntry(),new LaserAlarmEntry(),
new LaserAlarmEntry(),new LaserAlarmEntry(),new LaserAlarmEntry(),new LaserAlarmEntry(),
new LaserAlarmEntry(),new LaserAlarmEntry(),new LaserAlarmEntry(),new LaserAlarmEntry(),
        };
        [SerializeMember]
        public int FilterTimeMs { get; set; } = 50; // 滤波时间(ms)
        //--- 红光相关参数 ---
        [SerializeMember]
        public double RedLightSpeedMmPerSec { get; set; } = 3000f; // 红光速度(mm/s)
        [SerializeMember]
        public double RedLightPreviewStepMm { get; set; } = 0.1; // 红光预览步长(mm)
        /// <summary>
        /// A factor of 1 on both axes leaves the red-light outline at the shape's own size.
        /// </summary>
        [SerializeMember]
        public double RedLightScaleX { get; set; } = 1f; // X轴形状倍率
        [SerializeMember]
        public double RedLightScaleY { get; set; } = 1f; // Y轴形状倍率
        [SerializeMember]
        public bool NoRedLightDuringMarking { get; set; } = true; // 加工时不开红光
        #endregion
    }
}
