namespace SolveRen.AnonTerminal.Core.Configuration;

/// <summary>
/// config/appsettings.json dosyasından bağlanan uygulama ayarları.
/// </summary>
public class AppConfiguration
{
    public RemoteServerSettings RemoteServer { get; set; } = new();
    public DatabaseSettings Database { get; set; } = new();
    public LoggingSettings Logging { get; set; } = new();
    public SyncSettings Sync { get; set; } = new();
    public AnnouncementSettings Announcement { get; set; } = new();
    public LocalServerSettings LocalServer { get; set; } = new();
    public WebcamSettings Webcam { get; set; } = new();
    public AutoShutdownSettings AutoShutdown { get; set; } = new();
    public UpdaterSettings Updater { get; set; } = new();
}

/// <summary>Merkez sunucu (API ve SignalR) adresleri.</summary>
public class RemoteServerSettings
{
    public string BaseUrl { get; set; } = "http://127.0.0.1:5080";
    /// <summary>Boşsa BaseUrl + "/api" kullanılır.</summary>
    public string ApiBaseUrl { get; set; } = "";
    public string SignalRUrl { get; set; } = "http://127.0.0.1:5080/hubs/anons";
    public string LoginPath { get; set; } = "Auth/ClientLogin";
    public int TimeoutSeconds { get; set; } = 30;
    public int ReconnectDelaySeconds { get; set; } = 5;

    [Newtonsoft.Json.JsonIgnore]
    public string EffectiveApiBaseUrl => string.IsNullOrWhiteSpace(ApiBaseUrl)
        ? BaseUrl.TrimEnd('/') + "/api"
        : ApiBaseUrl.TrimEnd('/');
}

/// <summary>Yerel SQLite veritabanı ayarları.</summary>
public class DatabaseSettings
{
    public string SqlitePath { get; set; } = Path.Combine(AppContext.BaseDirectory, "data", "anons.db");
}

/// <summary>Serilog ayarları.</summary>
public class LoggingSettings
{
    public string MinimumLevel { get; set; } = "Information";
    public string FilePath { get; set; } = Path.Combine(AppContext.BaseDirectory, "logs", "anons-.log");
    public int RetainedFileCountLimit { get; set; } = 30;
    public bool Console { get; set; } = true;
}

/// <summary>Merkez ile senkronizasyon ayarları.</summary>
public class SyncSettings
{
    public int IntervalSeconds { get; set; } = 60;
    public int BatchSize { get; set; } = 50;
}

/// <summary>Anons ve kart okuma ayarları.</summary>
public class AnnouncementSettings
{
    public int DebounceDurationMs { get; set; } = 3000;
    public int DisplayDurationSeconds { get; set; } = 8;
    public bool PlayAnnouncementSound { get; set; }
}

/// <summary>Sınıf ekranları için yerel SignalR hub ve UDP keşif ayarları.</summary>
public class LocalServerSettings
{
    public int Port { get; set; } = 5100;
    public string HubPath { get; set; } = "/anonsHub";
    public int DiscoveryPort { get; set; } = 5101;
    public int[] DevicePorts { get; set; } = [4001];
}

/// <summary>Webcam ayarları.</summary>
public class WebcamSettings
{
    public bool Enabled { get; set; }
    public int DeviceIndex { get; set; }
    public string DeviceName { get; set; } = "";
}

/// <summary>Otomatik kapanma ayarları (saat HH:mm:ss).</summary>
public class AutoShutdownSettings
{
    public bool Enabled { get; set; }
    public string Time { get; set; } = "22:00:00";
}

/// <summary>Güncelleyici (launcher) ini dosyası ayarları.</summary>
public class UpdaterSettings
{
    public string IniPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "updater.ini");
    public string ModulName { get; set; } = "KIOSKV2026";
}
