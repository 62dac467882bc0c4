using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using SolveRen.AnonTerminal.Core.Configuration;
using SolveRen.AnonTerminal.Core.Services.SignalR;
using SolveRen.AnonTerminal.Data.Local;
using SolveRen.AnonTerminal.Tests.Support;

namespace SolveRen.AnonTerminal.Tests.LocalHub;

/// <summary>Program.cs'teki gibi kurulan servisler; yerel hub boş bir portta çalışır.</summary>
public sealed class Terminal : IAsyncDisposable
{
    public ServiceProvider Sp { get; }
    public AppConfiguration Config { get; }
    public T Get<T>() where T : notnull => Sp.GetRequiredService<T>();

    private Terminal(AppConfiguration config)
    {
        Config = config;
        config.LocalServer.Port = CentreStub.FreePort();
        config.RemoteServer.ReconnectDelaySeconds = 1;
        Sp = Program.CreateServices(config).BuildServiceProvider();
    }

    public static async Task<Terminal> StartAsync(AppConfiguration config)
    {
        var t = new Terminal(config);
        await t.Get<SqliteDatabase>().InitializeAsync();
        await t.Get<LocalHubServer>().StartAsync();
        return t;
    }

    public string HubUrl => $"http://127.0.0.1:{Config.LocalServer.Port}{Config.LocalServer.HubPath}";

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
        await Get<RemoteHubService>().DisconnectAsync();
        await Get<LocalHubServer>().StopAsync();
        await Sp.DisposeAsync();
    }
}
