/*
 * Edits an EngravingConfig in a modal dialog split into Engrave, OutlineFill and Delay panels. Tab
 * buttons carry the panel name in their Tag, and SwitchTab shows one panel at a time. The
 * outline/fill panel is reachable only in Text mode. Buttons, arrows and the hatch combo change
 * the config object in place. OK and Cancel only set DialogResult, so any edit already made to
 * Config stays on the object even after Cancel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.Rotary
{
    public partial class RotaryEngravingParamsDialog : Presentation.Dialog
    {
        public EngravingConfig Config { get; private set; }
        public RotaryEngravingMode Mode { get; private set; }
        public string DialogTitle { get; private set; }

        /// <summary>
        /// The fill tab button is collapsed for every mode except Text.
        /// </summary>
        public Visibility FillTabVisibility => 
            Mode == RotaryEngravingMode.Text ? Visibility.Visible : Visibility.Collapsed;

        public RotaryEngravingParamsDialog(EngravingConfig config, RotaryEngravingMode mode, string title = null)
            : base(null)
        {
            InitializeComponent();

            Config = config;
            Mode = mode;
            // A null title falls back to the localized default, while an empty string is kept as
            // it is.
            DialogTitle = title ?? Tr.T("REng_DefaultTitle");
            // The dialog binds to itself, so XAML reaches the settings through Config, Mode and
            // DialogTitle.
            DataContext = this;
        }

        private void Up_Click(object sender, RoutedEventArgs e)
        {
            if (Config != null) Config.Passes++;
        }

        private void Down_Click(object sender, RoutedEventArgs e)
        {
            // Passes never drops below 1. With Passes at 1, Down does nothing.
            if (Config != null && Config.Passes > 1) Config.Passes--;
        }

        private void OnTabClick(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            var tag = btn.Tag as string;
            // Buttons whose Tag is not a string are ignored.
            if (tag == null) return;

            SwitchTab(tag);
        }

        private void SwitchTab(string tag)
        {
            // All panels are hidden first. An unknown tag therefore leaves every panel collapsed.
            Panel_Engrave.Visibility = Visibility.Collapsed;
            Panel_OutlineFill.Visibility = Visibility.Collapsed;
            Panel_Delay.Visibility = Visibility.Collapsed;

            switch (tag)
            {
                case "Engrave": Panel_Engrave.Visibility = Visibility.Visible; break;
                case "OutlineFill":
                    // In modes other than Text, OutlineFill shows the Engrave panel instead.
                    if (Mode == RotaryEngravingMode.Text) Panel_OutlineFill.Visibility = Visibility.Visible;
                    else Panel_Engrave.Visibility = Visibility.Visible; // Fallback
                    break;
                case "Delay": Panel_Delay.Visibility = Visibility.Visible; break;
            }
        }

        private void OnHatchStyleChanged(object sender, SelectionChangedEventArgs e)
        {
            // 如果选择了非“无”的样式，确保启用填充
            if (Config != null && cmbHatchStyle.SelectedValue is HatchStyle style && style != HatchStyle.None)
            {
                // Choosing None does not switch fill off. Only other styles change IsFillEnabled,
                // and they always set it to true.
                Config.IsFillEnabled = true;
            }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
