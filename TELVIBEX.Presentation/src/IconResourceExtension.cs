using System.Windows.Markup;

namespace TELVIBEX.Presentation;

/// <summary>
/// Markup for an icon of the icon theme by name, e.g. {p:IconResource Prop-Hatch}.
/// </summary>
public sealed class IconResourceExtension : MarkupExtension
{
    public IconResourceExtension()
    {
    }

    public IconResourceExtension(string name)
    {
        Name = name;
    }

    [ConstructorArgument("name")]
    public string Name { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider) =>
        IconThemeManager.Current.CreateImageSource(Name);
}
