namespace SolveRen.AnonTerminal.Core.Services.Startup;

/// <summary>Otomatik başlatma servisi. (İskelet — [settings] tamamlar.)</summary>
public sealed class WindowsTaskSchedulerStartupService : IStartupService
{
    public Task<StartupInstallStatus> GetStatusAsync(CancellationToken ct = default) => Task.FromResult(StartupInstallStatus.Unknown);
    public Task<StartupOperationResult> InstallAsync(CancellationToken ct = default) => Task.FromResult(new StartupOperationResult(false, ""));
    public Task<StartupOperationResult> UninstallAsync(CancellationToken ct = default) => Task.FromResult(new StartupOperationResult(false, ""));
}
