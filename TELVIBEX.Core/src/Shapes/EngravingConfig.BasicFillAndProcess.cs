/*
 * Holds the fill, timing, matrix and process settings of an engraving configuration, each exposed
 * as a serialized property. Every setter follows the same pattern: it compares the incoming or
 * clamped value with the backing field, calls SaveUndo while the field still holds the old value,
 * stores the new value and raises a change notification. Some setters also call
 * RaisePresentationChanged. A shared successful-mark counter drives automatic rotation of the
 * hatch angle. AdvanceAutoRotateAfterSuccessfulMark increments it, while
 * ResetAutoRotateSuccessfulMarkCount and the angle, style and auto-rotate setters zero it.
 * EffectiveHatchStartAngle turns the counter, StartAngle and IncrementAngle into the angle
 * actually used. HighSpeedTurnCompensationStrength is a computed view over two stored settings.
 */
using System;
using System.Linq;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Laser;

namespace TELVIBEX.Core.Shapes;

public partial class EngravingConfig : TELVIBEX.Core.Shapes.Shape
{
    /// <summary>
    /// 标记槽3线性增量角
    /// </summary>
    [SerializeMember]
    public double Slot3IncrementAngle
    {
        get => _Slot3IncrementAngle;
        set
        {
            // The test compares against the sanitized value, where NaN or infinity counts as 0. If
            // the field is already 0, setting double.NaN counts as no change and records no undo
            // step.
            if (_Slot3IncrementAngle != (double.IsFinite(value) ? value : 0))
            {
                // SaveUndo is called before the field is overwritten, while it still holds the old
                // value; every setter in this file keeps this order.
                SaveUndo(nameof(Slot3IncrementAngle));
                _Slot3IncrementAngle = double.IsFinite(value) ? value : 0;
                // Changing the slot 3 increment zeroes the shared successful-mark counter, so any
                // rotation derived from that counter starts again from zero marks.
                _AutoRotateSuccessfulMarkCount = 0;
                RaisePropertyChanged(nameof(Slot3IncrementAngle));
            }
        }
    }

    /// <summary>
    /// 标记槽3是否自动旋转填充角度
    /// </summary>
    [SerializeMember]
    public bool Slot3AutoRotateHatchAngle
    {
        get => _Slot3AutoRotateHatchAngle;
        set
        {
            if (_Slot3AutoRotateHatchAngle != value)
            {
                SaveUndo(nameof(Slot3AutoRotateHatchAngle));
                _Slot3AutoRotateHatchAngle = value;
                // Turning slot 3 auto-rotation on or off also restarts the shared counter, so
                // earlier marks do not carry over into the new setting.
                _AutoRotateSuccessfulMarkCount = 0;
                RaisePropertyChanged(nameof(Slot3AutoRotateHatchAngle));
            }
        }
    }

    /// <summary>
    /// 标记槽3线缩短值
    /// </summary>
    [SerializeMember]
    public double Slot3LineShorten
    {
        get => _Slot3LineShorten;
        set
        {
            if (_Slot3LineShorten != value)
            {
                SaveUndo(nameof(Slot3LineShorten));
                _Slot3LineShorten = value;
                RaisePropertyChanged(nameof(Slot3LineShorten));
            }
        }
    }

    /// <summary>
    /// 标记槽3环状条纹间隔（mm）。
    /// </summary>
    [SerializeMember]
    public double Slot3LoopSpacing
    {
        get => _Slot3LoopSpacing;
        set
        {
            // Values at or below 0.001 mm are stored as 0.001, so the spacing is always positive;
            // for example, 0 or -2 become 0.001. NaN also fails the > test and becomes 0.001.
            double newValue = value > 0.001 ? value : 0.001;
            // The comparison uses the clamped value, so setting 0 when 0.001 is already stored
            // records no undo step and raises no notification.
            if (_Slot3LoopSpacing != newValue)
            {
                SaveUndo(nameof(Slot3LoopSpacing));
                _Slot3LoopSpacing = newValue;
                RaisePropertyChanged(nameof(Slot3LoopSpacing));
            }
        }
    }

    /// <summary>
    /// 标记槽3轮廓环圈数。
    /// </summary>
    [SerializeMember]
    public int Slot3LoopCount
    {
        get => _Slot3LoopCount;
        set
        {
            // Negative loop counts are stored as 0; for example, -3 becomes 0. Zero is allowed and
            // kept.
            int newValue = value < 0 ? 0 : value;
            if (_Slot3LoopCount != newValue)
            {
                SaveUndo(nameof(Slot3LoopCount));
                _Slot3LoopCount = newValue;
                RaisePropertyChanged(nameof(Slot3LoopCount));
            }
        }
    }

    [SerializeMember]
    public bool Slot3FillEdgeOnce {
        get => _Slot3FillEdgeOnce;
        set {
            if (_Slot3FillEdgeOnce != value) {
                SaveUndo(nameof(Slot3FillEdgeOnce));
                _Slot3FillEdgeOnce = value;
                RaisePropertyChanged(nameof(Slot3FillEdgeOnce));
            }
        }
    }

    /// <summary>
    /// 标记槽3是否进行交叉填充。
    /// </summary>
    [SerializeMember]
    public bool Slot3CrossFill
    {
        get => _Slot3CrossFill;
        set
        {
            if (_Slot3CrossFill != value)
            {
                SaveUndo(nameof(Slot3CrossFill));
                _Slot3CrossFill = value;
                RaisePropertyChanged(nameof(Slot3CrossFill));
            }
        }
    }

