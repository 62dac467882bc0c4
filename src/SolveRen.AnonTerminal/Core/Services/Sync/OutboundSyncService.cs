/*
 * Sends terminal records to a central API and falls back to a local queue when sending does not
 * succeed. SendOrEnqueueAsync tries a direct post and, if that fails, stores the endpoint and data
 * as JSON in the sync repository. FlushQueueAsync later takes a batch of queued entries, replays
 * each post and records each outcome as Completed, Pending or Failed.
 */
using Newtonsoft.Json;
using Business.Models.Dto;
using SolveRen.AnonTerminal.Core.Configuration;
using SolveRen.AnonTerminal.Core.Services.Http;
using SolveRen.AnonTerminal.Data.Local;
using Serilog;

namespace SolveRen.AnonTerminal.Core.Services.Sync;

/// <summary>
/// Outbound sync: terminal → merkez.
/// Online iken direct API çağrısı; offline iken SyncQueue'ya yazar.
/// </summary>
public class OutboundSyncService
{
    private readonly SyncRepository _syncRepo;
    private readonly ApiClient _apiClient;
    private readonly AppConfiguration _config;
    private readonly ILogger _logger = Log.ForContext<OutboundSyncService>();

    public OutboundSyncService(SyncRepository syncRepo, ApiClient apiClient, AppConfiguration config)
    {
        _syncRepo = syncRepo;
        _apiClient = apiClient;
        _config = config;
    }

    /// <summary>
    /// Tek bir kaydı göndermeyi dener. Başarısız olursa SyncQueue'ya yazar.
    /// </summary>
    public async Task SendOrEnqueueAsync(string payloadType, string endpoint, object data)
    {
        try
        {
            var result = await _apiClient.PostAsync(endpoint, data);
            // A result with Success false throws nothing, so control leaves the try block and the
            // record is queued exactly as after an exception.
            if (result.Success)
            {
                _logger.Debug("Outbound gönderildi: {Type}", payloadType);
                return;
            }
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "Outbound gönderilemedi, kuyruğa ekleniyor: {Type}", payloadType);
        }

        // The Endpoint and Data property names must match QueuePayload, or FlushQueueAsync cannot
        // read the entry back.
        var payload = JsonConvert.SerializeObject(new { Endpoint = endpoint, Data = data });
        await _syncRepo.EnqueueSyncAsync(payloadType, payload);
        _logger.Information("SyncQueue'ya eklendi: {Type}", payloadType);
    }

    /// <summary>
    /// SyncQueue'daki bekleyen kayıtları merkeze göndermeyi dener.
    /// </summary>
    public async Task FlushQueueAsync()
    {
        // Each call handles at most Sync.BatchSize entries, and any others wait for a later flush.
        var items = await _syncRepo.DequeuePendingSyncAsync(_config.Sync.BatchSize);
        if (items.Count == 0) return;

        _logger.Information("SyncQueue flush: {Count} bekleyen kayıt", items.Count);

        foreach (var item in items)
        {
            try
            {
                var payload = JsonConvert.DeserializeObject<QueuePayload>(item.Payload);
                // A payload that deserializes to null is skipped, and its status is not updated.
                if (payload == null) continue;

                var result = await _apiClient.PostAsync(payload.Endpoint, payload.Data);

                if (result.Success)
                {
                    await _syncRepo.UpdateSyncQueueStatusAsync(item.Id, "Completed", null);
                    _logger.Debug("SyncQueue #{Id} gönderildi: {Type}", item.Id, item.PayloadType);
                }
                else
                {
                    // A non-success reply keeps the entry Pending with the server message, so a
                    // later flush tries it again. An exception marks it Failed instead.
                    await _syncRepo.UpdateSyncQueueStatusAsync(item.Id, "Pending", result.Message);
                    _logger.Warning("SyncQueue #{Id} başarısız: {Message}", item.Id, result.Message);
                }
            }
            catch (Exception ex)
            {
                await _syncRepo.UpdateSyncQueueStatusAsync(item.Id, "Failed", ex.Message);
                _logger.Warning(ex, "SyncQueue #{Id} hata", item.Id);
            }
        }
    }

    private class QueuePayload
    {
        public string Endpoint { get; set; } = "";
        /// <summary>
        /// Json.NET reads an object-typed property back as a JSON token, which is then posted as it
        /// is.
        /// </summary>
        public object? Data { get; set; }
    }
}
