/*
 * Manages a Task Scheduler task that starts the current program at logon and triggers again every
 * minute, so a stopped instance comes back while a running one is left alone. InstallAsync writes
 * the task definition to a temp XML file, registers it with schtasks /Create, and always deletes
 * the file afterwards. UninstallAsync deletes the task, and GetStatusAsync reads the task's listed
 * state. Every schtasks call goes through ProcessRunner, and its exit code decides the outcome.
 */
using System.Security;
using System.Text;

namespace SolveRen.AnonTerminal.Core.Services.Startup;

/// <summary>
/// Windows'ta otomatik başlatma: Görev Zamanlayıcı görevi (schtasks). Oturum açılınca başlar ve her
/// dakika tekrarlanır; uygulama açıkken yeni örnek başlatılmaz, kapandıysa 1 dakika içinde yeniden açılır.
/// </summary>
public sealed class WindowsTaskSchedulerStartupService : IStartupService
{
    /// <summary>
    /// Every schtasks call addresses the task by this name, so changing it leaves tasks registered
    /// under the old name untouched.
    /// </summary>
    private const string TaskName = "SolveRen Anons Terminal V3";
    private readonly ILogger _logger = Log.ForContext<WindowsTaskSchedulerStartupService>();

    public async Task<StartupInstallStatus> GetStatusAsync(CancellationToken ct = default)
    {
        try
        {
            var (code, output) = await ProcessRunner.RunAsync("schtasks", $"/Query /TN \"{TaskName}\" /FO LIST", ct);
            // A non-zero exit from /Query is read as "task does not exist".
            if (code != 0) return StartupInstallStatus.NotInstalled;
            // The list output is localized, so both the English and the Turkish wording for
            // disabled are matched, case-insensitively.
            return output.Contains("Disabled", StringComparison.OrdinalIgnoreCase) || output.Contains("Devre Dışı", StringComparison.OrdinalIgnoreCase)
                ? StartupInstallStatus.InstalledButDisabled
                : StartupInstallStatus.Installed;
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Zamanlanmış görev durumu okunamadı");
            return StartupInstallStatus.Unknown;
        }
    }

    public async Task<StartupOperationResult> InstallAsync(CancellationToken ct = default)
    {
        // A fixed temp file name: each install overwrites it, and the finally block removes it
        // whether or not schtasks succeeded.
        var xmlPath = Path.Combine(Path.GetTempPath(), "solveren-anons-task.xml");
        try
        {
            var (exe, args) = ProcessRunner.CurrentLaunchCommand();
            // Written as UTF-16 (Encoding.Unicode) so the bytes match the encoding declared in the
            // XML header.
            await File.WriteAllTextAsync(xmlPath, BuildTaskXml(exe, args), Encoding.Unicode, ct);
            // /F replaces an existing task of the same name, so installing twice refreshes the
            // definition. The failure message points to administrator rights because the
            // definition asks for the highest available run level.
            var (code, output) = await ProcessRunner.RunAsync("schtasks", $"/Create /TN \"{TaskName}\" /XML \"{xmlPath}\" /F", ct);
            if (code != 0)
            {
                _logger.Warning("Zamanlanmış görev oluşturulamadı: {Output}", output);
                return new StartupOperationResult(false, $"Görev oluşturulamadı (yönetici yetkisi gerekli): {output}");
            }
            _logger.Information("Otomatik başlatma görevi kuruldu");
            return new StartupOperationResult(true, "Otomatik başlatma kuruldu (Görev Zamanlayıcı).");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Otomatik başlatma kurulamadı");
            return new StartupOperationResult(false, $"Otomatik başlatma kurulamadı: {ex.Message}", ex);
        }
        finally
        {
            // Runs even after an exception. File.Delete does not throw if the file was never
            // written.
            File.Delete(xmlPath);
        }
    }

    public async Task<StartupOperationResult> UninstallAsync(CancellationToken ct = default)
    {
        try
        {
            // /F skips the confirmation prompt. Any non-zero exit is returned as a failure with
            // schtasks' own output.
            var (code, output) = await ProcessRunner.RunAsync("schtasks", $"/Delete /TN \"{TaskName}\" /F", ct);
            if (code != 0) return new StartupOperationResult(false, $"Görev silinemedi: {output}");
            _logger.Information("Otomatik başlatma görevi kaldırıldı");
            return new StartupOperationResult(true, "Otomatik başlatma kaldırıldı.");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Otomatik başlatma kaldırılamadı");
            return new StartupOperationResult(false, $"Otomatik başlatma kaldırılamadı: {ex.Message}", ex);
        }
    }

    /// <summary>Oturum açılışında başlayan, dakikada bir tekrar eden ve hata olunca yeniden deneyen görev tanımı.</summary>
    private static string BuildTaskXml(string exe, string args) => $"""
        <?xml version="1.0" encoding="UTF-16"?>
        <Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
          <Triggers>
            <LogonTrigger>
              <Enabled>true</Enabled>
              <Repetition><Interval>PT1M</Interval><StopAtDurationEnd>false</StopAtDurationEnd></Repetition>
            </LogonTrigger>
          </Triggers>
          <Principals>
            <Principal id="Author"><LogonType>InteractiveToken</LogonType><RunLevel>HighestAvailable</RunLevel></Principal>
          </Principals>
          <Settings>
            <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
            <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
            <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
            <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>
            <RestartOnFailure><Interval>PT1M</Interval><Count>999</Count></RestartOnFailure>
            <Enabled>true</Enabled>
          </Settings>
          <Actions Context="Author">
            <Exec>
              <Command>{SecurityElement.Escape(exe)}</Command>
              <Arguments>{SecurityElement.Escape(args == "" ? "" : $"\"{args}\"")}</Arguments>
              <WorkingDirectory>{SecurityElement.Escape(AppContext.BaseDirectory)}</WorkingDirectory>
            </Exec>
          </Actions>
        </Task>
        """;
}
