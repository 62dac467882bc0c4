using SolveRen.AnonTerminal.Core.Configuration;

namespace SolveRen.AnonTerminal.Core.Services.Firewall;

/// <summary>Windows'ta netsh ile gelen bağlantı kuralları. (İskelet — [settings] tamamlar.)</summary>
public sealed class WindowsFirewallService : IFirewallService
{
    public WindowsFirewallService(AppConfiguration config) { }
    public Task<FirewallInstallStatus> GetStatusAsync(CancellationToken ct = default) => Task.FromResult(FirewallInstallStatus.Unknown);
    public Task<FirewallOperationResult> InstallRulesAsync(CancellationToken ct = default) => Task.FromResult(new FirewallOperationResult(false, "", null));
    public Task<FirewallOperationResult> UninstallRulesAsync(CancellationToken ct = default) => Task.FromResult(new FirewallOperationResult(false, "", null));
    public IReadOnlyList<string> BuildInstallScriptLines() => [];
}
