using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using SolveRen.AnonTerminal.App.ViewModels;
using SolveRen.AnonTerminal.Core.Configuration;
using SolveRen.AnonTerminal.Core.Services.Auth;
using SolveRen.AnonTerminal.Core.Services.Reader;
using SolveRen.AnonTerminal.Core.Services.SignalR;
using SolveRen.AnonTerminal.Data.Local;

namespace SolveRen.AnonTerminal.Tests.Support;

/// <summary>Program.CreateServices ile kurulan servisler; yerel hub boş bir portta çalışır.</summary>
public sealed class Terminal : IAsyncDisposable
{
    private readonly List<MainViewModel> _mainViewModels = new();

    public ServiceProvider Sp { get; }
    public AppConfiguration Config { get; }
    public T Get<T>() where T : notnull => Sp.GetRequiredService<T>();
    public SyncRepository Repo => Get<SyncRepository>();

    public Terminal(AppConfiguration config)
    {
        Config = config;
        config.LocalServer.Port = CentreStub.FreePort();
        config.RemoteServer.ReconnectDelaySeconds = 1;
        config.Announcement.DisplayDurationSeconds = 1;
        Sp = Program.CreateServices(config).BuildServiceProvider();
    }

    /// <summary>Geçici veritabanıyla, merkezi olmayan (boş porta yönlendirilmiş) bir terminal.</summary>
    public static Task<Terminal> StartAsync()
    {
        var config = new AppConfiguration();
        config.Database.SqlitePath = Path.Combine(Path.GetTempPath(), $"solveren-{Guid.NewGuid():N}", "anons.db");
        config.RemoteServer.BaseUrl = $"http://127.0.0.1:{CentreStub.FreePort()}";
        return StartAsync(config);
    }

    public static async Task<Terminal> StartAsync(AppConfiguration config)
    {
        var t = new Terminal(config);
        await t.Get<SqliteDatabase>().InitializeAsync();
        await t.Get<LocalHubServer>().StartAsync();
        return t;
    }

    /// <summary>Merkez stand-in'ine kiosk1 olarak giriş yapmış terminal (ayarlar verilmezse stand-in'inkiler).</summary>
    public static async Task<Terminal> SignedInAsync(CentreStub centre, AppConfiguration? config = null)
    {
        var t = await StartAsync(config ?? centre.Config());
        Assert.True((await t.Get<AuthService>().LoginAsync("kiosk1", "1234")).Success);
        return t;
    }

    public string HubUrl => $"http://127.0.0.1:{Config.LocalServer.Port}{Config.LocalServer.HubPath}";

    /// <summary>MainViewModel, MainWindowViewModel'in verdiği servislerle; DisposeAsync gösterdiği öğrencinin süresini bekler.</summary>
    public MainViewModel CreateMainViewModel()
    {
        var vm = ActivatorUtilities.CreateInstance<MainViewModel>(Sp);
        _mainViewModels.Add(vm);
        return vm;
    }

    /// <summary>Merkezden gelmiş gibi tabloları yazar.</summary>
    public async Task SeedAsync(Func<SyncRepository, SqliteConnection, SqliteTransaction, Task> write)
    {
        await using var conn = Get<SqliteDatabase>().CreateConnection();
        await conn.OpenAsync();
        await using var tx = conn.BeginTransaction();
        await write(Repo, conn, tx);
        await tx.CommitAsync();
    }

    /// <summary>Sınıf ekranı gibi bağlanan bir SignalR istemcisi (client sorgusu verilirse onunla).</summary>
    public async Task<HubConnection> ScreenAsync(string? clientJson, string? url = null)
    {
        url ??= HubUrl;
        var conn = new HubConnectionBuilder()
            .WithUrl(clientJson == null ? url : $"{url}?client={Uri.EscapeDataString(clientJson)}").Build();
        await conn.StartAsync();
        return conn;
    }

    public static async Task Until(Func<bool> ok, int ms = 10000)
    {
        for (var i = 0; i < ms / 50 && !ok(); i++) await Task.Delay(50);
        Assert.True(ok());
    }

    public async ValueTask DisposeAsync()
    {
        // Gösterim geri sayımı iş parçacığı havuzundan Dispatcher.UIThread'e yazar: test bitmeden biter,
        // sonraki testin headless oturumu UI dispatcher'ını kurarken araya girmez.
        foreach (var vm in _mainViewModels) await Until(() => !vm.IsRecognized);
        await Get<ReaderManager>().StopAllAsync();
        await Get<RemoteHubService>().DisconnectAsync();
        await Get<LocalHubServer>().StopAsync();
        await Sp.DisposeAsync();
    }
}
