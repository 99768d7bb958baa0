/*
 * Keeps a combo box of swatches and a model colour in step both ways: a change of SelectedColor,
 * from the binding or code, selects the matching swatch or adds an extra one, and a user's pick
 * writes that swatch's colour back to SelectedColor. The _syncing flag stops the selection change
 * made by ShowColor from writing back into the property it is showing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace TELVIBEX.Presentation;

/// <summary>
/// A drop-down of colour swatches. SelectedColor is a model colour; unless bound otherwise it
/// edits the Color of the DataContext (e.g. a layer) and raises SourceUpdated after each write. A
/// colour that is not in the palette is shown as an extra swatch at the top.
/// </summary>
public class ColorPicker : ComboBox
{
    public static readonly DependencyProperty SelectedColorProperty =
        DependencyProperty.Register(nameof(SelectedColor), typeof(TELVIBEX.Common.Color), typeof(ColorPicker),
            new FrameworkPropertyMetadata(OnSelectedColorChanged) { BindsTwoWayByDefault = true });

    private static readonly System.Windows.Media.Color[] Palette =
    {
        Colors.Black, Colors.White, Colors.Gray, Colors.Red, Colors.Orange, Colors.Yellow,
        Colors.Lime, Colors.Green, Colors.Cyan, Colors.Blue, Colors.Navy, Colors.Magenta,
        Colors.Purple, Colors.Brown,
    };

    private ComboBoxItem _extra;
    private bool _syncing;

    public ColorPicker()
    {
        foreach (var color in Palette)
            Items.Add(CreateSwatch(color.ToMmColor()));
        // Binds to the DataContext's Color unless another binding is set; NotifyOnSourceUpdated
        // lets SourceUpdated fire after each write-back.
        SetBinding(SelectedColorProperty, new Binding("Color")
        {
            Mode = BindingMode.TwoWay,
            NotifyOnSourceUpdated = true,
        });
    }

    public TELVIBEX.Common.Color SelectedColor
    {
        get => (TELVIBEX.Common.Color)GetValue(SelectedColorProperty);
        set => SetValue(SelectedColorProperty, value);
    }

    protected override void OnSelectionChanged(SelectionChangedEventArgs e)
    {
        base.OnSelectionChanged(e);
        // Skips a pick equal to the current colour, so reselecting the shown swatch writes nothing
        // back.
        if (!_syncing && SelectedItem is ComboBoxItem { Tag: TELVIBEX.Common.Color color }
            && !Equals(color, SelectedColor))
            SetCurrentValue(SelectedColorProperty, color);
    }

    private static void OnSelectedColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((ColorPicker)d).ShowColor((TELVIBEX.Common.Color)e.NewValue);

    private void ShowColor(TELVIBEX.Common.Color color)
    {
        _syncing = true;
        try
        {
            // Drops the previous off-palette swatch first, so at most one extra swatch exists and
            // a palette colour leaves none.
            if (_extra != null)
            {
                Items.Remove(_extra);
                _extra = null;
            }
            // Matching uses Equals on the model colour; a colour that differs from every palette
            // entry gets its own extra swatch at index 0.
            ComboBoxItem item = Items.OfType<ComboBoxItem>().FirstOrDefault(swatch => Equals(swatch.Tag, color));
            if (item == null)
            {
                item = _extra = CreateSwatch(color);
                Items.Insert(0, item);
            }
            SelectedItem = item;
        }
        finally { _syncing = false; }
    }

    private static ComboBoxItem CreateSwatch(TELVIBEX.Common.Color color) => new()
    {
        Tag = color,
        Content = new Border
        {
            Width = 28,
            Height = 14,
            BorderBrush = Brushes.DimGray,
            BorderThickness = new Thickness(1),
            Background = new SolidColorBrush(color.ToWpfColor()),
        },
    };
}
