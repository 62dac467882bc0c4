/*
 * Keeps a local SQLite copy of server reference data current and pushes locally recorded activity
 * back to the server. Start runs one cycle at once and then one per configured interval.
 * ForceFullSyncAsync runs a cycle on demand that refetches every mapped report, and an interlocked
 * flag lets only one cycle run at a time. Each cycle asks check-sync for per-report UpdateTime
 * values and compares them with the local AppReports; every newer or unseen report is fetched from
 * its endpoint and written together with its new UpdateTime in one transaction. The cycle then
 * flushes outbound queues, marking rows done only for the Guids the server returns as accepted, so
 * the rest are sent again later.
 */
using Newtonsoft.Json;
using Business.Models;
using Business.Models.Dto;
using SolveRen.AnonTerminal.Core.Configuration;
using SolveRen.AnonTerminal.Core.Services.Auth;
using SolveRen.AnonTerminal.Core.Services.Http;
using SolveRen.AnonTerminal.Data.Local;
using SolveRen.AnonTerminal.Shared.DTOs;
using SolveRen.AnonTerminal.Shared.Models;
using Serilog;
using System.Data;
using System.Data.Common;

namespace SolveRen.AnonTerminal.Core.Services.Sync
{
    /// <summary>
    /// check-sync + incremental sync motoru.
    /// 1. GET /Sync/check-sync → UpdateTime listesi.
    /// 2. Sunucudaki UpdateTime lokalden yeniyse (veya lokal kayıt yoksa) ilgili data endpoint'ten çek.
    /// 3. Sync-XXX GET payload'ı → lokal SQLite tabloları.
    /// Endpoint'ler:
    /// Sync-AnnouncemetData, Sync-Classrooms, Sync-AppSettings, Sync-Clients,
    /// Sync-Personnels, Sync-ClassroomAnnouncementTimeIntervals, Sync-StudentAnnouncementClass.
    /// </summary>
    public class SyncEngine : IAsyncDisposable
    {
        private readonly ApiClient _apiClient;
        private readonly AuthService _authService;
        private readonly SyncRepository _syncRepo;
        private readonly AppConfiguration _config;
        private readonly SqliteDatabase _db;
        /// <summary>
        /// Created anew by each Start and cancelled by StopAsync; its token reaches the loop and
        /// the timer wait, but inside a cycle it is only checked between reports.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// The loop task started by Start; StopAsync awaits it, so a stop returns only after a
        /// running cycle has finished its outbound work.
        /// </summary>
        private Task? _syncTask;
        /// <summary>
        /// Plain flag that makes Start and StopAsync idempotent: a second Start does nothing while
        /// running, and StopAsync does nothing if not started.
        /// </summary>
        private bool _isRunning;
        /// <summary>
        /// Holds 0 or 1 and is switched with Interlocked in RunSyncCycleAsync, so a timer cycle and
        /// a forced cycle never overlap.
        /// </summary>
        private int _cycleRunning;
        /// <summary>
        /// Counts check-sync failures in a row; any success resets it to 0, and from the third
        /// failure on the log level rises from Warning to Error.
        /// </summary>
        private int _consecutiveCheckSyncFailures;

        /// <summary>
        /// Foto upload, Movements ve Staff outbound flush aralığı.
        /// </summary>
        private static readonly TimeSpan OutboundRetryInterval = TimeSpan.FromMinutes(5);

        /// <summary>Son outbound flush zamanı — MinValue ise henüz çalışmadı.</summary>
        private DateTime _lastOutboundFlushAt = DateTime.MinValue;

        // Her outbound kuyruk için ayrı kilit: aynı kuyruğa eşzamanlı ikinci flush atlanır.
        private readonly SemaphoreSlim _responseFlushLock = new(1, 1);
        /// <summary>
        /// Guards the throttled outbound group; the cycle waits for it, while
        /// FlushMovementOutboundNowAsync only tries it and gives up if it is taken.
        /// </summary>
        private readonly SemaphoreSlim _movementFlushLock = new(1, 1);
        /// <summary>
        /// Taken with a zero timeout in FlushSmsAsync, so an SMS flush that finds another one
        /// running simply returns.
        /// </summary>
        private readonly SemaphoreSlim _smsFlushLock = new(1, 1);
        /// <summary>
        /// Age limit in days passed to MarkOldPendingPhotosAsFailedAsync at the start of each photo
        /// upload pass.
        /// </summary>
        private const int PhotoMaxAgeDays = 15;
        /// <summary>
        /// Retry cooldown passed to GetPendingPhotoUploadsAsync when it selects the photos for a
        /// pass.
        /// </summary>
        private const int PhotoRetryCooldownMinutes = 5;

        /// <summary>
        /// Logger tagged with this class as its source context and shared by every method here.
        /// </summary>
        private readonly ILogger _logger = Log.ForContext<SyncEngine>();

        /// <summary>
        /// Only stores the dependencies; nothing runs until Start, and the public flush and
        /// forced-sync methods can be called without Start.
        /// </summary>
        public SyncEngine(
            ApiClient apiClient,
            AuthService authService,
            SyncRepository syncRepo,
            SqliteDatabase db,
            AppConfiguration config)
        {
            _apiClient = apiClient;
            _authService = authService;
            _syncRepo = syncRepo;
            _db = db;
            _config = config;
        }

        /// <summary>
        /// Does not wait for the first cycle: RunSyncLoopAsync runs synchronously only up to its
        /// first await, and the rest continues as _syncTask.
        /// </summary>
        public void Start()
        {
            if (_isRunning) return;
            _isRunning = true;
            _cts = new CancellationTokenSource();
            _syncTask = RunSyncLoopAsync(_cts.Token);
            _logger.Information("SyncEngine başlatıldı — interval: {Interval}s (incremental sync)",
                _config.Sync.IntervalSeconds);
        }

