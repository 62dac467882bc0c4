/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace SolveRen.AnonTerminal.App.Views.Components;

public partial class KioskRecognizedView : UserControl
{
    public KioskRecognizedView()
    {
        // Without this call the control would have no child content.
        InitializeComponent();
    }
}
