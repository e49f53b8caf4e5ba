using System.Windows;

namespace PCSubtitle.App;

/// <summary>
/// Shown while the settings and the licence load; App closes it once the first window is up.
/// </summary>
public partial class StartupWindow : Window
{
    public StartupWindow()
    {
        InitializeComponent();
    }
}
