using Business.Models;
using Business.Models.Dto;
using Newtonsoft.Json;
using SolveRen.AnonTerminal.Shared.Models;
using Serilog;

namespace SolveRen.AnonTerminal.Core.Services.Http;

/// <summary>
/// Terminal okuyucu/cihaz konfigurasyonunu ve kapi calisma araliklarini
/// <c>api/client/ReaderDeviceV2</c> endpointleri uzerinden yonetir.
///
/// Sunucunun cevap zarfi her zaman <see cref="ResultDtoV2"/> seklindedir.
/// Veri <see cref="ResultDtoV2.Payload"/> alaninda dondugu icin varliklar
/// oradan cozumlenir. Basarisizlik durumunda <see cref="ApiClient"/> HTTP
/// hatalarini zaten bir <c>Success=false</c> zarfina cevirip logladigi icin,
/// buradaki yontemler yalnizca zarfi okuyup caller'a bildirir.
/// </summary>
public class ReaderApiService
{
    /// <summary>
    /// All HTTP errors arrive already converted to envelopes by ApiClient, so nothing here catches
    /// transport exceptions.
    /// </summary>
    private readonly ApiClient _api;
    private readonly ILogger _logger = Log.ForContext<ReaderApiService>();

    public ReaderApiService(ApiClient api)
    {
        _api = api;
    }

    /// <summary>
    /// Okuyucu/cihaz konfigurasyonunu sunucuya gonderir (<c>add</c>).
    /// </summary>
    /// <returns>(Success, Message, KayitliCihaz). Basarida cihaz payload'dan cozumlenir.</returns>
    public async Task<(bool Success, string Message, ReaderDeviceV3? Device)> AddAsync(ReaderDeviceV3 device)
    {
        var result = await _api.PostAsync("client/ReaderDeviceV2/add", device);
        return ParseDevice(result, "Okuyucu sunucuya eklenemedi");
    }

    /// <summary>
    /// Okuyucu/cihaz konfigurasyonunu sunucuya gonderir (<c>update</c>).
    /// </summary>
    /// <returns>(Success, Message, GuncelCihaz)</returns>
    public async Task<(bool Success, string Message, ReaderDeviceV3? Device)> UpdateAsync(ReaderDeviceV3 device)
    {
        var result = await _api.PutAsync("client/ReaderDeviceV2/update", device);
        return ParseDevice(result, "Okuyucu sunucuda güncellenemedi");
    }

    /// <summary>
    /// Okuyucu/cihazi sunucudan siler.
    ///
    /// Once <c>DELETE /ReaderDeviceV2/{id}</c> denenir; basarisiz olursa ve kayit
    /// bulunamadi degilse ayni silme icin <c>GET /ReaderDeviceV2/{id}</c> rotasi denenir.
    /// </summary>
    /// <returns>(Success, Message, AlreadyGone). AlreadyGone=true → sunucuda zaten yok</returns>
    public async Task<(bool Success, string Message, bool AlreadyGone)> RemoveAsync(Guid guidId)
    {
        // Delete first uses DELETE, then falls back to a GET on the same route, which this server
        // also treats as removal.
        var result = await _api.DeleteAsync($"client/ReaderDeviceV2/{guidId}");
        if (result.Success)
        {
            return (true, result.Message, false);
        }

        // Sunucu zaten yok (idempotent silme) → caller'a bildir
        if (IsNotFound(result))
        {
            return (false, result.Message, true);
        }

        _logger.Information("ReaderDevice DELETE basarisiz ({Message}) — GET rotasi deneniyor", result.Message);
        var fallback = await _api.GetAsync($"client/ReaderDeviceV2/{guidId}");
        if (fallback.Success)
        {
            return (true, fallback.Message, false);
        }

        // When the fallback also fails, its message wins only if it says the record is gone;
        // otherwise the original DELETE message is kept.
        var fallbackGone = IsNotFound(fallback);
        return (false, fallbackGone ? fallback.Message : result.Message, fallbackGone);
    }

    /// <summary>
    /// Sunucu "kayit bulunamadi" donduruyorsa (404) true. Payload DEGIL,
    /// mesaj icerigi kullanilir.
    /// </summary>
    private static bool IsNotFound(ResultDtoV2 result)
    {
        // Matches either the server's own Turkish "not found" text or the "HTTP 404" message
        // ApiClient builds, case-insensitively; a null message counts as not found by neither.
        var message = result.Message ?? "";
        return message.Contains("bulunamad", StringComparison.OrdinalIgnoreCase)
            || message.Contains("HTTP 404", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Kapi calisma araliklarini sunucuya gonderir (<c>AddDoorTimes</c>).
    /// </summary>
    /// <returns>(Success, Message, KayitliListe). Basarida liste payload'dan cozumlenir.</returns>
    public async Task<(bool Success, string Message, List<ReaderDeviceDoorTime>? DoorTimes)> AddDoorTimesAsync(
        List<ReaderDeviceDoorTime> doorTimes)
    {
        var result = await _api.PostAsync("client/ReaderDeviceV2/AddDoorTimes", doorTimes);
        if (!result.Success)
        {
            _logger.Warning("Kapi saatleri sunucuya eklenemedi: {Message}", result.Message);
            return (false, Describe(result, "Kapı saatleri sunucuya eklenemedi"), null);
        }
        // Success can still return a null list if the payload is absent or cannot be parsed.
        return (true, result.Message, Deserialize<List<ReaderDeviceDoorTime>>(result.Payload));
    }

    /// <summary>
    /// Tekil bir kapi saat kaydini sunucudan siler.
    /// </summary>
    public async Task<(bool Success, string Message, bool AlreadyGone)> RemoveDoorTimeAsync(int id)
    {
        var result = await _api.DeleteAsync($"client/ReaderDeviceV2/DoorTime/{id}");
        if (result.Success)
        {
            return (true, result.Message, false);
        }
        // AlreadyGone is set here without the GET fallback that RemoveAsync uses.
        return (false, Describe(result, "Kapı saati sunucudan silinemedi"), IsNotFound(result));
    }

    private (bool Success, string Message, ReaderDeviceV3? Device) ParseDevice(ResultDtoV2 result, string failMessage)
    {
        if (!result.Success)
        {
            _logger.Warning("{Fail}: {Message}", failMessage, result.Message);
            return (false, Describe(result, failMessage), null);
        }
        // As with door times, a successful call may give a null device when the payload is missing
        // or malformed.
        return (true, result.Message, Deserialize<ReaderDeviceV3>(result.Payload));
    }

    private T? Deserialize<T>(object? payload) where T : class
    {
        if (payload is null)
        {
            return null;
        }

        try
        {
            // The payload is turned back into text and parsed again, so it must render as JSON
            // through ToString.
            return JsonConvert.DeserializeObject<T>(payload.ToString()!);
        }
        catch (Exception ex)
        {
            // A parse failure is logged and yields null instead of failing the call that has
            // already succeeded.
            _logger.Warning(ex, "Sunucu yaniti cozumlenemedi: {Type}", typeof(T).Name);
            return null;
        }
    }

    private static string Describe(ResultDtoV2 result, string fallback)
    {
        // API Client HTTP hatasini mesaj alanina koyuyor;
        // caller'a kullaniciya gosterilebilir tek tipli bir mesaj bildiriyoruz.
        if (!string.IsNullOrWhiteSpace(result.Message))
        {
            // Example: "Okuyucu sunucuya eklenemedi: HTTP 500: Internal Server Error".
            return fallback + ": " + result.Message;
        }
        return fallback;
    }
}
