using Business.Core;
using Business.Models.Dto;
using KioskWinAppV2.Models;
using Newtonsoft.Json;
using SolveRen.AnonTerminal.Core.Configuration;
using SolveRen.AnonTerminal.Core.Services.Http;

namespace SolveRen.AnonTerminal.Core.Services.Auth;

/// <summary>Merkez sunucuya terminal girişi ve oturum durumu.</summary>
public class AuthService
{
    private readonly ApiClient _apiClient;
    private readonly AppConfiguration _config;
    private readonly CredentialStore _credentialStore;
    private readonly ILogger _logger = Log.ForContext<AuthService>();

    public LoginClient? CurrentUser { get; private set; }
    public bool IsLoggedIn => CurrentUser != null;

    /// <summary>Merkez 401 döndüğünde tetiklenir.</summary>
    public event Action? OnSessionExpired;

    public AuthService(ApiClient apiClient, AppConfiguration config, CredentialStore credentialStore)
    {
        _apiClient = apiClient;
        _config = config;
        _credentialStore = credentialStore;
        _apiClient.OnUnauthorized += HandleUnauthorized;
    }

    /// <summary>Merkeze giriş yapar; başarılıysa oturumu kurar ve girişi saklar.</summary>
    public async Task<ResultDtoV2> LoginAsync(string userName, string password)
    {
        var url = $"{_config.RemoteServer.EffectiveApiBaseUrl}/{_config.RemoteServer.LoginPath}";
        var result = await _apiClient.PostWithoutAuthAsync(url, new { userName, password });
        var user = result.Success && result.Payload is not null
            ? JsonConvert.DeserializeObject<LoginClient>(result.Payload.ToString()!)
            : null;
        if (user is null)
        {
            _logger.Warning("Giriş başarısız: {UserName} — {Message}", userName, result.Message);
            return new ResultDtoV2 { Success = false, Message = result.Message };
        }

        _apiClient.SetToken(user.Token ?? "");
        _apiClient.SetSchoolCode(user.SchoolCode);
        AppSettingLocal.SchoolCode = user.SchoolCode;
        CurrentUser = user;
        _credentialStore.Save(userName, password);
        _logger.Information("Giriş başarılı: {UserName} (Id {Id}, {ClientType}, okul {SchoolCode})",
            user.UserName, user.Id, user.ClientType, user.SchoolCode);
        return result;
    }

    /// <summary>Kayıtlı son girişle otomatik giriş dener.</summary>
    public async Task<bool> TryAutoLoginAsync()
    {
        var saved = _credentialStore.Load();
        if (saved is null) return false;
        _logger.Information("Kayıtlı girişle otomatik giriş deneniyor: {UserName}", saved.UserName);
        return (await LoginAsync(saved.UserName, saved.Password)).Success;
    }

    public Task LogoutAsync()
    {
        ClearSession();
        _credentialStore.Clear();
        _logger.Information("Oturum kapatıldı");
        return Task.CompletedTask;
    }

    private void ClearSession()
    {
        CurrentUser = null;
        _apiClient.SetToken("");
    }

    /// <summary>401: oturum düşer, kayıtlı giriş kalır (yeniden başlatmada otomatik giriş).</summary>
    private void HandleUnauthorized()
    {
        if (!IsLoggedIn) return;
        ClearSession();
        _logger.Warning("Oturum süresi doldu (401) — giriş ekranına dönülüyor");
        OnSessionExpired?.Invoke();
    }
}
