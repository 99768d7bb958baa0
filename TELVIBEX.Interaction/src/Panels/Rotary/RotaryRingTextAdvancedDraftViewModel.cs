/*
 * Holds a draft of the ring text's start angle and center offset as bindable values that raise a
 * change notification only when a new value differs from the stored one by more than 0.000001.
 * Scale layers are pinned to zero and always reported as hidden.
 */
using System;
using TELVIBEX.Common;
using TELVIBEX.Core.Rotary;
using TELVIBEX.Interaction.Editors.Shapes;

namespace TELVIBEX.Interaction.Panels.Rotary;

/// <summary>
/// 環狀文字的高級起草設定，只保留「起始角度」與「文字與線距離」兩個欄位。
/// </summary>
internal sealed class RotaryRingTextAdvancedDraftViewModel : BaseObject {
    private double _startAngle;
    private double _centerOffset;  // 中心偏移 (文字與線距離)

    public double StartAngle {
        get => _startAngle;
        set {
            if (Math.Abs(_startAngle - value) > 0.000001) {
                _startAngle = value;
                RaisePropertyChanged(nameof(StartAngle));
            }
        }
    }

    public double CenterOffset {
        get => _centerOffset;
        set {
            if (Math.Abs(_centerOffset - value) > 0.000001) {
                _centerOffset = value;
                RaisePropertyChanged(nameof(CenterOffset));
            }
        }
    }

    // 固定值屬性 (實際上不做任何事)
    public int ScaleLayers { get => 0; set { } }
    public bool IsScaleLayersVisible => false;

    /// <summary>
    /// Sets the fields directly, so no change notifications fire during construction.
    /// </summary>
    public RotaryRingTextAdvancedDraftViewModel(double startAngle, double centerOffset) {
        _startAngle = startAngle;
        _centerOffset = centerOffset;
    }
}
