using System.Diagnostics;
using NAudio.Wave;
using Business.Models;
using SolveRen.AnonTerminal.Core.Services.Camera;
using SolveRen.AnonTerminal.Core.Services.Media;
using SolveRen.AnonTerminal.Core.Services.Sync;
using SolveRen.AnonTerminal.Data.Local;
using SolveRen.AnonTerminal.Shared.Models;
using SolveRen.AnonTerminal.Tests.Support;

namespace SolveRen.AnonTerminal.Tests.Media;

public class MediaTests
{
    [Fact]
    public async Task SavedPhotoIsQueuedUploadedToCentreAndCleanedUp()
    {
        await using var centre = await CentreStub.StartAsync();
        await using var t = await Terminal.SignedInAsync(centre);
        var repo = t.Repo;
        var guid = Guid.NewGuid();
        await repo.InsertStudentMovementAsync(new StudentMovement
        {
            GuidId = guid, StudentId = 101, ParentId = 1, StudentFullName = "Ali Yılmaz", ParentFullName = "Ayşe Anne",
            ClassroomId = 1, ClassroomName = "1-A", CreateDate = DateTime.Now, MovementType = "Giriş",
        });

        var uri = await new PhotoStorageService(repo).SavePhotoAsync(guid, [0xFF, 0xD8, 1, 2, 3, 0xFF, 0xD9]);
        await repo.MarkMovementPhotoPendingAsync(guid); // kiosk akışındaki gibi: hareket fotoğrafı bekler

        var path = Path.Combine(AppContext.BaseDirectory, "temp", $"{guid:N}.jpg");
        Assert.Equal(new Uri(path).AbsoluteUri, uri);
        Assert.Equal(7, new FileInfo(path).Length);
        var queued = Assert.Single(await repo.GetPendingPhotoUploadsAsync(TimeSpan.Zero, 100), p => p.MovementGuidId == guid);
        Assert.Equal(path, queued.LocalPath);

        await t.Get<SyncEngine>().FlushMovementOutboundNowAsync();

        var state = await centre.StateAsync();
        var photo = Assert.Single(state["photos"]!, p => (string?)p["name"] == $"{guid:N}.jpg");
        Assert.Equal(7, (int)photo["size"]!);
        Assert.False(File.Exists(path));
        var movement = Assert.Single(state["movements"]!, m => (Guid?)m["GuidId"] == guid);
        Assert.Equal((string?)photo["url"], (string?)movement["WebcamImageUrl"]);
    }

    [Fact]
    public async Task WavPlaysThroughWinmmStandInAtItsPace()
    {
        var wav = Path.Combine(Path.GetTempPath(), $"ses-{Guid.NewGuid():N}.wav");
        const int samples = 22050 * 6 / 10 + 7; // 0.6 s
        await using (var w = new WaveFileWriter(wav, new WaveFormat(22050, 16, 1)))
            for (var i = 0; i < samples; i++) w.WriteSample(MathF.Sin(i * 0.1f) * 0.5f);
        var log = (Environment.GetEnvironmentVariable("SOLVEREN_WINMM_OUT") ?? "/tmp/solveren-winmm.raw") + ".log";
        var before = File.Exists(log) ? File.ReadAllLines(log).Length : 0;

        var sw = Stopwatch.StartNew();
        await new AudioPlayerService().PlayAsync(wav);
        sw.Stop();

        Assert.InRange(sw.ElapsedMilliseconds, 550, 2500);
        // AudioFileReader çıkışı 32-bit float; WaveOutEvent son tamponu (150 ms) sıfırla doldurur.
        const string format = "tag=3 channels=1 rate=22050 bits=32 avgBytesPerSec=88200 blockAlign=4 bytes=";
        Assert.Contains(File.ReadAllLines(log).Skip(before), l => l.StartsWith(format)
            && long.Parse(l[format.Length..]) is var b && b >= samples * 4 && b < samples * 4 + 88200 * 15 / 100);
    }

    [Fact]
    public async Task WebcamWithoutCameraReportsErrorAndGivesNoPhoto()
    {
        await using var webcam = new WebcamService();
        string? error = null;
        webcam.WebcamError += e => error = e;

        await webcam.StartAsync(0);

        Assert.NotNull(error);
        Assert.False(webcam.IsActive);
        Assert.Empty(webcam.CapturePhoto());
        Assert.Empty(await webcam.CapturePhotoWithRetry(maxAttempts: 2, delayMs: 10));
    }
}
