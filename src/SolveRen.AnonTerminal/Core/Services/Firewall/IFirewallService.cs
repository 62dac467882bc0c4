using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SolveRen.AnonTerminal.Core.Services.Firewall;

/// <summary>
/// Firewall rule kurulum durumu.
/// </summary>
public enum FirewallInstallStatus
{
    /// <summary>
    /// Values follow member order (0 to 3); reordering changes any stored or compared numbers.
    /// </summary>
    NotInstalled,
    Installed,
    /// <summary>
    /// Only some of the rules were found, neither fully installed nor absent.
    /// </summary>
    PartiallyInstalled,
    Unknown,
}

/// <summary>
/// Firewall inbound/outbound rule'larını kurar/kaldırır.
/// </summary>
public interface IFirewallService
{
    /// <summary>
    /// Rule kurulu mu kontrol eder.
    /// </summary>
    Task<FirewallInstallStatus> GetStatusAsync(CancellationToken ct = default);

    /// <summary>
    /// Firewall rule'larını ekler.
    /// </summary>
    Task<FirewallOperationResult> InstallRulesAsync(CancellationToken ct = default);

    /// <summary>
    /// Firewall rule'larını kaldırır.
    /// </summary>
    Task<FirewallOperationResult> UninstallRulesAsync(CancellationToken ct = default);

    /// <summary>
    /// Kurulumda kullanılacak komut satırlarını üretir (çalıştırmaz).
    /// </summary>
    IReadOnlyList<string> BuildInstallScriptLines();
}
