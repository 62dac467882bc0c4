using SolveRen.AnonTerminal.Core.Interfaces;
using SolveRen.AnonTerminal.Core.Services.Auth;
using SolveRen.AnonTerminal.Data.Local;
using SolveRen.AnonTerminal.Shared.Models;

namespace SolveRen.AnonTerminal.Core.Services.Reader;

/// <summary>Bir okuyucudan gelen, debounce'tan geçmiş kart okuması.</summary>
public record ReaderCardRead(ReaderDeviceV3 Device, ICardReaderService Service, CardReadEventArgs Read);

/// <summary>Giriş yapmış terminalin aktif okuyucularını başlatır ve kart okumalarını iletir.</summary>
public class ReaderManager
{
    private readonly SyncRepository _syncRepo;
    private readonly AuthService _authService;
    private readonly CardReadDebouncer _debouncer;
    private readonly Serilog.ILogger _logger = Log.ForContext<ReaderManager>();
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly List<(ICardReaderService Service, EventHandler<CardReadEventArgs> Handler)> _running = [];

    public ReaderManager(SyncRepository syncRepo, AuthService authService, CardReadDebouncer debouncer)
    {
        _syncRepo = syncRepo;
        _authService = authService;
        _debouncer = debouncer;
    }

    public event Action<ReaderCardRead>? CardRead;

    /// <summary>Aktif okuyucuları oluşturur ve bağlar; zaten çalışıyorsa bir şey yapmaz.</summary>
    public async Task StartAllAsync()
    {
        await _gate.WaitAsync();
        try
        {
            if (_running.Count > 0)
                return;
            if (_authService.CurrentUser is not { } user)
            {
                _logger.Warning("Giriş yapılmadığı için okuyucular başlatılmadı");
                return;
            }

            var readers = (await _syncRepo.GetAllReadersAsync(user.Id)).Where(r => r.Aktif).ToList();
            foreach (var device in readers)
            {
                var service = ReaderFactory.Create(device);
                if (service is null)
                    continue;
                EventHandler<CardReadEventArgs> handler = (_, e) => OnCardRead(device, service, e);
                service.CardRead += handler;
                _running.Add((service, handler));
                try
                {
                    await service.ConnectAsync();
                }
                catch (Exception ex)
                {
                    _logger.Warning(ex, "Okuyucu bağlanamadı: {Name}", device.CihazTanimi);
                }
            }
            _logger.Information("{Count} aktif okuyucu başlatıldı (terminal {ClientId})", _running.Count, user.Id);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Okuyucular başlatılamadı");
        }
        finally
        {
            _gate.Release();
        }
    }

    private void OnCardRead(ReaderDeviceV3 device, ICardReaderService service, CardReadEventArgs read)
    {
        if (!_debouncer.ShouldProcess(read.CardNumber))
        {
            _logger.Debug("Tekrarlanan okuma bastırıldı: {Card}", read.CardNumber);
            return;
        }
        _logger.Information("Kart okundu: {Card} — {Reader}", read.CardNumber, device.CihazTanimi);
        try
        {
            CardRead?.Invoke(new ReaderCardRead(device, service, read));
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Kart okuma işlenirken hata: {Card}", read.CardNumber);
        }
    }

    /// <summary>Tüm okuyucuların bağlantısını keser, aboneliklerini kaldırır ve serbest bırakır.</summary>
    public async Task StopAllAsync()
    {
        await _gate.WaitAsync();
        try
        {
            foreach (var (service, handler) in _running)
            {
                service.CardRead -= handler;
                try
                {
                    await service.DisconnectAsync();
                    await service.DisposeAsync();
                }
                catch (Exception ex)
                {
                    _logger.Warning(ex, "Okuyucu durdurulurken hata: {Name}", service.DeviceName);
                }
            }
            if (_running.Count > 0)
                _logger.Information("{Count} okuyucu durduruldu", _running.Count);
            _running.Clear();
        }
        finally
        {
            _gate.Release();
        }
    }
}
