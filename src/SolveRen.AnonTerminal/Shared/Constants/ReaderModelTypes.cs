/*
 * Holds the reader model names as string constants, so code can compare a configured ReaderModel
 * value against one name instead of repeated literals.
 */
namespace SolveRen.AnonTerminal.Shared.Constants;

/// <summary>
/// DeviceConfig.ReaderModel string değerleri — Mobil+Web+Desktop WebSocket protokolüyle aynı.
/// </summary>
public static class ReaderModelTypes
{
    public const string Firma1 = "Firma1";
    public const string Firma1Sorgulu = "Firma1Sorgulu";
    public const string TcpHex = "tcpHex";
    public const string Yotekv2 = "yotekv2";
    /// <summary>
    /// Differs from Yotekv2 only by its suffix, so the two must stay distinct values.
    /// </summary>
    public const string Yotekv2Sorgusuz = "yotekv2sorgusuz";
    public const string QrReader = "qr";
    public const string AcsEkran = "acs_ekran";
    public const string Acs = "acs";
}
