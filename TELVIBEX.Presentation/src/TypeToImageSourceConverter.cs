using System.Globalization;
using System.Windows.Data;

namespace TELVIBEX.Presentation;

/// <summary>
/// The icon of an object type, for lists that show one icon per row. The parameter names the icon
/// the caller keeps for the type (e.g. "App-Import"); without one no image resolves and the result
/// is null, so the caller can fall back to another type's icon.
/// </summary>
public sealed class TypeToImageSourceConverter : ConverterMarkupExtension<TypeToImageSourceConverter>
{
    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is Type && parameter is string { Length: > 0 } iconName
            ? IconThemeManager.Current.CreateImageSource(iconName)
            : null;

    public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
