using System.Globalization;
using SolveRen.AnonTerminal.Core.Configuration;
using SolveRen.AnonTerminal.Core.Services.Startup;

namespace SolveRen.AnonTerminal.Core.Services.Shutdown;

/// <summary>
/// Ayarlanan saatte bilgisayarı kapatır. Her turda çalışan ayarları yeniden okur (Ayarlar'daki
/// değişiklik hemen geçerli olur); saat iki tur arasında geçildiyse günde bir kez kapatma komutu verir.
/// </summary>
public class ScheduledShutdownService
{
    private readonly ILogger _logger = Log.ForContext<ScheduledShutdownService>();
    private readonly AppConfiguration _config;
    private readonly TimeSpan _interval;
    private Timer? _timer;
    private DateTime _lastTick;
    private int _ticking;

    public ScheduledShutdownService(AppConfiguration config) : this(config, TimeSpan.FromSeconds(15)) { }

    internal ScheduledShutdownService(AppConfiguration config, TimeSpan interval)
    {
        _config = config;
        _interval = interval;
    }

    /// <summary>HH:mm:ss biçimindeki kapatma saatini çözer.</summary>
    internal static bool TryParseTime(string? text, out TimeSpan time) =>
        TimeSpan.TryParseExact(text?.Trim(), @"hh\:mm\:ss", CultureInfo.InvariantCulture, out time) && time < TimeSpan.FromDays(1);

    public void Start()
    {
        if (_timer != null) return;
        // Program saat geçtikten sonra açıldıysa bugün kapatılmaz; yalnız bundan sonra geçilen saat sayılır.
        _lastTick = DateTime.Now;
        _timer = new Timer(_ => Tick(), null, _interval, _interval);
        _logger.Information("Otomatik kapatma zamanlayıcısı başlatıldı");
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    private void Tick()
    {
        if (Interlocked.Exchange(ref _ticking, 1) == 1) return;
        try
        {
            var now = DateTime.Now;
            var previous = _lastTick;
            _lastTick = now;
            var settings = _config.AutoShutdown;
            if (!settings.Enabled || !TryParseTime(settings.Time, out var time)) return;
            // En son geçilen kapatma anı (gece yarısından hemen önceki saat için dün).
            var due = now.Date + time;
            if (due > now) due = due.AddDays(-1);
            if (due <= previous) return;

            _logger.Warning("Otomatik kapatma saati geldi ({Time}), bilgisayar kapatılıyor", settings.Time);
            var (file, args) = OperatingSystem.IsWindows() ? ("shutdown", "/s /t 0") : ("shutdown", "-h now");
            var (code, output) = ProcessRunner.RunAsync(file, args).GetAwaiter().GetResult();
            if (code != 0) _logger.Error("Kapatma komutu başarısız ({Code}): {Output}", code, output);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Otomatik kapatma denetimi hatası");
        }
        finally
        {
            Interlocked.Exchange(ref _ticking, 0);
        }
    }
}
