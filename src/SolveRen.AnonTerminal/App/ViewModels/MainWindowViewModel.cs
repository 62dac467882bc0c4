/*
 * Switches the main window between a login screen and the main terminal screen, and also opens the
 * settings window and shuts the app down. The constructor stores the injected services and hooks
 * session expiry so the user drops back to login. A successful login builds a fresh MainViewModel,
 * sets IsLoggedIn so the window's size and chrome follow, starts the remote hub connection, and
 * then raises OnLoggedIn. Settings needs that MainViewModel, so it opens only once a login has
 * happened. Logout disconnects the hub before ending the auth session.
 */
using System;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolveRen.AnonTerminal.App.Views;
using SolveRen.AnonTerminal.Core.Configuration;
using SolveRen.AnonTerminal.Core.Services.Auth;
using SolveRen.AnonTerminal.Core.Services.Camera;
using SolveRen.AnonTerminal.Core.Services.Discovery;
using SolveRen.AnonTerminal.Core.Services.Http;
using SolveRen.AnonTerminal.Core.Services.Firewall;
using SolveRen.AnonTerminal.Core.Services.Reader;
using SolveRen.AnonTerminal.Core.Services.SignalR;
using SolveRen.AnonTerminal.Core.Services.Startup;
using SolveRen.AnonTerminal.Core.Services.Sync;
using SolveRen.AnonTerminal.Data.Local;
using System.Threading.Tasks;

namespace SolveRen.AnonTerminal.App.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    private readonly AuthService _authService;
    private readonly AppConfiguration _config;
    private readonly RemoteHubService _remoteHub;
    private readonly LocalHubServer _localServer;
    private readonly UdpDiscoveryService _discoveryService;
    private readonly SyncRepository _syncRepo;
    private readonly ReaderManager _readerManager;
    private readonly ApiClient _apiClient;
    private readonly IWebcamService _webcamService;
    private readonly IPhotoStorageService _photoStorage;
    private readonly IStartupService _startupService;
    private readonly IFirewallService _firewallService;
    private readonly SyncEngine _syncEngine;

    private MainViewModel? _mainViewModel;

    /// <summary>
    /// Derived from IsLoggedIn: the window is maximized on the main screen and normal-sized on the
    /// login screen.
    /// </summary>
    public Avalonia.Controls.WindowState WindowMode => IsLoggedIn
        ? Avalonia.Controls.WindowState.Maximized
        : Avalonia.Controls.WindowState.Normal;

    /// <summary>
    /// Before login the window shows no system chrome; after login it shows full decorations.
    /// </summary>
    public Avalonia.Controls.SystemDecorations Decorations => IsLoggedIn
        ? Avalonia.Controls.SystemDecorations.Full
        : Avalonia.Controls.SystemDecorations.None;

    [ObservableProperty]
    private string _title = "SolveRen Anons Terminal V3";

    [ObservableProperty]
    private object? _currentView;

    /// <summary>
    /// Setting IsLoggedIn also raises change notifications for WindowMode and Decorations, so
    /// bindings on those computed properties refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WindowMode), nameof(Decorations))]
    private bool _isLoggedIn;

    /// <summary>
    /// Raised after the main view is shown; the returned Task is not awaited by the invoker.
    /// </summary>
    public event Func<Task>? OnLoggedIn;

    public MainWindowViewModel(
        AuthService authService,
        AppConfiguration config,
        RemoteHubService remoteHub,
        LocalHubServer localServer,
        UdpDiscoveryService discoveryService,
        SyncRepository syncRepo,
        ReaderManager readerManager,
        ApiClient apiClient,
        IWebcamService webcamService,
        IStartupService startupService,
        IFirewallService firewallService,
        SyncEngine syncEngine,
        IPhotoStorageService photoStorage)
    {
        _authService = authService;
        _config = config;
        _remoteHub = remoteHub;
        _localServer = localServer;
        _discoveryService = discoveryService;
        _syncRepo = syncRepo;
        _readerManager = readerManager;
        _apiClient = apiClient;
        _webcamService = webcamService;
        _startupService = startupService;
        _firewallService = firewallService;
        _syncEngine = syncEngine;
        _photoStorage = photoStorage;

        // The handler posts ShowLoginView to the UI thread, so CurrentView and IsLoggedIn change
        // there whatever thread raises the event.
        _authService.OnSessionExpired += () => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            ShowLoginView();
        });
    }

    public void ShowLoginView()
    {
        // OnLoginSuccess is handed to the login view as its callback, which is how a successful
        // login returns control here.
        CurrentView = new LoginViewModel(_authService, _config, OnLoginSuccess);
        IsLoggedIn = false;
    }

    public void ShowMainView()
    {
        // A new MainViewModel is built on every call, and the field keeps the latest one for
        // settings and exit.
        var mainVm = new MainViewModel(_authService, _remoteHub, _config, _readerManager, _syncRepo, _apiClient, _webcamService, _localServer, _syncEngine, _photoStorage);
        _mainViewModel = mainVm;
        CurrentView = mainVm;
        IsLoggedIn = true;

        // The hub connection is started after the view switch and is not awaited, so the main view
        // appears before the connection finishes.
        _remoteHub.ConnectAsync();
    }

    public MainViewModel? MainViewModel => _mainViewModel;

    private void OnLoginSuccess()
    {
        ShowMainView();
        OnLoggedIn?.Invoke();
    }

    [RelayCommand]
    private async Task ShowSettings()
    {
        // Nothing opens until a main view has been shown at least once.
        if (_mainViewModel == null) return;

        var settingsVm = new SettingsViewModel(
            _config,
            _localServer,
            _discoveryService,
            _syncRepo,
            _authService,
            _readerManager, _webcamService, _mainViewModel,
            _startupService,
            _firewallService,
            _syncEngine,
            _apiClient,
            LogoutAsync);

        var settingsWindow = new SettingsWindow
        {
            DataContext = settingsVm,
        };

        // RequestClose lets the settings view model close its window.
        settingsVm.RequestClose += () => settingsWindow.Close();

        // Under a classic desktop lifetime with a main window, the settings window is modal and
        // this awaits its closing; otherwise it opens non-modally and the method returns at once.
        if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop
            && desktop.MainWindow is not null)
        {
            await settingsWindow.ShowDialog(desktop.MainWindow);
        }
        else
        {
            settingsWindow.Show();
        }
    }

    public async Task LogoutAsync()
    {
        // The hub is disconnected first, and only then is the auth session ended.
        await _remoteHub.DisconnectAsync();
        await _authService.LogoutAsync();
        ShowLoginView();
    }

    [RelayCommand]
    private async Task ExitApplicationAsync()
    {
        // A webcam cleanup failure is logged as a warning and does not stop the shutdown.
        try
        {
            if (_mainViewModel != null)
                await _mainViewModel.CleanupWebcamAsync();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Çıkış sirasinda webcam temizligi hatasi");
        }

        // Shutdown runs only under a classic desktop lifetime; under any other lifetime the
        // command ends without closing the app.
        if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.Shutdown();
        }
    }
}
