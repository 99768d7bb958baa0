/*
 * Supplies the string from ObjectArrayText.T for the Key written in XAML, given positionally or as
 * a named property, when the markup is loaded.
 */
using System;
using System.Windows.Markup;

namespace TELVIBEX.Resources.Localization
{
    [MarkupExtensionReturnType(typeof(string))]
    public sealed class ObjectArrayLocExtension : MarkupExtension
    {
        public ObjectArrayLocExtension()
        {
        }

        public ObjectArrayLocExtension(string key)
        {
            Key = key;
        }

        [ConstructorArgument("key")]
        public string Key { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
            => ObjectArrayText.T(Key);
    }
}
