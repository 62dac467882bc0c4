namespace SolveRen.AnonTerminal.Core.Services.Camera;

/// <summary>Bir kameranın indeksi ve görünen adı.</summary>
public record WebcamDeviceInfo(int Index, string DisplayName);
