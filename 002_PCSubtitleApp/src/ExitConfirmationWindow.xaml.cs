using System.Windows;

namespace PCSubtitle.App;

/// <summary>
/// Asks before the program exits; ShowDialog returns true only when the user confirms, and Cancel,
/// Escape or closing the window returns false.
/// </summary>
public partial class ExitConfirmationWindow : Window
{
    /// <summary>
    /// With an owner the dialog centres on it; without one it centres on the screen.
    /// </summary>
    public ExitConfirmationWindow(Window? owner)
    {
        InitializeComponent();
        if (owner is null) return;
        Owner = owner;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
    }

    private void OnConfirmClick(object sender, RoutedEventArgs e) => DialogResult = true;
}
