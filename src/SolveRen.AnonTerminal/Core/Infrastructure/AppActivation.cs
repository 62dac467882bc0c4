using System.IO.Pipes;

namespace SolveRen.AnonTerminal.Core.Infrastructure;

/// <summary>
/// İkinci başlatma çalışan örneğe isimli pipe ile haber verir; çalışan örnek penceresini öne getirir.
/// Named pipe Linux'ta Unix domain socket olarak çalışır.
/// </summary>
public static class AppActivation
{
    private const string PipeName = "SolveRen.AnonTerminal.V3.Activate";
    private static readonly ILogger Logger = Log.ForContext(typeof(AppActivation));

    /// <summary>Çalışan örneğe "öne gel" sinyali gönderir.</summary>
    public static void Signal()
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            client.Connect(2000);
            client.WriteByte(1);
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Çalışan örneğe sinyal gönderilemedi");
        }
    }

    /// <summary>Sinyalleri dinler ve her birinde onActivate çağırır.</summary>
    public static void Listen(Action onActivate, CancellationToken ct = default)
    {
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await using var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1);
                    await server.WaitForConnectionAsync(ct);
                    server.ReadByte();
                    Logger.Information("İkinci başlatma sinyali alındı — pencere öne getiriliyor");
                    onActivate();
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    Logger.Warning(ex, "Aktivasyon dinleyicisi hatası");
                    await Task.Delay(1000, ct).ConfigureAwait(false);
                }
            }
        }, ct);
    }
}