    [SerializeMember]
    public bool Slot3DistributeEvenly
    {
        get => _Slot3DistributeEvenly;
        set
        {
            if (_Slot3DistributeEvenly != value)
            {
                SaveUndo(nameof(Slot3DistributeEvenly));
                _Slot3DistributeEvenly = value;
                RaisePropertyChanged(nameof(Slot3DistributeEvenly));
            }
        }
    }

    [SerializeMember]
    public double Slot3CalculationAccuracy {
        get => _Slot3CalculationAccuracy;
        set {
            if (_Slot3CalculationAccuracy != value) {
                SaveUndo(nameof(Slot3CalculationAccuracy));
                _Slot3CalculationAccuracy = value;
                RaisePropertyChanged(nameof(Slot3CalculationAccuracy));
            }
        }
    }

    [SerializeMember]
    public int Slot3SourceAttribute
    {
        get => _Slot3SourceAttribute;
        set
        {
            if (_Slot3SourceAttribute != value)
            {
                SaveUndo(nameof(Slot3SourceAttribute));
                _Slot3SourceAttribute = value;
                RaisePropertyChanged(nameof(Slot3SourceAttribute));
            }
        }
    }

    [SerializeMember]
    public int Slot3PenNumber {
        get => _Slot3PenNumber;
        set {
            if (_Slot3PenNumber != value) {
                SaveUndo(nameof(Slot3PenNumber));
                _Slot3PenNumber = value;
                RaisePropertyChanged(nameof(Slot3PenNumber));
            }
        }
    }

    /// <summary>
    /// Auto-rotation for the main fill: every toggle zeroes the successful-mark counter, so
    /// rotation restarts from StartAngle.
    /// </summary>
    [SerializeMember]
    public bool AutoRotateHatchAngle {
        get => _AutoRotateHatchAngle;
        set {
            if (_AutoRotateHatchAngle != value) {
                SaveUndo(nameof(AutoRotateHatchAngle));
                _AutoRotateHatchAngle = value;
                _AutoRotateSuccessfulMarkCount = 0;
                RaisePropertyChanged(nameof(AutoRotateHatchAngle));
            }
        }
    }

    /// <summary>
    /// Read-only view of the counter. It changes only through AdvanceAutoRotateAfterSuccessfulMark,
    /// ResetAutoRotateSuccessfulMarkCount, CopyOrderedStageRuntimeFrom, and the setters that zero
    /// the backing field.
    /// </summary>
    public long AutoRotateSuccessfulMarkCount => _AutoRotateSuccessfulMarkCount;

    /// <summary>
    /// True when at least one enabled fill slot uses an angular hatch style and has auto-rotation
    /// on. The main fill, slot 2 and slot 3 are checked in that order, and the first match returns
    /// true.
    /// </summary>
    public bool HasEnabledAutoRotateHatchAngle {
        get {
            // Using the source curves as hatch overrides every slot: no auto-rotation is reported
            // even if a slot has it switched on.
            if (UseSourceCurvesAsHatch)
                return false;

            if (IsFillEnabled && UsesAngularHatchStyle(Style) && AutoRotateHatchAngle)
                return true;
            if (Slot2Enabled && UsesAngularHatchStyle(Slot2Style) && Slot2AutoRotateHatchAngle)
                return true;
            return Slot3Enabled && UsesAngularHatchStyle(Slot3Style) && Slot3AutoRotateHatchAngle;
        }
    }

    /// <summary>
    /// Start angle for the main fill after applying auto-rotation, always returned in the range [0,
    /// 360). Only the main slot's StartAngle, IncrementAngle, Style and AutoRotateHatchAngle are
    /// read here.
    /// </summary>
    public double EffectiveHatchStartAngle {
        get {
            // Without auto-rotation, or with a non-angular style, only the stored start angle is
            // normalized; for example, 370 returns 10 and -30 returns 330.
            if (!AutoRotateHatchAngle || !UsesAngularHatchStyle(Style))
                return NormalizeHatchAngle(_StartAngle);

            // IEEERemainder reduces increment times count to the range [-180, 180] before it is
            // added. For example, increment 30 with 13 marks gives 390, which reduces to 30; start
            // 10 then returns 40. With 18 marks, 540 reduces to -180; start 10 gives -170, which
            // normalizes to 190.
            double rotation = Math.IEEERemainder(_IncrementAngle * _AutoRotateSuccessfulMarkCount, 360.0);
            return NormalizeHatchAngle(_StartAngle + rotation);
        }
    }

    /// <summary>
    /// Copies only the successful-mark counter from another configuration, so a copied stage
    /// continues the auto-rotation sequence from the same mark count. No undo entry is saved and no
    /// notification is raised.
    /// </summary>
    internal void CopyOrderedStageRuntimeFrom(EngravingConfig source)
    {
        _AutoRotateSuccessfulMarkCount = source._AutoRotateSuccessfulMarkCount;
    }

    /// <summary>
    /// Called after a mark succeeds to move auto-rotation one step forward. With frozenStageOutput
    /// set, the counter advances even when no slot reports auto-rotation as enabled.
    /// </summary>
    internal void AdvanceAutoRotateAfterSuccessfulMark(bool frozenStageOutput = false)
    {
        // In the normal case nothing happens unless HasEnabledAutoRotateHatchAngle is true, so the
        // counter stays put while rotation is off or overridden by source-curve hatching.
        if (!frozenStageOutput && !HasEnabledAutoRotateHatchAngle)
            return;

        // The counter stops at long.MaxValue instead of incrementing past it, which would wrap it
        // to a negative count.
        if (_AutoRotateSuccessfulMarkCount < long.MaxValue)
            _AutoRotateSuccessfulMarkCount++;
    }

