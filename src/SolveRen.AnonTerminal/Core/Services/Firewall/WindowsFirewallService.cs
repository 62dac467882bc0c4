using SolveRen.AnonTerminal.Core.Configuration;
using SolveRen.AnonTerminal.Core.Services.Startup;

namespace SolveRen.AnonTerminal.Core.Services.Firewall;

/// <summary>Windows'ta netsh ile gelen bağlantı kuralları: yerel hub (TCP), keşif (UDP) ve cihaz portları (TCP).</summary>
public sealed class WindowsFirewallService : IFirewallService
{
    private readonly ILogger _logger = Log.ForContext<WindowsFirewallService>();
    private readonly AppConfiguration _config;

    public WindowsFirewallService(AppConfiguration config) => _config = config;

    /// <summary>Kural adı, protokol ve port.</summary>
    private IEnumerable<(string Name, string Protocol, int Port)> Rules()
    {
        var local = _config.LocalServer;
        yield return ($"SolveRen Anons SignalR TCP {local.Port}", "TCP", local.Port);
        yield return ($"SolveRen Anons Kesif UDP {local.DiscoveryPort}", "UDP", local.DiscoveryPort);
        foreach (var port in local.DevicePorts)
            yield return ($"SolveRen Anons Cihaz TCP {port}", "TCP", port);
    }

    public async Task<FirewallInstallStatus> GetStatusAsync(CancellationToken ct = default)
    {
        try
        {
            int found = 0, total = 0;
            foreach (var rule in Rules())
            {
                total++;
                var (code, _) = await ProcessRunner.RunAsync("netsh", $"advfirewall firewall show rule name=\"{rule.Name}\"", ct);
                if (code == 0) found++;
            }
            return found == 0 ? FirewallInstallStatus.NotInstalled
                : found == total ? FirewallInstallStatus.Installed
                : FirewallInstallStatus.PartiallyInstalled;
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Güvenlik duvarı kuralları okunamadı");
            return FirewallInstallStatus.Unknown;
        }
    }

    public async Task<FirewallOperationResult> InstallRulesAsync(CancellationToken ct = default)
    {
        // Aynı adlı eski kurallar önce silinir, böylece tekrar kurulum kopya kural bırakmaz.
        await UninstallRulesAsync(ct);
        try
        {
            foreach (var line in BuildInstallScriptLines())
            {
                var (code, output) = await ProcessRunner.RunAsync("netsh", line["netsh ".Length..], ct);
                if (code != 0)
                {
                    _logger.Warning("Güvenlik duvarı kuralı eklenemedi: {Line} → {Output}", line, output);
                    return new FirewallOperationResult(false, $"Kural eklenemedi (yönetici yetkisi gerekli): {output}");
                }
            }
            _logger.Information("Güvenlik duvarı kuralları kuruldu");
            return new FirewallOperationResult(true, "Güvenlik duvarı kuralları kuruldu.");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Güvenlik duvarı kuralları kurulamadı");
            return new FirewallOperationResult(false, $"Kurallar kurulamadı: {ex.Message}", ex);
        }
    }

    public async Task<FirewallOperationResult> UninstallRulesAsync(CancellationToken ct = default)
    {
        try
        {
            foreach (var rule in Rules())
                await ProcessRunner.RunAsync("netsh", $"advfirewall firewall delete rule name=\"{rule.Name}\"", ct);
            _logger.Information("Güvenlik duvarı kuralları kaldırıldı");
            return new FirewallOperationResult(true, "Güvenlik duvarı kuralları kaldırıldı.");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Güvenlik duvarı kuralları kaldırılamadı");
            return new FirewallOperationResult(false, $"Kurallar kaldırılamadı: {ex.Message}", ex);
        }
    }

    public IReadOnlyList<string> BuildInstallScriptLines() => Rules()
        .Select(r => $"netsh advfirewall firewall add rule name=\"{r.Name}\" dir=in action=allow protocol={r.Protocol} localport={r.Port}")
        .ToList();
}
