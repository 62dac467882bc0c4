using System.Threading;
using System.Threading.Tasks;

namespace SolveRen.AnonTerminal.Core.Services.Startup;

/// <summary>
/// App'in per-user Windows Startup folder'a shortcut olarak kurulması.
/// </summary>
public enum StartupInstallStatus
{
    NotInstalled,
    Installed,
    InstalledButDisabled,
    Unknown
}

/// <summary>
/// Works only on the current user's Startup folder, so each Windows user needs their own shortcut.
/// </summary>
public interface IStartupService
{
    /// <summary>
    /// Shortcut kurulu mu kontrol eder.
    /// </summary>
    Task<StartupInstallStatus> GetStatusAsync(CancellationToken ct = default);

    /// <summary>
    /// Shortcut oluşturur (per-user Startup folder).
    /// </summary>
    Task<StartupOperationResult> InstallAsync(CancellationToken ct = default);

    /// <summary>
    /// Shortcut'u siler.
    /// </summary>
    Task<StartupOperationResult> UninstallAsync(CancellationToken ct = default);
}
