using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolveRen.AnonTerminal.Core.Configuration;
using SolveRen.AnonTerminal.Core.Services.Auth;
using SolveRen.AnonTerminal.Core.Services.Camera;
using SolveRen.AnonTerminal.Core.Services.Discovery;
using SolveRen.AnonTerminal.Core.Services.Firewall;
using SolveRen.AnonTerminal.Core.Services.Http;
using SolveRen.AnonTerminal.Core.Services.Reader;
using SolveRen.AnonTerminal.Core.Services.SignalR;
using SolveRen.AnonTerminal.Core.Services.Startup;
using SolveRen.AnonTerminal.Core.Services.Sync;
using SolveRen.AnonTerminal.Data.Local;

namespace SolveRen.AnonTerminal.App.ViewModels;

/// <summary>Ayarlar penceresi. (İskelet — [settings] tamamlar.)</summary>
public partial class SettingsViewModel : ObservableObject
{
    public SettingsViewModel(AppConfiguration config, LocalHubServer localServer, UdpDiscoveryService discoveryService,
        SyncRepository syncRepo, AuthService authService, ReaderManager readerManager, IWebcamService webcamService,
        MainViewModel mainViewModel, IStartupService startupService, IFirewallService firewallService,
        SyncEngine syncEngine, ApiClient apiClient, Func<Task> logout)
    {
    }

    [ObservableProperty] private string _serverStatus = "";
    [ObservableProperty] private bool _isServerRunning = false;
    [ObservableProperty] private bool _isForceReloading = false;
    [ObservableProperty] private string _forceReloadStatus = "";
    [ObservableProperty] private string _lastSyncText = "";
    [ObservableProperty] private bool _playAnnouncementSound = false;
    [ObservableProperty] private bool _autoShutdownEnabled = false;
    [ObservableProperty] private string _autoShutdownTime = "";
    [ObservableProperty] private string _autoShutdownError = "";
    [ObservableProperty] private bool _webcamEnabled = false;
    [ObservableProperty] private WebcamDeviceInfo? _selectedCamera = null;
    [ObservableProperty] private string _autostartStatus = "";
    [ObservableProperty] private string _autostartButtonText = "";
    [ObservableProperty] private bool _isAutostartBusy = false;
    [ObservableProperty] private string _autostartMessage = "";
    [ObservableProperty] private string _firewallStatus = "";
    [ObservableProperty] private string _firewallButtonText = "";
    [ObservableProperty] private bool _isFirewallBusy = false;
    [ObservableProperty] private string _firewallMessage = "";
    [ObservableProperty] private string _terminalId = "";
    [ObservableProperty] private string _terminalDisplayName = "";
    [ObservableProperty] private bool _isLogoutConfirmVisible = false;
    [ObservableProperty] private string _statusMessage = "";
    public ObservableCollection<WebcamDeviceInfo> Cameras { get; } = new();

    [RelayCommand] private void ToggleServer() { }
    [RelayCommand] private void ManageReaders() { }
    [RelayCommand] private void ForceReloadSync() { }
    [RelayCommand] private void ToggleAutostart() { }
    [RelayCommand] private void RefreshAutostart() { }
    [RelayCommand] private void ToggleFirewall() { }
    [RelayCommand] private void CheckFirewall() { }
    [RelayCommand] private void Logout() { }
    [RelayCommand] private void ConfirmLogout() { }
    [RelayCommand] private void CancelLogout() { }

    public event Action? RequestClose;
}
