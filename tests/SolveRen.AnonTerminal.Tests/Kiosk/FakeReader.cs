/*
 * Implements ICardReaderService as an always-connected reader that performs no I/O. It records
 * door and beep calls as strings in Commands so that tests can assert on them. Read builds a
 * ReaderCardRead for a given card number and hands it straight to the kiosk flow.
 */
using SolveRen.AnonTerminal.Core.Interfaces;
using SolveRen.AnonTerminal.Core.Services.Reader;
using SolveRen.AnonTerminal.Shared.Models;

namespace SolveRen.AnonTerminal.Tests.Kiosk;

/// <summary>Testte okuma üretmek için sahte okuyucu; kapı ve bip komutlarını kaydeder.</summary>
public sealed class FakeReader : ICardReaderService
{
    public List<string> Commands { get; } = new();
    /// <summary>
    /// The empty add and remove accessors drop every subscription, so this reader never raises
    /// CardRead or ConnectionStateChanged.
    /// </summary>
    public event EventHandler<CardReadEventArgs>? CardRead { add { } remove { } }
    public event Action<string>? ConnectionStateChanged { add { } remove { } }
    public bool IsConnected => true;
    public string DeviceId => "fake";
    public string DeviceName => "Sahte okuyucu";
    public Task ConnectAsync(CancellationToken ct = default) => Task.CompletedTask;
    public Task DisconnectAsync() => Task.CompletedTask;
    public Task DoorOpenAndCloseAsync(int ms = 0, byte doorId = 0) { Commands.Add($"door {ms}"); return Task.CompletedTask; }
    public Task PlaySoundAsync(byte count = 1) { Commands.Add("beep"); return Task.CompletedTask; }
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>
    /// When no device is given, an entry door with RoleTimeMs 1500 and beeping enabled is used.
    /// </summary>
    public ReaderCardRead Read(string card, ReaderDeviceV3? device = null) =>
        new(device ?? new ReaderDeviceV3 { CihazTanimi = "Ana kapı", KapiCalismaSekli = "Giriş", RoleTimeMs = 1500, BipActive = true },
            this, new CardReadEventArgs { CardNumber = card, ReaderType = "Kart" });
}
