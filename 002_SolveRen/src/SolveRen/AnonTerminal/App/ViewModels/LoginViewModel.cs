using CommunityToolkit.Mvvm.ComponentModel;
using SolveRen.AnonTerminal.Core.Configuration;
using SolveRen.AnonTerminal.Core.Services.Auth;

namespace SolveRen.AnonTerminal.App.ViewModels;

/// <summary>Giriş ekranı. (İskelet — [sign-in] tamamlar.)</summary>
public partial class LoginViewModel : ObservableObject
{
    private readonly AuthService _authService;
    private readonly AppConfiguration _config;
    private readonly Action _onSuccess;

    public LoginViewModel(AuthService authService, AppConfiguration config, Action onSuccess)
    {
        _authService = authService;
        _config = config;
        _onSuccess = onSuccess;
    }
}
