using Avalonia.Controls;

namespace SolveRen.AnonTerminal.App.Views;

public partial class MainView : UserControl
{
    public MainView()
    {
        InitializeComponent();
    }
}
