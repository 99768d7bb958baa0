/*
 * Replaces the barcode dialog's visible content with a DataMatrix settings panel built entirely in
 * code. Each new control copies its starting value from one of the dialog's existing controls or
 * from the target shape. Most of them then write every change back to the matching existing
 * control before calling _RefreshPreview, so those hidden controls keep receiving the current
 * values. After the controls are built, a trial preview matrix from _GetEncodeBarCode() is used to
 * derive starting values for module width and circle diameter from the target's size. The method
 * has to run after the existing controls are populated, because their values are copied only once,
 * here.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using TextAlignment = System.Windows.TextAlignment;
using CoelWu.Zint.Net;
using Microsoft.Win32;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes.Primitives;

public partial class BarCodeSettingsDialog : Window
{
    #region DataMatrix setting panel

    /// <summary>
    /// Builds and wires the whole DataMatrix layout in one pass. The order matters: handlers are
    /// attached before some boxes are filled, so filling them triggers a refresh. A final
    /// _RefreshPreview then shows the preview with every value in place.
    /// </summary>
    private void _UseDataMatrixLayout()
    {
        // Collapses every child that is already in RootGrid, but those controls stay alive and
        // keep their values. The detail grid added below is the only visible content, and it is
        // added after this loop, so the loop does not hide it.
        foreach (UIElement child in RootGrid.Children)
            child.Visibility = Visibility.Collapsed;

        Title = Tr.T("Barcode_Title");
        // The width and minimum width are both set to 780, which fits the fixed column widths used
        // below: 266 for the left column plus 106+84+40+86+78+62 for the parameter grid, plus
        // margins.
        Width = 780;
        MinWidth = 780;
        UseLayoutRounding = true;

        var detail = new Grid();
        // Spans four rows of RootGrid so the new layout covers the area the hidden controls used.
        Grid.SetRowSpan(detail, 4);
        RootGrid.Children.Add(detail);

        detail.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        detail.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        detail.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        detail.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var topGrid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(266) });
        topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(topGrid, 0);
        detail.Children.Add(topGrid);

        var imagePanel = new Grid();
        imagePanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        imagePanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Takes the current preview bitmap once at creation. The image is kept in
        // _DataMatrixPreviewImage so later refreshes can reach it.
        var dmPreviewImage = new Image
        {
            Source = PreviewImage.Source,
            Width = 144,
            Height = 144,
            Stretch = Stretch.Uniform,
            SnapsToDevicePixels = true,
            UseLayoutRounding = true,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        _SetAutomationId(dmPreviewImage, "BarcodeDmPreview");
        // Nearest-neighbour scaling keeps each module a crisp square when the bitmap is stretched
        // to 144×144, instead of blurring the edges between modules.
        RenderOptions.SetBitmapScalingMode(dmPreviewImage, BitmapScalingMode.NearestNeighbor);
        _DataMatrixPreviewImage = dmPreviewImage;
        var dmPreviewText = new TextBlock
        {
            Text = PreviewText.Text,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 14,
            Margin = new Thickness(0, 4, 0, 0)
        };
        _SetAutomationId(dmPreviewText, "BarcodeDmPreviewText");
        _DataMatrixPreviewText = dmPreviewText;
        Grid.SetRow(dmPreviewImage, 0);
        Grid.SetRow(dmPreviewText, 1);
        imagePanel.Children.Add(dmPreviewImage);
        imagePanel.Children.Add(dmPreviewText);
        topGrid.Children.Add(new Border
        {
            Height = 170,
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(130, 135, 144)),
            BorderThickness = new System.Windows.Thickness(1),
            Child = imagePanel
        });
        var dmDescriptionBorder = new Border
        {
            Height = 170,
            Margin = new Thickness(12, 0, 0, 0),
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(130, 135, 144)),
            BorderThickness = new System.Windows.Thickness(1),
            Child = new TextBlock
            {
                Margin = new Thickness(6),
                TextWrapping = TextWrapping.Wrap,
                Text = Tr.T("Barcode_DescDataMatrixShort")
            }
        };
        Grid.SetColumn(dmDescriptionBorder, 1);
        topGrid.Children.Add(dmDescriptionBorder);

        var narrowGrid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        narrowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(266) });
        narrowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(narrowGrid, 1);
        detail.Children.Add(narrowGrid);

        var leftPanel = new StackPanel();
        narrowGrid.Children.Add(leftPanel);
        var dmModeRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
        dmModeRow.Children.Add(new TextBlock
        {
            Text = Tr.T("Common_Text"),
            Width = 54,
            VerticalAlignment = VerticalAlignment.Center
        });
        // Only displays the validity state from CkTextValid. With hit testing and focus turned
        // off, the user cannot toggle it.
        dmModeRow.Children.Add(_DataMatrixModeCheck = new CheckBox
        {
            Content = Tr.T("Barcode_Valid"),
            IsChecked = CkTextValid.IsChecked,
            IsHitTestVisible = false,
            Focusable = false,
            VerticalAlignment = VerticalAlignment.Center
        });
        _SetAutomationId(_DataMatrixModeCheck, "BarcodeDmValid");
        leftPanel.Children.Add(dmModeRow);

        var dmContentBox = new TextBox
        {
            Text = TbContent.Text,
            AcceptsReturn = true,
            Height = 52,
            Padding = new Thickness(4),
            BorderThickness = new Thickness(0),
            Background = Brushes.White,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        _SetAutomationId(dmContentBox, "BarcodeDmContent");
        // Every edit, including each keystroke, copies the full text into TbContent and rebuilds
        // the preview.
        dmContentBox.TextChanged += (_, _) =>
        {
            TbContent.Text = dmContentBox.Text;
            _RefreshPreview();
        };
        leftPanel.Children.Add(new Border
        {
            Height = 56,
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(130, 135, 144)),
            BorderThickness = new Thickness(1),
            Child = dmContentBox
        });

        var contentPanel = new StackPanel { Margin = new Thickness(8, 6, 8, 6) };
        var contentBorder = new Border
        {
            Height = 278,
            Margin = new Thickness(0, 8, 0, 0),
            BorderBrush = new SolidColorBrush(Color.FromRgb(160, 160, 160)),
            BorderThickness = new System.Windows.Thickness(1),
            Child = contentPanel
        };
        leftPanel.Children.Add(contentBorder);
        var dmShowTextRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        dmShowTextRow.Children.Add(_DataMatrixShowTextCheck = new CheckBox
        {
            Content = Tr.T("Barcode_ShowText"),
            IsChecked = CkShowText.IsChecked,
            Margin = new Thickness(0, 0, 30, 0)
        });
        _SetAutomationId(_DataMatrixShowTextCheck, "BarcodeDmShowText");
        // These two handlers only push content and refresh. The handlers added two lines below
        // handle panel visibility, so each toggle runs both and refreshes twice.
        _DataMatrixShowTextCheck.Checked += (_, _) => { TbContent.Text = dmContentBox.Text; _RefreshPreview(); };
        _DataMatrixShowTextCheck.Unchecked += (_, _) => { TbContent.Text = dmContentBox.Text; _RefreshPreview(); };
        contentPanel.Children.Add(dmShowTextRow);
        // Starts Hidden when text is off, which keeps the panel's space in the layout. Unchecking
        // later sets Collapsed, which removes that space.
        _DataMatrixTextDetailsPanel = new StackPanel { Visibility = _DataMatrixShowTextCheck.IsChecked == true ? Visibility.Visible : Visibility.Hidden };
        _DataMatrixShowTextCheck.Checked += (_, _) => { if (_DataMatrixTextDetailsPanel is not null) _DataMatrixTextDetailsPanel.Visibility = Visibility.Visible; _RefreshPreview(); };
        _DataMatrixShowTextCheck.Unchecked += (_, _) => { if (_DataMatrixTextDetailsPanel is not null) _DataMatrixTextDetailsPanel.Visibility = Visibility.Collapsed; _RefreshPreview(); };
        contentPanel.Children.Add(_DataMatrixTextDetailsPanel);

        var dmPenGrid = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        dmPenGrid.Children.Add(new TextBlock { Text = Tr.T("Barcode_PenNo"), Width = 38, VerticalAlignment = VerticalAlignment.Center });
        // Shares the pen combo's ItemsSource and ItemTemplate, so both combos hold the same item
        // objects. That lets SelectedItem be copied back and forth directly.
        dmPenGrid.Children.Add(_DataMatrixPenCombo = new ComboBox { Width = 84, Height = 22, ItemsSource = CmbPenNumber.ItemsSource, ItemTemplate = CmbPenNumber.ItemTemplate, SelectedItem = CmbPenNumber.SelectedItem });
        _SetAutomationId(_DataMatrixPenCombo, "BarcodeDmPen");
        _DataMatrixPenCombo.SelectionChanged += (_, _) => { CmbPenNumber.SelectedItem = _DataMatrixPenCombo.SelectedItem; _RefreshPreview(); };
        var dmFillCheck = new CheckBox { Content = Tr.T("Common_Fill"), IsChecked = CkFillText.IsChecked, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        _SetAutomationId(dmFillCheck, "BarcodeDmFillText");
        // A two-way binding keeps this check and CkFillText in step in both directions without
        // extra handlers.
        dmFillCheck.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding("IsChecked") { Source = CkFillText, Mode = System.Windows.Data.BindingMode.TwoWay });
        dmPenGrid.Children.Add(dmFillCheck);
        // The fill settings button's callback copies the fill state back as well and refreshes the
        // preview after the settings change.
        var dmFillSettingsButton = _CreateFillSettingsButton(dmFillCheck, () => { CkFillText.IsChecked = dmFillCheck.IsChecked; _RefreshPreview(); });
        _SetAutomationId(dmFillSettingsButton, "BarcodeDmFillSettings");
        dmPenGrid.Children.Add(dmFillSettingsButton);
        _DataMatrixTextDetailsPanel.Children.Add(dmPenGrid);

        var dmFontGrid = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
        dmFontGrid.Children.Add(new TextBlock { Text = Tr.T("Common_Font"), Width = 38, VerticalAlignment = VerticalAlignment.Center });
        // Setting SelectedItem here has no effect while Items is still empty, which is why the
        // selection is assigned again after the items are copied.
        _DataMatrixFontCombo = new ComboBox { Width = 146, Height = 22, SelectedItem = CmbTextFont.SelectedItem };
        _SetAutomationId(_DataMatrixFontCombo, "BarcodeDmFont");
        // Copies the font items one by one into this combo's own Items rather than sharing an
        // ItemsSource. The selection then has to be matched by the same item objects.
        foreach (var item in CmbTextFont.Items)
            _DataMatrixFontCombo.Items.Add(item);
        _DataMatrixFontCombo.SelectedItem = CmbTextFont.SelectedItem;
        _DataMatrixFontCombo.SelectionChanged += (_, _) => { CmbTextFont.SelectedItem = _DataMatrixFontCombo.SelectedItem; _RefreshPreview(); };
        dmFontGrid.Children.Add(_DataMatrixFontCombo);
        _DataMatrixTextDetailsPanel.Children.Add(dmFontGrid);

        // The cast through object allows the pattern test even though _Target's static type is not
        // QrCode. For a QrCode target, the shape's ShowText overrides the value copied from
        // CkShowText.
        if ((object)_Target is QrCode qrCode)
        {
            _DataMatrixShowTextCheck.IsChecked = qrCode.ShowText;
            CkShowText.IsChecked = qrCode.ShowText;
            if (qrCode.ShowText)
            {
                _DataMatrixTextDetailsPanel!.Visibility = Visibility.Visible;
                // A missing Engraving counts as no fill. The result is then copied to CkFillText.
                dmFillCheck.IsChecked = qrCode.Engraving?.IsFillEnabled ?? false;
                CkFillText.IsChecked = dmFillCheck.IsChecked;
            }
        }

        // Each row edits one of the existing text-setting boxes, passed in by reference. The last
        // argument is the automation id.
        AddTextSettingRow(_DataMatrixTextDetailsPanel!, Tr.T("Barcode_TextHeight"), TbTextHeight, Tr.T("Common_Millimeter"), "BarcodeDmTextHeight");
        AddTextSettingRow(_DataMatrixTextDetailsPanel!, Tr.T("Barcode_TextOffsetX"), TbTextOffsetX, Tr.T("Common_Millimeter"), "BarcodeDmTextOffsetX");
        AddTextSettingRow(_DataMatrixTextDetailsPanel!, Tr.T("Barcode_TextOffsetY"), TbTextOffsetY, Tr.T("Common_Millimeter"), "BarcodeDmTextOffsetY");
        AddTextSettingRow(_DataMatrixTextDetailsPanel!, Tr.T("Barcode_TextSpacing"), TbTextSpacing, Tr.T("Common_Millimeter"), "BarcodeDmTextSpacing");

        var dmFixedRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
        dmFixedRow.Children.Add(_DataMatrixFixedTextCheck = new CheckBox
        {
            Content = Tr.T("Barcode_FixedSize"),
            IsChecked = CkTextFixedSize.IsChecked,
            VerticalAlignment = VerticalAlignment.Center
        });
        _SetAutomationId(_DataMatrixFixedTextCheck, "BarcodeDmTextFixedSize");
        dmFixedRow.Children.Add(new TextBlock { Text = "X", Margin = new Thickness(14, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center });
        dmFixedRow.Children.Add(_DataMatrixFixedTextXBox = new TextBox { Width = 42, Height = 20, Text = TbTextFixedX.Text, TextAlignment = TextAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center });
        _SetAutomationId(_DataMatrixFixedTextXBox, "BarcodeDmTextFixedX");
        _DataMatrixFixedTextXBox.TextChanged += (_, _) => { TbTextFixedX.Text = _DataMatrixFixedTextXBox.Text; _RefreshPreview(); };
        dmFixedRow.Children.Add(new TextBlock { Text = "Y", Margin = new Thickness(10, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center });
        dmFixedRow.Children.Add(_DataMatrixFixedTextYBox = new TextBox { Width = 42, Height = 20, Text = TbTextFixedY.Text, TextAlignment = TextAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center });
        _SetAutomationId(_DataMatrixFixedTextYBox, "BarcodeDmTextFixedY");
        _DataMatrixFixedTextYBox.TextChanged += (_, _) => { TbTextFixedY.Text = _DataMatrixFixedTextYBox.Text; _RefreshPreview(); };
        _DataMatrixTextDetailsPanel.Children.Add(dmFixedRow);
        _DataMatrixFixedTextCheck.Checked += (_, _) => { CkTextFixedSize.IsChecked = true; _RefreshPreview(); };
        _DataMatrixFixedTextCheck.Unchecked += (_, _) => { CkTextFixedSize.IsChecked = false; _RefreshPreview(); };
        // Runs only after both fixed-size text boxes and their check exist, so the sync can read
        // and adjust all three.
        _SyncDataMatrixFixedTextState();

        _DataMatrixCustomTextCheck = new CheckBox { Content = Tr.T("Barcode_CustomDisplayHint"), IsChecked = CkCustomDisplayText.IsChecked, Margin = new Thickness(0, 2, 0, 0) };
        _SetAutomationId(_DataMatrixCustomTextCheck, "BarcodeDmCustomDisplay");
        _DataMatrixTextDetailsPanel.Children.Add(_DataMatrixCustomTextCheck);
        _DataMatrixCustomTextBox = new TextBox { Height = 20, Text = TbCustomDisplayText.Text };
        _SetAutomationId(_DataMatrixCustomTextBox, "BarcodeDmCustomText");
        _DataMatrixCustomTextBox.TextChanged += (_, _) => { TbCustomDisplayText.Text = _DataMatrixCustomTextBox.Text; _RefreshPreview(); };
        _DataMatrixTextDetailsPanel.Children.Add(_DataMatrixCustomTextBox);
        _DataMatrixCustomTextCheck.Checked += (_, _) => { CkCustomDisplayText.IsChecked = true; _RefreshPreview(); };
        _DataMatrixCustomTextCheck.Unchecked += (_, _) => { CkCustomDisplayText.IsChecked = false; _RefreshPreview(); };
        _SyncDataMatrixCustomTextState();

        var paramGrid = new Grid { Margin = new Thickness(14, 0, 0, 0) };
        Grid.SetColumn(paramGrid, 1);
        narrowGrid.Children.Add(paramGrid);
        // Builds eleven parameter rows. Row 4 is 38 high instead of 28 because it holds the
        // diameter or height input panel placed there below.
        for (var i = 0; i < 11; i++)
            paramGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(i == 4 ? 38 : 28) });
        paramGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(106) });
        paramGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });
        paramGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
        paramGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(86) });
        paramGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(78) });
        paramGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(62) });

        AddLabel(paramGrid, Tr.T("Barcode_LanguageCodePage"), 0, 0);
        // Clamps the stored encoding into the eight list entries. For example, 12 selects index 7
        // (GB18030) and -1 selects index 0.
        _DataMatrixEncodingCombo = new ComboBox
        {
            Height = 22,
            ItemsSource = new[] { "UNICODE (UTF8)", "ASCII(7Bit 1252)", "Latin-1 (ISO 8859-1)", "Japanese (SHJIFT-JIS, 932)", "Korea (Hangul, 949)", "Simple_Chinese (GB2312, 936)", "Trad_chinese (BIG5, 950)", "GB18030" },
            SelectedIndex = Math.Max(0, Math.Min(7, _Target.DataMatrixEncoding))
        };
        _SetAutomationId(_DataMatrixEncodingCombo, "BarcodeDmEncoding");
        // Casts the list index straight to EncodeType and writes its name into TbEncode. The list
        // order therefore has to match the order of the EncodeType values.
        _DataMatrixEncodingCombo.SelectionChanged += (_, _) => { TbEncode.Text = ((EncodeType)_DataMatrixEncodingCombo.SelectedIndex).ToString(); _RefreshPreview(); };
        Grid.SetRow(_DataMatrixEncodingCombo, 0);
        Grid.SetColumn(_DataMatrixEncodingCombo, 1);
        Grid.SetColumnSpan(_DataMatrixEncodingCombo, 5);
        paramGrid.Children.Add(_DataMatrixEncodingCombo);
        _DataMatrixInvertCheck = AddCheck(paramGrid, Tr.T("Common_Reverse"), 1, 0, CkInvert.IsChecked == true, true);
        _SetAutomationId(_DataMatrixInvertCheck, "BarcodeDmInvert");
        _DataMatrixInvertCheck.Checked += (_, _) => { CkInvert.IsChecked = true; _RefreshPreview(); };
        _DataMatrixInvertCheck.Unchecked += (_, _) => { CkInvert.IsChecked = false; _RefreshPreview(); };
        // The black/white invert check has no counterpart control. Its handlers only refresh the
        // preview.
        _DataMatrixBlackWhiteInvertCheck = AddCheck(paramGrid, Tr.T("Barcode_BlackWhiteInvert"), 2, 0, _Target.DataMatrixBlackWhiteInvert, true);
        _SetAutomationId(_DataMatrixBlackWhiteInvertCheck, "BarcodeDmBlackWhiteInvert");
        _DataMatrixBlackWhiteInvertCheck.Checked += (_, _) => { _RefreshPreview(); };
        _DataMatrixBlackWhiteInvertCheck.Unchecked += (_, _) => { _RefreshPreview(); };

        // Each draw-mode check is seeded by comparing DataMatrixDrawMode to one mode, so at most
        // one of the three starts checked. The interplay between them is wired by
        // _WireDataMatrixModeChecks.
        _DataMatrixPointModeCheck = AddCheck(paramGrid, Tr.T("Barcode_PointMode"), 1, 4, _Target.DataMatrixDrawMode == DataMatrixDrawMode.Point, true);
        _DataMatrixCircleModeCheck = AddCheck(paramGrid, Tr.T("Barcode_CircleMode"), 2, 4, _Target.DataMatrixDrawMode == DataMatrixDrawMode.Circle, true);
        _DataMatrixRectangleModeCheck = AddCheck(paramGrid, Tr.T("Barcode_RectangleMode"), 3, 4, _Target.DataMatrixDrawMode == DataMatrixDrawMode.Rectangle, true);
        _SetAutomationId(_DataMatrixPointModeCheck, "BarcodeDmPointMode");
        _SetAutomationId(_DataMatrixCircleModeCheck, "BarcodeDmCircleMode");
        _SetAutomationId(_DataMatrixRectangleModeCheck, "BarcodeDmRectangleMode");
        _WireDataMatrixModeChecks();

        _DataMatrixFixedSizeCheck = AddCheck(paramGrid, Tr.T("Barcode_FixedSize"), 3, 0, CkFixedSize.IsChecked == true, true);
        _SetAutomationId(_DataMatrixFixedSizeCheck, "BarcodeDmFixedSize");

        // Diameter input: only visible in Circle mode
        _CircleDiameterPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        _CircleDiameterPanel.Children.Add(new TextBlock { Text = Tr.T("Common_Diameter"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) });
        _CircleDiameterBox = new TextBox { Width = 58, Height = 22, TextAlignment = TextAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center };
        _SetAutomationId(_CircleDiameterBox, "BarcodeDmCircleDiameter");
        _CircleDiameterPanel.Children.Add(_CircleDiameterBox);
        _CircleDiameterPanel.Children.Add(new TextBlock { Text = Tr.T("Common_Millimeter"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) });
        // The diameter panel and the rectangle height panel share row 4, columns 0–2, so they
        // overlap. Each one's visibility follows its own mode check.
        Grid.SetRow(_CircleDiameterPanel, 4);
        Grid.SetColumn(_CircleDiameterPanel, 0);
        Grid.SetColumnSpan(_CircleDiameterPanel, 3);
        paramGrid.Children.Add(_CircleDiameterPanel);

        // Rectangle mode exclusive parameter
        _RectangleHeightPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        _RectangleHeightPanel.Children.Add(new TextBlock { Text = Tr.T("Barcode_CodeHeight"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) });
        _RectangleHeightBox = new TextBox { Width = 58, Height = 22, TextAlignment = TextAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center };
        _SetAutomationId(_RectangleHeightBox, "BarcodeDmRectangleHeight");
        _RectangleHeightPanel.Children.Add(_RectangleHeightBox);
        _RectangleHeightPanel.Children.Add(new TextBlock { Text = Tr.T("Common_Millimeter"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) });
        Grid.SetRow(_RectangleHeightPanel, 4);
        Grid.SetColumn(_RectangleHeightPanel, 0);
        Grid.SetColumnSpan(_RectangleHeightPanel, 3);
        paramGrid.Children.Add(_RectangleHeightPanel);
        _DataMatrixCircleModeCheck.Checked += (_, _) => { _CircleDiameterPanel.Visibility = Visibility.Visible; _RefreshPreview(); };
        _DataMatrixCircleModeCheck.Unchecked += (_, _) => { _CircleDiameterPanel.Visibility = Visibility.Collapsed; _RefreshPreview(); };
        _DataMatrixRectangleModeCheck.Checked += (_, _) => { _RectangleHeightPanel.Visibility = Visibility.Visible; _RefreshPreview(); };
        _DataMatrixRectangleModeCheck.Unchecked += (_, _) => { _RectangleHeightPanel.Visibility = Visibility.Collapsed; _RefreshPreview(); };
        // AddCheck sets the starting IsChecked before these Checked handlers are attached, so they
        // never fire for it. The starting visibility is therefore set here from the stored draw
        // mode.
        if (_Target.DataMatrixDrawMode == DataMatrixDrawMode.Circle)
            _CircleDiameterPanel.Visibility = Visibility.Visible;
        if (_Target.DataMatrixDrawMode == DataMatrixDrawMode.Rectangle)
            _RectangleHeightPanel.Visibility = Visibility.Visible;

        // The module width box starts empty. Its handler is attached before the box is filled
        // below, so the assignment there updates the dependent controls and refreshes the preview.
        _DataMatrixModuleWidthBox = AddValue(paramGrid, Tr.T("Barcode_NarrowBarWidth"), "", Tr.T("Common_Millimeter"), 5, 0);
        _SetAutomationId(_DataMatrixModuleWidthBox, "BarcodeDmModuleWidth");
        _DataMatrixModuleWidthBox.TextChanged += (_, _) => { _UpdateDataMatrixDependentControls(); _RefreshPreview(); };
        // Only derives a module width when the target has a real width, which avoids a zero width
        // giving a zero module. Otherwise the box stays empty.
        if (Math.Abs(TargetWidth) > 0.001)
        {
            try
            {
                var previewEncoder = _GetEncodeBarCode();
                // Builds a plain matrix with no inversion and zero margins, so its column count is
                // the number of modules across the symbol.
                var matrix = previewEncoder.BuildPreviewMatrix(previewEncoder.Content ?? "", false, 0, 0, 0, 0);
                var columns = matrix.GetLength(1);
                if (columns > 0)
                {
                    // Module width is the absolute target width divided by the columns. For
                    // example, a width of 10 with 24 columns gives 0.41666…, shown as "0.417".
                    var module = Math.Abs(TargetWidth) / columns;
                    _DataMatrixModuleWidthBox.Text = module.ToString("0.###", CultureInfo.InvariantCulture);
                }
            }
            catch (Exception) { _DataMatrixModuleWidthBox.Text = "0.33"; }
        }
        _DataMatrixFixedXBox = AddSmallValue(paramGrid, "X", TbFixedX.Text, Tr.T("Common_Millimeter"), 5, 3);
        _DataMatrixFixedYBox = AddSmallValue(paramGrid, "Y", TbFixedY.Text, Tr.T("Common_Millimeter"), 6, 3);
        _SetAutomationId(_DataMatrixFixedXBox, "BarcodeDmFixedX");
        _SetAutomationId(_DataMatrixFixedYBox, "BarcodeDmFixedY");
        _DataMatrixFixedSizeCheck.Checked += (_, _) => { CkFixedSize.IsChecked = true; _RefreshPreview(); };
        _DataMatrixFixedSizeCheck.Unchecked += (_, _) => { CkFixedSize.IsChecked = false; _RefreshPreview(); };

        // Index 0 is the minimum-size choice, and the later entries are fixed square sizes. The
        // positions must line up with DataMatrixSizeOptions, which the lookup below indexes with
        // the same numbers.
        var sizes = new[] { Tr.T("Barcode_MinSize"), "10 × 10", "12 × 12", "14 × 14", "16 × 16", "18 × 18", "20 × 20", "22 × 22", "24 × 24", "26 × 26", "32 × 32", "36 × 36", "40 × 40", "44 × 44", "48 × 48", "52 × 52", "64 × 64", "72 × 72", "80 × 80", "88 × 88", "96 × 96", "104 × 104", "120 × 120", "132 × 132", "144 × 144" };
        _DataMatrixSizeCombo = AddComboRow(paramGrid, Tr.T("Barcode_Matrix"), sizes, 8, 0, 110);
        _SetAutomationId(_DataMatrixSizeCombo, "BarcodeDmMatrixSize");
        var selectedSizeIndex = 0;
        // Searches from index 1 for the option equal to the stored symbol size. If the size is
        // null or has no match, the selection stays at index 0, the minimum-size entry.
        if (_Target.DataMatrixSymbolSize.HasValue)
        {
            for (var i = 1; i < DataMatrixSizeOptions.Length; i++)
            {
                var option = DataMatrixSizeOptions[i];
                if (option.HasValue && option.Value.Equals(_Target.DataMatrixSymbolSize.Value))
                {
                    selectedSizeIndex = i;
                    break;
                }
            }
        }
        _DataMatrixSizeCombo.SelectedIndex = selectedSizeIndex;
        _DataMatrixSizeCombo.SelectionChanged += (_, _) => { _UpdateDataMatrixDependentControls(); _RefreshPreview(); };

        _DataMatrixDotMultiplierCombo = AddComboRow(paramGrid, Tr.T("Barcode_DotMultiplier"), new[] { "N=1", "N=2", "N=3", "N=4", "N=5" }, 7, 3, 64);
        _SetAutomationId(_DataMatrixDotMultiplierCombo, "BarcodeDmDotMultiplier");
        // The multiplier is stored starting at 1, and the list starts at index 0. For example, a
        // multiplier of 3 selects index 2 ("N=3"), and 0 or anything below is clamped to index 0.
        _DataMatrixDotMultiplierCombo.SelectedIndex = Math.Max(0, Math.Min(4, _Target.DataMatrixDotMultiplier - 1));
        _DataMatrixDotMultiplierCombo.SelectionChanged += (_, _) => { _UpdateDataMatrixDependentControls(); _RefreshPreview(); };
        _DataMatrixErrorCorrectionCombo = AddComboRow(paramGrid, Tr.T("Barcode_ErrorCorrectionLevel"), new[] { "0", "1", "2", "3", "4", "5", "6", "7", "8" }, 8, 3, 64);
        _SetAutomationId(_DataMatrixErrorCorrectionCombo, "BarcodeDmErrorCorrection");
        // Clamps the stored level to the nine listed entries, 0 through 8. For example, 9 selects
        // "8".
        _DataMatrixErrorCorrectionCombo.SelectedIndex = Math.Max(0,Math.Min(8, _Target.DataMatrixErrorCorrectionLevel));
        _DataMatrixErrorCorrectionCombo.SelectionChanged += (_, _) => { _UpdateDataMatrixDependentControls(); _RefreshPreview(); };
        _DataMatrixDotMultiplierCombo.ToolTip = Tr.T("Barcode_DotMultiplierTip");
        _DataMatrixErrorCorrectionCombo.ToolTip = Tr.T("Barcode_ErrorCorrectionTip");

        _DataMatrixDeleteCenterCheck = AddCheck(paramGrid, Tr.T("Barcode_DeleteCenter"), 9, 3, _Target.DataMatrixDeleteCenter, true);
        _DataMatrixDeleteCenterCountBox = AddSmallValue(paramGrid, Tr.T("Common_Count"), _Target.DataMatrixDeleteCenterCount.ToString(), "", 10, 3);
        _SetAutomationId(_DataMatrixDeleteCenterCheck, "BarcodeDmDeleteCenter");
        _SetAutomationId(_DataMatrixDeleteCenterCountBox, "BarcodeDmDeleteCenterCount");
        // The count is editable only while delete-center is checked. The handlers below keep it
        // that way when the check is toggled.
        _DataMatrixDeleteCenterCountBox.IsEnabled = _DataMatrixDeleteCenterCheck.IsChecked == true;
        _DataMatrixDeleteCenterCheck.Checked += (_, _) => { _DataMatrixDeleteCenterCountBox.IsEnabled = true; _RefreshPreview(); };
        _DataMatrixDeleteCenterCheck.Unchecked += (_, _) => { _DataMatrixDeleteCenterCountBox.IsEnabled = false; _RefreshPreview(); };
        _DataMatrixDeleteCenterCountBox.TextChanged += (_, _) => { _UpdateDataMatrixDependentControls(); _RefreshPreview(); };

        // Runs once after every control it may depend on has been created and seeded.
        _UpdateDataMatrixDependentControls();
        var quietZone = new GroupBox
        {
            Header = Tr.T("Barcode_QuietZone"),
            Margin = new Thickness(0, 4, 0, 8),
            Padding = new Thickness(8, 4, 8, 4)
        };
        Grid.SetRow(quietZone, 2);
        detail.Children.Add(quietZone);
        var quietPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        quietZone.Content = quietPanel;
        // Each quiet-zone box edits one of the existing margin text boxes, passed in, under its
        // own automation id.
        AddQuietBox(quietPanel, Tr.T("Barcode_QuietTop"), TbMarginTop, "BarcodeDmQuietTop");
        AddQuietBox(quietPanel, Tr.T("Barcode_QuietLeft"), TbMarginLeft, "BarcodeDmQuietLeft");
        AddQuietBox(quietPanel, Tr.T("Barcode_QuietRight"), TbMarginRight, "BarcodeDmQuietRight");
        AddQuietBox(quietPanel, Tr.T("Barcode_QuietBottom"), TbMarginBottom, "BarcodeDmQuietBottom");

        // The action buttons go in the last of the four detail rows, below the quiet zone.
        _AddActionButtons(detail, 3);

        // 0.5 is the default diameter. It is used when either target dimension is about zero or
        // when building the trial matrix fails.
        _InitialCircleDiameter = 0.5;
        if (Math.Abs(TargetWidth) > 0.001 && Math.Abs(TargetHeight) > 0.001)
        {
            try
            {
                var defaultBarCode = _GetEncodeBarCode();
                var matrix = defaultBarCode.BuildPreviewMatrix(defaultBarCode.Content ?? "", false, 0, 0, 0, 0);
                var columns = matrix.GetLength(1);
                var rows = matrix.GetLength(0);
                if (columns > 0 && rows > 0)
                {
                    // Works out the diameter from the target size. For example, with width 12,
                    // height 12, a 24×24 matrix and multiplier 2: each module is 0.5, each dot is
                    // 0.25, 0.25×0.42 is 0.105, and doubling gives 0.21. The result is 0.84 of the
                    // smaller dot side.
                    var moduleWidth = Math.Abs(TargetWidth / columns);
                    var moduleHeight = Math.Abs(TargetHeight / rows);
                    var dotMultiplier = _GetSelectedDataMatrixDotMultiplier();
                    var dotWidth = moduleWidth / dotMultiplier;
                    var dotHeight = moduleHeight / dotMultiplier;
                    var diameter = Math.Min(dotWidth, dotHeight) * 0.42;
                    _InitialCircleDiameter = diameter * 2;
                    _CircleDiameterBox.Text = _InitialCircleDiameter.ToString("0.###", CultureInfo.InvariantCulture);
                }
            }
            catch (Exception) { _CircleDiameterBox.Text = _InitialCircleDiameter.ToString("0.###", CultureInfo.InvariantCulture); }
        }
        else
            _CircleDiameterBox.Text = _InitialCircleDiameter.ToString("0.###", CultureInfo.InvariantCulture);
        // The starting rectangle height is the target's height, formatted to at most three
        // decimals.
        if (_RectangleHeightBox is not null)
        {
            _InitialRectangleHeight = TargetHeight;
            _RectangleHeightBox.Text = _InitialRectangleHeight.ToString("0.###", CultureInfo.InvariantCulture);
        }
        // A final refresh so the first preview reflects every value seeded above, including the
        // boxes whose handlers did not fire.
        _RefreshPreview();
    }

    #endregion
}
