using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Rotary;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.Rotary
{
    /// <summary>
    /// Edits the rotary axis settings in place: one row for each stored setting of the
    /// configuration (a check box for a switch, a list for a choice, a text box for a number or
    /// text), bound both ways, so a change reaches the configuration as the field is left.
    /// </summary>
    public class RotarySettingsDialog : Dialog
    {
        public RotarySettingsDialog(RotaryConfig config) : base(null)
        {
            ArgumentNullException.ThrowIfNull(config);
            Title = Strings.RotSet_Title;
            SizeToContent = SizeToContent.WidthAndHeight;
            MaxHeight = 720;
            DataContext = config;

            var grid = new Grid { Margin = new Thickness(8) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
            var properties = typeof(RotaryConfig).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0
                            && p.IsDefined(typeof(SerializeMemberAttribute), true) && _IsEditable(p.PropertyType));
            foreach (var property in properties)
            {
                int row = grid.RowDefinitions.Count;
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var label = new TextBlock { Text = property.Name, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 4) };
                var editor = _CreateEditor(property);
                editor.Margin = new Thickness(0, 0, 0, 4);
                Grid.SetRow(label, row);
                Grid.SetRow(editor, row);
                Grid.SetColumn(editor, 1);
                grid.Children.Add(label);
                grid.Children.Add(editor);
            }

            var close = new Button { Content = Strings.Dlg_Close, MinWidth = 75, IsCancel = true, IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(8) };
            close.Click += (_, _) => Close();
            var panel = new DockPanel();
            DockPanel.SetDock(close, Dock.Bottom);
            panel.Children.Add(close);
            panel.Children.Add(new ScrollViewer { Content = grid, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = panel;
        }

        private static bool _IsEditable(Type type)
            => type == typeof(bool) || type.IsEnum || type == typeof(string) || type.IsPrimitive || type == typeof(decimal);

        private static FrameworkElement _CreateEditor(PropertyInfo property)
        {
            var binding = new Binding(property.Name) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus };
            if (property.PropertyType == typeof(bool))
            {
                var check = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
                check.SetBinding(CheckBox.IsCheckedProperty, binding);
                return check;
            }
            if (property.PropertyType.IsEnum)
            {
                var list = new ComboBox { ItemsSource = Enum.GetValues(property.PropertyType) };
                binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
                list.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedItemProperty, binding);
                return list;
            }
            var text = new TextBox();
            text.SetBinding(TextBox.TextProperty, binding);
            return text;
        }
    }
}