    /// <summary>
    /// Clears the counter so the next effective angle equals the normalized StartAngle. Unlike the
    /// setters, this path records no undo step and raises no property notification. It only
    /// invalidates the Body.
    /// </summary>
    public void ResetAutoRotateSuccessfulMarkCount()
    {
        // If the count is already zero, the method returns early, so no invalidation is triggered
        // for a reset that changes nothing.
        if (_AutoRotateSuccessfulMarkCount == 0)
            return;

        _AutoRotateSuccessfulMarkCount = 0;
        // The null-conditional call means that with no Body attached, the counter is still cleared
        // but nothing is invalidated.
        Body?.Invalidate();
    }

    /// <summary>
    /// Only these five hatch styles take part in angle rotation; for every other style the rotation
    /// settings are ignored by EffectiveHatchStartAngle and HasEnabledAutoRotateHatchAngle.
    /// </summary>
    private static bool UsesAngularHatchStyle(HatchStyle style)
    {
        return style is HatchStyle.ParallelNoConnect
            or HatchStyle.Bow
            or HatchStyle.ZNoConnect
            or HatchStyle.CrossHatch
            or HatchStyle.BowOptimized;
    }

    /// <summary>
    /// Maps any finite angle into [0, 360); NaN and infinities become 0.
    /// </summary>
    private static double NormalizeHatchAngle(double value)
    {
        if (!double.IsFinite(value))
            return 0;

        // The C# % operator keeps the sign of the dividend, so -30 % 360 is -30. The next step
        // adds 360 to give 330, and 720 % 360 gives 0.
        double result = value % 360.0;
        if (result < 0)
            result += 360.0;
        return result;
    }

    /// <summary>
    /// 是否自动填充边缘一次
    /// </summary>
    [SerializeMember]
    public bool FillEdgeOnce
    {
        get => _FillEdgeOnce;
        set
        {
            if (_FillEdgeOnce != value)
            {
                SaveUndo(nameof(FillEdgeOnce));
                _FillEdgeOnce = value;
                RaisePropertyChanged(nameof(FillEdgeOnce));
            }
        }
    }

    [SerializeMember]
    public bool CrossFill {
        get => _CrossFill;
        set {
            if (_CrossFill != value) {
                SaveUndo(nameof(CrossFill));
                _CrossFill = value;
                RaisePropertyChanged(nameof(CrossFill));
            }
        }
    }

    /// <summary>
    /// 是否反转填充扫描方向
    /// </summary>
    [SerializeMember]
    public bool ReverseFillDirection
    {
        get => _ReverseFillDirection;
        set
        {
            if (_ReverseFillDirection != value)
            {
                SaveUndo(nameof(ReverseFillDirection));
                _ReverseFillDirection = value;
                RaisePropertyChanged(nameof(ReverseFillDirection));
            }
        }
    }

    /// <summary>
    /// 是否计算的比较全面
    /// </summary>
    [SerializeMember]
    public bool CalculateAsWhole
    {
        get => _CalculateAsWhole;
        set
        {
            if (_CalculateAsWhole != value)
            {
                SaveUndo(nameof(CalculateAsWhole));
                _CalculateAsWhole = value;
                RaisePropertyChanged(nameof(CalculateAsWhole));
            }
        }
    }

    /// <summary>
    /// 雕刻次数
    /// </summary>
    [SerializeMember]
    public int CarvingsPasses
    {
        get => _CarvingsPasses;
        set
        {
            if (_CarvingsPasses != value)
            {
                SaveUndo(nameof(CarvingsPasses));
                // Negative pass counts are stored as 1; for example, -4 becomes 1. Zero is not
                // clamped and is stored as 0. The change test runs on the unclamped value.
                _CarvingsPasses = value < 0 ? 1 : value;
                RaisePropertyChanged(nameof(CarvingsPasses));
            }
        }
    }

    /// <summary>
    /// 单点停留时间
    /// </summary>
    [SerializeMember]
    public double PointTime
    {
        get => _PointTime;
        set
        {
            if (_PointTime != value)
            {
                SaveUndo(nameof(PointTime));
                _PointTime = value;
                RaisePropertyChanged(nameof(PointTime));
            }
        }
    }

    /// <summary>
    /// 摆动宽度
    /// </summary>
    [SerializeMember]
    public double SwingWidth
    {
        get => _SwingWidth;
        set
        {
            if (_SwingWidth != value)
            {
                SaveUndo(nameof(SwingWidth));
                _SwingWidth = value;
                RaisePropertyChanged(nameof(SwingWidth));
            }
        }
    }

    /// <summary>
    /// 交叠率
    /// </summary>
    [SerializeMember]
    public double OverlapRate
    {
        get => _OverlapRate;
        set
        {
            if (_OverlapRate != value)
            {
                SaveUndo(nameof(OverlapRate));
                _OverlapRate = value;
                RaisePropertyChanged(nameof(OverlapRate));
            }
        }
    }

