using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SolveRen.AnonTerminal.Core.Services.Camera;

/// <summary>
/// CapturePhoto and CapturePhotoWithRetry have different default size limits (1920x1080 versus
/// 1280x720), so callers relying on defaults get different resolutions.
/// </summary>
public interface IWebcamService : IAsyncDisposable
{
    bool IsActive { get; }
    /// <summary>
    /// This is the index given to StartAsync; 0 means the first camera.
    /// </summary>
    int CurrentDeviceIndex { get; }

    /// <summary>
    /// JPEG frame hazır olunca tetiklenir.
    /// </summary>
    event Action<byte[]>? FrameReady;

    /// <summary>
    /// Webcam hatası oluşursa tetiklenir.
    /// </summary>
    event Action<string>? WebcamError;

    /// <summary>
    /// Hata sonrası kamera tekrar toparlandığında tetiklenir.
    /// </summary>
    event Action? WebcamRecovered;

    /// <summary>
    /// Mevcut kamera cihazlarını listeler.
    /// </summary>
    List<WebcamDeviceInfo> GetAvailableDevices();

    /// <summary>
    /// Kamerayı başlatır.
    /// deviceIndex = 0 -> ilk kamera.
    /// </summary>
    Task StartAsync(int deviceIndex = 0);

    /// <summary>
    /// Kamerayı durdurur.
    /// </summary>
    Task StopAsync();

    /// <summary>
    /// Şu anki frame'den JPEG fotoğraf çeker.
    /// </summary>
    byte[] CapturePhoto(
        int quality = 80,
        int maxWidth = 1920,
        int maxHeight = 1080);

    /// <summary>
    /// Retry dahil fotoğraf çeker.
    /// </summary>
    Task<byte[]> CapturePhotoWithRetry(
        int quality = 80,
        int maxWidth = 1280,
        int maxHeight = 720,
        int maxAttempts = 3,
        int delayMs = 150);
}
