/*
 * Backs a reader management screen. It loads the current user's reader devices from the local
 * SyncRepository, along with the door time rows of the selected reader, and sends add and delete
 * actions to the server through ReaderApiService before it changes local storage. A server failure
 * therefore leaves local rows untouched, unless the server reports the record as not found. Each
 * reader add, edit or delete reloads the list and then stops and restarts all readers through
 * ReaderManager. StatusMessage reports the outcome of each step to the view.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolveRen.AnonTerminal.Data.Local;
using SolveRen.AnonTerminal.Shared.Models;
using SolveRen.AnonTerminal.Core.Services.Auth;
using SolveRen.AnonTerminal.Core.Services.Reader;
using SolveRen.AnonTerminal.Core.Services.Http;
using System.Collections.ObjectModel;

namespace SolveRen.AnonTerminal.App.ViewModels;

public partial class ReaderListViewModel : ObservableObject
{
    private readonly SyncRepository _syncRepo;
    private readonly AuthService _authService;
    private readonly ReaderManager _readerManager;
    private readonly ApiClient _apiClient;
    /// <summary>
    /// Built by the constructor from the injected ApiClient and handed to every ReaderEditViewModel
    /// this screen opens.
    /// </summary>
    private readonly ReaderApiService _readerApi;

    /// <summary>
    /// Loads replace Readers and DoorTimes with new collections, so the generated setters raise
    /// change notifications for the bound lists.
    /// </summary>
    [ObservableProperty] private ObservableCollection<ReaderDeviceV3> _readers = new();
    [ObservableProperty] private ReaderDeviceV3? _selectedReader;
    [ObservableProperty] private ObservableCollection<ReaderDoorTime> _doorTimes = new();
    [ObservableProperty] private string _statusMessage = "";

    // Add door time form
    [ObservableProperty] private string _newDayName = "Pazartesi";
    /// <summary>
    /// The start and end times are parsed with TimeSpan.TryParse only when a door time is added.
    /// </summary>
    [ObservableProperty] private string _newStartTime = "08:00";
    [ObservableProperty] private string _newEndTime = "17:00";

    /// <summary>
    /// These two entries are not single days. AddDoorTimeAsync expands them to the five WeekDays or
    /// the seven AllDays entries, with one row per day.
    /// </summary>
    public const string HaftaIci = "Hafta İçi";
    public const string TumHafta = "Tüm Hafta";

    public List<string> DayNames { get; } = new()
    {
        "Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi", "Pazar", HaftaIci, TumHafta
    };

    private static readonly string[] WeekDays = { "Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma" };
    private static readonly string[] AllDays = { "Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi", "Pazar" };

    /// <summary>
    /// Falls back to 0 when no user is signed in, so loads and new readers then use client id 0.
    /// </summary>
    private int ClientId => _authService.CurrentUser?.Id ?? 0;

    public ReaderListViewModel(SyncRepository syncRepo, AuthService authService, ReaderManager readerManager, ApiClient apiClient)
    {
        _syncRepo = syncRepo;
        _authService = authService;
        _readerManager = readerManager;
        _apiClient = apiClient;
        _readerApi = new ReaderApiService(apiClient);
        // Fire-and-forget: the constructor returns before the list is filled.
        _ = LoadReadersAsync();
    }

    private async Task LoadReadersAsync()
    {
        var readers = await _syncRepo.GetAllReadersAsync(ClientId);
        Readers = new ObservableCollection<ReaderDeviceV3>(readers);
    }

    private async Task LoadDoorTimesAsync()
    {
        if (SelectedReader == null)
        {
            // With nothing selected, the bound list is emptied in place without querying storage.
            DoorTimes.Clear();
            return;
        }
        // Captured before the await so the check below can compare it with whatever is selected
        // when the query returns.
        var reader = SelectedReader;
        var times = await _syncRepo.GetDoorTimesAsync(reader.Id);
        // A load that finishes after another reader was selected is dropped.
        if (reader != SelectedReader) return;
        DoorTimes = new ObservableCollection<ReaderDoorTime>(times);
    }

    partial void OnSelectedReaderChanged(ReaderDeviceV3? value)
    {
        // Each selection change starts a reload without waiting for the previous one; only the
        // load for the reader still selected sets DoorTimes.
        _ = LoadDoorTimesAsync();
    }

    [RelayCommand]
    private void AddReader()
    {
        var vm = new ReaderEditViewModel(_syncRepo, _readerApi, ClientId, null);
        // Runs each time the edit view model raises Saved. It reloads the list first and then
        // restarts all readers.
        vm.Saved += async () => { await LoadReadersAsync(); await RestartReadersAsync(); };
        new Views.ReaderEditWindow { DataContext = vm }.Show();
    }

    [RelayCommand]
    private void EditReader()
    {
        if (SelectedReader == null) return;
        // Wired the same way as AddReader, except that the selected reader is passed in place of
        // null.
        var vm = new ReaderEditViewModel(_syncRepo, _readerApi, ClientId, SelectedReader);
        vm.Saved += async () => { await LoadReadersAsync(); await RestartReadersAsync(); };
        new Views.ReaderEditWindow { DataContext = vm }.Show();
    }

    [RelayCommand]
    private async Task DeleteReaderAsync()
    {
        if (SelectedReader == null) return;
        // Captured so the reader being deleted stays fixed across the dialog and server awaits,
        // even if the selection changes.
        var reader = SelectedReader;
        var confirmed = await Views.ConfirmDialog.ShowAsync(null,
            "Okuyucu Sil",
            $"'{reader.CihazTanimi}' okuyucusunu silmek istediğinize emin misiniz?\nBu işlem geri alınamaz.",
            "Evet, Sil", "Vazgeç");
        if (!confirmed) { StatusMessage = "Silme iptal edildi"; return; }

        var serverMissing = false;
        // Only readers with a non-empty GuidId go through the server call; all others go straight
        // to the local delete.
        if (reader.GuidId.HasValue && reader.GuidId.Value != Guid.Empty)
        {
            StatusMessage = "Sunucudan siliniyor...";
            var (ok, message, sawNotFound) = await _readerApi.RemoveAsync(reader.GuidId.Value);
            // A not-found reply counts as removed, so the local row is still deleted. Any other
            // failure returns before anything local changes.
            if (!ok && !sawNotFound)
            {
                StatusMessage = $"Sunucudan silinemedi: {message} — okuyucu silinmedi";
                return;
            }
            serverMissing = sawNotFound;
        }

        // RestartReadersAsync sets its own StatusMessage, which the final message below then
        // replaces.
        await _syncRepo.DeleteReaderAsync(reader.Id);
        await LoadReadersAsync();
        await RestartReadersAsync();
        StatusMessage = serverMissing
            ? $"{reader.CihazTanimi} sunucuda bulunamadı — yerel kayıt silindi"
            : $"{reader.CihazTanimi} silindi";
    }

    [RelayCommand]
    private async Task AddDoorTimeAsync()
    {
        if (SelectedReader == null) return;
        if (!TimeSpan.TryParse(NewStartTime, out var start) || !TimeSpan.TryParse(NewEndTime, out var end))
        {
            StatusMessage = "Saat formatı geçersiz (örn. 08:00)";
            return;
        }

        var reader = SelectedReader;
        // For example, HaftaIci yields five payload rows with the same start and end, while a
        // single day name yields one row.
        var days = NewDayName switch
        {
            HaftaIci => WeekDays,
            TumHafta => AllDays,
            _ => new[] { NewDayName }
        };
        // A reader without a GuidId sends Guid.Empty as the device guid.
        var deviceGuid = reader.GuidId ?? Guid.Empty;

        var payload = days.Select(day => new Business.Models.ReaderDeviceDoorTime
        {
            Id = 0,
            ReaderDeviceId = reader.Id,
            DayName = day,
            StartTime = start,
            EndTime = end,
            IsActive = true,
            GroupName = "Tümü",
            GuidId = deviceGuid
        }).ToList();

        StatusMessage = "Sunucuya kaydediliyor...";
        var (ok, message, saved) = await _readerApi.AddDoorTimesAsync(payload);
        if (!ok)
        {
            StatusMessage = $"{message} — saat tanımı eklenmedi";
            return;
        }

        // Rows returned by the server are stored when there are any; otherwise the sent payload is
        // stored, so each local row keeps Id 0. DeleteDoorTimeAsync later removes such rows
        // locally only.
        var localRows = saved != null && saved.Count > 0 ? saved : payload;
        foreach (var savedTime in localRows)
        {
            // Missing server fields fall back to the selected reader's id, the device guid and the
            // default group name. Times are stored as text, for example "08:00:00".
            await _syncRepo.InsertDoorTimeAsync(new ReaderDoorTime
            {
                Id = savedTime.Id,
                ReaderDeviceId = savedTime.ReaderDeviceId > 0 ? savedTime.ReaderDeviceId : reader.Id,
                DayName = savedTime.DayName ?? "",
                StartTime = savedTime.StartTime.ToString(@"hh\:mm\:ss"),
                EndTime = savedTime.EndTime.ToString(@"hh\:mm\:ss"),
                IsActive = savedTime.IsActive,
                GroupName = savedTime.GroupName ?? "Tümü",
                GuidId = savedTime.GuidId == Guid.Empty ? deviceGuid : savedTime.GuidId
            });
        }

        await LoadDoorTimesAsync();
        // NewDayName is read again after the awaits, so the message shows the form's current
        // value.
        StatusMessage = days.Length > 1
            ? $"{days.Length} günlük saat tanımı sunucuya kaydedildi ({NewDayName})"
            : $"Saat tanımı sunucuya kaydedildi";
    }

    [RelayCommand]
    private async Task DeleteDoorTimeAsync(ReaderDoorTime dt)
    {
        if (dt == null) return;
        // Rows with Id 0 or below are never sent to the server, so only the local delete runs.
        if (dt.Id > 0)
        {
            var (ok, message, sawNotFound) = await _readerApi.RemoveDoorTimeAsync(dt.Id);
            if (!ok && !sawNotFound)
            {
                StatusMessage = $"{message} — saat tanımı silinmedi";
                return;
            }
        }

        await _syncRepo.DeleteDoorTimeAsync(dt.Id);
        await LoadDoorTimesAsync();
        StatusMessage = "Saat tanımı silindi";
    }

    private async Task RestartReadersAsync()
    {
        // Stop is awaited before start, so every reader is stopped before any is started again.
        await _readerManager.StopAllAsync();
        await _readerManager.StartAllAsync();
        StatusMessage = "Okuyucular yeniden başlatıldı";
    }
}
