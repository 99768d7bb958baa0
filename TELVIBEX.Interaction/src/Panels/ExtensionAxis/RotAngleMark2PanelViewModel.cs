/*
 * Specialises the rotation-angle mark panel view model by handing its configuration and motion
 * card to the base constructor with both trailing flags set to true; the parameterless form passes
 * null for both.
 */
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Laser;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis
{
    /// <summary>
    /// 载物轴刻印面板 ViewModel - Rot 版本。
    /// 继承自 RotAngleMarkPanelViewModel。
    /// </summary>
    public class RotAngleMark2PanelViewModel : RotAngleMarkPanelViewModel
    {
        public RotAngleMark2PanelViewModel()
            : base(null, null, true, true)
        {
        }

        public RotAngleMark2PanelViewModel(TELVIBEX.Core.ExtensionAxis.ExtensionAxisConfig? config, IMotionCard? motionCard)
            : base(config, motionCard, true, true)
        {
        }
    }
}
