using CommunityToolkit.Mvvm.ComponentModel;
using SolveRen.AnonTerminal.Core.Configuration;
using SolveRen.AnonTerminal.Core.Services.Auth;
using SolveRen.AnonTerminal.Core.Services.Camera;
using SolveRen.AnonTerminal.Core.Services.Http;
using SolveRen.AnonTerminal.Core.Services.Reader;
using SolveRen.AnonTerminal.Core.Services.SignalR;
using SolveRen.AnonTerminal.Core.Services.Sync;
using SolveRen.AnonTerminal.Data.Local;

namespace SolveRen.AnonTerminal.App.ViewModels;

/// <summary>Kiosk ekranı. (İskelet — [kiosk] tamamlar.)</summary>
public partial class MainViewModel : ObservableObject
{
    private readonly IWebcamService _webcamService;

    public MainViewModel(AuthService authService, RemoteHubService remoteHub, AppConfiguration config,
        ReaderManager readerManager, SyncRepository syncRepo, ApiClient apiClient, IWebcamService webcamService,
        LocalHubServer localServer, SyncEngine syncEngine, IPhotoStorageService photoStorage)
    {
        _webcamService = webcamService;
    }

    public StatusBarViewModel StatusBar { get; } = new();

    /// <summary>Webcam'i durdurur.</summary>
    public Task CleanupWebcamAsync() => _webcamService.StopAsync();
}
