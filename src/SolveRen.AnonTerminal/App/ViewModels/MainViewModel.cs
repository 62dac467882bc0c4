/*
 * Kiosk handling of card reads. ReaderManager raises CardRead, the card is looked up in the local
 * sync repository, and a student or staff movement is stored while the reader's door and buzzer
 * are commanded. For students, the recognized pair is also shown with a countdown and broadcast to
 * classroom groups on the local hub. Only the newest instance handles reads, because each
 * constructor detaches the previous one from reader, hub and status-bar events. Overlapping
 * recognitions share _displayCts, so a new read cancels the previous countdown, and all UI
 * properties are set through OnUi.
 */
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Business.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolveRen.AnonTerminal.App.Views;
using SolveRen.AnonTerminal.Core.Configuration;
using SolveRen.AnonTerminal.Core.Services.Auth;
using SolveRen.AnonTerminal.Core.Services.Camera;
using SolveRen.AnonTerminal.Core.Services.Http;
using SolveRen.AnonTerminal.Core.Services.Media;
using SolveRen.AnonTerminal.Core.Services.Reader;
using SolveRen.AnonTerminal.Core.Services.SignalR;
using SolveRen.AnonTerminal.Core.Services.Sync;
using SolveRen.AnonTerminal.Data.Local;
using SolveRen.AnonTerminal.Shared.DTOs;
using SolveRen.AnonTerminal.Shared.Extensions;
using SolveRen.AnonTerminal.Shared.Models;

namespace SolveRen.AnonTerminal.App.ViewModels;

