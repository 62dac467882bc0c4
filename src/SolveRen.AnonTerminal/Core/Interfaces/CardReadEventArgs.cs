namespace SolveRen.AnonTerminal.Core.Interfaces;

/// <summary>Bir kart okunduğunda okuyucunun verdiği bilgiler ("Kart", "QR" gibi okuma tipi dahil).</summary>
public class CardReadEventArgs : EventArgs
{
    public string CardNumber { get; set; } = "";
    public string ReaderType { get; set; } = "";
    public string? PortName { get; set; }
    public string? DeviceId { get; set; }
    public byte ReaderId { get; set; }
}
