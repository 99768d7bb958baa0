/*
 * Reads a horizontal and a vertical distribution choice plus a target area from radio buttons and
 * passes them to a SelectionLayoutSession. OK calls TryApply, which reads the margin boxes only
 * when the page-margins area is chosen, and only for axes that have a choice. It then runs the
 * session and shows its message, and the dialog closes only when that succeeds. A checked button
 * can be cleared by clicking it again, so either axis may be None. Any change to the buttons
 * clears the last status text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TELVIBEX.Core;
using TELVIBEX.Presentation;
using Localization = TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Dialogs
{
    /// <summary>
    /// 分布对齐对话框的交互逻辑。
    /// </summary>
    public partial class DistributeDialog : Dialog
    {
        /// <summary>
        /// One session is created per dialog and reused for every apply attempt.
        /// </summary>
        private readonly SelectionLayoutSession _session;

        /// <summary>
        /// 初始化对话框。
        /// </summary>
        public DistributeDialog() : base(null)
        {
            InitializeComponent();
            _session = new SelectionLayoutSession();
        }

        /// <summary>
        /// Buttons are tested in a fixed order and the first checked one wins; if none is checked
        /// because a button was clicked off, the axis is None.
        /// </summary>
        private LayoutAxisOperation Horizontal => RbDistributeLeft.IsChecked == true
            ? LayoutAxisOperation.Minimum
            : RbDistributeHCenter.IsChecked == true
                ? LayoutAxisOperation.Center
                : RbDistributeHSpacing.IsChecked == true
                    ? LayoutAxisOperation.Spacing
                    : RbDistributeRight.IsChecked == true
                        ? LayoutAxisOperation.Maximum
                        : LayoutAxisOperation.None;

        /// <summary>
        /// The vertical mapping works the same way: bottom maps to Minimum and top maps to Maximum.
        /// </summary>
        private LayoutAxisOperation Vertical => RbDistributeBottom.IsChecked == true
            ? LayoutAxisOperation.Minimum
            : RbDistributeVCenter.IsChecked == true
                ? LayoutAxisOperation.Center
                : RbDistributeVSpacing.IsChecked == true
                    ? LayoutAxisOperation.Spacing
                    : RbDistributeTop.IsChecked == true
                        ? LayoutAxisOperation.Maximum
                        : LayoutAxisOperation.None;

        /// <summary>
        /// 提交焦点中的页边距编辑值并执行已选分布对齐。
        /// 设计意图：引用范围不使用页边距控件，避免隐藏输入框的旧值被误用；选择页边距时拒绝无效长度并保留对话框打开。
        /// </summary>
        internal bool TryApply()
        {
            LayoutAxisOperation horizontal = Horizontal;
            LayoutAxisOperation vertical = Vertical;
            // If neither page margins nor paper range is checked, the selection itself is the
            // area.
            LayoutDistributionArea area = RbPageMargins.IsChecked == true
                ? LayoutDistributionArea.Margins
                : RbPaperRange.IsChecked == true
                    ? LayoutDistributionArea.Page
                    : LayoutDistributionArea.Selection;
            // Any margin that is not read stays 0 and is passed to the session as 0.
            double left = 0, right = 0, bottom = 0, top = 0;
            if (area == LayoutDistributionArea.Margins)
            {
                // Short-circuiting reads the right margin only when the left one is valid, so the
                // status names the first bad side; returning false keeps the dialog open.
                if (horizontal != LayoutAxisOperation.None
                    && (!ReadMargin(VbMarginLeft, "Dist_Left", out left)
                        || !ReadMargin(VbMarginRight, "Dist_Right", out right)))
                    return false;
                if (vertical != LayoutAxisOperation.None
                    && (!ReadMargin(VbMarginBottom, "Dist_Bottom", out bottom)
                        || !ReadMargin(VbMarginTop, "Dist_Top", out top)))
                    return false;
            }

            // A failing session also returns false; its message, or an empty string in place of
            // null, stays visible.
            bool ok = _session.TryDistribute(horizontal, vertical, area, left, right, bottom, top, out string message);
            LayoutStatus.Text = message ?? "";
            return ok;
        }

        /// <summary>
        /// 读取一个已经提交焦点的页边距值；非数值输入给予本地化状态提示。
        /// </summary>
        private bool ReadMargin(ValueEditBox input, string side, out double value)
        {
            // The out value must be assigned before the early return.
            value = 0;
            // Pending text is committed first so a value still being typed is used; NaN or
            // infinity is rejected just like unparsable text.
            if (!input.TryCommitPendingText() || !double.IsFinite(input.Value))
            {
                // side is a localization key; it is translated and formatted into the message.
                LayoutStatus.Text = Localization.Tr.F("LayoutEdit_InvalidMargin", Localization.Tr.T(side));
                return false;
            }
            value = input.Value;
            return true;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // On failure TryApply has already written the reason to LayoutStatus, so the dialog
            // stays open.
            if (!TryApply())
                return;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// 允许再次单击已选中的分布按钮以取消该选择。
        /// </summary>
        private void RadioButton_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is RadioButton button && button.IsChecked == true)
            {
                // 本对话框特有的“再次单击取消选择”交互。
                button.IsChecked = false;
                // Marking the event handled stops the ongoing click from checking the button
                // again.
                e.Handled = true;
            }
        }

        /// <summary>
        /// 分布选项一旦改变，就使上一轮应用反馈失效，避免状态文字标记不属于当前选项的结果。
        /// </summary>
        private void DistributionButton_Changed(object sender, RoutedEventArgs e)
        {
            // LayoutStatus can still be null if a button changes while InitializeComponent is
            // loading the XAML.
            if (LayoutStatus != null)
                LayoutStatus.Text = "";
        }
    }
}
