using System.Collections.ObjectModel;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SolveRen.AnonTerminal.App.ViewModels;

/// <summary>Ağ okuyucusu bulma, test ve yapılandırma penceresi. (İskelet — [discovery] tamamlar.)</summary>
public partial class DeviceDiscoveryViewModel : ObservableObject, IDisposable
{
    [ObservableProperty] private string _host;
    [ObservableProperty] private int _port;

    public DeviceDiscoveryViewModel(string ip, int port)
    {
        _host = ip;
        _port = port;
    }

    public Window? OwnerWindow { get; set; }
    public ObservableCollection<string> LogLines { get; } = new();
    public void OnWindowOpened() { }
    public DeviceDiscoveryResult? PickSelectedDevice() => null;
    public void Dispose() { }
}
