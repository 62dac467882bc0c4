/*
 * Backs the settings window. Each editable option is copied from AppConfiguration into an
 * observable property. The generated change hooks write the new value back into that same
 * configuration object and persist it through Save. Commands start or stop the local hub together
 * with UDP discovery, force a full sync and restart the readers, toggle autostart and firewall
 * rules, and run a two-step logout that raises RequestClose on success. The _loaded flag separates
 * initialisation in the constructor from user edits, so the hooks ignore values assigned while the
 * window is being built.
 */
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
using SolveRen.AnonTerminal.Core.Services.Shutdown;
using SolveRen.AnonTerminal.Core.Services.SignalR;
using SolveRen.AnonTerminal.Core.Services.Startup;
using SolveRen.AnonTerminal.Core.Services.Sync;
using SolveRen.AnonTerminal.Data.Local;

namespace SolveRen.AnonTerminal.App.ViewModels;

/// <summary>
/// Ayarlar penceresi. Değişen ayar çalışan AppConfiguration'a uygulanır ve config/appsettings.json'a yazılır.
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    private readonly ILogger _logger = Log.ForContext<SettingsViewModel>();
    private readonly AppConfiguration _config;
    private readonly LocalHubServer _localServer;
    private readonly UdpDiscoveryService _discoveryService;
    private readonly SyncRepository _syncRepo;
    private readonly AuthService _authService;
    private readonly ReaderManager _readerManager;
    private readonly IWebcamService _webcamService;
    private readonly IStartupService _startupService;
    private readonly IFirewallService _firewallService;
    private readonly SyncEngine _syncEngine;
    private readonly ApiClient _apiClient;
    private readonly Func<Task> _logout;
    /// <summary>
    /// False while the constructor copies configuration values into the properties. Every change
    /// hook returns early until it becomes true, so building the window never rewrites the file or
    /// restarts the webcam.
    /// </summary>
    private readonly bool _loaded;

    public SettingsViewModel(AppConfiguration config, LocalHubServer localServer, UdpDiscoveryService discoveryService,
        SyncRepository syncRepo, AuthService authService, ReaderManager readerManager, IWebcamService webcamService,
        MainViewModel mainViewModel, IStartupService startupService, IFirewallService firewallService,
        SyncEngine syncEngine, ApiClient apiClient, Func<Task> logout)
    {
        _config = config;
        _localServer = localServer;
        _discoveryService = discoveryService;
        _syncRepo = syncRepo;
        _authService = authService;
        _readerManager = readerManager;
        _webcamService = webcamService;
        _startupService = startupService;
        _firewallService = firewallService;
        _syncEngine = syncEngine;
        _apiClient = apiClient;
        _logout = logout;

        UpdateServerStatus(localServer.IsRunning);
        // RunningChanged may be raised off the UI thread, so the status update is posted to the
        // dispatcher before any bound property changes.
        localServer.RunningChanged += running => Avalonia.Threading.Dispatcher.UIThread.Post(() => UpdateServerStatus(running));
        UpdateLastSyncText();

        PlayAnnouncementSound = config.Announcement.PlayAnnouncementSound;
        AutoShutdownEnabled = config.AutoShutdown.Enabled;
        AutoShutdownTime = config.AutoShutdown.Time;
        WebcamEnabled = config.Webcam.Enabled;
        try
        {
            foreach (var camera in webcamService.GetAvailableDevices()) Cameras.Add(camera);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Kamera listesi alınamadı");
        }
        // Prefers the camera whose display name matches the saved name and falls back to the saved
        // index. If neither matches, or the device listing failed, SelectedCamera stays null.
        // Because _loaded is still false, this assignment saves nothing.
        SelectedCamera = Cameras.FirstOrDefault(c => c.DisplayName == config.Webcam.DeviceName)
            ?? Cameras.FirstOrDefault(c => c.Index == config.Webcam.DeviceIndex);

        // Both terminal fields become empty strings when no user is logged in, and the display
        // name falls back to the user name when DisplayName is null.
        TerminalId = authService.CurrentUser?.Id.ToString() ?? "";
        TerminalDisplayName = authService.CurrentUser?.DisplayName ?? authService.CurrentUser?.UserName ?? "";
        _loaded = true;

        // Both checks start without being awaited, so the constructor returns at once. The busy
        // flags and status texts fill in when the service calls finish.
        _ = RefreshAutostartAsync();
        _ = CheckFirewallAsync();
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

    public event Action? RequestClose;

    private void UpdateServerStatus(bool running)
    {
        IsServerRunning = running;
        // Example: port 5000 with hub path "/hub" gives "Çalışıyor — port 5000/hub". The path is
        // appended directly after the port number with no separator added.
        ServerStatus = running
            ? $"Çalışıyor — port {_config.LocalServer.Port}{_config.LocalServer.HubPath}"
            : "Durduruldu — sınıf ekranları bağlanamaz";
    }

    /// <summary>
    /// Shows the last completed sync as day.month.year hour:minute:second, or the not-yet text
    /// while LastSyncCompletedAt is null.
    /// </summary>
    private void UpdateLastSyncText() =>
        LastSyncText = _syncEngine.LastSyncCompletedAt?.ToString("dd.MM.yyyy HH:mm:ss") ?? "Henüz yapılmadı";

    /// <summary>Çalışan ayarları dosyaya yazar.</summary>
    private void Save(string message)
    {
        // Writes the whole in-memory configuration, not just the changed field. A failed write is
        // reported in StatusMessage and logged but not rethrown, so the running configuration
        // keeps the new value even though the file does not.
        try
        {
            ConfigurationBootstrap.Save(_config);
            StatusMessage = message;
            _logger.Information("Ayar kaydedildi: {Message}", message);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Ayarlar kaydedilemedi: {ex.Message}";
            _logger.Error(ex, "Ayarlar kaydedilemedi");
        }
    }

    /// <summary>
    /// The toolkit calls these hooks only when the value actually differs, so assigning the same
    /// value twice saves once.
    /// </summary>
    partial void OnPlayAnnouncementSoundChanged(bool value)
    {
        if (!_loaded) return;
        _config.Announcement.PlayAnnouncementSound = value;
        Save(value ? "Anons sesi açıldı." : "Anons sesi kapatıldı.");
    }

    partial void OnAutoShutdownEnabledChanged(bool value)
    {
        if (!_loaded) return;
        _config.AutoShutdown.Enabled = value;
        // The message quotes the time already stored in the configuration, not the text currently
        // in the time box.
        Save(value ? $"Otomatik kapatma açıldı ({_config.AutoShutdown.Time})." : "Otomatik kapatma kapatıldı.");
    }

    partial void OnAutoShutdownTimeChanged(string value)
    {
        if (!_loaded) return;
        // Invalid text only sets AutoShutdownError. The configuration and the file keep the last
        // valid time, so a partly typed value is never saved.
        if (!ScheduledShutdownService.TryParseTime(value, out var time))
        {
            AutoShutdownError = "Geçersiz saat. HH:mm:ss biçiminde girin (örn. 22:00:00).";
            return;
        }
        AutoShutdownError = "";
        // The parsed time is stored in normalised hh:mm:ss form, so the file holds that form even
        // when the box shows other text that TryParseTime accepted.
        _config.AutoShutdown.Time = time.ToString(@"hh\:mm\:ss");
        Save($"Kapatma saati {_config.AutoShutdown.Time} olarak kaydedildi.");
    }

    partial void OnWebcamEnabledChanged(bool value)
    {
        if (!_loaded) return;
        _config.Webcam.Enabled = value;
        Save(value ? "Webcam açıldı." : "Webcam kapatıldı.");
        // The restart is not awaited. RestartWebcamAsync catches its own errors and reports them
        // in StatusMessage.
        _ = RestartWebcamAsync();
    }

    partial void OnSelectedCameraChanged(WebcamDeviceInfo? value)
    {
        // A null selection is ignored, so an empty or unmatched camera list does not wipe the
        // saved device. Both index and name are stored, matching the two lookups the constructor
        // uses.
        if (!_loaded || value == null) return;
        _config.Webcam.DeviceIndex = value.Index;
        _config.Webcam.DeviceName = value.DisplayName;
        Save($"Kamera seçildi: {value.DisplayName}");
        // Only an enabled webcam is restarted. With the webcam off, the choice is just saved for
        // the next start.
        if (WebcamEnabled) _ = RestartWebcamAsync();
    }

    /// <summary>Webcam'i durdurur; açıksa seçili kamerayla yeniden başlatır.</summary>
    private async Task RestartWebcamAsync()
    {
        try
        {
            // Stops the service and closes the preview before anything else, so every change goes
            // through a full stop. It then checks Enabled from the configuration, not the
            // property, and starts with the saved index.
            await _webcamService.StopAsync();
            Views.WebcamPreviewWindow.CloseCurrent();
            if (!_config.Webcam.Enabled) return;
            await _webcamService.StartAsync(_config.Webcam.DeviceIndex);
            // After the awaits the code may not be on the UI thread, so the preview window is
            // opened through the dispatcher.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => Views.WebcamPreviewWindow.ShowFor(_webcamService));
        }
        catch (Exception ex)
        {
            StatusMessage = $"Webcam başlatılamadı: {ex.Message}";
            _logger.Error(ex, "Webcam başlatılamadı/durdurulamadı");
        }
    }

    [RelayCommand]
    private async Task ToggleServerAsync()
    {
        try
        {
            // The hub and UDP discovery are switched together: discovery stops after the hub stops
            // and starts after the hub starts. The IsRunning checks avoid a second Start or Stop
            // on discovery.
            if (_localServer.IsRunning)
            {
                await _localServer.StopAsync();
                if (_discoveryService.IsRunning) _discoveryService.Stop();
                StatusMessage = "Yerel sunucu durduruldu.";
            }
            else
            {
                await _localServer.StartAsync();
                if (!_discoveryService.IsRunning) _discoveryService.Start();
                StatusMessage = "Yerel sunucu başlatıldı.";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Yerel sunucu işlemi başarısız: {ex.Message}";
            _logger.Error(ex, "Yerel sunucu başlatılamadı/durdurulamadı");
        }
        // Runs after both success and failure, so the status line shows whatever state the hub
        // actually ended in.
        UpdateServerStatus(_localServer.IsRunning);
    }

    [RelayCommand]
    private void ManageReaders() =>
        new Views.ReaderListWindow { DataContext = new ReaderListViewModel(_syncRepo, _authService, _readerManager, _apiClient) }.Show();

    [RelayCommand]
    private async Task ForceReloadSyncAsync()
    {
        IsForceReloading = true;
        ForceReloadStatus = "Veriler sunucudan yeniden çekiliyor...";
        try
        {
            // Completion is judged by the timestamp: if LastSyncCompletedAt is unchanged after
            // ForceFullSyncAsync, the sync is treated as failed and the running readers are left
            // untouched.
            var last = _syncEngine.LastSyncCompletedAt;
            await _syncEngine.ForceFullSyncAsync();
            if (_syncEngine.LastSyncCompletedAt == last)
            {
                ForceReloadStatus = "Veriler yenilenemedi: senkronizasyon tamamlanmadı (sunucuya ulaşılamadı ya da oturum açık değil).";
                return;
            }
            // Okuyucular merkezden yalnız tam senkronizasyonda gelir; yeni listeyle yeniden başlatılır.
            await _readerManager.StopAllAsync();
            await _readerManager.StartAllAsync();
            ForceReloadStatus = "Veriler yenilendi.";
        }
        catch (Exception ex)
        {
            ForceReloadStatus = $"Veriler yenilenemedi: {ex.Message}";
            _logger.Error(ex, "Zorla senkronizasyon başarısız");
        }
        finally
        {
            // Runs on every path, including the early return, so the busy flag is always cleared
            // and the last-sync text refreshed.
            IsForceReloading = false;
            UpdateLastSyncText();
        }
    }

    [RelayCommand]
    private async Task ToggleAutostartAsync()
    {
        IsAutostartBusy = true;
        try
        {
            // Only the Installed state uninstalls. InstalledButDisabled and unknown states go
            // through InstallAsync, and uninstalling leaves the firewall rules in place.
            if (await _startupService.GetStatusAsync() == StartupInstallStatus.Installed)
            {
                AutostartMessage = (await _startupService.UninstallAsync()).Message;
            }
            else
            {
                var result = await _startupService.InstallAsync();
                AutostartMessage = result.Message;
                // Güvenlik duvarı kuralları otomatik başlatma ile birlikte kurulur.
                if (result.Success) FirewallMessage = (await _firewallService.InstallRulesAsync()).Message;
            }
        }
        finally
        {
            IsAutostartBusy = false;
        }
        // There is no catch above. If a service call throws, the busy flag is cleared but the
        // exception propagates, and these refresh calls are skipped.
        await RefreshAutostartAsync();
        await CheckFirewallAsync();
    }

    [RelayCommand]
    private async Task RefreshAutostartAsync()
    {
        IsAutostartBusy = true;
        try
        {
            var status = await _startupService.GetStatusAsync();
            AutostartStatus = status switch
            {
                StartupInstallStatus.Installed => "✓ Kurulu — bilgisayar açıldığında başlar",
                StartupInstallStatus.InstalledButDisabled => "Kurulu ama devre dışı",
                StartupInstallStatus.NotInstalled => "Kurulu değil",
                _ => "Durum bilinmiyor",
            };
            // The button reads "Kaldır" only for Installed, matching the branch
            // ToggleAutostartAsync takes.
            AutostartButtonText = status == StartupInstallStatus.Installed ? "Kaldır" : "Kur";
        }
        finally
        {
            IsAutostartBusy = false;
        }
    }

    [RelayCommand]
    private async Task ToggleFirewallAsync()
    {
        IsFirewallBusy = true;
        try
        {
            // PartiallyInstalled counts as not installed, so toggling from that state installs the
            // rules.
            var result = await _firewallService.GetStatusAsync() == FirewallInstallStatus.Installed
                ? await _firewallService.UninstallRulesAsync()
                : await _firewallService.InstallRulesAsync();
            FirewallMessage = result.Message;
        }
        finally
        {
            IsFirewallBusy = false;
        }
        await CheckFirewallAsync();
    }

    [RelayCommand]
    private async Task CheckFirewallAsync()
    {
        IsFirewallBusy = true;
        try
        {
            var status = await _firewallService.GetStatusAsync();
            FirewallStatus = status switch
            {
                FirewallInstallStatus.Installed => "✓ Kurallar kurulu",
                FirewallInstallStatus.PartiallyInstalled => "Kuralların bir kısmı kurulu",
                FirewallInstallStatus.NotInstalled => "Kurallar kurulu değil",
                _ => "Durum bilinmiyor",
            };
            FirewallButtonText = status == FirewallInstallStatus.Installed ? "Kaldır" : "Kur";
        }
        finally
        {
            IsFirewallBusy = false;
        }
    }

    [RelayCommand]
    private void Logout() => IsLogoutConfirmVisible = true;

    [RelayCommand]
    private async Task ConfirmLogoutAsync()
    {
        // The prompt is hidden before the logout runs. On failure the method returns before
        // RequestClose, so the window stays open with the error shown.
        IsLogoutConfirmVisible = false;
        try
        {
            await _logout();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Çıkış yapılamadı: {ex.Message}";
            _logger.Error(ex, "Çıkış yapılamadı");
            return;
        }
        RequestClose?.Invoke();
    }

    [RelayCommand]
    private void CancelLogout() => IsLogoutConfirmVisible = false;
}
