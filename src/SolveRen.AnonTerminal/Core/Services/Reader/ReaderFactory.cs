/*
 * Builds the reader service that matches a device's model string, compared in lower case against
 * fixed names, with two accepted names for most types. A null or unrecognised model is logged as a
 * warning and yields null, so callers must handle a missing reader. Each created service is logged
 * with the device's name and model.
 */
using SolveRen.AnonTerminal.Core.Interfaces;
using SolveRen.AnonTerminal.Shared.Models;

namespace SolveRen.AnonTerminal.Core.Services.Reader;

public static class ReaderFactory
{
    private static readonly Serilog.ILogger Logger = Log.ForContext(typeof(ReaderFactory));

    public static ICardReaderService? Create(ReaderDeviceV3 device)
    {
        var service = device.CihazModel?.ToLowerInvariant() switch
        {
            "yotektcphexv3" or "tcphex" => (ICardReaderService)new TcpCardReaderService(device),
            "yotekv2sorgusuz" or "yotekv2" => new SerialCardReaderService(device),
            "qrreader" or "qr" => new QrCardReaderService(device),
            "firma1sorgulu" or "firma1" => new Usb88CardReaderService(device),
            "acs_ekran" => new AcsScreenReaderService(device),
            "acs" => new AcsPollingReaderService(device),
            _ => null
        };

        if (service is null)
        {
            Logger.Warning("Bilinmeyen okuyucu modeli: {Model} (Id: {Id})",
                device.CihazModel, device.Id);
            return null;
        }

        Logger.Information("Okuyucu oluşturuldu: {Name} ({Model})",
            device.CihazTanimi, device.CihazModel);

        return service;
    }
}
