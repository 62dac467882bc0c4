/*
 * Edits one reader device record: its connection settings (a TCP address and port, or a serial
 * port and baud rate) and its behaviour flags. When an existing record is passed in, the fields
 * start from it; otherwise they keep their defaults. Picking a model switches the connection type,
 * and that switch raises change notices for IsTcp and IsSerial. Saving sends the record to the
 * server API first. Only on success does it write the returned copy to the local repository and
 * raise Saved.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolveRen.AnonTerminal.Core.Services.Http;
using SolveRen.AnonTerminal.Data.Local;
using SolveRen.AnonTerminal.Shared.Models;
using System.IO.Ports;

namespace SolveRen.AnonTerminal.App.ViewModels;

public partial class ReaderEditViewModel : ObservableObject
{
    private readonly SyncRepository _syncRepo;
    private readonly ReaderApiService _readerApi;
    private readonly int _clientId;
    /// <summary>
    /// Compared case-insensitively against the chosen model, so "QRReader" from CihazModelleri
    /// matches "qrreader" and forces a serial connection.
    /// </summary>
    private static readonly string[] SerialModels = new[]
    {
        "yotekv2sorgusuz", "yotekv2", "qrreader", "qr", "firma1", "firma1sorgulu", "acs_ekran", "acs",
    };

    /// <summary>
    /// Kept across saves so the server and local copies share one identity; it stays null for a new
    /// device until the first save creates one.
    /// </summary>
    private Guid? _guidId;

    [ObservableProperty] private int _id;
    [ObservableProperty] private string _cihazTanimi = "";
    [ObservableProperty] private string _selectedCihazModel = "YotekTCPHexV3";
    [ObservableProperty] private string _selectedBaglantiSekli = "Network (TCP/IP)";
    [ObservableProperty] private string _baglantiIp = "";
    [ObservableProperty] private int _baglantiIpPort = 4001;
    [ObservableProperty] private string _baglantiPort = "COM3";
    [ObservableProperty] private int _baudrate = 115200;
    [ObservableProperty] private bool _aktif = true;
    [ObservableProperty] private bool _anonsAktif = true;
    [ObservableProperty] private bool _kapiAcmaAktif = true;
    [ObservableProperty] private bool _bipActive = true;
    [ObservableProperty] private int _roleTimeMs = 250;
    [ObservableProperty] private string _kapiCalismaSekli = "Giriş";
    [ObservableProperty] private bool _isNew = true;
    [ObservableProperty] private string _statusMessage = "";

    /// <summary>
    /// Both compare exact strings, so any other value makes both false; being computed, they only
    /// refresh through OnSelectedBaglantiSekliChanged.
    /// </summary>
    public bool IsTcp => SelectedBaglantiSekli == "Network (TCP/IP)";
    public bool IsSerial => SelectedBaglantiSekli == "Seriport (COM)";

    public List<string> CihazModelleri { get; } =
    [
        "YotekTCPHexV3",
        "yotekv2sorgusuz",
        "QRReader",
        "Firma1",
        "Firma1Sorgulu",
        "acs_ekran",
        "acs",
    ];

    public List<string> BaglantiSekilleri { get; } = ["Network (TCP/IP)", "Seriport (COM)"];
    public List<string> KapiCalismaSekilleri { get; } = ["Giriş", "Çıkış", "Giriş-Çıkış"];

    public ObservableCollection<string> AvailableComPorts { get; } = new();

    public event Action? Saved;

    public ReaderEditViewModel(
        SyncRepository syncRepo,
        ReaderApiService readerApi,
        int clientId,
        ReaderDeviceV3? existing = null)
    {
        _syncRepo = syncRepo;
        _readerApi = readerApi;
        _clientId = clientId;

        // Setting SelectedCihazModel runs OnSelectedCihazModelChanged, which may overwrite the
        // connection type. SelectedBaglantiSekli is assigned after it, so the stored connection
        // type wins.
        if (existing != null)
        {
            IsNew = false;
            Id = existing.Id;
            _guidId = existing.GuidId;
            CihazTanimi = existing.CihazTanimi ?? "";
            SelectedCihazModel = existing.CihazModel ?? "YotekTCPHexV3";
            SelectedBaglantiSekli = existing.BaglantiSekli ?? "Network (TCP/IP)";
            BaglantiIp = existing.BaglantiIp ?? "";
            BaglantiIpPort = existing.BaglantiIpPort ?? 4001;
            BaglantiPort = existing.BaglantiPort ?? "COM3";
            Baudrate = existing.Baudrate ?? 115200;
            Aktif = existing.Aktif;
            AnonsAktif = existing.AnonsAktif ?? true;
            KapiAcmaAktif = existing.KapiAcmaAktif ?? true;
            BipActive = existing.BipActive;
            RoleTimeMs = existing.RoleTimeMs ?? 250;
            KapiCalismaSekli = existing.KapiCalismaSekli ?? "Giriş";
        }

        // Runs after the fields are loaded, so a stored port missing from the machine is still
        // added to the list.
        RefreshComPorts();
    }

    public void RefreshComPorts()
    {
        try
        {
            // Ordering ignores case but Distinct does not. A stored port that is absent is
            // appended after the sorted names: with the OS reporting only COM1 and BaglantiPort
            // "COM3", the list becomes COM1, COM3.
            var ports = SerialPort.GetPortNames()
                .Distinct()
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (!string.IsNullOrWhiteSpace(BaglantiPort) &&
                !ports.Contains(BaglantiPort, StringComparer.OrdinalIgnoreCase))
                ports.Add(BaglantiPort);

            // Clear makes the ComboBox write null into BaglantiPort, so the chosen port is put back.
            var selected = BaglantiPort;
            AvailableComPorts.Clear();
            foreach (var port in ports)
                AvailableComPorts.Add(port);
            BaglantiPort = selected;
        }
        catch { /* COM portu listelenemezse sessizce gec */ }
    }

    /// <summary>
    /// Every entry in CihazModelleri lands in one of the two branches; an unlisted value leaves the
    /// connection type unchanged.
    /// </summary>
    partial void OnSelectedCihazModelChanged(string value)
    {
        if (SerialModels.Contains(value, StringComparer.OrdinalIgnoreCase))
        {
            SelectedBaglantiSekli = "Seriport (COM)";
        }
        else if (string.Equals(value, "YotekTCPHexV3", StringComparison.OrdinalIgnoreCase))
        {
            SelectedBaglantiSekli = "Network (TCP/IP)";
        }
    }

    partial void OnSelectedBaglantiSekliChanged(string value)
    {
        OnPropertyChanged(nameof(IsTcp));
        OnPropertyChanged(nameof(IsSerial));
    }

    /// <summary>
    /// A blank ip changes nothing. A port of zero or less keeps the current port, and the device
    /// name only fills an empty description, so user input is not overwritten.
    /// </summary>
    public void ApplyDiscoveredDevice(string ip, int port, string deviceName)
    {
        if (string.IsNullOrWhiteSpace(ip)) return;

        SelectedBaglantiSekli = "Network (TCP/IP)";
        BaglantiIp = ip.Trim();
        if (port > 0) BaglantiIpPort = port;
        if (string.IsNullOrWhiteSpace(CihazTanimi) && !string.IsNullOrWhiteSpace(deviceName))
            CihazTanimi = deviceName.Trim();
        StatusMessage = $"Cihaz seçildi: {BaglantiIp}:{BaglantiIpPort}";
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // The description is the only field checked; address, port and baud rate are sent as
        // entered.
        if (string.IsNullOrWhiteSpace(CihazTanimi))
        {
            StatusMessage = "Cihaz adı boş olamaz";
            return;
        }

        var device = new ReaderDeviceV3
        {
            Id = Id,
            ClientId = _clientId,
            CihazTanimi = CihazTanimi,
            CihazModel = SelectedCihazModel,
            BaglantiSekli = SelectedBaglantiSekli,
            BaglantiIp = BaglantiIp,
            BaglantiIpPort = BaglantiIpPort,
            BaglantiPort = BaglantiPort,
            Baudrate = Baudrate,
            Aktif = Aktif,
            AnonsAktif = AnonsAktif,
            KapiAcmaAktif = KapiAcmaAktif,
            BipActive = BipActive,
            RoleTimeMs = RoleTimeMs,
            KapiCalismaSekli = KapiCalismaSekli,
            GuidId = _guidId ?? Guid.NewGuid(),
        };

        StatusMessage = "Sunucuya kaydediliyor...";

        // The server call comes first, so a failed call leaves the local store and IsNew
        // untouched.
        var (ok, msg, stored) = IsNew
            ? await _readerApi.AddAsync(device)
            : await _readerApi.UpdateAsync(device);

        if (!ok)
        {
            StatusMessage = $"{msg} — kayıt yapılmadı";
            return;
        }

        // If the server returns no record, the sent one is stored locally. ClientId and a missing
        // Guid are restored from this session's values.
        var storedDevice = stored ?? device;
        storedDevice.ClientId = _clientId;
        if (storedDevice.GuidId == null || storedDevice.GuidId == Guid.Empty)
            storedDevice.GuidId = device.GuidId;

        if (IsNew)
        {
            await _syncRepo.InsertReaderAsync(storedDevice);
            // If the stored copy has no positive Id, the row just inserted is found by its Guid;
            // if that lookup finds nothing, Id becomes 0.
            Id = storedDevice.Id > 0
                ? storedDevice.Id
                : (await _syncRepo.GetReaderByGuidAsync(storedDevice.GuidId!.Value))?.Id ?? 0;
            IsNew = false;
        }
        else
        {
            // The local Id is kept, replacing whatever Id the server returned, so the update
            // targets the existing local row.
            storedDevice.Id = Id;
            await _syncRepo.UpdateReaderAsync(storedDevice);
        }

        // Later saves reuse this Guid through the update path.
        _guidId = storedDevice.GuidId;
        StatusMessage = "Okuyucu sunucuya kaydedildi";
        // Raised only after both the server and local writes complete.
        Saved?.Invoke();
    }
}
