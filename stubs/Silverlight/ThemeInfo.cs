// Stand-in for Silverlight's own lookup of a control library's themes/generic.xaml: WPF finds the default
// styles (DefaultStyleKey) in this assembly's Themes/generic.xaml only when the assembly says so.
using System.Windows;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
