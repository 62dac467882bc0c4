/*
 * String constants naming reader model kinds. Being const, their values are compiled into callers,
 * so changing one requires rebuilding those callers.
 */
namespace Business.Models;

public class ReaderModelType
{
    public const string YotekTCPHexV3 = "YotekTCPHexV3";
    public const string YotekTCPHex = "YotekTCPHex";
    public const string YotekTCP = "YotekTCP";
    public const string yotekv2sorgusuz = "yotekv2sorgusuz";
    public const string QRReader = "QRReader";
    public const string Yotekv2sorgulu = "Yotekv2sorgulu";
    public const string Yotekv2sorguluBipsiz = "Yotekv2sorguluBipsiz";
    public const string YotekKioskQR = "YotekKioskQR";
    public const string acs_ekran = "acs_ekran";

    /// <summary>
    /// The compared values are the strings on the right, which here differ from the member names.
    /// </summary>
    public const string ReaderUsb88 = "Firma1";
    public const string ReaderUsb88sorgulu = "Firma1Sorgulu";
}
