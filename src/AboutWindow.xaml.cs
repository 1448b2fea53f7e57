using System.Windows;

namespace GuitarVideoBuilder2;

/// <summary>
/// Help → About: the program's title and assembly version. Its texts are DynamicResources of the
/// localization dictionaries, like the main window's.
/// </summary>
public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        // The version is the one thing here that is not a string resource.
        txtVersion.Text = typeof(AboutWindow).Assembly.GetName().Version?.ToString() ?? string.Empty;
    }
}
