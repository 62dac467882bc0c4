namespace SolveRen.AnonTerminal.Core.Services.Camera;

/// <summary>Webcam servisi. (İskelet — [media] tamamlar.)</summary>
public class WebcamService : IWebcamService
{
    public bool IsActive { get; private set; }
    public int CurrentDeviceIndex { get; private set; }
    public event Action<byte[]>? FrameReady;
    public event Action<string>? WebcamError;
    public event Action? WebcamRecovered;
    public List<WebcamDeviceInfo> GetAvailableDevices() => [];
    public Task StartAsync(int deviceIndex = 0) => Task.CompletedTask;
    public Task StopAsync() => Task.CompletedTask;
    public byte[] CapturePhoto(int quality = 80, int maxWidth = 1920, int maxHeight = 1080) => [];
    public Task<byte[]> CapturePhotoWithRetry(int quality = 80, int maxWidth = 1280, int maxHeight = 720, int maxAttempts = 3, int delayMs = 150) => Task.FromResult<byte[]>([]);
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
