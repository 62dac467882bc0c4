using Business.Models.Dto;
using KioskWinAppV2.Models;
using SolveRen.AnonTerminal.Core.Configuration;
using SolveRen.AnonTerminal.Core.Services.Http;

namespace SolveRen.AnonTerminal.Core.Services.Auth;

/// <summary>Merkez sunucuya terminal girişi ve oturum durumu. (İskelet — [sign-in] tamamlar.)</summary>
public class AuthService
{
    private readonly ApiClient _apiClient;
    private readonly AppConfiguration _config;
    private readonly CredentialStore _credentialStore;

    public LoginClient? CurrentUser { get; private set; }
    public bool IsLoggedIn => CurrentUser != null;

    /// <summary>Merkez 401 döndüğünde tetiklenir.</summary>
    public event Action? OnSessionExpired;

    public AuthService(ApiClient apiClient, AppConfiguration config, CredentialStore credentialStore)
    {
        _apiClient = apiClient;
        _config = config;
        _credentialStore = credentialStore;
    }

    public Task<ResultDtoV2> LoginAsync(string userName, string password) =>
        Task.FromResult(new ResultDtoV2 { Success = false, Message = "Henüz uygulanmadı" });

    /// <summary>Kayıtlı son girişle otomatik giriş dener.</summary>
    public Task<bool> TryAutoLoginAsync() => Task.FromResult(false);

    public Task LogoutAsync()
    {
        CurrentUser = null;
        return Task.CompletedTask;
    }
}