    /// <summary>
    /// 摆动速度
    /// </summary>
    [SerializeMember]
    public double SwingSpeed
    {
        get => _SwingSpeed;
        set
        {
            if (_SwingSpeed != value)
            {
                SaveUndo(nameof(SwingSpeed));
                _SwingSpeed = value;
                RaisePropertyChanged(nameof(SwingSpeed));
            }
        }
    }

    /// <summary>
    /// 是否启用2.5D功能
    /// </summary>
    [SerializeMember]
    public bool Enable25D
    {
        get => _Enable25D;
        set
        {
            // Uses an early return instead of the wrapping if used elsewhere, with the same
            // effect: an equal value records no undo step and raises no event.
            if (_Enable25D == value)
            {
                return;
            }
            SaveUndo(nameof(Enable25D));
            _Enable25D = value;
            RaisePropertyChanged(nameof(Enable25D));
        }
    }

    /// <summary>
    /// 加工总高度
    /// </summary>
    [SerializeMember]
    public double ProcessHeight
    {
        get => _ProcessHeight;
        set
        {
            if (_ProcessHeight != value)
            {
                SaveUndo(nameof(ProcessHeight));
                _ProcessHeight = value;
                RaisePropertyChanged(nameof(ProcessHeight));
            }
        }
    }

    /// <summary>
    /// 加工深度
    /// </summary>
    [SerializeMember]
    public double ProcessDepth
    {
        get => _ProcessDepth;
        set
        {
            if (_ProcessDepth != value)
            {
                SaveUndo(nameof(ProcessDepth));
                _ProcessDepth = value;
                RaisePropertyChanged(nameof(ProcessDepth));
            }
        }
    }

    /// <summary>
    /// 加工次数
    /// </summary>
    [SerializeMember]
    public int ProcessTimes
    {
        get => _ProcessTimes;
        set
        {
            if (_ProcessTimes != value)
            {
                SaveUndo(nameof(ProcessTimes));
                _ProcessTimes = value;
                RaisePropertyChanged(nameof(ProcessTimes));
            }
        }
    }

    /// <summary>
    /// 高级雕刻时间
    /// </summary>
    [SerializeMember]
    public double AdvancedCarvingTime
    {
        get => _AdvancedCarvingTime;
        set
        {
            if (_AdvancedCarvingTime != value)
            {
                SaveUndo(nameof(AdvancedCarvingTime));
                _AdvancedCarvingTime = value;
                RaisePropertyChanged(nameof(AdvancedCarvingTime));
            }
        }
    }

    /// <summary>
    /// 是否启用
    /// </summary>
    [SerializeMember]
    public bool Enabled
    {
        get => _Enabled;
        set
        {
            if (_Enabled != value)
            {
                SaveUndo(nameof(Enabled));
                _Enabled = value;
                RaisePropertyChanged(nameof(Enabled));
            }
        }
    }

    /// <summary>
    /// 加工模式
    /// </summary>
    [SerializeMember]
    public MachiningMode MachiningMode
    {
        get => _MachiningMode;
        set
        {
            if (_MachiningMode != value)
            {
                SaveUndo(nameof(MachiningMode));
                _MachiningMode = value;
                RaisePropertyChanged(nameof(MachiningMode));
            }
        }
    }

    /// <summary>
    /// 外形Z轴路径文件
    /// </summary>
    [SerializeMember]
    public string OutlineFilePath
    {
        get => _OutlineFilePath;
        set
        {
            if (_OutlineFilePath != value)
            {
                SaveUndo(nameof(OutlineFilePath));
                _OutlineFilePath = value;
                RaisePropertyChanged(nameof(OutlineFilePath));
            }
        }
    }

    /// <summary>
    /// Z轴步进
    /// </summary>
    [SerializeMember]
    public double ZStep
    {
        get => _ZStep;
        set
        {
            if (_ZStep != value)
            {
                SaveUndo(nameof(ZStep));
                _ZStep = value;
                RaisePropertyChanged(nameof(ZStep));
            }
        }
    }

    /// <summary>
    /// 累计角度
    /// </summary>
    [SerializeMember]
    public double CumulativeAngle
    {
        get => _CumulativeAngle;
        set
        {
            if (_CumulativeAngle != value)
            {
                SaveUndo(nameof(CumulativeAngle));
                _CumulativeAngle = value;
                RaisePropertyChanged(nameof(CumulativeAngle));
            }
        }
    }

    /// <summary>
    /// 延时
    /// </summary>
    [SerializeMember]
    public double StartDelay
    {
        get => _StartDelay;
        set
        {
            if (_StartDelay != value)
            {
                SaveUndo(nameof(StartDelay));
                _StartDelay = value;
                RaisePropertyChanged(nameof(StartDelay));
            }
        }
    }

    /// <summary>
    /// 拐角延时 单位微秒
    /// </summary>
    [SerializeMember]
    public double PolyDelay
    {
        get => _PolyDelay;
        set
        {
            if (_PolyDelay != value)
            {
                SaveUndo(nameof(PolyDelay));
                _PolyDelay = value;
                RaisePropertyChanged(nameof(PolyDelay));
            }
        }
    }