/// <summary>
/// Kiosk ekranı: okunan kartı öğrenci-veli ya da personel olarak tanır, hareketi kaydeder,
/// kapıyı açar, sınıf ekranlarına anons eder ve tanınan kişiyi süre dolana kadar gösterir.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    private readonly ILogger _logger = Log.ForContext<MainViewModel>();
    private readonly AppConfiguration _config;
    private readonly ReaderManager _readerManager;
    private readonly SyncRepository _syncRepo;
    private readonly IWebcamService _webcamService;
    private readonly LocalHubServer _localServer;
    private readonly SyncEngine _syncEngine;
    private readonly IPhotoStorageService _photoStorage;
    private readonly FileCacheService _fileCache = new();
    private readonly AudioPlayerService _audioPlayer = new();
    /// <summary>
    /// Cancelled when the next recognition starts, ending the older countdown.
    /// </summary>
    private CancellationTokenSource? _displayCts;

    /// <summary>Kart okumalarını yalnız en son açılan kiosk ekranı işler.</summary>
    private static MainViewModel? _active;

    [ObservableProperty] private bool _isRecognized;
    [ObservableProperty] private Bitmap? _studentPhoto;
    [ObservableProperty] private string _studentName = "";
    [ObservableProperty] private string _studentClass = "";
    [ObservableProperty] private Bitmap? _parentPhoto;
    [ObservableProperty] private string _parentName = "";
    [ObservableProperty] private double _countdownProgress;
    [ObservableProperty] private int _connectedClientCount;

    public MainViewModel(AuthService authService, RemoteHubService remoteHub, AppConfiguration config,
        ReaderManager readerManager, SyncRepository syncRepo, ApiClient apiClient, IWebcamService webcamService,
        LocalHubServer localServer, SyncEngine syncEngine, IPhotoStorageService photoStorage)
    {
        _config = config;
        _readerManager = readerManager;
        _syncRepo = syncRepo;
        _webcamService = webcamService;
        _localServer = localServer;
        _syncEngine = syncEngine;
        _photoStorage = photoStorage;
        StatusBar = new StatusBarViewModel(authService, remoteHub, localServer);

        // The previous instance unsubscribes before this one subscribes, so a card read is not
        // handled twice.
        _active?.Detach();
        _active = this;
        readerManager.CardRead += OnCardRead;
        LocalAnonsHub.ClientsChanged += OnClientsChanged;
        // The current count is read now; later changes arrive through ClientsChanged.
        ConnectedClientCount = LocalAnonsHub.ConnectedCount;
        // Ayarlarda açık bırakılan webcam kiosk ekranıyla birlikte başlar.
        if (config.Webcam.Enabled) _ = StartWebcamAsync();
    }

    private async Task StartWebcamAsync()
    {
        await _webcamService.StartAsync(_config.Webcam.DeviceIndex);
        // The preview window opens on the UI thread after the camera has started.
        Dispatcher.UIThread.Post(() => WebcamPreviewWindow.ShowFor(_webcamService));
    }

    public StatusBarViewModel StatusBar { get; }

    /// <summary>Webcam'i durdurur.</summary>
    public Task CleanupWebcamAsync() => _webcamService.StopAsync();

    /// <summary>Bağlı sınıf ekranları penceresini açar.</summary>
    [RelayCommand]
    private void OpenClients() => new ClientsWindow { DataContext = new ConnectedClientsViewModel() }.Show();

    private void Detach()
    {
        _readerManager.CardRead -= OnCardRead;
        LocalAnonsHub.ClientsChanged -= OnClientsChanged;
        StatusBar.Detach();
    }

    /// <summary>
    /// The hub event may come from another thread, so the update goes through OnUi.
    /// </summary>
    private void OnClientsChanged() => OnUi(() => ConnectedClientCount = LocalAnonsHub.ConnectedCount);

    /// <summary>
    /// Not awaited; HandleCardReadAsync catches and logs its own failures.
    /// </summary>
    private void OnCardRead(ReaderCardRead read) => _ = HandleCardReadAsync(read);

    /// <summary>Bir kart okumasını işler; bilinmeyen kart yalnız loglanır.</summary>
    internal async Task HandleCardReadAsync(ReaderCardRead read)
    {
        var card = read.Read.CardNumber;
        try
        {
            // Unknown cards and passive-parent cards both return null and create no movement.
            var data = await LookupAsync(card);
            if (data == null)
            {
                _logger.Information("Tanımsız kart okundu: {Card} ({Reader})", card, read.Device.CihazTanimi);
                return;
            }
            // A Personnel payload takes the staff path; any other payload is cast to student data.
            if (data.Payload is Personnel personnel)
                await HandleStaffAsync(read, personnel, data.GuidId!.Value);
            else
                await HandleStudentAsync(read, (AnnouncemetStudentData)data.Payload!, data.GuidId!.Value);

            // Runs only after a movement has been stored, asking the sync engine to flush outbound
            // movements now.
            await _syncEngine.FlushMovementOutboundNowAsync();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Kart okuma işlenemedi: {Card}", card);
        }
    }

    /// <summary>Kartı önce öğrenci-veli satırlarında, sonra aktif personelde arar.</summary>
    private async Task<ReadedData?> LookupAsync(string card)
    {
        // A student-parent match takes priority. A card found there never falls back to personnel,
        // even when the parent is passive.
        var student = await _syncRepo.GetStudentParentByCardAsync(card);
        if (student != null)
        {
            if (student.ParentIsActive)
                return new ReadedData { Payload = student, GuidId = Guid.NewGuid(), DataType = ReadedData.DataTypeStudent };
            _logger.Information("Pasif veli kartı okundu: {Card} ({Parent})", card, student.ParentNameSurname);
            return null;
        }
        var personnel = await _syncRepo.GetActivePersonnelByAccessNumberAsync(card);
        return personnel == null ? null
            : new ReadedData { Payload = personnel, GuidId = Guid.NewGuid(), DataType = ReadedData.DataTypePersonnel };
    }

    private async Task HandleStudentAsync(ReaderCardRead read, AnnouncemetStudentData s, Guid guid)
    {
        // The movement type falls back to Entry when the reader has none; SMS is marked pending
        // only when the student row asks for it.
        var movement = new StudentMovement
        {
            GuidId = guid,
            CreateDate = DateTime.Now,
            MovementType = read.Device.KapiCalismaSekli ?? ReaderWorkType.Entry,
            ReaderType = read.Read.ReaderType,
            AccessNumber = read.Read.CardNumber,
            StudentId = s.StudentId,
            ParentId = s.ParentId,
            ParentType = s.ParentType ?? "",
            ClassroomId = s.ClassroomId,
            ClassroomName = s.ClassroomName,
            StudentFullName = s.StudentNameSurname,
            ParentFullName = s.ParentNameSurname,
            StudentImageUrl = s.StudentImageUrl,
            StudentSoundUrl = s.StudentSoundUrl,
            ParentImageUrl = s.ParentImageUrl,
            StudentParentId = s.StudentParentId,
            SmsStatus = s.SendSms ? SyncRepository.SmsPending : null,
        };
        _logger.Information("Öğrenci kartı: {Student} / {Parent} ({Classroom}), kart {Card}",
            movement.StudentFullName, movement.ParentFullName, movement.ClassroomName, movement.AccessNumber);

        // The display starts without being awaited. The door/beep task starts now and is awaited
        // at the end, so it runs alongside the photo and database work.
        _ = ShowRecognizedAsync(movement);
        var doorAndBeep = ObeyReaderAsync(read);

        byte[]? photo = null;
        if (_webcamService.IsActive)
        {
            photo = await _webcamService.CapturePhotoWithRetry();
            // An empty capture is treated as no photo.
            if (photo.Length == 0) { photo = null; _logger.Warning("Webcam fotoğrafı alınamadı: {Guid}", guid); }
        }
        else
            _logger.Information("Webcam aktif değil, fotoğraf çekilmedi: {Guid}", guid);

        // The movement row is inserted before the photo is saved and marked pending.
        await _syncRepo.InsertStudentMovementAsync(movement);
        if (photo != null)
        {
            var uri = await _photoStorage.SavePhotoAsync(guid, photo);
            await _syncRepo.MarkMovementPhotoPendingAsync(guid);
            _logger.Information("Hareket fotoğrafı kaydedildi: {Uri}", uri);
        }

        // Announcing stays on unless the reader explicitly disables it; a null setting counts as
        // on.
        if (read.Device.AnonsAktif != false)
            await AnnounceAsync(movement, photo);
        else
            _logger.Information("Okuyucuda anons kapalı, anons yapılmadı: {Reader}", read.Device.CihazTanimi);

        await doorAndBeep;
    }

    private async Task HandleStaffAsync(ReaderCardRead read, Personnel p, Guid guid)
    {
        var movement = new StaffMovement
        {
            RowGuidId = guid,
            MovementTime = DateTime.Now,
            MovementType = read.Device.KapiCalismaSekli ?? ReaderWorkType.Entry,
            PersonnelId = p.Id,
            CardNumber = read.Read.CardNumber,
            Transferred = 0,
        };
        _logger.Information("Personel kartı: {Name} ({Card})", p.FullName, movement.CardNumber);
        await _syncRepo.InsertStaffMovementAsync(movement);
        await ObeyReaderAsync(read);
    }

    /// <summary>Okuyucu ayarlarına göre röleyi açar ve bip çalar.</summary>
    private async Task ObeyReaderAsync(ReaderCardRead read)
    {
        try
        {
            // A null KapiAcmaAktif counts as enabled, and a null RoleTimeMs is passed as 0.
            // Failures are only logged, so the stored movement stands.
            if (read.Device.KapiAcmaAktif != false)
                await read.Service.DoorOpenAndCloseAsync(read.Device.RoleTimeMs ?? 0);
            if (read.Device.BipActive)
                await read.Service.PlaySoundAsync();
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Okuyucuya kapı/bip komutu gönderilemedi: {Reader}", read.Device.CihazTanimi);
        }
    }

    /// <summary>
    /// Hareketi, anons zaman aralığı açıksa (aralığı olmayan sınıf her zaman açık) öğrencinin sınıfına,
    /// ayrıca o an açık bir öğrenci anons sınıfı penceresi varsa o sınıfa gönderir.
    /// </summary>
    private async Task AnnounceAsync(StudentMovement m, byte[]? photo)
    {
        var now = DateTime.Now;
        var targets = new List<int>();
        // Inactive intervals and those whose end date is before today are dropped first.
        var intervals = (await _syncRepo.GetClassroomTimeIntervalsAsync(m.ClassroomId))
            .Where(i => i.IsActive && (i.EndDate == null || i.EndDate.Value.Date >= now.Date)).ToList();
        // With no remaining intervals the classroom always gets the announcement. If intervals
        // exist but none is active now, the classroom is skipped, though announcement classes
        // below may still be targeted.
        if (intervals.Count == 0 || intervals.Any(i => i.IsCurrentlyActive(now)))
            targets.Add(m.ClassroomId);
        else
            _logger.Information("Sınıfın anons saati dışında, anons bekletildi: {Classroom} ({Student})", m.ClassroomName, m.StudentFullName);

        // An announcement class is added when the time of day is within its start and end (both
        // inclusive) and it is not already a target.
        foreach (var c in await _syncRepo.GetStudentAnnouncementClassesAsync(m.StudentId))
            if (now.TimeOfDay >= c.StartTime && now.TimeOfDay <= c.EndTime && !targets.Contains(c.ClassroomId))
                targets.Add(c.ClassroomId);

        // With no targets there is no broadcast and no sound.
        if (targets.Count == 0) return;
        var dto = new LocalAnonsBroadcastDto
        {
            Id = m.Id,
            ParentType = m.ParentType,
            ParentId = m.ParentId,
            StudentId = m.StudentId,
            ClassroomId = m.ClassroomId,
            ProcessDate = m.CreateDate,
            GuidId = m.GuidId,
            FotoFileData = photo,
            StudentImageUrl = m.StudentImageUrl ?? "",
            StudentSoundUrl = m.StudentSoundUrl ?? "",
            ParentImageUrl = m.ParentImageUrl ?? "",
            MovementType = m.MovementType ?? ReaderWorkType.Entry,
            ParentFullName = m.ParentFullName ?? "",
            StudentFullName = m.StudentFullName ?? "",
            ClassroomName = m.ClassroomName ?? "",
        };
        foreach (var classroomId in targets)
        {
            // Group names are "classroom_" plus the id, and the same DTO, raw photo bytes
            // included, goes to each target.
            await _localServer.SendToGroupAsync($"classroom_{classroomId}", "receiveAnnouncement", dto);
            _logger.Information("Anons gönderildi: {Student} → classroom_{Classroom}", dto.StudentFullName, classroomId);
        }

        // The sound plays without being awaited, and only when enabled and a URL exists.
        if (_config.Announcement.PlayAnnouncementSound && !string.IsNullOrWhiteSpace(m.StudentSoundUrl))
            _ = PlayStudentSoundAsync(m.StudentSoundUrl);
    }

    private async Task PlayStudentSoundAsync(string url)
    {
        // A null path plays nothing.
        var path = await _fileCache.GetOrDownloadAsync(url);
        if (path != null) await _audioPlayer.PlayAsync(path);
    }

    /// <summary>Tanınan öğrenci ve veliyi gösterir; süre dolunca boş ekrana döner.</summary>
    private async Task ShowRecognizedAsync(StudentMovement m)
    {
        // The previous recognition is cancelled before this one takes over the shared display
        // fields.
        _displayCts?.Cancel();
        var cts = _displayCts = new CancellationTokenSource();
        OnUi(() =>
        {
            StudentName = m.StudentFullName ?? "";
            StudentClass = m.ClassroomName ?? "";
            ParentName = m.ParentFullName ?? "";
            StudentPhoto = null;
            ParentPhoto = null;
            CountdownProgress = 1;
            IsRecognized = true;
        });
        try
        {
            var studentPhoto = await LoadBitmapAsync(m.StudentImageUrl);
            var parentPhoto = await LoadBitmapAsync(m.ParentImageUrl);
            // The photos are applied only if no newer recognition has started meanwhile.
            if (!cts.IsCancellationRequested)
                OnUi(() => { StudentPhoto = studentPhoto; ParentPhoto = parentPhoto; });

            // The duration is at least one second. With 5 seconds, progress falls from 1 to 0 in
            // 50 ms steps, about 100 updates.
            var total = TimeSpan.FromSeconds(Math.Max(1, _config.Announcement.DisplayDurationSeconds));
            var started = DateTime.UtcNow;
            while (true)
            {
                // TimeSpan divided by TimeSpan gives a double, so left is the remaining fraction
                // of the duration.
                var left = 1 - (DateTime.UtcNow - started) / total;
                if (left <= 0) break;
                OnUi(() => CountdownProgress = left);
                // Cancellation throws here and is caught below, leaving the newer display
                // untouched.
                await Task.Delay(50, cts.Token);
            }
            // Only a display that was not superseded clears the screen when its time runs out.
            if (!cts.IsCancellationRequested)
                OnUi(() => { IsRecognized = false; CountdownProgress = 0; StudentPhoto = null; ParentPhoto = null; });
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Fotoğrafı önbellek üzerinden indirir; yoksa ya da açılamazsa null.</summary>
    private async Task<Bitmap?> LoadBitmapAsync(string? url)
    {
        // A null URL is passed as an empty string; a null path from the cache means no image.
        var path = await _fileCache.GetOrDownloadAsync(url ?? "");
        if (path == null) return null;
        // A file that cannot be decoded is logged and treated as no photo.
        try { return new Bitmap(path); }
        catch (Exception ex) { _logger.Warning(ex, "Fotoğraf açılamadı: {Path}", path); return null; }
    }

    private static void OnUi(Action action)
    {
        // Runs inline when already on the UI thread; otherwise it posts the action.
        if (Dispatcher.UIThread.CheckAccess()) action();
        else Dispatcher.UIThread.Post(action);
    }
}
