/*
 * Code-behind for a control that lists a ParameterSet under a title, each parameter with a reset
 * button that restores the Parameter in its DataContext. CapturePendingEdits walks the control's
 * visual tree and commits text still waiting in its edit boxes, and SectionsIn lets a caller find
 * every section under a root so each can be captured.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TELVIBEX.Common;
using TELVIBEX.Presentation;

namespace TELVIBEX.Window.SystemParameters
{
    /// <summary>
    /// Shows the parameters of a <see cref="TELVIBEX.Common.ParameterSet"/> under a title, each with a
    /// button that resets it to its default.
    /// </summary>
    public partial class ParameterSetSection : UserControl
    {
        /// <summary>
        /// Registered without metadata, so the default is null.
        /// </summary>
        public static readonly DependencyProperty ParameterSetProperty =
            DependencyProperty.Register(nameof(ParameterSet), typeof(ParameterSet),
                typeof(ParameterSetSection));

        public ParameterSet? ParameterSet
        {
            get { return (ParameterSet?)GetValue(ParameterSetProperty); }
            set { SetValue(ParameterSetProperty, value); }
        }

        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(nameof(Title), typeof(string), typeof(ParameterSetSection),
                new PropertyMetadata(string.Empty));

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public ParameterSetSection()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The button's DataContext is the row's Parameter; anything else is ignored.
        /// </summary>
        private void ResetButton_OnClick(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is Parameter parameterDescriptor)
                parameterDescriptor.ResetToDefault();
        }

        /// <summary>
        /// 把尚未提交的编辑框文本写回参数；全部合法才返回 true。
        /// </summary>
        internal bool CapturePendingEdits()
        {
            bool ok = true;
            // ToArray 先快照：提交可能改动视觉树。
            foreach (TextBox box in Descendants(this).OfType<TextBox>().ToArray())
            {
                if (box is ValueEditBox number)
                {
                    // Precision 3 gives format F3, so Value 1.5 displays as "1.500"; a negative
                    // Precision gives plain F, which uses the invariant culture's two decimals.
                    string formatted = number.Value.ToString(
                        "F" + (number.Precision >= 0 ? number.Precision.ToString() : ""),
                        System.Globalization.CultureInfo.InvariantCulture);
                    // 显示值没变就不是编辑，不提交。
                    if (number.Text != formatted)
                        ok &= number.TryCommitPendingText();
                }
                else if (box.DataContext is Parameter)
                {
                    // 其他参数文本框的绑定在失焦时才提交，这里立即推送。
                    var be = box.GetBindingExpression(TextBox.TextProperty);
                    // Only a plain binding to Value is pushed; other bindings, including
                    // relative-source ones, are left untouched.
                    if (be != null && be.ParentBinding.Path?.Path == nameof(Parameter.Value)
                        && be.ParentBinding.RelativeSource == null)
                    {
                        be.UpdateSource();
                    }
                }
            }
            // UpdateSource results do not affect the return value; only ValueEditBox commits do.
            return ok;
        }

        internal static IEnumerable<ParameterSetSection> SectionsIn(DependencyObject root) =>
            Descendants(root).OfType<ParameterSetSection>();

        /// <summary>
        /// Yields depth-first in pre-order, each child before its own descendants, lazily and
        /// recursively.
        /// </summary>
        static IEnumerable<DependencyObject> Descendants(DependencyObject root)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                yield return child;
                foreach (DependencyObject descendant in Descendants(child))
                    yield return descendant;
            }
        }
    }
}
