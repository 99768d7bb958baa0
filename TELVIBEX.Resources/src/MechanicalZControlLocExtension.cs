/*
 * Supplies the string from MechanicalZControlText.T for the Key written in XAML, given
 * positionally or as a named property, when the markup is loaded.
 */
using System.Windows.Markup;

namespace TELVIBEX.Resources.Localization
{
    [MarkupExtensionReturnType(typeof(string))]
    public sealed class MechanicalZControlLocExtension : MarkupExtension
    {
        public MechanicalZControlLocExtension()
        {
        }

        public MechanicalZControlLocExtension(string key)
        {
            Key = key;
        }

        [ConstructorArgument("key")]
        public string Key { get; set; }

        public override object ProvideValue(System.IServiceProvider serviceProvider)
            => MechanicalZControlText.T(Key);
    }
}
