/*
 * Avalonia user control whose constructor only loads its paired XAML layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace SolveRen.AnonTerminal.App.Views.Components;

public partial class KioskIdleView : UserControl
{
    public KioskIdleView()
    {
        InitializeComponent();
    }
}
