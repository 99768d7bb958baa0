/*
 * A WPF window with no behaviour of its own; its layout comes from the XAML markup that
 * InitializeComponent loads.
 */
using System.Windows;

namespace TELVIBEX.Interaction.HudElements
{
    public partial class TextHudElement:Window
    {
        public TextHudElement()
        {
            InitializeComponent();
        }
    }
}