        /// <summary>
        /// Cancels the token and waits for the loop; an OperationCanceledException from the task is
        /// swallowed, so a normal stop completes quietly.
        /// </summary>
        public async Task StopAsync()
        {
            if (!_isRunning) return;
            _isRunning = false;
            _cts?.Cancel();
            if (_syncTask != null)
            {
                try { await _syncTask; } catch (OperationCanceledException) { }
            }
            _logger.Information("SyncEngine durduruldu");
        }

        private async Task RunSyncLoopAsync(CancellationToken ct)
        {
            // The first cycle runs immediately. The timer is created afterwards, so the first tick
            // comes one full interval after that first cycle ends; a first cycle that throws is
            // logged like any other, and the loop still starts.
            try { await RunSyncCycleAsync(ct); }
            catch (Exception ex) when (ex is not OperationCanceledException) { _logger.Error(ex, "Sync döngüsünde beklenmeyen hata"); }
            // PeriodicTimer needs a positive period, so Sync.IntervalSeconds must be at least 1;
            // ticks that pass while a long cycle runs are coalesced, so the next wait returns
            // once, not once per missed tick.
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(_config.Sync.IntervalSeconds));
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Cancelling the token ends this wait with OperationCanceledException, which
                    // breaks the loop; any other exception from a cycle is logged and the loop
                    // waits for the next tick.
                    await timer.WaitForNextTickAsync(ct);
                    await RunSyncCycleAsync(ct);
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex) { _logger.Error(ex, "Sync döngüsünde beklenmeyen hata"); }
            }
        }

        /// <summary>Manuel "Tam Senkronizasyon" — timer'ı beklemeden anlık yapar.</summary>
        public async Task ForceFullSyncAsync(CancellationToken ct = default)
        {
            _logger.Information("ForceFullSyncAsync: kullanıcı tarafından tüm verilerin yenilenmesi istendi");
            // Goes through the same single-cycle guard as the timer, so if a cycle is already
            // running this call returns without syncing anything.
            await RunSyncCycleAsync(ct, forceAll: true);
        }

        private async Task RunSyncCycleAsync(CancellationToken ct = default, bool forceAll = false)
        {
            // Atomically switches 0 to 1; a caller that finds 1 skips rather than waits, and the
            // finally resets the flag even when the cycle throws.
            if (Interlocked.CompareExchange(ref _cycleRunning, 1, 0) != 0)
            {
                _logger.Debug("RunSyncCycleAsync: Önceki cycle hâlâ çalışıyor, bu cycle atlanıyor");
                return;
            }
            try { await RunSyncCycleCoreAsync(ct, forceAll); }
            finally { Interlocked.Exchange(ref _cycleRunning, 0); }
        }

        /// <summary>Sonuna kadar çalışan son sync döngüsünün zamanı (Ayarlar: "Son senkronizasyon").</summary>
        public DateTime? LastSyncCompletedAt { get; private set; }

        /// <summary>
        /// Order within a cycle: session check, check-sync, per-report inbound sync, then outbound
        /// flushes. LastSyncCompletedAt is set only at the end, so a cycle that returns early (no
        /// session, failed check-sync, cancellation between reports) leaves it unchanged.
        /// </summary>
        private async Task RunSyncCycleCoreAsync(CancellationToken ct = default, bool forceAll = false)
        {
            // Without a logged-in user nothing runs, neither inbound nor outbound.
            if (_authService.CurrentUser is null || !_authService.IsLoggedIn)
            {
                _logger.Debug("RunSyncCycleAsync: oturum yok, sync atlanıyor");
                return;
            }

            // ═══ 1. GET /Sync/check-sync → AppReports ═══
            List<AppReport> serverReports;
            try
            {
                // Throws on an unsuccessful or empty API result; a JSON null payload instead comes
                // back as null, which the check below treats like an empty list.
                serverReports = await FetchCheckSyncAsync();
                _consecutiveCheckSyncFailures = 0;
            }
            catch (Exception ex)
            {
                // The early return below also skips every outbound flush for this cycle, so queued
                // rows wait until check-sync succeeds again.
                _consecutiveCheckSyncFailures++;
                if (_consecutiveCheckSyncFailures >= 3)
                    _logger.Error(ex, "check-sync başarısız (ardışık {Count}. fail). Sonraki cycle bekleniyor",
                        _consecutiveCheckSyncFailures);
                else
                    _logger.Warning(ex, "check-sync başarısız (ardışık {Count}. fail). Sonraki cycle bekleniyor",
                        _consecutiveCheckSyncFailures);
                return;
            }

            if (serverReports == null || serverReports.Count == 0)
            {
                _logger.Information("Sync döngüsü: check-sync boş döndü, sadece ReaderDevices + Outbound çalışacak");

                // On this path reader devices are refreshed on every cycle, whereas with a
                // non-empty report list they are refreshed only on a forced sync.
                await SyncReaderDevicesAlwaysAsync();

                await FlushSmsAsync();
                await FlushOutboundResponsesNowAsync();
                // _lastOutboundFlushAt starts at MinValue, so the first cycle always runs the
                // throttled outbound group. After that it runs at most once per
                // OutboundRetryInterval, measured in local wall-clock time. The group holds the
                // immediate flush's lock, so the two never send the same rows.
                await _movementFlushLock.WaitAsync();
                try
                {
                    // Same throttle as at the end of the full path, only without the cooldown
                    // debug log.
                    if (DateTime.Now - _lastOutboundFlushAt >= OutboundRetryInterval)
                    {
                        await FlushPhotoUploadsAsync();
                        await FlushOutboundMovementsAsync();
                        await FlushOutboundStaffAsync();
                        await CleanupCompletedPhotosAsync();
                        _lastOutboundFlushAt = DateTime.Now;
                    }
                }
                finally { _movementFlushLock.Release(); }
                LastSyncCompletedAt = DateTime.Now;
                // Returns before the report comparison, so AppReports is neither read nor written
                // on this path.
                return;
            }

            // ═══ 2. Lokal AppReports map (ReportName → UpdateTime) ═══
            var localMap = await _syncRepo.GetAppReportsMapAsync();
            _logger.Information("Sync döngüsü: check-sync {Count} report döndü, local AppReports'ta {LocalCount} kayıt",
                serverReports.Count, localMap.Count);

            // These counters only feed the summary log; a report whose sync fails is counted in
            // none of them.
            int syncedCount = 0;
            int skippedCount = 0;
            int unknownCount = 0;
            var skippedNames = new List<string>();

            // ═══ 3. Her report için UpdateTime karşılaştır + endpoint çek + lokal upsert ═══
            foreach (var serverReport in serverReports)
            {
                // Cancellation is checked only here, between reports; returning skips reader
                // devices, every outbound flush and the LastSyncCompletedAt update.
                if (ct.IsCancellationRequested) return;
                // Reports without a name are dropped silently and are not counted as unknown.
                if (string.IsNullOrWhiteSpace(serverReport.ReportName)) continue;

                // ReportEndpointMap compares names ignoring case, so "sync-classrooms" finds the
                // Sync-Classrooms entry; a name outside its seven entries is counted as unknown
                // and never fetched.
                if (!ReportEndpointMap.TryGetValue(serverReport.ReportName, out var descriptor))
                {
                    _logger.Warning("Sync döngüsü: Bilinmeyen ReportName: {ReportName} — map'te eşleşme yok, atlanıyor",
                        serverReport.ReportName);
                    unknownCount++;
                    continue;
                }

                // UpdateTime karşılaştırma: forceAll veya server > local ise sync yap
                bool hasLocal = localMap.TryGetValue(serverReport.ReportName, out var localTime);
                // Example: local 10:00 and server 10:05 syncs, equal times skip, and a report
                // never stored locally always syncs; forceAll syncs every mapped report whatever
                // the times.
                bool needsSync = forceAll || !hasLocal || serverReport.UpdateTime > localTime;

                if (!needsSync)
                {
                    skippedCount++;
                    skippedNames.Add(serverReport.ReportName);
                    continue;
                }

                try
                {
                    // With no local row the log shows DateTime.MinValue as the local time.
                    _logger.Information("Sync {ReportName} güncellemesi var — local: {LocalTime:yyyy-MM-dd HH:mm:ss}, server: {ServerTime:yyyy-MM-dd HH:mm:ss} — çekiliyor",
                        serverReport.ReportName,
                        hasLocal ? localTime : DateTime.MinValue,
                        serverReport.UpdateTime);

                    // Throws if the fetch or any write fails; the stored UpdateTime then stays
                    // old, so the same report is picked again next cycle, and one failing report
                    // does not stop the rest of the loop.
                    await ExecuteSyncWithTransactionAsync(descriptor, serverReport);
                    syncedCount++;
                    _logger.Information("Sync {ReportName} başarılı — local AppReports güncellendi (UpdateTime: {UpdateTime:yyyy-MM-dd HH:mm:ss})",
                        serverReport.ReportName,
                        serverReport.UpdateTime);
                }
                catch (Exception ex)
                {
                    _logger.Warning("Sync {ReportName} başarısız: {Reason} — AppReports güncellenmedi, sonraki cycle tekrar denenecek",
                        serverReport.ReportName, ex.Message);
                }
            }

            // Logs the all-current message whenever something was skipped and nothing synced or
            // was unknown, which also covers cycles where the remaining reports failed.
            if (skippedCount > 0 && syncedCount == 0 && unknownCount == 0)
                _logger.Information("Sync döngüsü tamamlandı: tüm tablolar güncel ({Skipped} kayıt skip)", skippedCount);
            else if (skippedCount > 0)
                _logger.Information("Sync döngüsü tamamlandı — Synced: {Synced}, Skipped: {Skipped} ({SkippedNames}), Unknown: {Unknown}",
                    syncedCount, skippedCount, string.Join(", ", skippedNames), unknownCount);
            else
                _logger.Information("Sync döngüsü tamamlandı — Synced: {Synced}, Skipped: 0, Unknown: {Unknown}",
                    syncedCount, unknownCount);

            // ═══ 4. ReaderDevices (server'da UpdateTime izlenmiyor) — yalnızca tam senkronizasyonda ═══
            if (forceAll)
                await SyncReaderDevicesAlwaysAsync();

            // ═══ 5. Outbound: SMS kuyruğu + Responses → Movements + Staff + Foto upload ═══
            await FlushSmsAsync();

            // Responses her cycle'da flush edilir.
            await FlushOutboundResponsesNowAsync();

            // Photo upload + Movement + Staff outbound OutboundRetryInterval aralıklı. The group
            // holds the immediate flush's lock (FlushMovementOutboundNowAsync), so the two never
            // send the same photos and movements.
            await _movementFlushLock.WaitAsync();
            try
            {
                // Example: group last ran at 10:00:00 and a cycle comes at 10:03:20, so 3:20 has
                // elapsed and it is skipped with 1:40 remaining; at 10:05:00 the >= lets it run.
                if (DateTime.Now - _lastOutboundFlushAt >= OutboundRetryInterval)
                {
                    await FlushPhotoUploadsAsync();
                    await FlushOutboundMovementsAsync();
                    await FlushOutboundStaffAsync();
                    await CleanupCompletedPhotosAsync();
                    _lastOutboundFlushAt = DateTime.Now;
                }
                else
                {
                    var remaining = OutboundRetryInterval - (DateTime.Now - _lastOutboundFlushAt);
                    _logger.Debug("Outbound flush atlandı (cooldown — {Remaining:mm\\:ss} kaldı)", remaining);
                }
            }
            finally { _movementFlushLock.Release(); }
            // Reached whenever the report loop was not cancelled; failures of single reports or
            // flushes do not prevent it.
            LastSyncCompletedAt = DateTime.Now;
        }

        // ═══════════════════════════════════════════════════════════════
        // STEP 1: GET /Sync/check-sync → AppReports
        // ═══════════════════════════════════════════════════════════════
        private async Task<List<AppReport>> FetchCheckSyncAsync()
        {
            // With no user the query carries an empty userName; the value is URL-escaped so names
            // with spaces or & keep the query intact.
            var userName = _authService.CurrentUser?.UserName ?? "";
            var endpoint = $"Sync/check-sync?startWith=Sync&moduleName=kiosk&moduleVersion=v3&userName={Uri.EscapeDataString(userName)}";
            var result = await _apiClient.GetAsync(endpoint);
            if (!result.Success || result.Payload is null)
                throw new InvalidOperationException($"check-sync hatalı yanıt: Success={result.Success}, Message={result.Message}");

            // The payload's ToString text is parsed as a JSON array of AppReport; malformed text
            // throws here, which the caller counts as a check-sync failure.
            return JsonConvert.DeserializeObject<List<AppReport>>(result.Payload.ToString()!)!;
        }

        // ═══════════════════════════════════════════════════════════════
        // Endpoint sync + AppReports upsert tek transaction içinde
        // ═══════════════════════════════════════════════════════════════
        private async Task ExecuteSyncWithTransactionAsync(SyncEndpointDescriptor descriptor, AppReport serverReport)
        {
            // Endpoint'ten veri çek
            var result = await _apiClient.GetAsync(descriptor.EndpointPath);
            // The fetch happens before the connection opens, so a slow or failed request holds no
            // database connection or transaction.
            if (!result.Success || result.Payload is null)
                throw new InvalidOperationException($"{descriptor.EndpointPath}: veri alınamadı ({result.Message})");

            var payloadJson = result.Payload.ToString() ?? "";

            // Transaction aç
            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();
            // The endpoint's rows and the AppReports UpdateTime commit together or not at all, so
            // the local UpdateTime never claims data that was not written.
            await using var tx = await conn.BeginTransactionAsync();

            try
            {
                // Endpoint-specific data sync
                await descriptor.SyncAction(this, payloadJson, conn, tx);

                // Data sync başarılı olduktan sonra AppReports'u upsert
                await _syncRepo.UpsertAppReportAsync(
                    serverReport.ReportName,
                    serverReport.UpdateTime,
                    serverReport.ReportValue,
                    conn,
                    tx);

                await tx.CommitAsync();
            }
            catch
            {
                // A failed rollback is ignored so that the original error is the one rethrown to
                // the cycle.
                try { await tx.RollbackAsync(); } catch { }
                throw;
            }
        }

        // ═══════════════════════════════════════════════════════════════
        // 7 endpoint apply metotları
        // ═══════════════════════════════════════════════════════════════
        private async Task ApplyAnnouncementDataAsync(string json, IDbConnection conn, IDbTransaction tx)
        {
            // A JSON null payload becomes an empty list; each Apply method hands its list with the
            // open connection and transaction to the matching repository call, so the write joins
            // the transaction from ExecuteSyncWithTransactionAsync and malformed JSON rolls it
            // back.
            var data = JsonConvert.DeserializeObject<List<AnnouncemetStudentData>>(json) ?? [];
            await _syncRepo.SyncAnnouncementDataAsync(data, conn, tx);
        }

        private async Task ApplyClassroomsAsync(string json, IDbConnection conn, IDbTransaction tx)
        {
            var data = JsonConvert.DeserializeObject<List<Classroom>>(json) ?? [];
            await _syncRepo.SyncClassroomsAsync(data, conn, tx);
        }

        private async Task ApplyAppSettingsAsync(string json, IDbConnection conn, IDbTransaction tx)
        {
            var data = JsonConvert.DeserializeObject<List<AppSetting>>(json) ?? [];
            await _syncRepo.SyncAppSettingsAsync(data, conn, tx);
        }

        private async Task ApplyClientsAsync(string json, IDbConnection conn, IDbTransaction tx)
        {
            var data = JsonConvert.DeserializeObject<List<Client>>(json) ?? [];
            await _syncRepo.SyncClientsAsync(data, conn, tx);
        }

        private async Task ApplyPersonnelsAsync(string json, IDbConnection conn, IDbTransaction tx)
        {
            var data = JsonConvert.DeserializeObject<List<Personnel>>(json) ?? [];
            await _syncRepo.SyncPersonnelsAsync(data, conn, tx);
        }

        private async Task ApplyClassroomTimeIntervalsAsync(string json, IDbConnection conn, IDbTransaction tx)
        {
            var data = JsonConvert.DeserializeObject<List<ClassroomAnnouncementTimeInterval>>(json) ?? [];
            await _syncRepo.SyncClassroomTimeIntervalsAsync(data, conn, tx);
        }

        private async Task ApplyStudentAnnouncementClassAsync(string json, IDbConnection conn, IDbTransaction tx)
        {
            var data = JsonConvert.DeserializeObject<List<StudentAnnouncementClass>>(json) ?? [];
            await _syncRepo.SyncStudentAnnouncementClassAsync(data, conn, tx);
        }

        // ═══════════════════════════════════════════════════════════════
        // ReaderDevices — server UpdateTime izlemiyor
        // ═══════════════════════════════════════════════════════════════
        private async Task SyncReaderDevicesAlwaysAsync()
        {
            // The current user's Id is used as the client id in the path; without a positive Id
            // nothing is fetched.
            int clientId = _authService.CurrentUser?.Id ?? 0;
            if (clientId <= 0)
            {
                _logger.Debug("SyncReaderDevicesAlwaysAsync: clientId yok, atlanıyor");
                return;
            }

            try
            {
                var endpoint = $"sync/Sync-ReaderDevices/{clientId}";
                // Runs outside any transaction and does not touch AppReports, since these rows
                // carry no UpdateTime from check-sync.
                var result = await _apiClient.GetAsync(endpoint);
                if (!result.Success || result.Payload is null)
                {
                    _logger.Debug("Sync ReaderDevices: veri alınamadı — {Message}", result.Message);
                    return;
                }
                var list = JsonConvert.DeserializeObject<List<ReaderDeviceV3>>(result.Payload.ToString()!);
                // An empty list returns before the repository call, so local reader devices are
                // left as they are rather than replaced with nothing.
                if (list == null || list.Count == 0) return;

                await _syncRepo.SyncReaderDevicesAsync(list);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so a reader device problem never stops the
                // rest of the cycle.
                _logger.Warning(ex, "SyncReaderDevicesAlwaysAsync: ReaderDevices sync başarısız");
            }
        }

        // ═══════════════════════════════════════════════════════════════
        // OUTBOUND: Pending photos → upload
        // ═══════════════════════════════════════════════════════════════
        private async Task FlushPhotoUploadsAsync()
        {
            try
            {
                // PhotoMaxAgeDays günden eski Pending → Failed
                var failedCount = await _syncRepo.MarkOldPendingPhotosAsFailedAsync(PhotoMaxAgeDays);
                if (failedCount > 0)
                    _logger.Warning("{Count} foto upload {Days} günden eski — Failed işaretlendi (dosya korunuyor)", failedCount, PhotoMaxAgeDays);

                // 5 dk cooldown, en fazla 100 kayıt
                var pending = await _syncRepo.GetPendingPhotoUploadsAsync(TimeSpan.FromMinutes(PhotoRetryCooldownMinutes), limit: 100);
                if (pending.Count == 0) return;

                _logger.Information("Foto upload kuyruğu: {Count} bekleyen foto", pending.Count);
                int uploaded = 0, fileNotFound = 0, skipped = 0;
                foreach (var u in pending)
                {
                    try
                    {
                        // A missing file cannot succeed on a retry, so it is marked Failed at once
                        // rather than having its try count raised.
                        if (!File.Exists(u.LocalPath))
                        {
                            _logger.Warning("Foto dosyası bulunamadı, Failed işaretleniyor: {Path}", u.LocalPath);
                            await _syncRepo.MarkPhotoUploadFailedAsync(u.Id, u.MovementGuidId);
                            fileNotFound++;
                            continue;
                        }

                        var bytes = await File.ReadAllBytesAsync(u.LocalPath);
                        var fileName = Path.GetFileName(u.LocalPath);

                        // The whole file is read into memory and sent with only its file name; on
                        // success the payload text is stored as the photo URL together with the
                        // movement Guid.
                        var uploadResult = await _apiClient.UploadImageAsync(bytes, fileName);
                        if (uploadResult.Success && uploadResult.Payload is not null)
                        {
                            var serverUrl = uploadResult.Payload.ToString() ?? "";
                            await _syncRepo.MarkPhotoUploadedAsync(u.Id, u.MovementGuidId, serverUrl);
                            uploaded++;
                            _logger.Information("Foto upload OK: Guid={Guid} → {Url}", u.MovementGuidId, serverUrl);
                        }
                        else
                        {
                            // A rejected upload keeps the row with one more try; the log shows
                            // TryCount + 1, the count after this increment if the loaded TryCount
                            // was current.
                            await _syncRepo.IncrementPhotoUploadTryAsync(u.Id);
                            skipped++;
                            _logger.Warning("Foto upload başarısız (TryCount={Try}, sonraki cycle): {Path} — {Msg}",
                                u.TryCount + 1, u.LocalPath, uploadResult.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Warning(ex, "Foto upload hata: {Path}", u.LocalPath);
                        // Raising the try count may itself fail; that failure is ignored so one
                        // bad row does not end the pass.
                        try { await _syncRepo.IncrementPhotoUploadTryAsync(u.Id); } catch { }
                        skipped++;
                    }
                }
                _logger.Information("Foto upload kuyruğu tamamlandı — Yüklenen: {Up}, Dosyası yok: {NF}, Sonraki cycle: {Sk}",
                    uploaded, fileNotFound, skipped);
            }
            catch (Exception ex)
            {
                // The outer catch covers the repository calls around the loop, so no photo error
                // escapes into the cycle.
                _logger.Warning(ex, "FlushPhotoUploadsAsync genel hata");
            }
        }

        // ═══════════════════════════════════════════════════════════════
        // OUTBOUND: StudentMovements push
        // ═══════════════════════════════════════════════════════════════
        private async Task FlushOutboundMovementsAsync()
        {
            try
            {
                // Every ready movement goes out in one POST; there is no batch limit here.
                var movements = await _syncRepo.GetSyncReadyMovementsAsync();
                if (movements.Count == 0) return;

                _logger.Information("Outbound StudentMovements: {Count} kayıt gönderiliyor", movements.Count);
                // Null texts become empty strings, empty optional URLs and reader fields become
                // null, and a missing MovementType is sent as "Giriş".
                var dtos = movements.Select(m => new StudentMovementOutboundDto
                {
                    ParentId = m.ParentId,
                    StudentId = m.StudentId,
                    ParentFullName = m.ParentFullName ?? "",
                    StudentFullName = m.StudentFullName ?? "",
                    ClassroomId = m.ClassroomId,
                    ClassroomName = m.ClassroomName ?? "",
                    ParentType = m.ParentType ?? "",
                    CreateDate = m.CreateDate,
                    ParentImageUrl = string.IsNullOrEmpty(m.ParentImageUrl) ? null : m.ParentImageUrl,
                    StudentImageUrl = string.IsNullOrEmpty(m.StudentImageUrl) ? null : m.StudentImageUrl,
                    StudentSoundUrl = string.IsNullOrEmpty(m.StudentSoundUrl) ? null : m.StudentSoundUrl,
                    MovementType = m.MovementType ?? "Giriş",
                    MovementSelect = m.MovementSelect,
                    ReaderType = string.IsNullOrEmpty(m.ReaderType) ? null : m.ReaderType,
                    AccessNumber = string.IsNullOrEmpty(m.AccessNumber) ? null : m.AccessNumber,
                    GuidId = m.GuidId,
                    WebcamImageUrl = string.IsNullOrEmpty(m.WebcamImageUrl) ? null : m.WebcamImageUrl,
                }).ToList();

                var result = await _apiClient.PostAsync("sync/Sync-StudentMovement", dtos);
                // On a failed POST nothing is marked, so every row is sent again on the next
                // flush.
                if (!result.Success || result.Payload is null)
                {
                    _logger.Warning("Outbound StudentMovements başarısız: {Message}", result.Message);
                    return;
                }

                // Only Guids the server lists are marked; example: 10 sent and 7 returned marks 7,
                // the other 3 go out again next time, and an empty list marks none.
                var acceptedGuids = ParseAcceptedGuids(result.Payload);
                if (acceptedGuids.Count == 0)
                {
                    _logger.Warning("Outbound StudentMovements: sunucu boş accepted listesi döndü");
                    return;
                }

                await _syncRepo.MarkMovementsTransferredByGuidsAsync(acceptedGuids);
                _logger.Information(
                    "Outbound StudentMovements: {Accepted}/{Total} kabul edildi, kalan sonraki cycle'da tekrar denenecek",
                    acceptedGuids.Count, movements.Count);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "FlushOutboundMovementsAsync hata");
            }
        }

        // ═══════════════════════════════════════════════════════════════
        // OUTBOUND: StudentMovementResponses push — public wrapper.
        // Aynı anda ikinci bir flush çağrısı gelirse atlanır; sonraki cycle yakalar.
        // ═══════════════════════════════════════════════════════════════
        public async Task FlushOutboundResponsesNowAsync()
        {
            // Without a session nothing is sent.
            if (_authService.CurrentUser is null || !_authService.IsLoggedIn)
                return;

            // Kilit alınamazsa başka bir flush zaten çalışıyor — bu çağrı atlanır.
            if (!await _responseFlushLock.WaitAsync(0))
                return;

            try
            {
                // Responses have their own lock, so this can run beside the movement group, but
                // two response flushes never overlap.
                await FlushOutboundResponsesAsync();
            }
            finally
            {
                _responseFlushLock.Release();
            }
        }

        // Anlık outbound: foto upload, movements, staff, SMS, responses ve foto temizliği
        // sync cycle'ını beklemeden çalıştırılır.
        public async Task FlushMovementOutboundNowAsync()
        {
            if (_authService.CurrentUser is null || !_authService.IsLoggedIn)
                return;

            // This has its own lock, separate from the timer cycle's flag, so it can run alongside
            // a cycle; the cycle's throttled group (photos, movements, staff, cleanup) takes the
            // same lock, and SMS and responses are guarded by their own locks.
            if (!await _movementFlushLock.WaitAsync(0))
                return;

            try
            {
                // Runs the whole outbound set in order: photos, movements, staff, SMS, responses,
                // cleanup; SMS and responses return at once if their own lock is already taken.
                await FlushPhotoUploadsAsync();
                await FlushOutboundMovementsAsync();
                await FlushOutboundStaffAsync();
                await FlushSmsAsync();
                await FlushOutboundResponsesNowAsync();
                await CleanupCompletedPhotosAsync();
                // Setting the throttle time here means the cycle's throttled group waits a full
                // interval after this manual flush.
                _lastOutboundFlushAt = DateTime.Now;
            }
            finally
            {
                _movementFlushLock.Release();
            }
        }

        // ═══════════════════════════════════════════════════════════════
        // OUTBOUND: Veli SMS gönderimi — anons/StudentSmsV2.
        //   Success → Sent
        //   Başarısız yanıt / hata → Failed
        // ═══════════════════════════════════════════════════════════════
        private async Task FlushSmsAsync()
        {
            // The zero timeout makes this a try-lock: if another SMS flush is running the call
            // returns before the try, so the semaphore is released only by the caller that took
            // it.
            if (!await _smsFlushLock.WaitAsync(0))
                return;
            try
            {
                // Each pending movement is posted on its own, one request per row.
                var pending = await _syncRepo.GetSmsReadyMovementsAsync();
                if (pending.Count == 0) return;

                _logger.Information("SMS kuyruğu: {Count} hareket için StudentSmsv2 gönderiliyor", pending.Count);
                int sent = 0, failed = 0;
                foreach (var m in pending)
                {
                    try
                    {
                        var smsDto = new StudentSmsDto
                        {
                            Id = m.StudentParentId,
                            StudentId = m.StudentId,
                            StudentFullName = m.StudentFullName ?? "",
                            ParentFullName = m.ParentFullName ?? "",
                            ParentType = m.ParentType ?? "",
                            MovementType = m.MovementType ?? "",
                            ReaderType = m.ReaderType ?? "",
                        };

                        var result = await _apiClient.PostAsync("anons/StudentSmsV2", smsDto);
                        // Only Success is checked and the payload is unused; each row ends this
                        // pass as Sent or Failed after a single attempt.
                        if (result.Success)
                        {
                            await _syncRepo.MarkSmsStatusAsync(m.GuidId, "Sent");
                            sent++;
                        }
                        else
                        {
                            await _syncRepo.MarkSmsStatusAsync(m.GuidId, "Failed");
                            failed++;
                            _logger.Warning("SMS gönderimi başarısız: Guid={Guid} — {Msg}",
                                m.GuidId, result.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Marking Failed is attempted inside the catch, but its own failure is
                        // ignored so the loop carries on.
                        try { await _syncRepo.MarkSmsStatusAsync(m.GuidId, "Failed"); } catch { }
                        failed++;
                        _logger.Warning(ex, "SMS gönderimi hata: Guid={Guid}", m.GuidId);
                    }
                }
                _logger.Information("SMS kuyruğu tamamlandı — Sent: {Sent}, Failed: {Failed}", sent, failed);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "FlushSmsAsync genel hata");
            }
            finally
            {
                _smsFlushLock.Release();
            }
        }

        private async Task FlushOutboundResponsesAsync()
        {
            try
            {
                var responses = await _syncRepo.GetSyncReadyResponsesAsync();
                if (responses.Count == 0) return;

                _logger.Information("Outbound StudentMovementResponses: {Count} kayıt gönderiliyor", responses.Count);
                // Race koruması: POST anındaki ForverdedDate + AnnouncementDate snapshot'ı tutulur.
                // Kayıt yalnızca bu değerler değişmemişse Transferred=1'e çekilir; değiştiyse
                // sonraki cycle yeni değerlerle yeniden gönderir.
                var snapshots = new Dictionary<Guid, (DateTime? Forv, DateTime? Ann)>();

                var dtos = new List<StudentMovementResponseOutboundDto>();
                foreach (var r in responses)
                {
                    // Rows with an empty RowGuidId are neither sent nor snapshotted, so they are
                    // never marked from here.
                    if (r.RowGuidId == Guid.Empty) continue;
                    snapshots[r.RowGuidId] = (r.ForverdedDate, r.AnnouncementDate);
                    // StudentMovementId is always sent as null, and a missing GuidId goes as
                    // Guid.Empty.
                    dtos.Add(new StudentMovementResponseOutboundDto
                    {
                        ClientId = r.ClientId,
                        StudentMovementId = null,
                        ProcessDate = r.ProcessDate,
                        ForverdedDate = r.ForverdedDate,
                        AnnouncementDate = r.AnnouncementDate,
                        GuidId = r.GuidId ?? Guid.Empty,
                        RowGuidId = r.RowGuidId,
                    });
                }
                if (dtos.Count == 0) return;

                var result = await _apiClient.PostAsync("sync/Sync-StudentMovementResponse", dtos);
                if (!result.Success || result.Payload is null)
                {
                    _logger.Warning("Outbound Responses başarısız: {Message}", result.Message);
                    return;
                }

                var acceptedRowGuids = ParseAcceptedGuids(result.Payload);
                // An empty or unparsable accepted list leaves every row untransferred for the next
                // flush.
                if (acceptedRowGuids.Count == 0) return;

                // Snapshot guard ile güvenli markla
                int markedOk = 0, raceDetected = 0;
                foreach (var rg in acceptedRowGuids)
                {
                    // Accepted Guids outside this batch are ignored. Example: a row sent with
                    // ForverdedDate null gets a date locally before this mark; the guarded update
                    // matches no row, returns 0, is counted as a race, and the row goes out again
                    // with its new value.
                    if (snapshots.TryGetValue(rg, out var snap))
                    {
                        var marked = await _syncRepo.TryMarkResponseTransferredAsync(rg, snap.Forv, snap.Ann);
                        if (marked > 0) markedOk++;
                        else raceDetected++;
                    }
                }

                _logger.Information(
                    "Outbound Responses: {Accepted}/{Total} kabul, {Marked} Transferred=1, {Race} race (sonraki cycle yeniden gonderilir)",
                    acceptedRowGuids.Count, responses.Count, markedOk, raceDetected);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "FlushOutboundResponsesAsync hata");
            }
        }

        // ═══════════════════════════════════════════════════════════════
        // OUTBOUND (Staff): StaffMovements push
        // ═══════════════════════════════════════════════════════════════
        private async Task FlushOutboundStaffAsync()
        {
            try
            {
                var staffMovements = await _syncRepo.GetSyncReadyStaffMovementsAsync();
                if (staffMovements.Count == 0) return;

                _logger.Information("Outbound StaffMovements: {Count} kayıt gönderiliyor", staffMovements.Count);
                // A null RowGuidId becomes Guid.Empty and is filtered out, so such staff rows are
                // never sent.
                var dtos = staffMovements.Select(m => new StaffMovementOutboundDto
                {
                    PersonnelId = m.PersonnelId,
                    MovementType = m.MovementType ?? "Giriş",
                    MovementTime = m.MovementTime,
                    CardNumber = m.CardNumber,
                    RowGuidId = m.RowGuidId ?? Guid.Empty,
                })
                .Where(d => d.RowGuidId != Guid.Empty)
                .ToList();
                if (dtos.Count == 0) return;

                var result = await _apiClient.PostAsync("sync/Sync-StaffMovement", dtos);
                if (!result.Success || result.Payload is null)
                {
                    _logger.Warning("Outbound StaffMovements başarısız: {Message}", result.Message);
                    return;
                }

                var acceptedRowGuids = ParseAcceptedGuids(result.Payload);
                if (acceptedRowGuids.Count == 0) return;

                // Marks only the accepted RowGuids; rows the server did not list stay ready and
                // are sent again.
                await _syncRepo.MarkStaffMovementsTransferredByRowGuidsAsync(acceptedRowGuids);
                _logger.Information("Outbound StaffMovements: {Accepted}/{Total} kabul edildi",
                    acceptedRowGuids.Count, staffMovements.Count);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "FlushOutboundStaffAsync hata");
            }
        }

        // ═══════════════════════════════════════════════════════════════
        // Yerel Foto Temizliği — upload tamamlanmış fotoların yerel dosyaları silinir + DB cleanup.
        // ═══════════════════════════════════════════════════════════════
        private async Task CleanupCompletedPhotosAsync()
        {
            try
            {
                // Each entry pairs a row id with the local path of an upload the repository
                // returns as completed.
                var completed = await _syncRepo.GetCompletedPhotoUploadsToCleanupAsync();
                if (completed.Count == 0) return;

                int deleted = 0;
                foreach (var (id, localPath) in completed)
                {
                    try
                    {
                        // The file goes first and the row second; if File.Delete throws the row
                        // stays for the next cleanup, and a file already gone still lets the row
                        // be removed.
                        if (File.Exists(localPath))
                            File.Delete(localPath);
                        await _syncRepo.DeletePendingPhotoUploadAsync(id);
                        deleted++;
                    }
                    catch (Exception ex)
                    {
                        _logger.Warning(ex, "Foto cleanup hata: {Path}", localPath);
                    }
                }
                // The count is of rows removed, including those whose file no longer existed.
                _logger.Information("Foto cleanup: {Count} temp dosya silindi", deleted);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "CleanupCompletedPhotosAsync hata");
            }
        }

        // ═══════════════════════════════════════════════════════════════
        // Yardımcı: sunucudan dönen accepted Guid listesini parse — payload
        // "[\"guid1\",\"guid2\"]" string veya List<Guid> gibi gelebilir.
        // ═══════════════════════════════════════════════════════════════
        private static List<Guid> ParseAcceptedGuids(object payload)
        {
            var acceptedGuids = new List<Guid>();
            try
            {
                // A string payload is used as is; anything else is turned into text with ToString
                // and parsed as JSON.
                string jsonStr = payload is string s ? s : payload.ToString()!;
                if (string.IsNullOrWhiteSpace(jsonStr)) return acceptedGuids;

                // Entries that are not valid Guids are dropped and duplicates are kept; example:
                // one valid Guid string plus "abc" yields a single Guid.
                var strings = JsonConvert.DeserializeObject<List<string>>(jsonStr);
                if (strings is not null)
                {
                    foreach (var str in strings)
                        if (Guid.TryParse(str, out var g)) acceptedGuids.Add(g);
                }
            }
            catch
            {
                try
                {
                    // Reached only if parsing throws, such as for text that is not a JSON array of
                    // strings; a payload that already is a Guid sequence is then taken directly,
                    // otherwise the list stays empty.
                    if (payload is IEnumerable<Guid> guids) acceptedGuids.AddRange(guids);
                }
                catch { }
            }
            return acceptedGuids;
        }

        public async ValueTask DisposeAsync()
        {
            // Stops and awaits the loop before disposing the token source, so the loop never
            // observes a disposed token.
            await StopAsync();
            _cts?.Dispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// ReportName → EndpointPath + SyncAction eşleme haritası.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, SyncEndpointDescriptor> ReportEndpointMap =
            new Dictionary<string, SyncEndpointDescriptor>(StringComparer.OrdinalIgnoreCase)
            {
                ["Sync-AnnouncemetData"] = new(
                    EndpointPath: "sync/Sync-AnnouncemetData",
                    SyncAction: (engine, json, conn, tx) => engine.ApplyAnnouncementDataAsync(json, conn, tx)),

                ["Sync-Classrooms"] = new(
                    EndpointPath: "sync/Sync-Classroom",
                    SyncAction: (engine, json, conn, tx) => engine.ApplyClassroomsAsync(json, conn, tx)),

                ["Sync-AppSettings"] = new(
                    EndpointPath: "sync/Sync-AppSetting",
                    SyncAction: (engine, json, conn, tx) => engine.ApplyAppSettingsAsync(json, conn, tx)),

                ["Sync-Clients"] = new(
                    EndpointPath: "sync/Sync-Clients",
                    SyncAction: (engine, json, conn, tx) => engine.ApplyClientsAsync(json, conn, tx)),

                ["Sync-Personnels"] = new(
                    EndpointPath: "sync/Sync-Personnels",
                    SyncAction: (engine, json, conn, tx) => engine.ApplyPersonnelsAsync(json, conn, tx)),

                ["Sync-ClassroomAnnouncementTimeIntervals"] = new(
                    EndpointPath: "sync/Sync-ClassroomAnnouncementTimeIntervals",
                    SyncAction: (engine, json, conn, tx) => engine.ApplyClassroomTimeIntervalsAsync(json, conn, tx)),

                ["Sync-StudentAnnouncementClass"] = new(
                    EndpointPath: "sync/Sync-StudentAnnouncementClass",
                    SyncAction: (engine, json, conn, tx) => engine.ApplyStudentAnnouncementClassAsync(json, conn, tx)),
            };

        /// <summary>ReportName → endpoint + sync action eşleme bilgisi.</summary>
        private readonly record struct SyncEndpointDescriptor(
            string EndpointPath,
            Func<SyncEngine, string, IDbConnection, IDbTransaction, Task> SyncAction);
    }
}
