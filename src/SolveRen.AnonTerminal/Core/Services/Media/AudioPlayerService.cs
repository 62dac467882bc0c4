/*
 * Plays an audio file through NAudio and finishes when playback stops, after 15 seconds, or on an
 * error. A missing path and playback failures are logged and not thrown, so a caller can await it
 * without a try block.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using NAudio.Wave;
using Serilog;
namespace SolveRen.AnonTerminal.Core.Services.Media;

public class AudioPlayerService
{
    private readonly ILogger _logger = Log.ForContext<AudioPlayerService>();

    public async Task PlayAsync(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            _logger.Warning("Ses dosyasi bulunamadi: {Path}", filePath);
            return;
        }

        // The PlaybackStopped handler completes this task; it is the only signal that playback
        // ended on its own.
        var tcs = new TaskCompletionSource<bool>();
        try
        {
            using var audioFile = new AudioFileReader(filePath);
            using var outputDevice = new WaveOutEvent();
            // The handler is attached before Play so that even a very short clip that stops at
            // once still completes the task.
            outputDevice.PlaybackStopped += (_, _) => tcs.TrySetResult(true);
            outputDevice.Init(audioFile);
            outputDevice.Play();

            // This races playback against a 15-second delay; on timeout the device is stopped
            // before the using blocks dispose it.
            var finished = await Task.WhenAny(tcs.Task, Task.Delay(TimeSpan.FromSeconds(15)));
            if (finished != tcs.Task) { outputDevice.Stop(); _logger.Warning("Ses oynatma timeout: {Path}", filePath); }
        }
        catch (Exception ex) { _logger.Warning(ex, "Ses oynatma hatasi: {Path}", filePath); tcs.TrySetResult(false); }
    }
}
