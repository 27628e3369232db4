using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.XamlTypeInfo;
using OsTerm.App.Services;

namespace OsTerm.App;

/// <summary>
/// The WinUI application, built in code (there is no App.xaml): it loads the control styles,
/// creates the services and opens the window.
/// </summary>
internal sealed class App : Microsoft.UI.Xaml.Application, IXamlMetadataProvider
{
    // Without XAML nothing generates type metadata, so the controls' own provider answers for
    // the types their styles name.
    private readonly XamlControlsXamlMetaDataProvider _controls = new();

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // The code reads theme brushes and AccentButtonStyle from the application resources.
        Resources.MergedDictionaries.Add(new XamlControlsResources());

        AppServices services = AppServices.Create();
        MainWindow window = new(services);
        window.Closed += (_, _) => services.Dispose();
        window.Activate();
        _ = window.StartAsync();
    }

    public IXamlType GetXamlType(Type type) => _controls.GetXamlType(type);

    public IXamlType GetXamlType(string fullName) => _controls.GetXamlType(fullName);

    public XmlnsDefinition[] GetXmlnsDefinitions() => _controls.GetXmlnsDefinitions();
}
