/*
 * Installs, removes and checks a per-user systemd unit that runs the current program at login and
 * restarts it 30 seconds after it exits. InstallAsync writes the unit file, then has systemctl
 * reload and enable it. UninstallAsync disables the unit, deletes the file and reloads.
 * GetStatusAsync combines the file's presence with systemctl's is-enabled answer. The unit folder
 * is fixed at construction, so the same logic can target another directory.
 */
namespace SolveRen.AnonTerminal.Core.Services.Startup;

/// <summary>
/// Linux'ta otomatik başlatma: systemd kullanıcı servisi (~/.config/systemd/user). Oturum açılınca
/// başlar, kapanırsa 30 sn içinde yeniden başlatılır.
/// </summary>
public sealed class LinuxSystemdStartupService : IStartupService
{
    internal const string UnitName = "solveren-anons-terminal.service";
    private readonly ILogger _logger = Log.ForContext<LinuxSystemdStartupService>();
    private readonly string _unitDirectory;

    /// <summary>
    /// On Linux, .NET maps ApplicationData to the XDG config folder (usually ~/.config), giving
    /// ~/.config/systemd/user.
    /// </summary>
    public LinuxSystemdStartupService()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "systemd", "user")) { }

    /// <summary>Birim dosyasını verilen klasöre yazar.</summary>
    internal LinuxSystemdStartupService(string unitDirectory) => _unitDirectory = unitDirectory;

    internal string UnitPath => Path.Combine(_unitDirectory, UnitName);

    public async Task<StartupInstallStatus> GetStatusAsync(CancellationToken ct = default)
    {
        // A missing unit file counts as not installed, and systemctl is not called at all.
        if (!File.Exists(UnitPath)) return StartupInstallStatus.NotInstalled;
        try
        {
            var (_, output) = await ProcessRunner.RunAsync("systemctl", $"--user is-enabled {UnitName}", ct);
            // Only the answer enabled counts as installed. Any other output, such as disabled,
            // masked or an error text, is reported as installed but disabled.
            return output == "enabled" ? StartupInstallStatus.Installed : StartupInstallStatus.InstalledButDisabled;
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "systemd servis durumu okunamadı");
            return StartupInstallStatus.Unknown;
        }
    }

    public async Task<StartupOperationResult> InstallAsync(CancellationToken ct = default)
    {
        try
        {
            var (exe, args) = ProcessRunner.CurrentLaunchCommand();
            // The executable and the whole argument string are each quoted so paths with spaces
            // survive. With no arguments, only the quoted executable appears.
            var execStart = args == "" ? $"\"{exe}\"" : $"\"{exe}\" \"{args}\"";
            Directory.CreateDirectory(_unitDirectory);
            await File.WriteAllTextAsync(UnitPath, $"""
                [Unit]
                Description=SolveRen Anons Terminal V3

                [Service]
                Type=simple
                WorkingDirectory={AppContext.BaseDirectory}
                ExecStart={execStart}
                Restart=always
                RestartSec=30

                [Install]
                WantedBy=default.target

                """, ct);
            // The reload must come before enable so systemd reads the newly written or changed
            // unit. Its exit code is not checked; only enable's code decides the result.
            await ProcessRunner.RunAsync("systemctl", "--user daemon-reload", ct);
            var (code, output) = await ProcessRunner.RunAsync("systemctl", $"--user enable {UnitName}", ct);
            if (code != 0)
            {
                _logger.Warning("systemd servisi etkinleştirilemedi: {Output}", output);
                return new StartupOperationResult(false, $"Servis etkinleştirilemedi: {output}");
            }
            _logger.Information("Otomatik başlatma kuruldu: {UnitPath}", UnitPath);
            return new StartupOperationResult(true, "Otomatik başlatma kuruldu (systemd kullanıcı servisi).");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Otomatik başlatma kurulamadı");
            return new StartupOperationResult(false, $"Otomatik başlatma kurulamadı: {ex.Message}", ex);
        }
    }

    public async Task<StartupOperationResult> UninstallAsync(CancellationToken ct = default)
    {
        try
        {
            // Disable runs while the file still exists so systemctl can remove its enablement
            // links. Its exit code is ignored, so uninstalling an already disabled unit still goes
            // on to the delete.
            await ProcessRunner.RunAsync("systemctl", $"--user disable {UnitName}", ct);
            // File.Delete does not throw when the file is already gone, so a repeated uninstall
            // still reports success.
            File.Delete(UnitPath);
            await ProcessRunner.RunAsync("systemctl", "--user daemon-reload", ct);
            _logger.Information("Otomatik başlatma kaldırıldı: {UnitPath}", UnitPath);
            return new StartupOperationResult(true, "Otomatik başlatma kaldırıldı.");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Otomatik başlatma kaldırılamadı");
            return new StartupOperationResult(false, $"Otomatik başlatma kaldırılamadı: {ex.Message}", ex);
        }
    }
}
