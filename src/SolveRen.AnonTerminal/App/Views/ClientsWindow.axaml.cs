/*
 * Hosts the connected-clients list and, on close, calls Unsubscribe on the DataContext when it is
 * a ConnectedClientsViewModel, before the base close handling runs.
 */
using Avalonia.Controls;
using SolveRen.AnonTerminal.App.ViewModels;

namespace SolveRen.AnonTerminal.App.Views;

/// <summary>Bağlı sınıf ekranlarının listesi (ConnectedClientsViewModel); kapanınca olaydan ayrılır.</summary>
public partial class ClientsWindow : Window
{
    public ClientsWindow()
    {
        InitializeComponent();
    }

    protected override void OnClosed(EventArgs e)
    {
        (DataContext as ConnectedClientsViewModel)?.Unsubscribe();
        base.OnClosed(e);
    }
}
