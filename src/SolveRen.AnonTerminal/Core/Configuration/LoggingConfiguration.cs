using Serilog.Events;

namespace SolveRen.AnonTerminal.Core.Configuration;

/// <summary>Serilog'u Logging bölümüne göre kurar (dosya + konsol).</summary>
public static class LoggingConfiguration
{
    public static void ConfigureSerilog(LoggingSettings settings)
    {
        var level = Enum.TryParse<LogEventLevel>(settings.MinimumLevel, true, out var l) ? l : LogEventLevel.Information;
        var loggerConfiguration = new LoggerConfiguration()
            .MinimumLevel.Is(level)
            .Enrich.FromLogContext()
            .WriteTo.File(settings.FilePath, rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: settings.RetainedFileCountLimit);
        if (settings.Console)
            loggerConfiguration.WriteTo.Console();
        Log.Logger = loggerConfiguration.CreateLogger();
    }
}
