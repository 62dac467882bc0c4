/*
 * Pairs discovered device info with its display text and a key. All three must be set when the row
 * is created.
 */
using SolveRen.AnonTerminal.Core.Services.Discovery;

namespace SolveRen.AnonTerminal.App.ViewModels;

public sealed class DiscoveredDeviceRow
{
    public required RfidDeviceInfo Device { get; init; }
    public required string DisplayText { get; init; }
    public required string Key { get; init; }
}
