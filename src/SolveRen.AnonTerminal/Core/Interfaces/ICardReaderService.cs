using System;
using System.Threading;
using System.Threading.Tasks;

namespace SolveRen.AnonTerminal.Core.Interfaces;

/// <summary>
/// Kart okuyucu servisleri icin ortak arayuz.
/// TCP, Serial, QR ve USB88 implementasyonlari bu arayuzu uygular.
/// </summary>
public interface ICardReaderService : IAsyncDisposable
{
    /// <summary>
    /// Kart basildiginda tetiklenir.
    /// </summary>
    event EventHandler<CardReadEventArgs>? CardRead;

    /// <summary>
    /// Baglanti durumu degistiginde tetiklenir. Durum kodu mesaji doner.
    /// </summary>
    event Action<string>? ConnectionStateChanged;

    /// <summary>
    /// Okuyucuya baglanir ve dinlemeye baslar.
    /// </summary>
    Task ConnectAsync(CancellationToken ct = default);

    /// <summary>
    /// Okuyucu baglantisini kapatir.
    /// </summary>
    Task DisconnectAsync();

    /// <summary>
    /// Servis baglanti durumu.
    /// </summary>
    bool IsConnected { get; }

    /// <summary>
    /// Cihaz ID'si.
    /// </summary>
    string DeviceId { get; }

    /// <summary>
    /// Cihaz adi.
    /// </summary>
    string DeviceName { get; }

    /// <summary>
    /// Kapiyi acip kapatir (belirtilen sure sonra).
    /// </summary>
    Task DoorOpenAndCloseAsync(int ms = 0, byte doorId = 0);

    /// <summary>
    /// Okuyucu cihazindan ses calar (beep).
    /// </summary>
    Task PlaySoundAsync(byte count = 1);
}
