using Avalonia.Controls;

namespace SolveRen.AnonTerminal.App.Views;

/// <summary>Geçici yer tutucu ([settings]); gerçek okuyucu penceresini [readers] yazar.</summary>
public partial class ReaderListWindow : Window
{
    public ReaderListWindow() => InitializeComponent();
}
