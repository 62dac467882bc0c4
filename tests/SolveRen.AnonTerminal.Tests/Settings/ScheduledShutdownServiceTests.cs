/*
 * Starts `ScheduledShutdownService` with a short TimeSpan, then enables auto shutdown for two
 * seconds ahead while it runs. It asserts that the stubbed shutdown command is issued exactly
 * once.
 */
using SolveRen.AnonTerminal.Core.Configuration;
using SolveRen.AnonTerminal.Core.Services.Shutdown;

namespace SolveRen.AnonTerminal.Tests.Settings;

[Collection("OsStubs")]
public class ScheduledShutdownServiceTests
{
    [Fact]
    public async Task RunsTheShutdownCommandOnceWhenItsTimeComes()
    {
        var log = OsStubs.UseFreshLog();
        var config = new AppConfiguration();
        var service = new ScheduledShutdownService(config, TimeSpan.FromMilliseconds(100));
        service.Start();
        try
        {
            // Çalışırken yapılan değişiklik (Ayarlar gibi) bir sonraki turda okunur.
            config.AutoShutdown.Time = DateTime.Now.AddSeconds(2).ToString("HH:mm:ss");
            config.AutoShutdown.Enabled = true;
            // Waits up to 4 s for the first call, then 500 ms more so a repeated shutdown would be
            // logged before the single-call assertion.
            for (var i = 0; i < 40 && OsStubs.Calls(log).Length == 0; i++) await Task.Delay(100);
            await Task.Delay(500);
        }
        finally
        {
            service.Stop();
        }
        Assert.Equal(["shutdown -h now"], OsStubs.Calls(log));
    }
}
