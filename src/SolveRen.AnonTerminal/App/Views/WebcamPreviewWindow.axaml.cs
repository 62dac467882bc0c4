using System.IO;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SolveRen.AnonTerminal.Core.Services.Camera;

namespace SolveRen.AnonTerminal.App.Views;

/// <summary>Webcam açıkken görüntüyü gösteren küçük popup; FrameReady JPEG'lerini Bitmap'e çevirir.</summary>
public partial class WebcamPreviewWindow : Window
{
    private static WebcamPreviewWindow? _current;
    private readonly IWebcamService? _webcam;
    private int _pending;

    public WebcamPreviewWindow() { InitializeComponent(); }

    private WebcamPreviewWindow(IWebcamService webcam) : this()
    {
        _webcam = webcam;
        webcam.FrameReady += OnFrame;
        webcam.WebcamError += OnError;
        webcam.WebcamRecovered += OnRecovered;
        Closed += (_, _) =>
        {
            webcam.FrameReady -= OnFrame;
            webcam.WebcamError -= OnError;
            webcam.WebcamRecovered -= OnRecovered;
            (PreviewImage.Source as Bitmap)?.Dispose();
            if (_current == this) _current = null;
        };
    }

    /// <summary>Önizleme penceresini açar (açıksa öne getirir). UI thread'den çağrılır.</summary>
    public static void ShowFor(IWebcamService webcam)
    {
        if (_current != null) { _current.Activate(); return; }
        _current = new WebcamPreviewWindow(webcam);
        if (!webcam.IsActive) _current.StatusText.Text = "Kamera açık değil";
        _current.Show();
    }

    /// <summary>Açık önizleme penceresini kapatır (webcam kapatılınca).</summary>
    public static void CloseCurrent() => Dispatcher.UIThread.Post(() => _current?.Close());

    private void OnFrame(byte[] jpeg)
    {
        // Kareler UI'dan hızlı gelirse birikmesin: önceki gösterilmeden yenisi kuyruğa alınmaz.
        if (Interlocked.Exchange(ref _pending, 1) == 1) return;
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                var old = PreviewImage.Source as Bitmap;
                using var ms = new MemoryStream(jpeg);
                PreviewImage.Source = new Bitmap(ms);
                old?.Dispose();
                StatusText.Text = $"Kamera {_webcam?.CurrentDeviceIndex}";
            }
            catch { StatusText.Text = "Görüntü çözülemedi"; }
            finally { Interlocked.Exchange(ref _pending, 0); }
        });
    }

    private void OnError(string message) => Dispatcher.UIThread.Post(() => StatusText.Text = message);
    private void OnRecovered() => Dispatcher.UIThread.Post(() => StatusText.Text = "Kamera toparlandı");
}
