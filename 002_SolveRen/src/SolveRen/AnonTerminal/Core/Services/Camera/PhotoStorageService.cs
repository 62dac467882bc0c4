using SolveRen.AnonTerminal.Data.Local;

namespace SolveRen.AnonTerminal.Core.Services.Camera;

/// <summary>Hareket fotoğraflarını temp klasörüne yazar ve yükleme kuyruğuna ekler. (İskelet — [media] tamamlar.)</summary>
public class PhotoStorageService : IPhotoStorageService
{
    private readonly SyncRepository _syncRepo;
    public PhotoStorageService(SyncRepository syncRepo) { _syncRepo = syncRepo; }

    public Task<string> SavePhotoAsync(Guid movementGuidId, byte[] photoBytes, CancellationToken ct = default) => Task.FromResult("");
}
