using OpenCvSharp;

namespace SolveRen.AnonTerminal.Core.Services.Camera;

/// <summary>OpenCvSharp4 ile webcam: kamera listesi, görüntü döngüsü (JPEG frame), fotoğraf çekme.
/// Yerel OpenCV kütüphanesi yüklenemezse (yalnız linux-x64 runtime paketi var) çökmeden WebcamError verir.</summary>
public class WebcamService : IWebcamService
{
    private const int MaxProbeIndex = 5;
    private const int FailuresBeforeError = 30;
    private static readonly ILogger Logger = Log.ForContext<WebcamService>();

    private readonly object _frameLock = new();
    private VideoCapture? _capture;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private Mat? _lastFrame;

    public bool IsActive { get; private set; }
    public int CurrentDeviceIndex { get; private set; }
    public event Action<byte[]>? FrameReady;
    public event Action<string>? WebcamError;
    public event Action? WebcamRecovered;

    /// <summary>0..MaxProbeIndex indekslerini açmayı deneyerek kameraları listeler.</summary>
    public List<WebcamDeviceInfo> GetAvailableDevices()
    {
        var list = new List<WebcamDeviceInfo>();
        try
        {
            for (int i = 0; i < MaxProbeIndex; i++)
            {
                // Açık kamera ikinci kez açılamayabilir; listede kalsın.
                if (IsActive && i == CurrentDeviceIndex) { list.Add(new WebcamDeviceInfo(i, $"Kamera {i}")); continue; }
                using var cap = new VideoCapture(i);
                if (cap.IsOpened()) list.Add(new WebcamDeviceInfo(i, $"Kamera {i}"));
            }
        }
        catch (Exception ex) { Logger.Warning(ex, "Kamera listesi alınamadı: {Message}", LoadMessage(ex)); }
        Logger.Information("Bulunan kamera sayısı: {Count}", list.Count);
        return list;
    }

    public async Task StartAsync(int deviceIndex = 0)
    {
        await StopAsync();
        CurrentDeviceIndex = deviceIndex;
        string? error = null;
        Exception? failure = null;
        await Task.Run(() =>
        {
            try
            {
                var cap = new VideoCapture(deviceIndex);
                if (cap.IsOpened()) { _capture = cap; return; }
                cap.Dispose();
                error = $"Kamera açılamadı (Kamera {deviceIndex})";
            }
            catch (Exception ex) { error = LoadMessage(ex); failure = ex; }
        });
        if (error != null)
        {
            Logger.Warning(failure, "Webcam hatası: {Error}", error);
            WebcamError?.Invoke(error);
            return;
        }
        IsActive = true;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _loop = Task.Run(() => GrabLoop(_capture!, ct));
        Logger.Information("Webcam başlatıldı: Kamera {Index}", deviceIndex);
    }

    /// <summary>Frame okur; art arda okunamazsa bir kez WebcamError, tekrar gelirse WebcamRecovered verir.</summary>
    private void GrabLoop(VideoCapture cap, CancellationToken ct)
    {
        int failures = 0;
        bool inError = false;
        while (!ct.IsCancellationRequested)
        {
            var frame = new Mat();
            if (!cap.Read(frame) || frame.Empty())
            {
                frame.Dispose();
                if (++failures == FailuresBeforeError && !inError)
                {
                    inError = true;
                    Logger.Warning("Kameradan görüntü alınamıyor: Kamera {Index}", CurrentDeviceIndex);
                    WebcamError?.Invoke("Kameradan görüntü alınamıyor");
                }
                ct.WaitHandle.WaitOne(100);
                continue;
            }
            failures = 0;
            if (inError) { inError = false; Logger.Information("Webcam toparlandı"); WebcamRecovered?.Invoke(); }
            lock (_frameLock) { _lastFrame?.Dispose(); _lastFrame = frame; }
            var handler = FrameReady;
            if (handler == null) continue;
            byte[] jpeg;
            lock (_frameLock) jpeg = Encode(frame, 70);
            handler(jpeg);
        }
    }

    public async Task StopAsync()
    {
        _cts?.Cancel();
        if (_loop != null) { try { await _loop; } catch (Exception ex) { Logger.Warning(ex, "Webcam döngüsü hatayla bitti"); } }
        _loop = null;
        _cts?.Dispose();
        _cts = null;
        _capture?.Dispose();
        _capture = null;
        lock (_frameLock) { _lastFrame?.Dispose(); _lastFrame = null; }
        if (IsActive) Logger.Information("Webcam durduruldu");
        IsActive = false;
    }

    /// <summary>Son frame'i sınırlar içine küçültüp JPEG döndürür; frame yoksa boş dizi.</summary>
    public byte[] CapturePhoto(int quality = 80, int maxWidth = 1920, int maxHeight = 1080)
    {
        try
        {
            lock (_frameLock)
            {
                if (_lastFrame == null || _lastFrame.Empty()) return [];
                double scale = Math.Min(1.0, Math.Min((double)maxWidth / _lastFrame.Width, (double)maxHeight / _lastFrame.Height));
                if (scale >= 1.0) return Encode(_lastFrame, quality);
                using var resized = new Mat();
                Cv2.Resize(_lastFrame, resized, new Size((int)(_lastFrame.Width * scale), (int)(_lastFrame.Height * scale)), 0, 0, InterpolationFlags.Area);
                return Encode(resized, quality);
            }
        }
        catch (Exception ex) { Logger.Warning(ex, "Fotoğraf çekilemedi"); return []; }
    }

    public async Task<byte[]> CapturePhotoWithRetry(int quality = 80, int maxWidth = 1280, int maxHeight = 720, int maxAttempts = 3, int delayMs = 150)
    {
        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            var photo = CapturePhoto(quality, maxWidth, maxHeight);
            if (photo.Length > 0) return photo;
            if (attempt < maxAttempts) await Task.Delay(delayMs);
        }
        Logger.Warning("Fotoğraf {Attempts} denemede çekilemedi", maxAttempts);
        return [];
    }

    public async ValueTask DisposeAsync() => await StopAsync();

    private static byte[] Encode(Mat m, int quality) =>
        m.ImEncode(".jpg", new ImageEncodingParam(ImwriteFlags.JpegQuality, quality));

    private static string LoadMessage(Exception ex) =>
        ex is DllNotFoundException or TypeInitializationException or BadImageFormatException or EntryPointNotFoundException
            ? "Kamera kütüphanesi (OpenCV) bu makinede yüklenemedi"
            : $"Kamera hatası: {ex.Message}";
}
