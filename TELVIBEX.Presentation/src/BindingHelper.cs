using System.Windows.Data;

namespace TELVIBEX.Presentation;

public static class BindingHelper
{
    /// <summary>
    /// A binding to path on source, e.g. a command's checked state bound to the application
    /// context.
    /// </summary>
    public static Binding Create(object source, string path, BindingMode mode,
        IValueConverter converter = null, object converterParameter = null) =>
        new(path)
        {
            Source = source,
            Mode = mode,
            Converter = converter,
            ConverterParameter = converterParameter,
        };
}
