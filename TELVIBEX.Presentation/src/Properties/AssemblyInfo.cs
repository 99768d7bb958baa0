using System.Windows;

// Themes/Generic.xaml holds the default styles of this assembly's controls (ValueEditBox) and the
// styles keyed by their type (Dialog), which FindResource and SetResourceReference look up.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
