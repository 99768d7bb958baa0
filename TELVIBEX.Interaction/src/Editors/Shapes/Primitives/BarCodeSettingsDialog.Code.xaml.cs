/*
 * Builds a second, code-only "user define" page for the barcode dialog and provides small
 * control-building helpers for the class. The page hides whatever RootGrid already holds and adds
 * a grid with four rows: preview and description, settings, quiet zone, and OK/Cancel. Initial
 * values come from the standard page's controls (PreviewImage, TbContent, CkInvert, CkFixedSize,
 * TbFixed*, TbMargin*) and from _Target. The new controls are kept in fields, and their change
 * events call _RefreshPreview or _UpdateDataMatrixDependentControls. The three DataMatrix
 * draw-mode checks act as a mutually exclusive group through _WireDataMatrixModeChecks and
 * _UdSetCheckedWithoutActions.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TELVIBEX.Core.Shapes;
using TextAlignment = System.Windows.TextAlignment;
using TELVIBEX.Core.Shapes.Primitives;

namespace TELVIBEX.Interaction.Editors.Shapes.Primitives
{
    // Barcode settings dialog: user-define page and shared control helpers.
    public partial class BarCodeSettingsDialog
    {
        // User-define-only page. All controls of the standard page are collapsed
        // and replaced by a dedicated layout.
        private void _UseUserDefineLayout()
        {
            foreach (var child in RootGrid.Children)
            {
                ((UIElement)child).Visibility = Visibility.Collapsed;
            }

            Title = TELVIBEX.Resources.Localization.Tr.T("Barcode_UserDefineTitle");

            // The settings row needs 706 px of fixed widths: 266 for the left column, plus a 14 px
            // margin, plus 426 for the six middle columns. A width of 720 leaves a little room
            // beyond that.
            Width = 720;
            var panel = new Grid();
            // Spanning four rows lets the new panel use more of RootGrid than its first row. WPF
            // clamps the span if RootGrid has fewer rows.
            Grid.SetRowSpan(panel, 4);
            RootGrid.Children.Add(panel);
            // The four Auto rows are used as follows: 0 holds preview and description, 1 holds
            // settings, 2 holds the quiet zone group, and 3 holds the buttons placed by
            // _AddActionButtons(panel, 3).
            panel.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            panel.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            panel.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            panel.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});

            var top = new Grid{ Margin=new Thickness(0,0,0,6) };
            top.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(266)});
            top.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
            Grid.SetRow(top,0);
            panel.Children.Add(top);

            var preview = new System.Windows.Controls.Image
            {
                Source = PreviewImage.Source,
                Width = 96,
                Height = 96,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            _SetAutomationId(preview, "BarcodeUdPreview");
            // Nearest-neighbour scaling keeps module edges hard when the bitmap is enlarged to
            // 96×96, instead of smoothing them.
            RenderOptions.SetBitmapScalingMode(preview, BitmapScalingMode.NearestNeighbor);
            _UserDefinePreviewImage = preview;

            var previewText = new TextBlock
            {
                Text = PreviewText.Text,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                FontSize = 14,
                Margin = new Thickness(0,4,0,0)
            };
            _SetAutomationId(previewText, "BarcodeUdPreviewText");
            // Stored like the image so the same class can update the text under the preview.
            _UserDefinePreviewText = previewText;

            var previewPanel = new Grid();
            previewPanel.RowDefinitions.Add(new RowDefinition{Height=new GridLength(1,GridUnitType.Star)});
            previewPanel.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            Grid.SetRow(preview,0);
            Grid.SetRow(previewText,1);
            previewPanel.Children.Add(preview);
            previewPanel.Children.Add(previewText);
            top.Children.Add(new System.Windows.Controls.Border
            {
                Height= 148,
                Background=System.Windows.Media.Brushes.White,
                BorderBrush=new SolidColorBrush(Color.FromRgb(130,135,144)),
                BorderThickness=new Thickness(1),
                Child=previewPanel
            });
            var description = new System.Windows.Controls.Border
            {
                Height= 148,
                Margin=new Thickness(12,0,0,0),
                Background=System.Windows.Media.Brushes.White,
                BorderBrush=new SolidColorBrush(Color.FromRgb(130,135,144)),
                BorderThickness=new Thickness(1),
                Child=new ScrollViewer
                {
                    VerticalScrollBarVisibility=ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,
                    Content=new TextBlock
                    {
                        Margin=new Thickness(6),
                        TextWrapping=TextWrapping.Wrap,
                        FontSize=11,
                        Text=TELVIBEX.Resources.Localization.Tr.T("Barcode_DescUserDefine")
                    }
                }
            };
            Grid.SetColumn(description,1);
            top.Children.Add(description);

            // Uses the same 266 px / star column split as the top grid, so the content column
            // lines up under the preview and the middle grid lines up under the description.
            var settings = new Grid{ Margin = new Thickness(0,0,0,6) };
            settings.ColumnDefinitions.Add(new ColumnDefinition(){Width=new GridLength(266)});
            settings.ColumnDefinitions.Add(new ColumnDefinition(){Width=new GridLength(1,GridUnitType.Star)});
            Grid.SetRow(settings,1);
            panel.Children.Add(settings);

            var left = new StackPanel();
            settings.Children.Add(left);

            var textValid = new StackPanel{Orientation=Orientation.Horizontal, Margin=new Thickness(0,2,0,2)};
            textValid.Children.Add(new TextBlock{Text=TELVIBEX.Resources.Localization.Tr.T("Common_Text"), Width=54, VerticalAlignment=System.Windows.VerticalAlignment.Center});
            // Mirrors CkTextValid as a read-only indicator. With hit testing and focus turned off,
            // neither mouse nor keyboard can toggle it.
            var udTextValid = new CheckBox{Content=TELVIBEX.Resources.Localization.Tr.T("Barcode_Valid"), IsChecked=CkTextValid.IsChecked, IsHitTestVisible=false, Focusable=false, VerticalAlignment=System.Windows.VerticalAlignment.Center};
            _SetAutomationId(udTextValid, "BarcodeUdValid");
            textValid.Children.Add(udTextValid);
            left.Children.Add(textValid);

            var udContent = new TextBox { Text= TbContent.Text, AcceptsReturn=true, Height=80, Padding=new Thickness(4), VerticalScrollBarVisibility=ScrollBarVisibility.Auto, HorizontalScrollBarVisibility=ScrollBarVisibility.Auto };
            _SetAutomationId(udContent, "BarcodeUdContent");
            // The box accepts Return, but line breaks are stripped. Assigning Text inside this
            // handler re-enters it. Pasting "AB\r\nC" goes through these steps: the \n pass sets
            // "AB\rC", the nested \r pass sets "ABC", the innermost call refreshes, and the two
            // outer calls then find no breaks and refresh as well. One edit can therefore refresh
            // the preview up to three times.
            udContent.TextChanged += (_, _) =>
            {
                if (udContent.Text.Contains('\n')) udContent.Text = udContent.Text.Replace("\n", "");
                if (udContent.Text.Contains('\r')) udContent.Text = udContent.Text.Replace("\r", "");
                _RefreshPreview();
            };
            left.Children.Add(new System.Windows.Controls.Border{Height=84,Background=System.Windows.Media.Brushes.White,BorderBrush=new SolidColorBrush(Color.FromRgb(130,135,144)),BorderThickness=new Thickness(1),Child=udContent});
            _UserDefineContentBox = udContent;
            // Turns off the standard page's show-text check every time this page is built.
            CkShowText.IsChecked = false;

            // A bordered grey area with no child. It only takes up the space below the content
            // box.
            left.Children.Add(new System.Windows.Controls.Border
            {
                Height= 256,
                Margin=new Thickness(0,8,0,0),
                Background=new SolidColorBrush(Color.FromRgb(238,238,238)),
                BorderBrush=new SolidColorBrush(Color.FromRgb(130,135,144)),
                BorderThickness=new Thickness(1)
            });

            var middle = new Grid{ Margin = new Thickness(14,0,0,0) };
            Grid.SetColumn(middle,1);
            settings.Children.Add(middle);
            // Creates rows 0–10. Row 8 is 86 px high and every other row is 26 px, for 346 px in
            // total. The row and column spinners are placed in rows 8 and 9.
            for(int i=0;i<11;i++) middle.RowDefinitions.Add(new RowDefinition{Height=new GridLength(i==8? 86:26)});
            middle.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(104)});
            middle.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(72)});
            middle.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(40)});
            middle.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(82)});
            middle.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(72)});
            middle.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(56)});

            // Each mode check starts checked only if _Target.DataMatrixDrawMode equals its mode,
            // so at most one of the three starts checked. AddCheck spans two columns, so checks in
            // column 3 cover columns 3–4 (154 px).
            _DataMatrixPointModeCheck = AddCheck(middle, TELVIBEX.Resources.Localization.Tr.T("Barcode_PointMode"), 0, 3, _Target.DataMatrixDrawMode == DataMatrixDrawMode.Point, true);
            _UserDefineInvertCheck = AddCheck(middle, TELVIBEX.Resources.Localization.Tr.T("Common_Reverse"), 0, 0, CkInvert.IsChecked == true, true);
            _SetAutomationId(_DataMatrixPointModeCheck, "BarcodeUdPointMode");
            _SetAutomationId(_UserDefineInvertCheck, "BarcodeUdInvert");
            // The handlers are attached after IsChecked is set, so the initial state does not
            // trigger a refresh.
            _UserDefineInvertCheck.Checked += (_, _) => _RefreshPreview();
            _UserDefineInvertCheck.Unchecked += (_, _) => _RefreshPreview();
            _DataMatrixCircleModeCheck = AddCheck(middle, TELVIBEX.Resources.Localization.Tr.T("Barcode_CircleMode"), 1, 3, _Target.DataMatrixDrawMode == DataMatrixDrawMode.Circle, true);
            _SetAutomationId(_DataMatrixCircleModeCheck, "BarcodeUdCircleMode");

            _UserDefineBlackWhiteInvertCheck = AddCheck(middle, TELVIBEX.Resources.Localization.Tr.T("Barcode_BlackWhiteInvert"), 1, 0, _Target.DataMatrixBlackWhiteInvert, true);
            _SetAutomationId(_UserDefineBlackWhiteInvertCheck, "BarcodeUdBlackWhiteInvert");
            _UserDefineBlackWhiteInvertCheck.Checked += (_, _) => _RefreshPreview();
            _UserDefineBlackWhiteInvertCheck.Unchecked += (_, _) => _RefreshPreview();

            _DataMatrixRectangleModeCheck = AddCheck(middle, TELVIBEX.Resources.Localization.Tr.T("Barcode_RectangleMode"), 2, 3, _Target.DataMatrixDrawMode == DataMatrixDrawMode.Rectangle, true);
            _SetAutomationId(_DataMatrixRectangleModeCheck, "BarcodeUdRectangleMode");
            _WireDataMatrixModeChecks();

            // The fixed-size check and its X/Y boxes start from the standard page's CkFixedSize,
            // TbFixedX and TbFixedY.
            _UserDefineFixedSizeCheck = AddCheck(middle, TELVIBEX.Resources.Localization.Tr.T("Barcode_FixedSize"), 3, 3, CkFixedSize.IsChecked==true, true);
            _UserDefineFixedXBox = AddSmallValue(middle, "X", TbFixedX.Text, TELVIBEX.Resources.Localization.Tr.T("Common_Millimeter"), 4, 3);
            _UserDefineFixedYBox = AddSmallValue(middle, "Y", TbFixedY.Text, TELVIBEX.Resources.Localization.Tr.T("Common_Millimeter"), 5, 3);
            _SetAutomationId(_UserDefineFixedSizeCheck, "BarcodeUdFixedSize");
            _SetAutomationId(_UserDefineFixedXBox, "BarcodeUdFixedX");
            _SetAutomationId(_UserDefineFixedYBox, "BarcodeUdFixedY");

            _UserDefineModuleWidthBox = AddValue(middle, TELVIBEX.Resources.Localization.Tr.T("Barcode_NarrowBarWidth"), "", TELVIBEX.Resources.Localization.Tr.T("Common_Millimeter"), 4, 0);
            _SetAutomationId(_UserDefineModuleWidthBox, "BarcodeUdModuleWidth");
            _UserDefineModuleWidthBox.TextChanged += (_, _) => _RefreshPreview();

            // Initialize the module width from the target width and the column count.
            if (Math.Abs(TargetWidth) > 0.001 && _Target.UserDefineColumns > 0)
            {
                // The module width is the absolute target width divided by the column count. For
                // example, a width of 10 with 24 columns gives 0.41666…, written as "0.417". The
                // guard above avoids a zero width and division by zero. Invariant culture keeps
                // the decimal point a dot.
                var defaultModule = Math.Abs(TargetWidth) / _Target.UserDefineColumns;
                _UserDefineModuleWidthBox.Text = defaultModule.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                // Fallback used when the width is close to zero or the column count is not
                // positive.
                _UserDefineModuleWidthBox.Text = "0.33";
            }

            // Rows sit in grid row 8 and columns in grid row 9, both starting at column 1. Their
            // text is seeded from _Target before any handlers exist.
            _UserDefineRowsBox = AddSpinnerRow(middle, TELVIBEX.Resources.Localization.Tr.T("Barcode_Row"), _Target.UserDefineRows.ToString(), 8, 1, "BarcodeUdRows");
            _UserDefineColumnsBox = AddSpinnerRow(middle, TELVIBEX.Resources.Localization.Tr.T("Barcode_Column"), _Target.UserDefineColumns.ToString(), 9, 1, "BarcodeUdColumns");
            // Attached after seeding, so building the page does not refresh the preview through
            // these boxes.
            _UserDefineRowsBox.TextChanged += (_, _) => _RefreshPreview();
            _UserDefineColumnsBox.TextChanged += (_, _) => _RefreshPreview();
            _UserDefineFixedSizeCheck.Checked += (_, _) => _UpdateDataMatrixDependentControls();
            _UserDefineFixedSizeCheck.Unchecked += (_, _) => _UpdateDataMatrixDependentControls();
            // Called once so the initial fixed-size and mode state is applied without waiting for
            // a toggle.
            _UpdateDataMatrixDependentControls();

            var quiet = new GroupBox{Header=TELVIBEX.Resources.Localization.Tr.T("Barcode_QuietZone"), Margin=new Thickness(0,4,0,8), Padding=new Thickness(8,4,8,4)};
            Grid.SetRow(quiet,2);
            panel.Children.Add(quiet);
            var quietStack = new StackPanel{Orientation=Orientation.Horizontal};
            quiet.Content=quietStack;
            // Each quiet-zone box is paired with the matching margin textbox of the standard page,
            // in the order top, left, right, bottom.
            AddQuietBox(quietStack, TELVIBEX.Resources.Localization.Tr.T("Barcode_QuietTop"), TbMarginTop, "BarcodeUdQuietTop");
            AddQuietBox(quietStack, TELVIBEX.Resources.Localization.Tr.T("Barcode_QuietLeft"), TbMarginLeft, "BarcodeUdQuietLeft");
            AddQuietBox(quietStack, TELVIBEX.Resources.Localization.Tr.T("Barcode_QuietRight"), TbMarginRight, "BarcodeUdQuietRight");
            AddQuietBox(quietStack, TELVIBEX.Resources.Localization.Tr.T("Barcode_QuietBottom"), TbMarginBottom, "BarcodeUdQuietBottom");

            _AddActionButtons(panel, 3);
            // This final refresh runs after every field the preview may read has been assigned.
            _RefreshPreview();
        }

        // Small horizontal "label value unit" row.  Edits are copied back
        // to the source textbox.
        private static void AddTextSettingRow(StackPanel parent, string label, TextBox sourceBox, string unit, string automationId)
        {
            // The copy goes one way only. The new box starts with sourceBox's text, and every
            // change is written back to sourceBox. Later changes to sourceBox are not shown here.
            var row=new StackPanel{Orientation=Orientation.Horizontal, Margin=new Thickness(0,1,0,0)};
            row.Children.Add(new TextBlock{Text=label, Width=88, VerticalAlignment=System.Windows.VerticalAlignment.Center});
            var tb = new TextBox{Width=64, Height=20, Text=sourceBox.Text, TextAlignment=TextAlignment.Right, VerticalContentAlignment=System.Windows.VerticalAlignment.Center};
            _SetAutomationId(tb, automationId);
            tb.TextChanged += (_,_) => sourceBox.Text=tb.Text;
            row.Children.Add(tb);
            row.Children.Add(new TextBlock{Text=unit, Margin=new Thickness(4,0,0,0), VerticalAlignment=System.Windows.VerticalAlignment.Center});
            parent.Children.Add(row);
        }

        // Small icon button that opens the fill settings.  It is shown only
        // while the given fill checkbox is checked.
        private Button _CreateFillSettingsButton(CheckBox fillCheck, Action? afterSettings = null)
        {
            // The icon is obtained by calling the icon markup extension directly from code, with
            // no service provider. The cast expects it to return an ImageSource.
            var image=new System.Windows.Controls.Image{Source=(ImageSource)new TELVIBEX.Presentation.IconResourceExtension("Prop-Hatch").ProvideValue(null!),Width=16,Height=16};
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            var button=new Button
            {
                Width=22,
                Height=22,
                Margin=new Thickness(6,0,0,0),
                Padding=new Thickness(2),
                ToolTip=TELVIBEX.Resources.Localization.Tr.T("Barcode_FillSettingsTip"),
                Background=System.Windows.Media.Brushes.Transparent,
                BorderThickness=new Thickness(1),
                BorderBrush=new SolidColorBrush(Color.FromRgb(128,128,128)),
                Visibility=fillCheck.IsChecked==true? Visibility.Visible:Visibility.Hidden,
                Content=image
            };
            fillCheck.Checked+=(_,_)=>button.Visibility=Visibility.Visible;
            fillCheck.Unchecked+=(_,_)=>button.Visibility=Visibility.Hidden;
            // afterSettings runs only after BtnFillSettings_Click returns, and is skipped when it
            // is null.
            button.Click+=(s,e)=>{BtnFillSettings_Click(s,e);afterSettings?.Invoke();};
            return button;
        }

        // Standard OK/Cancel action buttons.
        private void _AddActionButtons(Grid panel, int row)
        {
            // The buttons sit centred in the given row of the caller's grid.
            var stack=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Center};
            Grid.SetRow(stack,row);panel.Children.Add(stack);
            // IsDefault makes Enter press OK, and IsCancel makes Esc press Cancel. In a modal WPF
            // window the cancel button closes the dialog without any handler here.
            var ok=new Button{Content=TELVIBEX.Resources.Localization.Tr.T("Common_OK"),IsDefault=true};
            var cancel=new Button{Content=TELVIBEX.Resources.Localization.Tr.T("Common_Cancel"),IsCancel=true};
            _SetAutomationId(ok,"BarcodeOk");_SetAutomationId(cancel,"BarcodeCancel");
            // If an "ActionButton" style can be found from this window, both buttons use it.
            // Otherwise they get fixed 80×26 sizes with 6 px side margins.
            if(TryFindResource("ActionButton") is Style actionButtonStyle)
            {
                ok.Style=actionButtonStyle;cancel.Style=actionButtonStyle;
            }
            else
            {
                ok.Width=cancel.Width=80;
                ok.Height=cancel.Height=26;
                ok.Margin=cancel.Margin=new Thickness(6,0,6,0);
            }
            // Only OK gets a click handler, so any saving goes through OkBtn_Click.
            ok.Click+=OkBtn_Click;
            stack.Children.Add(ok);
            stack.Children.Add(cancel);
        }

        private static void AddLabel(Grid grid, string text, int row, int column)
        {
            // The label is vertically centred to line up with the checks and value boxes in the
            // same grid row.
            var label=new TextBlock{Text=text,VerticalAlignment=System.Windows.VerticalAlignment.Center};
            Grid.SetRow(label,row); Grid.SetColumn(label,column);
            grid.Children.Add(label);
        }

        private static CheckBox AddCheck(Grid grid, string text, int row, int column, bool isChecked,
            bool isEnabled, System.Nullable<Thickness> margin = null)
        {
            // The margin defaults to zero when none is passed. Each check spans the given column
            // and the next one, so labels longer than one column are not clipped.
            var cb = new CheckBox{Content=text, IsChecked=isChecked, IsEnabled=isEnabled, Margin=margin ?? new Thickness(0), VerticalAlignment=System.Windows.VerticalAlignment.Center};
            Grid.SetRow(cb,row); Grid.SetColumn(cb,column); Grid.SetColumnSpan(cb,2); grid.Children.Add(cb);
            return cb;
        }

        private void _WireDataMatrixModeChecks()
        {
            // Checking a mode unchecks the other two. Their Unchecked handlers then update the
            // dependent controls and refresh the preview. For example, when switching from Point
            // to Circle, Circle's Checked handler clears Point, and Point's Unchecked handler does
            // the update and refresh. Rectangle is already false, so it raises nothing.
            _DataMatrixPointModeCheck!.Checked += (_,_)=>_UdSetCheckedWithoutActions(_DataMatrixPointModeCheck);
            _DataMatrixCircleModeCheck!.Checked += (_,_)=>_UdSetCheckedWithoutActions(_DataMatrixCircleModeCheck);
            _DataMatrixRectangleModeCheck!.Checked += (_,_)=>_UdSetCheckedWithoutActions(_DataMatrixRectangleModeCheck);
            _DataMatrixPointModeCheck!.Unchecked += (_,_)=>{_UpdateDataMatrixDependentControls();_RefreshPreview();};
            _DataMatrixCircleModeCheck!.Unchecked += (_,_)=>{_UpdateDataMatrixDependentControls();_RefreshPreview();};
            _DataMatrixRectangleModeCheck!.Unchecked += (_,_)=>{_UpdateDataMatrixDependentControls();_RefreshPreview();};
        }

        /// <summary>
        /// Leaves the given mode the only one checked. Unchecking the others runs their Unchecked
        /// handlers, which update the dependent controls and the preview.
        /// </summary>
        private void _UdSetCheckedWithoutActions(CheckBox selected)
        {
            // Identity is compared with ReferenceEquals, and null fields are skipped. Setting an
            // already-false check to false raises no Unchecked, so only the previously checked
            // mode runs its handlers.
            foreach (var check in new[]{_DataMatrixPointModeCheck,_DataMatrixCircleModeCheck,_DataMatrixRectangleModeCheck})
                if (check is not null && !ReferenceEquals(check,selected)) check.IsChecked=false;
        }

        /// <summary>
        /// The DataMatrix page's fixed text size boxes are editable only while its fixed-size check
        /// is on, from now on.
        /// </summary>
        private void _SyncDataMatrixFixedTextState()
        {
            // The local function reads the fields each time it runs, so the handlers always use
            // their current values. If the check is missing, both boxes are disabled and no
            // handlers are attached.
            void Sync()
            {
                bool on=_DataMatrixFixedTextCheck?.IsChecked==true;
                if(_DataMatrixFixedTextXBox!=null) _DataMatrixFixedTextXBox.IsEnabled=on;
                if(_DataMatrixFixedTextYBox!=null) _DataMatrixFixedTextYBox.IsEnabled=on;
            }
            Sync();
            if(_DataMatrixFixedTextCheck==null) return;
            _DataMatrixFixedTextCheck.Checked+=(_,_)=>Sync();
            _DataMatrixFixedTextCheck.Unchecked+=(_,_)=>Sync();
        }

        /// <summary>
        /// The DataMatrix page's custom display text box is editable only while its check is on,
        /// from now on.
        /// </summary>
        private void _SyncDataMatrixCustomTextState()
        {
            // Same pattern as the fixed-text sync. If _DataMatrixCustomTextCheck is null, the box
            // stays disabled because the null-conditional comparison yields false.
            void Sync()
            {
                if(_DataMatrixCustomTextBox!=null) _DataMatrixCustomTextBox.IsEnabled=_DataMatrixCustomTextCheck?.IsChecked==true;
            }
            Sync();
            if(_DataMatrixCustomTextCheck==null) return;
            _DataMatrixCustomTextCheck.Checked+=(_,_)=>Sync();
            _DataMatrixCustomTextCheck.Unchecked+=(_,_)=>Sync();
        }
    }
}