    /// <summary>
    /// 是否启用 L/R 圆弧高速转弯补偿
    /// </summary>
    [SerializeMember]
    public bool EnableHighSpeedTurnCompensation
    {
        get => _EnableHighSpeedTurnCompensation;
        set
        {
            if (_EnableHighSpeedTurnCompensation != value)
            {
                SaveUndo(nameof(EnableHighSpeedTurnCompensation));
                _EnableHighSpeedTurnCompensation = value;
                RaisePropertyChanged(nameof(EnableHighSpeedTurnCompensation));
                // HighSpeedTurnCompensationStrength is computed from this flag, so listeners bound
                // to it are told to re-read it as well.
                RaisePropertyChanged(nameof(HighSpeedTurnCompensationStrength));
            }
        }
    }

    /// <summary>
    /// 圆弧参与百分比
    /// </summary>
    [SerializeMember]
    public double HighSpeedTurnResponsePercent
    {
        get => _HighSpeedTurnResponsePercent;
        set
        {
            if (_HighSpeedTurnResponsePercent != value)
            {
                SaveUndo(nameof(HighSpeedTurnResponsePercent));
                _HighSpeedTurnResponsePercent = value;
                RaisePropertyChanged(nameof(HighSpeedTurnResponsePercent));
                // The percent also feeds the computed strength, so the strength notification is
                // raised alongside the percent's own.
                RaisePropertyChanged(nameof(HighSpeedTurnCompensationStrength));
            }
        }
    }

    /// <summary>
    /// 高速转弯补偿强度
    /// </summary>
    public double HighSpeedTurnCompensationStrength
    {
        // Not serialized: the strength is derived each time from the enable flag and the response
        // percent by HighSpeedTurnCompensation.FromResponsePercent.
        get => HighSpeedTurnCompensation.FromResponsePercent(EnableHighSpeedTurnCompensation, HighSpeedTurnResponsePercent);
        set
        {
            // The setter normalizes the strength, then writes the percent through its public
            // setter, then the enable flag. Each stored property therefore keeps its own undo
            // entry and change notifications. A normalized strength of 0 or less switches
            // compensation off.
            double normalized = HighSpeedTurnCompensation.NormalizeStrength(value);
            HighSpeedTurnResponsePercent = HighSpeedTurnCompensation.ToResponsePercent(normalized);
            EnableHighSpeedTurnCompensation = normalized > 0;
        }
    }

    /// <summary>
    /// Runs the base hook first, then presets one field for the global-version scope without undo
    /// or notifications.
    /// </summary>
    public override void OnBeginDeserializing(TELVIBEX.Common.Serialization.SerializationContext context) {
        base.OnBeginDeserializing(context);
        if (context.Scope == TELVIBEX.Common.Serialization.SerializationScope.GlobalVersion) {
            // In the global-version scope the response percent is preset to 100 directly on the
            // field, before the stored members are applied. If the data carries no percent, it
            // stays at 100.
            _HighSpeedTurnResponsePercent = 100;
        }
    }

    /// <summary>
    /// 终点延时
    /// </summary>
    [SerializeMember]
    public double EndDelay
    {
        get => _EndDelay;
        set
        {
            if (_EndDelay != value)
            {
                SaveUndo(nameof(EndDelay));
                _EndDelay = value;
                RaisePropertyChanged(nameof(EndDelay));
            }
        }
    }

    /// <summary>雕刻填充扫描线中段延时（微秒）。</summary>
    [SerializeMember]
    public double HatchDelay
    {
        get => _HatchDelay;
        set
        {
            if (_HatchDelay != value)
            {
                SaveUndo(nameof(HatchDelay));
                _HatchDelay = value;
                RaisePropertyChanged(nameof(HatchDelay));
            }
        }
    }

    /// <summary>
    /// 跳转速度
    /// </summary>
    [SerializeMember]
    public double JumpSpeed
    {
        get => _JumpSpeed;
        set
        {
            if (_JumpSpeed != value)
            {
                SaveUndo(nameof(JumpSpeed));
                _JumpSpeed = value;
                RaisePropertyChanged(nameof(JumpSpeed));
            }
        }
    }

    /// <summary>
    /// 跳转延时 单位微秒
    /// </summary>
    [SerializeMember]
    public double JumpDelay
    {
        get => _JumpDelay;
        set
        {
            if (_JumpDelay != value)
            {
                SaveUndo(nameof(JumpDelay));
                _JumpDelay = value;
                RaisePropertyChanged(nameof(JumpDelay));
            }
        }
    }

    /// <summary>
    /// 轮廓颜色
    /// </summary>
    [SerializeMember]
    public TELVIBEX.Common.Color OutlineColor
    {
        get => _OutlineColor;
        set
        {
            if (_OutlineColor != value)
            {
                SaveUndo(nameof(OutlineColor));
                _OutlineColor = value;
                RaisePropertyChanged(nameof(OutlineColor));
                // Outline and hatch colors also raise RaisePresentationChanged in addition to the
                // property notification, which the non-visual settings in this file do not.
                RaisePresentationChanged();
            }
        }
    }

    /// <summary>
    /// 填充颜色
    /// </summary>
    [SerializeMember]
    public TELVIBEX.Common.Color HatchColor
    {
        get => _HatchColor;
        set
        {
            if (_HatchColor != value)
            {
                SaveUndo(nameof(HatchColor));
                _HatchColor = value;
                RaisePropertyChanged(nameof(HatchColor));
                RaisePresentationChanged();
            }
        }
    }

    /// <summary>
    /// 填充样式
    /// </summary>
    [SerializeMember]
    public HatchStyle Style
    {
        get => _Style;
        set
        {
            if (_Style != value)
            {
                SaveUndo(nameof(Style));
                _Style = value;
                // Changing the main hatch style restarts auto-rotation, because a switch between
                // angular and non-angular styles changes whether rotation applies at all.
                _AutoRotateSuccessfulMarkCount = 0;
                RaisePropertyChanged(nameof(Style));
            }
        }
    }

