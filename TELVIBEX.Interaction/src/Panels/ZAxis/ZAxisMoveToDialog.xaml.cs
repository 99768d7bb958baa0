/*
 * Modal dialog that collects a Z target value and a speed percentage. The caller reads IsAbsolute,
 * TargetValue and SpeedPercent after a true DialogResult. Switching between absolute and relative
 * mode refills the input field.
 */
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Presentation;

namespace TELVIBEX.Interaction.Panels.ZAxis
{
    /// <summary>
    /// Z 轴运动到指定位置的对话框。
    /// </summary>
    public partial class ZAxisMoveToDialog : Dialog
    {
        public static readonly DependencyProperty InputValueProperty =
            DependencyProperty.Register(nameof(InputValue), typeof(double), typeof(ZAxisMoveToDialog), new PropertyMetadata(0.0));

        public static readonly DependencyProperty SpeedPercentProperty =
            DependencyProperty.Register(nameof(SpeedPercent), typeof(double), typeof(ZAxisMoveToDialog), new PropertyMetadata(100.0));

        public bool IsAbsolute => RadioAbsolute.IsChecked == true;
        public double TargetValue => InputValue;

        /// <summary>
        /// Captured once, so switching back to absolute mode restores the position the dialog
        /// opened with.
        /// </summary>
        private readonly double _startPosition;

        public double InputValue
        {
            get { return (double)GetValue(InputValueProperty); }
            set { SetValue(InputValueProperty, value); }
        }

        public double SpeedPercent
        {
            get { return (double)GetValue(SpeedPercentProperty); }
            set { SetValue(SpeedPercentProperty, value); }
        }

        public ZAxisMoveToDialog(
            double currentPosition,
            double initialSpeedPercent)
            : base(null)
        {
            InitializeComponent();

            _startPosition = currentPosition;

            // 使用数据绑定
            InputValue = _startPosition;
            SpeedPercent = initialSpeedPercent;
        }

        private void Mode_Checked(object sender, RoutedEventArgs e)
        {
            // 在 InitializeComponent 执行过程中再次添加了 RadioAbsolute 或 RadioRelative 波及了该方法，进入该方法前加入一个判空的检测。。。
            if (ValueEditor is null) return;
            // Absolute mode shows the starting position as the target. Relative mode starts from a
            // 0 mm delta.
            InputValue = RadioAbsolute.IsChecked == true ? _startPosition : 0.0;
        }

        private void Move_Click(object sender, RoutedEventArgs e)
        {
            // A true result tells the caller to read the target and speed. Close_Click returns
            // false so no move is made.
            DialogResult = true;
            Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
