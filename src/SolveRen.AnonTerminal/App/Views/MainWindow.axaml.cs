using Avalonia.Controls;

namespace SolveRen.AnonTerminal.App.Views;

/// <summary>Ana pencere: giriş veya kiosk görünümünü gösterir.</summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>İkinci başlatmada pencereyi öne getirir.</summary>
    public void BringToFront()
    {
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
        Topmost = true;
        Topmost = false;
    }
}
