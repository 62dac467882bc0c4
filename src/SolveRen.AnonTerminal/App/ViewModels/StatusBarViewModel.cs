/*
 * Feeds the kiosk status bar. At construction it reads the current user, the first usable IPv4
 * address and the entry assembly version once. It paints two indicator pairs: one from the remote
 * hub's connection state and one from the local server's running flag. Later state changes arrive
 * through service events, are posted to the UI thread, and rerun the same Apply methods. Detach
 * removes those handlers when the bar is replaced.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using SolveRen.AnonTerminal.Core.Services.Auth;
using SolveRen.AnonTerminal.Core.Services.SignalR;
using SolveRen.AnonTerminal.Shared.Enums;

namespace SolveRen.AnonTerminal.App.ViewModels;

/// <summary>Kiosk ekranının durum çubuğu: merkez/yerel sunucu durumu, terminal, IP ve sürüm.</summary>
public partial class StatusBarViewModel : ObservableObject
{
    /// <summary>
    /// These brushes are immutable and static, so every status bar instance shares them.
    /// </summary>
    private static readonly IBrush OkBackground = new ImmutableSolidColorBrush(Color.Parse("#DCFCE7"));
    private static readonly IBrush OkIndicator = new ImmutableSolidColorBrush(Color.Parse("#22C55E"));
    private static readonly IBrush ErrorBackground = new ImmutableSolidColorBrush(Color.Parse("#FEE2E2"));
    private static readonly IBrush ErrorIndicator = new ImmutableSolidColorBrush(Color.Parse("#EF4444"));
    private static readonly IBrush WaitBackground = new ImmutableSolidColorBrush(Color.Parse("#F1F5F9"));

    private readonly ILogger _logger = Log.ForContext<StatusBarViewModel>();
    private readonly RemoteHubService _remoteHub;
    private readonly LocalHubServer _localServer;

    [ObservableProperty] private string _title = "SolveRen Anons Terminal";
    [ObservableProperty] private IBrush _mainServerBackground = Brushes.Transparent;
    [ObservableProperty] private IBrush _mainServerIndicator = Brushes.Gray;
    [ObservableProperty] private IBrush _localServerBackground = Brushes.Transparent;
    [ObservableProperty] private IBrush _localServerIndicator = Brushes.Gray;
    [ObservableProperty] private string _subtitle = "";
    [ObservableProperty] private string _terminalLabel = "Terminal";
    [ObservableProperty] private string _terminalCode = "";
    [ObservableProperty] private string _ipAddress = "";
    [ObservableProperty] private string _versionText = "";

    public StatusBarViewModel(AuthService authService, RemoteHubService remoteHub, LocalHubServer localServer)
    {
        _remoteHub = remoteHub;
        _localServer = localServer;
        var user = authService.CurrentUser;
        if (user != null)
        {
            // Title keeps its default unless DisplayName has non-blank text. Subtitle is taken
            // from SchoolFullName without a check.
            if (!string.IsNullOrWhiteSpace(user.DisplayName)) Title = user.DisplayName;
            Subtitle = user.SchoolFullName;
            // Example: user name "okul1" with Id 42 gives "okul1 · 42", while a blank user name
            // shows just "42".
            TerminalCode = string.IsNullOrWhiteSpace(user.UserName) ? user.Id.ToString() : $"{user.UserName} · {user.Id}";
        }
        IpAddress = FindIpAddress();
        VersionText = "v" + (Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "?");

        ApplyCentreState(remoteHub.State);
        ApplyLocalState(localServer.IsRunning);
        // Named methods are subscribed instead of lambdas so that Detach can remove exactly these
        // handlers.
        remoteHub.StateChanged += OnCentreStateChanged;
        localServer.RunningChanged += OnLocalRunningChanged;
    }

    /// <summary>Servis olaylarından ayrılır (ekran değiştiğinde).</summary>
    public void Detach()
    {
        _remoteHub.StateChanged -= OnCentreStateChanged;
        _localServer.RunningChanged -= OnLocalRunningChanged;
    }

    private void OnCentreStateChanged(ConnectionState state)
    {
        _logger.Debug("Merkez bağlantı durumu: {State}", state);
        // The event may be raised on a background thread, so the log entry is written there and
        // the brushes are applied on the dispatcher.
        Dispatcher.UIThread.Post(() => ApplyCentreState(state));
    }

    private void OnLocalRunningChanged(bool running) => Dispatcher.UIThread.Post(() => ApplyLocalState(running));

    /// <summary>
    /// Connected gives the green pair. The three in-progress states give the neutral background
    /// with a grey dot, and any other state value falls to the error pair.
    /// </summary>
    private void ApplyCentreState(ConnectionState state)
    {
        (MainServerBackground, MainServerIndicator) = state switch
        {
            ConnectionState.Connected => (OkBackground, OkIndicator),
            ConnectionState.Connecting or ConnectionState.Reconnecting or ConnectionState.Retrying => (WaitBackground, Brushes.Gray),
            _ => (ErrorBackground, ErrorIndicator),
        };
    }

    private void ApplyLocalState(bool running)
    {
        // The local server has no waiting state: it is shown either as running or as an error.
        LocalServerBackground = running ? OkBackground : ErrorBackground;
        LocalServerIndicator = running ? OkIndicator : ErrorIndicator;
    }

    /// <summary>Çalışan ilk ağ arayüzünün loopback olmayan IPv4 adresi.</summary>
    private static string FindIpAddress()
    {
        try
        {
            // Takes interfaces that are Up and not loopback and returns the first IPv4 unicast
            // address among them; IPv6 addresses are skipped. No match, or any exception, yields
            // "IP yok". The value is computed only once, in the constructor.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(a))
                ?.ToString() ?? "IP yok";
        }
        catch (Exception) { return "IP yok"; }
    }
}
