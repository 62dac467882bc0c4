/*
 * An immutable value holding a discovered device's IP, port and name.
 */
namespace SolveRen.AnonTerminal.App.ViewModels;

public sealed record DeviceDiscoveryResult(string Ip, int Port, string DeviceName);
