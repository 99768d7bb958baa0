using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace TELVIBEX.Presentation;

/// <summary>
/// Base of stateless value converters: one shared Instance serves code and XAML markup alike.
/// </summary>
public abstract class ConverterMarkupExtension<T> : MarkupExtension, IValueConverter
    where T : class, IValueConverter, new()
{
    private static T _instance;

    public static T Instance => _instance ??= new T();

    public override object ProvideValue(IServiceProvider serviceProvider) => Instance;

    public abstract object Convert(object value, Type targetType, object parameter, CultureInfo culture);

    public abstract object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
}