    /// <summary>
    /// 偏移策略
    /// </summary>
    [SerializeMember]
    public OffsetStrategy OffsetStrategy
    {
        get => _OffsetStrategy;
        set
        {
            if (_OffsetStrategy != value)
            {
                SaveUndo(nameof(OffsetStrategy));
                _OffsetStrategy = value;
                RaisePropertyChanged(nameof(OffsetStrategy));
            }
        }
    }

    /// <summary>填充线间距（mm）。</summary>
    [SerializeMember]
    public double HatchSpacing
    {
        get => _HatchSpacing;
        set
        {
            if (_HatchSpacing != value)
            {
                SaveUndo(nameof(HatchSpacing));
                // Spacing is stored as at least 0.001 mm, and NaN also becomes 0.001. The change
                // test runs on the unclamped value, while the stored value is always clamped.
                _HatchSpacing = value > 0.001 ? value : 0.001;
                RaisePropertyChanged(nameof(HatchSpacing));
            }
        }
    }

    [SerializeMember]
    public double OptimizedSnakeConnectionToleranceRatio
    {
        get => _OptimizedSnakeConnectionToleranceRatio;
        set
        {
            // The ratio is passed through NormalizeOptimizedSnakeConnectionToleranceRatio before
            // the comparison, so an input that normalizes to the current value counts as no
            // change.
            double normalized = NormalizeOptimizedSnakeConnectionToleranceRatio(value);
            if (_OptimizedSnakeConnectionToleranceRatio != normalized)
            {
                SaveUndo(nameof(OptimizedSnakeConnectionToleranceRatio));
                _OptimizedSnakeConnectionToleranceRatio = normalized;
                RaisePropertyChanged(nameof(OptimizedSnakeConnectionToleranceRatio));
            }
        }
    }

    /// <summary>
    /// 填充偏移
    /// </summary>
    [SerializeMember]
    public double HatchOffset
    {
        get => _HatchOffset;
        set
        {
            if (_HatchOffset != value)
            {
                SaveUndo(nameof(HatchOffset));
                _HatchOffset = value;
                RaisePropertyChanged(nameof(HatchOffset));
            }
        }
    }

    /// <summary>
    /// 线条缩短
    /// </summary>
    [SerializeMember]
    public double LineShorten
    {
        get => _LineShorten;
        set
        {
            if (_LineShorten != value)
            {
                SaveUndo(nameof(LineShorten));
                _LineShorten = value;
                RaisePropertyChanged(nameof(LineShorten));
            }
        }
    }

    /// <summary>
    /// 填充条纹与轮廓刻线的安全间距（mm）
    /// </summary>
    [SerializeMember]
    public double FillOutlineGap
    {
        get => _FillOutlineGap;
        set
        {
            // NaN and infinities become 0, and negative gaps are raised to 0, so the stored gap is
            // always finite and not negative; for example, -0.2 is stored as 0.
            double normalized = double.IsNaN(value) || double.IsInfinity(value)
                ? 0
                : Math.Max(0, value);
            if (_FillOutlineGap != normalized)
            {
                SaveUndo(nameof(FillOutlineGap));
                _FillOutlineGap = normalized;
                RaisePropertyChanged(nameof(FillOutlineGap));
            }
        }
    }

    /// <summary>
    /// 填充端点回退
    /// </summary>
    [SerializeMember]
    public double HatchEndOffset
    {
        get => _HatchEndOffset;
        set
        {
            if (_HatchEndOffset != value)
            {
                SaveUndo(nameof(HatchEndOffset));
                _HatchEndOffset = value;
                RaisePropertyChanged(nameof(HatchEndOffset));
            }
        }
    }

    /// <summary>
    /// 轮廓边距
    /// </summary>
    [SerializeMember]
    public double OutlineMargin
    {
        get => _OutlineMargin;
        set
        {
            if (_OutlineMargin != value)
            {
                SaveUndo(nameof(OutlineMargin));
                _OutlineMargin = value;
                RaisePropertyChanged(nameof(OutlineMargin));
            }
        }
    }

    /// <summary>
    /// 环状条纹间隔
    /// </summary>
    [SerializeMember]
    public double LoopSpacing
    {
        get => _LoopSpacing;
        set
        {
            if (_LoopSpacing != value)
            {
                SaveUndo(nameof(LoopSpacing));
                _LoopSpacing = value;
                // The clamped assignment replaces the raw value just stored, so the field ends up
                // at least 0.001 mm; for example, 0 becomes 0.001.
                _LoopSpacing = value > 0.001 ? value : 0.001;
                RaisePropertyChanged(nameof(LoopSpacing));
            }
        }
    }

    /// <summary>
    /// Clamps a long into the range MinHatchCount to MaxHatchCount and narrows it to int. Values
    /// above the int range end up at MaxHatchCount instead of overflowing in the cast.
    /// </summary>
    public static int NormalizeHatchCount(long value)
    {
        if (value <= MinHatchCount)
            return MinHatchCount;
        if (value >= MaxHatchCount)
            return MaxHatchCount;
        return (int)value;
    }

