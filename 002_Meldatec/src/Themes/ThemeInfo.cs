using System.Windows;

// The default styles of ButtonList, CommandLinkList and CommandLink are in Themes/Generic.xaml.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
