using System;
using System.Threading;
using System.Threading.Tasks;

namespace SolveRen.AnonTerminal.Core.Services.Camera
{
    /// <summary>
    /// Photos are keyed by the movement Guid; the returned URI locates the stored file.
    /// </summary>
    public interface IPhotoStorageService
    {
        /// <summary>
        /// Fotoğrafı kaydeder ve kaydedilen dosya uri'sini döndürür.
        /// </summary>
        Task<string> SavePhotoAsync(
            Guid movementGuidId,
            byte[] photoBytes,
            CancellationToken ct = default
        );
    }
}