    /// <summary>
    /// 填充次数
    /// </summary>
    [SerializeMember]
    public int HatchCount
    {
        // The getter clamps as well, so a field value outside the range that was stored by another
        // path still reads as an in-range count.
        get => NormalizeHatchCount(_HatchCount);
        set
        {
            // The comparison and the stored value both use the clamped count, so repeated
            // out-of-range inputs that clamp to the same bound record only one undo step.
            int normalized = NormalizeHatchCount(value);
            if (_HatchCount != normalized)
            {
                SaveUndo(nameof(HatchCount));
                _HatchCount = normalized;
                RaisePropertyChanged(nameof(HatchCount));
            }
        }
    }

    /// <summary>
    /// 填充起始角度
    /// </summary>
    [SerializeMember]
    public double StartAngle
    {
        get => _StartAngle;
        set
        {
            // As with the slot 3 increment, non-finite input is treated as 0, both in the change
            // test and in the stored value.
            if (_StartAngle != (double.IsFinite(value) ? value : 0))
            {
                SaveUndo(nameof(StartAngle));
                _StartAngle = double.IsFinite(value) ? value : 0;
                // A new start angle zeroes the successful-mark counter, so
                // EffectiveHatchStartAngle returns the new angle itself on the next read.
                _AutoRotateSuccessfulMarkCount = 0;
                RaisePropertyChanged(nameof(StartAngle));
            }
        }
    }

    /// <summary>
    /// 角度增量
    /// </summary>
    [SerializeMember]
    public double IncrementAngle
    {
        get => _IncrementAngle;
        set
        {
            if (_IncrementAngle != (double.IsFinite(value) ? value : 0))
            {
                SaveUndo(nameof(IncrementAngle));
                // Non-finite increments are stored as 0. With an increment of 0,
                // EffectiveHatchStartAngle stays at StartAngle however many marks are counted.
                _IncrementAngle = double.IsFinite(value) ? value : 0;
                // Changing the step restarts the counter. Otherwise the next effective angle would
                // multiply the old mark count by the new step; for example, after 10 marks,
                // changing 5 to 30 would jump 300 degrees at once.
                _AutoRotateSuccessfulMarkCount = 0;
                RaisePropertyChanged(nameof(IncrementAngle));
            }
        }
    }

    /// <summary>
    /// 是否等间距分布
    /// </summary>
    [SerializeMember]
    public bool DistributeEvenly
    {
        get => _DistributeEvenly;
        set
        {
            if (_DistributeEvenly != value)
            {
                SaveUndo(nameof(DistributeEvenly));
                _DistributeEvenly = value;
                RaisePropertyChanged(nameof(DistributeEvenly));
            }
        }
    }

    /// <summary>
    /// 轮廓环圈数
    /// </summary>
    [SerializeMember]
    public int LoopCount
    {
        get => _LoopCount;
        set
        {
            if (_LoopCount != value)
            {
                SaveUndo(nameof(LoopCount));
                // Negative loop counts are stored as 0, and the change test runs on the raw value.
                _LoopCount = value < 0 ? 0 : value;
                RaisePropertyChanged(nameof(LoopCount));
            }
        }
    }

    /// <summary>
    /// 矩阵列数
    /// </summary>
    [SerializeMember]
    public int MatrixColumns
    {
        get => _MatrixColumns;
        set
        {
            if (_MatrixColumns != value)
            {
                SaveUndo(nameof(MatrixColumns));
                // Column counts below 1 are stored as 1, so the matrix always has at least one
                // column; for example, 0 and -2 both become 1.
                _MatrixColumns = value < 1 ? 1 : value;
                RaisePropertyChanged(nameof(MatrixColumns));
            }
        }
    }

    /// <summary>
    /// 矩阵列间距
    /// </summary>
    [SerializeMember]
    public double MatrixColumnSpacing
    {
        get => _MatrixColumnSpacing;
        set
        {
            if (_MatrixColumnSpacing != value)
            {
                SaveUndo(nameof(MatrixColumnSpacing));
                _MatrixColumnSpacing = value;
                RaisePropertyChanged(nameof(MatrixColumnSpacing));
            }
        }
    }

    /// <summary>
    /// 矩阵行数
    /// </summary>
    [SerializeMember]
    public int MatrixRows
    {
        get => _MatrixRows;
        set
        {
            if (_MatrixRows != value)
            {
                SaveUndo(nameof(MatrixRows));
                // Row counts below 1 are stored as 1, the same lower bound as the columns.
                _MatrixRows = value < 1 ? 1 : value;
                RaisePropertyChanged(nameof(MatrixRows));
            }
        }
    }

    /// <summary>
    /// 矩阵行间距
    /// </summary>
    [SerializeMember]
    public double MatrixRowSpacing
    {
        get => _MatrixRowSpacing;
        set
        {
            if (_MatrixRowSpacing != value)
            {
                SaveUndo(nameof(MatrixRowSpacing));
                _MatrixRowSpacing = value;
                RaisePropertyChanged(nameof(MatrixRowSpacing));
            }
        }
    }

    /// <summary>
    /// 阵列复制顺序（列优先或行优先）
    /// </summary>
    [SerializeMember]
    public MatrixCopyOrder MatrixCopyOrder
    {
        get => _MatrixCopyOrder;
        set
        {
            if (_MatrixCopyOrder != value)
            {
                SaveUndo(nameof(MatrixCopyOrder));
                _MatrixCopyOrder = value;
                RaisePropertyChanged(nameof(MatrixCopyOrder));
            }
        }
    }

