/*
 * Login form state. It rejects blank fields, calls AuthService.LoginAsync with the trimmed user
 * name and the unmodified password, and then either invokes the injected success callback or shows
 * the service's message, with a default text when that message is blank. IsBusy blocks a second
 * request while one is in flight.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolveRen.AnonTerminal.Core.Configuration;
using SolveRen.AnonTerminal.Core.Services.Auth;

namespace SolveRen.AnonTerminal.App.ViewModels;

/// <summary>Giriş ekranı: kullanıcı adı ve şifreyle merkeze giriş.</summary>
public partial class LoginViewModel : ObservableObject
{
    private readonly AuthService _authService;
    private readonly AppConfiguration _config;
    private readonly Action _onSuccess;

    [ObservableProperty] private string _userName = "";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private string _errorMessage = "";
    [ObservableProperty] private bool _isBusy;

    /// <summary>Bağlanılan merkez adresi (bilgi satırı).</summary>
    public string ServerAddress => _config.RemoteServer.EffectiveApiBaseUrl;

    public LoginViewModel(AuthService authService, AppConfiguration config, Action onSuccess)
    {
        _authService = authService;
        _config = config;
        _onSuccess = onSuccess;
    }

    [RelayCommand]
    private async Task LoginAsync()
    {
        // Ignores repeated commands while a request runs.
        if (IsBusy) return;
        if (string.IsNullOrWhiteSpace(UserName) || string.IsNullOrWhiteSpace(Password))
        {
            ErrorMessage = "Kullanıcı adı ve şifre boş bırakılamaz";
            return;
        }

        IsBusy = true;
        ErrorMessage = "";
        try
        {
            // Only the user name is trimmed; whitespace in the password is sent as typed. The
            // finally block clears IsBusy even if LoginAsync throws.
            var result = await _authService.LoginAsync(UserName.Trim(), Password);
            if (result.Success) _onSuccess();
            else ErrorMessage = string.IsNullOrWhiteSpace(result.Message) ? "Giriş yapılamadı" : result.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
