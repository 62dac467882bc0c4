/*
 * Mirrors the clients held by the static LocalAnonsHub into a bindable collection and a title that
 * shows their count. The constructor fills the collection once, then subscribes to ClientsChanged.
 * Each change triggers a full clear-and-refill on the UI thread. Callers must invoke Unsubscribe
 * to detach this instance from the static event.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using SolveRen.AnonTerminal.Core.Services.SignalR;
using SolveRen.AnonTerminal.Shared.Models;

namespace SolveRen.AnonTerminal.App.ViewModels;

public partial class ConnectedClientsViewModel : ObservableObject
{
    [ObservableProperty] private ObservableCollection<ConnectedClientInfo> _clients = [];
    [ObservableProperty] private string _title = "Bağlı Client'lar";

    public ConnectedClientsViewModel()
    {
        RefreshClients();
        LocalAnonsHub.ClientsChanged += OnClientsChanged;
    }

    private void OnClientsChanged()
    {
        // Posting runs the rebuild on the UI thread, whichever thread raised the event.
        Dispatcher.UIThread.Post(RefreshClients);
    }

    private void RefreshClients()
    {
        // The collection is rebuilt from scratch rather than diffed.
        Clients.Clear();
        foreach (var c in LocalAnonsHub.GetAllClients())
            Clients.Add(c);
        Title = $"Bağlı Client'lar ({Clients.Count})";
    }

    public void Unsubscribe() => LocalAnonsHub.ClientsChanged -= OnClientsChanged;
}
