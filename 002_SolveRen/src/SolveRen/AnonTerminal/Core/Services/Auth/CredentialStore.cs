namespace SolveRen.AnonTerminal.Core.Services.Auth;

/// <summary>Son başarılı girişi saklar. (İskelet — [sign-in] tamamlar.)</summary>
public class CredentialStore
{
}
