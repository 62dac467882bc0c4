using SolveRen.AnonTerminal.Data.Local;
using SolveRen.AnonTerminal.Shared.Models;

namespace SolveRen.AnonTerminal.Core.Services.Camera;

/// <summary>Hareket fotoğraflarını temp/{guid:N}.jpg olarak yazar ve yükleme kuyruğuna ekler.</summary>
public class PhotoStorageService : IPhotoStorageService
{
    private static readonly ILogger Logger = Log.ForContext<PhotoStorageService>();
    private readonly SyncRepository _syncRepo;
    public PhotoStorageService(SyncRepository syncRepo) { _syncRepo = syncRepo; }

    public async Task<string> SavePhotoAsync(Guid movementGuidId, byte[] photoBytes, CancellationToken ct = default)
    {
        var dir = Path.Combine(AppContext.BaseDirectory, "temp");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, $"{movementGuidId:N}.jpg");
        await File.WriteAllBytesAsync(path, photoBytes, ct);
        await _syncRepo.InsertPendingPhotoUploadAsync(new PendingPhotoUpload { MovementGuidId = movementGuidId, LocalPath = path });
        Logger.Information("Fotoğraf kaydedildi ve yükleme kuyruğuna eklendi: {Path} ({Size} bayt)", path, photoBytes.Length);
        return new Uri(path).AbsoluteUri;
    }
}
