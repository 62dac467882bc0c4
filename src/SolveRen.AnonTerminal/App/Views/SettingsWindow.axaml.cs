/*
 * Avalonia window code-behind that builds its layout from markup.
 */
using Avalonia.Controls;

namespace SolveRen.AnonTerminal.App.Views;

/// <summary>
/// Settings window
/// </summary>
public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        // Loads the markup so its controls exist before use.
        InitializeComponent();
    }
}
