using Newtonsoft.Json;
using SolveRen.AnonTerminal.Core.Configuration;

namespace SolveRen.AnonTerminal.Core.Services.Auth;

/// <summary>Son başarılı girişi veritabanı klasöründeki credentials.json dosyasında saklar.</summary>
public class CredentialStore
{
    private readonly string _path;
    private readonly ILogger _logger = Log.ForContext<CredentialStore>();

    public CredentialStore(AppConfiguration config)
    {
        _path = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(config.Database.SqlitePath))!, "credentials.json");
    }

    /// <summary>Kayıtlı giriş bilgisi.</summary>
    public record SavedCredentials(string UserName, string Password);

    /// <summary>Kayıtlı girişi okur; yoksa veya okunamazsa null.</summary>
    public SavedCredentials? Load()
    {
        try
        {
            return File.Exists(_path) ? JsonConvert.DeserializeObject<SavedCredentials>(File.ReadAllText(_path)) : null;
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Kayıtlı giriş bilgisi okunamadı: {Path}", _path);
            return null;
        }
    }

    public void Save(string userName, string password)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonConvert.SerializeObject(new SavedCredentials(userName, password)));
    }

    public void Clear()
    {
        if (File.Exists(_path)) File.Delete(_path);
    }
}
