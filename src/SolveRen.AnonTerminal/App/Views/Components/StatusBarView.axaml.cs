/*
 * Avalonia user control whose constructor only loads its XAML-defined layout via
 * InitializeComponent.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace SolveRen.AnonTerminal.App.Views.Components;

public partial class StatusBarView : UserControl
{
    public StatusBarView()
    {
        InitializeComponent();
    }
}
