namespace SolveRen.AnonTerminal.Core.Services.Discovery;

/// <summary>Ağda bulunan bir kart okuyucu.</summary>
public class RfidDeviceInfo
{
    public string Ip { get; set; } = "";
    public int Port { get; set; }
    public string Name { get; set; } = "";
    public string Mac { get; set; } = "";
    public string Id { get; set; } = "";
}
