/*
 * A WPF dialog that lists installed font families, lets the user pick a family and then one of its
 * faces, previews that face, and exposes the local file path of the chosen face in ResultPath.
 * Selecting a family refills AvailableStyles and auto-selects a face. That selection fires the
 * style handler, which updates the preview and ResultPath, so ResultPath always follows the
 * selected face. OK closes the dialog with true only when a file path was resolved. A separate
 * converter turns FontFamily values into display names for bindings.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using TELVIBEX.Interaction.Utilities;

namespace TELVIBEX.Interaction.Editors.Shapes;

public partial class FontSelectionDialog : Window, INotifyPropertyChanged {
    public class TypefaceItem {
        public string Name { get; set; }
        public Typeface Typeface { get; set; }
    }

    public ObservableCollection<FontFamily> SystemFontFamilies { get; set; } = new ObservableCollection<FontFamily>();
    public ObservableCollection<TypefaceItem> AvailableStyles { get; set; } = new ObservableCollection<TypefaceItem>();
    public string ResultPath { get; private set; }
    public double SelectedSize { get; set; }

    public FontSelectionDialog(double currentSize, string currentPath) {
        InitializeComponent();
        // Binding against the dialog itself lets the XAML reach the font collections and
        // SelectedSize.
        DataContext = this;

        SelectedSize = currentSize;
        
        LoadSystemFonts();

        if (SystemFontFamilies.Count > 0) {
            // Prefers the first family whose Source contains "Arial" and otherwise takes the first
            // in sorted order. Setting SelectedItem runs FontListBox_SelectionChanged, which fills
            // the face list.
            var defaultFont = SystemFontFamilies.FirstOrDefault(f => f.Source.Contains("Arial")) ?? SystemFontFamilies.First();
            FontListBox.SelectedItem = defaultFont;
        }
    }

    private void LoadSystemFonts() {
        // Families whose display name passes HasChineseName get key 0 and sort ahead of the rest
        // (key 1). Within each group, names sort case-insensitively in the current culture.
        var systemFonts = Fonts.SystemFontFamilies
            .Select(f => new { Family = f, Name = FontPackNaming.ResolveFamilyDisplayName(f) })
            .OrderBy(x => FontPackNaming.HasChineseName(x.Name) ? 0 : 1)
            .ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase);
        foreach (var item in systemFonts) {
            SystemFontFamilies.Add(item.Family);
        }
    }

    private void FontListBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
        if (FontListBox.SelectedItem is FontFamily family) {
            AvailableStyles.Clear();
            // Faces are ordered by OpenType weight, so Normal (400) comes before Bold (700), and
            // then by the name of the style.
            var typefaces = family.FamilyTypefaces.OrderBy(t => t.Weight.ToOpenTypeWeight()).ThenBy(t => t.Style.ToString());
            foreach (var tf in typefaces) {
                Typeface typeface = new Typeface(family, tf.Style, tf.Weight, tf.Stretch);
                string styleName = "";
                
                // Looks up the face name for the current UI language. When no entry exists, it
                // builds text from weight and style, such as "Bold Italic".
                if (tf.AdjustedFaceNames.TryGetValue(System.Windows.Markup.XmlLanguage.GetLanguage(CultureInfo.CurrentUICulture.IetfLanguageTag), out string localizedName)) {
                    styleName = localizedName;
                } else {
                    styleName = $"{tf.Weight} {tf.Style}";
                }

                // Catches a localized name that is present but empty.
                if (string.IsNullOrEmpty(styleName)) styleName = "Regular";

                AvailableStyles.Add(new TypefaceItem {
                    Name = styleName,
                    Typeface = typeface
                });
            }
            
            if (AvailableStyles.Count > 0) {
                // Prefers the Normal-weight, Normal-style face and otherwise takes the first
                // listed. Setting SelectedItem triggers UpdatePreviewAndPath.
                var defaultStyle = AvailableStyles.FirstOrDefault(x => x.Typeface.Weight == FontWeights.Normal && x.Typeface.Style == FontStyles.Normal);
                StyleListBox.SelectedItem = defaultStyle ?? AvailableStyles.First();
            }
        }
    }

    private void StyleListBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
        UpdatePreviewAndPath();
    }

    private void UpdatePreviewAndPath() {
        if (StyleListBox.SelectedItem is TypefaceItem item) {
            PreviewText.FontFamily = item.Typeface.FontFamily;
            PreviewText.FontWeight = item.Typeface.Weight;
            PreviewText.FontStyle = item.Typeface.Style;
            PreviewText.FontStretch = item.Typeface.Stretch;
            
            // Null when the face has no glyph typeface or is not loaded from a local file, and a
            // null path blocks OK.
            ResultPath = GetFontFilePath(item.Typeface);
        }
    }

    private string GetFontFilePath(Typeface typeface) {
        if (typeface.TryGetGlyphTypeface(out GlyphTypeface glyphTypeface)) {
            Uri fontUri = glyphTypeface.FontUri;
            if (fontUri.IsFile) {
                return fontUri.LocalPath;
            }
        }
        return null;
    }

    private void OkButton_Click(object sender, RoutedEventArgs e) {
        if (string.IsNullOrEmpty(ResultPath)) {
            MessageBox.Show(
                TELVIBEX.Resources.Localization.Strings.MB_FontStyleNotResolvable,
                TELVIBEX.Resources.Localization.Strings.MB_Title_Notice
            );
            return;
        }
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) {
        DialogResult = false;
    }

    public event PropertyChangedEventHandler PropertyChanged;
}

public class FontFamilyCnNameConverter : IValueConverter {
    public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture) {
        if (value is FontFamily font)
            return FontPackNaming.ResolveFamilyDisplayName(font);
        // Non-font values show as their text, and null shows as an empty string.
        return value?.ToString() ?? "";
    }

    public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture) {
        // The conversion is one-way, so binding back throws.
        throw new System.NotSupportedException();
    }
}
