using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using SolveRen.AnonTerminal.App.ViewModels;
using SolveRen.AnonTerminal.Core.Configuration;
using SolveRen.AnonTerminal.Core.Interfaces;
using SolveRen.AnonTerminal.Core.Services.Reader;
using SolveRen.AnonTerminal.Core.Services.SignalR;
using SolveRen.AnonTerminal.Data.Local;
using SolveRen.AnonTerminal.Shared.Models;
using SolveRen.AnonTerminal.Tests.Support;

namespace SolveRen.AnonTerminal.Tests.Kiosk;

/// <summary>Program.CreateServices ile kurulan servisler, geçici veritabanı ve boş portta yerel hub.</summary>
public sealed class KioskHost : IAsyncDisposable
{
    public ServiceProvider Services { get; }
    public AppConfiguration Config { get; }
    public SyncRepository Repo => Services.GetRequiredService<SyncRepository>();
    public LocalHubServer LocalServer => Services.GetRequiredService<LocalHubServer>();

    private KioskHost(AppConfiguration config)
    {
        Config = config;
        Services = Program.CreateServices(config).BuildServiceProvider();
    }

    public static async Task<KioskHost> StartAsync()
    {
        var dir = Path.Combine(Path.GetTempPath(), $"kiosk-{Guid.NewGuid():N}");
        Directory.CreateDirectory(dir);
        var config = new AppConfiguration();
        config.Database.SqlitePath = Path.Combine(dir, "anons.db");
        config.RemoteServer.BaseUrl = $"http://127.0.0.1:{CentreStub.FreePort()}";
        config.LocalServer.Port = CentreStub.FreePort();
        var host = new KioskHost(config);
        await host.Services.GetRequiredService<SqliteDatabase>().InitializeAsync();
        await host.LocalServer.StartAsync();
        return host;
    }

    /// <summary>MainViewModel, MainWindowViewModel'in verdiği servislerle.</summary>
    public MainViewModel CreateMainViewModel() => ActivatorUtilities.CreateInstance<MainViewModel>(Services);

    /// <summary>Merkezden gelmiş gibi tabloları yazar.</summary>
    public async Task SeedAsync(Func<SyncRepository, SqliteConnection, SqliteTransaction, Task> write)
    {
        await using var conn = Services.GetRequiredService<SqliteDatabase>().CreateConnection();
        await conn.OpenAsync();
        await using var tx = conn.BeginTransaction();
        await write(Repo, conn, tx);
        await tx.CommitAsync();
    }

    public async ValueTask DisposeAsync()
    {
        await LocalServer.StopAsync();
        await Services.DisposeAsync();
    }
}

/// <summary>Testte okuma üretmek için sahte okuyucu; kapı ve bip komutlarını kaydeder.</summary>
public sealed class FakeReader : ICardReaderService
{
    public List<string> Commands { get; } = new();
    public event EventHandler<CardReadEventArgs>? CardRead;
    public event Action<string>? ConnectionStateChanged;
    public bool IsConnected => true;
    public string DeviceId => "fake";
    public string DeviceName => "Sahte okuyucu";
    public Task ConnectAsync(CancellationToken ct = default) => Task.CompletedTask;
    public Task DisconnectAsync() => Task.CompletedTask;
    public Task DoorOpenAndCloseAsync(int ms = 0, byte doorId = 0) { Commands.Add($"door {ms}"); return Task.CompletedTask; }
    public Task PlaySoundAsync(byte count = 1) { Commands.Add("beep"); return Task.CompletedTask; }
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    public ReaderCardRead Read(string card, ReaderDeviceV3? device = null) =>
        new(device ?? new ReaderDeviceV3 { CihazTanimi = "Ana kapı", KapiCalismaSekli = "Giriş", RoleTimeMs = 1500, BipActive = true },
            this, new CardReadEventArgs { CardNumber = card, ReaderType = "Kart" });
}
