/*
 * Code-behind for the viewport message bar panel; its constructor only loads the content defined
 * in XAML.
 */
using System.Windows.Shapes;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;
using WpfPath=System.Windows.Shapes.Path;

namespace TELVIBEX.Interaction.Panels
{
    /// <summary>
    /// 视口消息栏
    /// </summary>
    public partial class ViewportMessageBar : PanelBase
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public ViewportMessageBar()
        {
            InitializeComponent();
        }
    }
}
