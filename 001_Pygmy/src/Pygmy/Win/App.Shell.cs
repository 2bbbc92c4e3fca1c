using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.XamlTypeInfo;

namespace Pygmy.Win;

/// <summary>What App.xaml would have held: the control resources, the app's brushes and the XAML type lookup.</summary>
public partial class App : IXamlMetadataProvider
{
    private readonly Dictionary<Window, string> _fileWriterHolds = [];
    private XamlControlsXamlMetaDataProvider? _controlsMetadataProvider;

    private XamlControlsXamlMetaDataProvider ControlsMetadataProvider => _controlsMetadataProvider ??= new();

    private void InitializeComponent()
    {
        Resources.MergedDictionaries.Add(new XamlControlsResources());
        Resources["ToolbarBorderBrush"] = new SolidColorBrush(ColorHelper.FromArgb(255, 0xD1, 0xD1, 0xD1));
        Resources["RibbonBackgroundBrush"] = new SolidColorBrush(ColorHelper.FromArgb(255, 0xF3, 0xF3, 0xF3));
        Resources["SurfaceStrokeBrush"] = new SolidColorBrush(ColorHelper.FromArgb(255, 0xE0, 0xE0, 0xE0));
    }

    /// <summary>Keeps a window open and titled with what it writes until StopFileWriterHold.</summary>
    public void StartFileWriterHold(Window window, string reason)
    {
        if (_fileWriterHolds.TryAdd(window, window.Title))
        {
            window.AppWindow.Closing += CancelClosingWhileWriting;
        }

        window.Title = reason;
    }

    public void StopFileWriterHold(Window window)
    {
        if (_fileWriterHolds.Remove(window, out var title))
        {
            window.AppWindow.Closing -= CancelClosingWhileWriting;
            window.Title = title;
        }
    }

    private static void CancelClosingWhileWriting(AppWindow sender, AppWindowClosingEventArgs args) => args.Cancel = true;

    public IXamlType GetXamlType(Type type) => ControlsMetadataProvider.GetXamlType(type);

    public IXamlType GetXamlType(string fullName) => ControlsMetadataProvider.GetXamlType(fullName);

    public XmlnsDefinition[] GetXmlnsDefinitions() => ControlsMetadataProvider.GetXmlnsDefinitions();
}
