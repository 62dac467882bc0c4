/*
 * Covers the media paths a kiosk movement can take. A saved photo is written under the temp folder
 * by its guid and queued once its movement is marked pending. A sync flush then uploads it to the
 * CentreStub and deletes the local file, and the movement's WebcamImageUrl is set to the photo's
 * URL. A card read for a student with a sound URL downloads a generated WAV from a one-shot
 * HttpListener; playback is confirmed through the audio output log. A webcam index that does not
 * exist raises WebcamError and gives empty captures.
 */
using System.Net;
using NAudio.Wave;
using Business.Models;
using SolveRen.AnonTerminal.Core.Services.Camera;
using SolveRen.AnonTerminal.Core.Services.Sync;
using SolveRen.AnonTerminal.Data.Local;
using SolveRen.AnonTerminal.Shared.Models;
using SolveRen.AnonTerminal.Tests.Kiosk;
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

        // Seven bytes, which is why the file and uploaded sizes below are both 7.
        var uri = await t.Get<IPhotoStorageService>().SavePhotoAsync(guid, [0xFF, 0xD8, 1, 2, 3, 0xFF, 0xD9]);
        await repo.MarkMovementPhotoPendingAsync(guid); // kiosk akışındaki gibi: hareket fotoğrafı bekler

        var path = Path.Combine(AppContext.BaseDirectory, "temp", $"{guid:N}.jpg");
        Assert.Equal(new Uri(path).AbsoluteUri, uri);
        Assert.Equal(7, new FileInfo(path).Length);
        // `TimeSpan.Zero` lets a row queued moments ago qualify, and the filter picks this
        // movement's entry out of any others.
        var queued = Assert.Single(await repo.GetPendingPhotoUploadsAsync(TimeSpan.Zero, 100), p => p.MovementGuidId == guid);
        Assert.Equal(path, queued.LocalPath);

        await t.Get<SyncEngine>().FlushMovementOutboundNowAsync();

        var state = await centre.StateAsync();
        var photo = Assert.Single(state["photos"]!, p => (string?)p["name"] == $"{guid:N}.jpg");
        Assert.Equal(7, (int)photo["size"]!);
        // A successful upload removes the local copy.
        Assert.False(File.Exists(path));
        var movement = Assert.Single(state["movements"]!, m => (Guid?)m["GuidId"] == guid);
        Assert.Equal((string?)photo["url"], (string?)movement["WebcamImageUrl"]);
    }

    [Fact]
    public async Task StudentSoundOfACardReadIsDownloadedAndPlayed()
    {
        // 2205 samples at 22050 Hz mono 16-bit is 0.1 s of sine tone.
        var wav = Path.Combine(Path.GetTempPath(), $"ses-{Guid.NewGuid():N}.wav");
        await using (var w = new WaveFileWriter(wav, new WaveFormat(22050, 16, 1)))
            for (var i = 0; i < 2205; i++) w.WriteSample(MathF.Sin(i * 0.1f) * 0.5f);
        var url = $"http://127.0.0.1:{CentreStub.FreePort()}/";
        using var files = new HttpListener { Prefixes = { url } };
        files.Start();
        // The listener answers exactly one request, whatever its path, with the WAV bytes.
        _ = Task.Run(async () => { var c = await files.GetContextAsync(); await c.Response.OutputStream.WriteAsync(File.ReadAllBytes(wav)); c.Response.Close(); });
        await using var host = await Terminal.StartAsync();
        host.Config.Announcement.PlayAnnouncementSound = true;
        var ali = KioskFlowTests.Ali;
        ali.StudentSoundUrl = url + Path.GetFileName(wav);
        await host.SeedAsync(async (repo, conn, tx) =>
        {
            await repo.SyncAnnouncementDataAsync([ali], conn, tx);
            await repo.SyncClassroomTimeIntervalsAsync([KioskFlowTests.Window(1, "All")], conn, tx);
        });
        // Lines already in the log are counted first, so only playback caused by this card read
        // can satisfy the wait.
        var log = (Environment.GetEnvironmentVariable("SOLVEREN_WINMM_OUT") ?? "/tmp/solveren-winmm.raw") + ".log";
        var before = File.Exists(log) ? File.ReadAllLines(log).Length : 0;

        // Reading card 100001 for the seeded record `ali`, whose StudentSoundUrl points at the
        // listener, should trigger the download and playback.
        await host.CreateMainViewModel().HandleCardReadAsync(new FakeReader().Read("100001"));

        // AudioFileReader çıkışı 32-bit float: çalınan bayt en az örnek sayısı × 4.
        await Terminal.Until(() => File.Exists(log) && File.ReadAllLines(log).Skip(before)
            .Any(l => l.Contains("channels=1 rate=22050 bits=32") && long.Parse(l[(l.LastIndexOf('=') + 1)..]) >= 2205 * 4));
    }

    [Fact]
    public async Task WebcamWithoutCameraReportsErrorAndGivesNoPhoto()
    {
        await using var host = await Terminal.StartAsync();
        var webcam = host.Get<IWebcamService>();
        string? error = null;
        webcam.WebcamError += e => error = e;

        await webcam.StartAsync(99); // bu makinede olmayan bir kamera

        Assert.NotNull(error);
        Assert.False(webcam.IsActive);
        Assert.Empty(webcam.CapturePhoto());
        // Retrying does not help when no camera started: two attempts still give an empty capture.
        Assert.Empty(await webcam.CapturePhotoWithRetry(maxAttempts: 2, delayMs: 10));
    }
}
