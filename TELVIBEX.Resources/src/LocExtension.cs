/*
 * Supplies the string from Tr.T for the Key written in XAML; that lookup reads only the Strings
 * resources and never the language pack.
 */
using System;
using System.Windows.Markup;

namespace TELVIBEX.Resources.Localization
{
    [MarkupExtensionReturnType(typeof(string))]
    public sealed class LocExtension : MarkupExtension
    {
        public LocExtension()
        {
        }

        public LocExtension(string key)
        {
            Key = key;
        }

        [ConstructorArgument("key")]
        public string Key { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
            => Tr.T(Key);
    }
}
