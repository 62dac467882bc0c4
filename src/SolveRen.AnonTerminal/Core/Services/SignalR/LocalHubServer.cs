using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using SolveRen.AnonTerminal.Core.Configuration;
using SolveRen.AnonTerminal.Core.Services.Sync;
using SolveRen.AnonTerminal.Data.Local;

namespace SolveRen.AnonTerminal.Core.Services.SignalR;

/// <summary>Sınıf ekranları için LocalAnonsHub'ı Kestrel üzerinde (tüm arayüzler, LocalServer.Port/HubPath) barındırır.</summary>
public class LocalHubServer
{
    private readonly Serilog.ILogger _logger = Log.ForContext<LocalHubServer>();
    private readonly AppConfiguration _config;
    private readonly SyncRepository _syncRepo;
    private readonly SyncEngine _syncEngine;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private WebApplication? _app;

    public LocalHubServer(AppConfiguration config, SyncRepository syncRepo, SyncEngine syncEngine)
    {
        _config = config;
        _syncRepo = syncRepo;
        _syncEngine = syncEngine;
    }

    public bool IsRunning { get; private set; }
    public event Action<bool>? RunningChanged;

    /// <summary>Sunucuyu başlatır; port kullanılamıyorsa hata loglanır ve IsRunning false kalır.</summary>
    public async Task StartAsync()
    {
        await _gate.WaitAsync();
        try
        {
            if (_app != null) return;
            var s = _config.LocalServer;
            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.WebHost.UseUrls($"http://0.0.0.0:{s.Port}");
            builder.Logging.ClearProviders();
            builder.Services.AddSingleton<IHostLifetime, NoSignalLifetime>();
            builder.Services.AddSingleton(_syncRepo);
            builder.Services.AddSingleton(_syncEngine);
            builder.Services.AddSignalR();
            var app = builder.Build();
            app.MapHub<LocalAnonsHub>(s.HubPath);
            try
            {
                await app.StartAsync();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Yerel SignalR sunucusu başlatılamadı (port {Port})", s.Port);
                await app.DisposeAsync();
                return;
            }
            _app = app;
            _logger.Information("Yerel SignalR sunucusu başladı: http://0.0.0.0:{Port}{Path}", s.Port, s.HubPath);
            SetRunning(true);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Sunucuyu durdurur; bağlı ekranların bağlantısı kapanır (en çok 2 sn beklenir, sonra kesilir).</summary>
    public async Task StopAsync()
    {
        await _gate.WaitAsync();
        try
        {
            if (_app == null) return;
            var app = _app;
            _app = null;
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await app.StopAsync(timeout.Token);
                await app.DisposeAsync();
            }
            catch (Exception ex) { _logger.Warning(ex, "Yerel SignalR sunucusu durdurulurken hata"); }
            _logger.Information("Yerel SignalR sunucusu durduruldu");
            SetRunning(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Bir gruba ("classroom_{id}" / "all_classrooms") mesaj gönderir. Hub'ın kendi SendToClassroom'u gibi
    /// ekranlara JSON metni gider: string olmayan payload Newtonsoft ile JSON'a çevrilir.
    /// </summary>
    public async Task SendToGroupAsync(string group, string method, object payload)
    {
        var app = _app;
        if (app == null)
        {
            _logger.Warning("Yerel sunucu çalışmıyor — {Method} {Group} grubuna gönderilemedi", method, group);
            return;
        }
        var data = payload as string ?? JsonConvert.SerializeObject(payload);
        await app.Services.GetRequiredService<IHubContext<LocalAnonsHub>>().Clients.Group(group).SendAsync(method, data);
        _logger.Information("{Method} → {Group} gönderildi", method, group);
    }

    private void SetRunning(bool running)
    {
        IsRunning = running;
        RunningChanged?.Invoke(running);
    }

    /// <summary>Ctrl+C/SIGTERM'i uygulamaya bırakır (konsol ömrü yutmasın); sunucu yalnız StopAsync ile durur.</summary>
    private sealed class NoSignalLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
