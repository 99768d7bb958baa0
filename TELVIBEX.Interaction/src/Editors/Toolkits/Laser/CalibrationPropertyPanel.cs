/*
 * A property panel that hosts a new CalibrationPanel view, with the supplied CalibrationViewModel
 * as its data context. Initialize and Cleanup do nothing, so the edited instance is ignored.
 */
using System.Windows;
using TELVIBEX.Common;
using TELVIBEX.Interaction.Editors;
using TELVIBEX.Interaction.Laser.Calibration;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Interaction.Tools.Laser;

namespace TELVIBEX.Interaction.Editors.Toolkits.Laser;

/// <summary>
/// 振镜标定工具的属性页绑定层 (PropertyPanel)。
/// </summary>
public class CalibrationPropertyPanel : PropertyPanel {
    private readonly CalibrationViewModel _viewModel; // 标定的视图模型

    public CalibrationPropertyPanel(CalibrationViewModel viewModel) {
        _viewModel = viewModel;
        Content = CreateView();
        DataContext = viewModel;
    }

    public override void Initialize(BaseObject instance) {
    }

    /// <summary>
    /// 创建并返回标定参数编辑面板的可视化视图组件。
    /// </summary>
    public object CreateView() {
        // Each call returns a fresh view instance.
        return new TELVIBEX.Interaction.Tools.Laser.CalibrationPanel();
    }

    public override void Cleanup() {
    }
}
