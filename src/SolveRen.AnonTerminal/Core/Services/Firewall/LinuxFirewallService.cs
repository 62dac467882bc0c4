/*
 * Implements the firewall service contract with fixed results and no system calls: status is
 * always NotInstalled, install and uninstall each return an unsuccessful result with a fixed
 * message and a null last argument, and the script is empty.
 */
namespace SolveRen.AnonTerminal.Core.Services.Firewall;

public sealed class LinuxFirewallService : IFirewallService
{
    public Task<FirewallInstallStatus> GetStatusAsync(CancellationToken ct = default)
    {
        return Task.FromResult(FirewallInstallStatus.NotInstalled);
    }

    public Task<FirewallOperationResult> InstallRulesAsync(CancellationToken ct = default)
    {
        return Task.FromResult(new FirewallOperationResult(false, "Linux destegi henuz uygulanmadi", null));
    }

    public Task<FirewallOperationResult> UninstallRulesAsync(CancellationToken ct = default)
    {
        return Task.FromResult(new FirewallOperationResult(false, "Linux destegi henuz uygulanmadi", null));
    }

    public IReadOnlyList<string> BuildInstallScriptLines()
    {
        return Array.Empty<string>();
    }
}
