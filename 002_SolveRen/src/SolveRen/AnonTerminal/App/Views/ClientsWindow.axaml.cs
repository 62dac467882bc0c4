using Avalonia.Controls;

namespace SolveRen.AnonTerminal.App.Views;

/// <summary>
/// YER TUTUCU ([kiosk] dalı): gerçek ClientsWindow [local hub] geliştiricisinden gelir;
/// birleştirmede bu dosya atılır.
/// </summary>
public class ClientsWindow : Window
{
    public ClientsWindow()
    {
        Title = "Bağlı Client'lar";
        Width = 480;
        Height = 360;
    }
}