    [SerializeMember]
    public bool MatrixBidirectionalOrder
    {
        get => _MatrixBidirectionalOrder;
        set
        {
            if (_MatrixBidirectionalOrder != value)
            {
                SaveUndo(nameof(MatrixBidirectionalOrder));
                _MatrixBidirectionalOrder = value;
                RaisePropertyChanged(nameof(MatrixBidirectionalOrder));
            }
        }
    }

    [SerializeMember]
    public bool MatrixUseShapeSpacing
    {
        get => _MatrixUseShapeSpacing;
        set
        {
            if (_MatrixUseShapeSpacing != value)
            {
                SaveUndo(nameof(MatrixUseShapeSpacing));
                _MatrixUseShapeSpacing = value;
                RaisePropertyChanged(nameof(MatrixUseShapeSpacing));
            }
        }
    }

    /// <summary>矩阵阵列列间距用户输入。</summary>
    [SerializeMember]
    public double MatrixColumnSpacingInput
    {
        // Stored independently of MatrixColumnSpacing; this setter does not write to or read from
        // that property.
        get => _MatrixColumnSpacingInput;
        set
        {
            if (_MatrixColumnSpacingInput != value)
            {
                SaveUndo(nameof(MatrixColumnSpacingInput));
                _MatrixColumnSpacingInput = value;
                RaisePropertyChanged(nameof(MatrixColumnSpacingInput));
            }
        }
    }

    /// <summary>矩阵阵列行间距用户输入。</summary>
    [SerializeMember]
    public double MatrixRowSpacingInput
    {
        // Stored independently of MatrixRowSpacing, and setting it leaves that property unchanged.
        get => _MatrixRowSpacingInput;
        set
        {
            if (_MatrixRowSpacingInput != value)
            {
                SaveUndo(nameof(MatrixRowSpacingInput));
                _MatrixRowSpacingInput = value;
                RaisePropertyChanged(nameof(MatrixRowSpacingInput));
            }
        }
    }

    [SerializeMember]
    public bool MatrixProtectSerialText
    {
        get => _MatrixProtectSerialText;
        set
        {
            if (_MatrixProtectSerialText != value)
            {
                SaveUndo(nameof(MatrixProtectSerialText));
                _MatrixProtectSerialText = value;
                RaisePropertyChanged(nameof(MatrixProtectSerialText));
            }
        }
    }

    /// <summary>
    /// 模块下侧边距
    /// </summary>
    [SerializeMember]
    public double ModuleBottomMargin
    {
        get => _ModuleBottomMargin;
        set
        {
            if (_ModuleBottomMargin != value)
            {
                SaveUndo(nameof(ModuleBottomMargin));
                _ModuleBottomMargin = value;
                RaisePropertyChanged(nameof(ModuleBottomMargin));
            }
        }
    }

    /// <summary>
    /// 点密度
    /// </summary>
    [SerializeMember]
    public double PointSpacing
    {
        get => _PointSpacing;
        set
        {
            if (_PointSpacing != value)
            {
                SaveUndo(nameof(PointSpacing));
                _PointSpacing = value;
                RaisePropertyChanged(nameof(PointSpacing));
            }
        }
    }

    /// <summary>
    /// 二维码雕刻样式
    /// </summary>
    [SerializeMember]
    public QREngravingStyle EngravingStyle
    {
        get => _EngravingStyle;
        set
        {
            if (_EngravingStyle != value)
            {
                SaveUndo(nameof(EngravingStyle));
                _EngravingStyle = value;
                RaisePropertyChanged(nameof(EngravingStyle));
            }
        }
    }

    /// <summary>
    /// 线填充方式
    /// </summary>
    [SerializeMember]
    public LineFillStyle FillStyle
    {
        get => _FillStyle;
        set
        {
            if (_FillStyle != value)
            {
                SaveUndo(nameof(FillStyle));
                _FillStyle = value;
                RaisePropertyChanged(nameof(FillStyle));
            }
        }
    }

    /// <summary>
    /// 填充条数
    /// </summary>
    [SerializeMember]
    public int FillCount
    {
        get => _FillCount;
        set
        {
            if (_FillCount != value)
            {
                SaveUndo(nameof(FillCount));
                _FillCount = value;
                RaisePropertyChanged(nameof(FillCount));
            }
        }
    }

    /// <summary>
    /// 累进角度
    /// </summary>
    [SerializeMember]
    public double ProgressAngle
    {
        get => _ProgressAngle;
        set
        {
            if (_ProgressAngle != value)
            {
                SaveUndo(nameof(ProgressAngle));
                _ProgressAngle = value;
                RaisePropertyChanged(nameof(ProgressAngle));
            }
        }
    }

    /// <summary>
    /// 雕刻条纹缩进值
    /// </summary>
    [SerializeMember]
    public double LineMargin
    {
        get => _LineMargin;
        set
        {
            if (_LineMargin != value)
            {
                SaveUndo(nameof(LineMargin));
                _LineMargin = value;
                RaisePropertyChanged(nameof(LineMargin));
            }
        }
    }

    /// <summary>
    /// 镭雕条纹密度
    /// </summary>
    [SerializeMember]
    public double LineDensity
    {
        get => _LineDensity;
        set
        {
            if (_LineDensity != value)
            {
                SaveUndo(nameof(LineDensity));
                _LineDensity = value;
                RaisePropertyChanged(nameof(LineDensity));
            }
        }
    }
}
