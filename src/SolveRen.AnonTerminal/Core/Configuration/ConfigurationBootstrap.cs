using Newtonsoft.Json;

namespace SolveRen.AnonTerminal.Core.Configuration;

/// <summary>
/// config/appsettings.json dosyasını oluşturur ve değişen ayarları geri yazar.
/// </summary>
public static class ConfigurationBootstrap
{
    public static string SettingsPath => Path.Combine(AppContext.BaseDirectory, "config", "appsettings.json");

    /// <summary>Dosya yoksa varsayılan ayarlarla yazar.</summary>
    public static void EnsureAppSettings()
    {
        if (File.Exists(SettingsPath)) return;
        Save(new AppConfiguration());
    }

    /// <summary>Çalışan ayarları dosyaya yazar; yeniden başlatmadan sonra da geçerli kalır.</summary>
    public static void Save(AppConfiguration config)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, JsonConvert.SerializeObject(config, Formatting.Indented));
    }
}
