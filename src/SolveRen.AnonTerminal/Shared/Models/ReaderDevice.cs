/*
 * Holds a reader device's settings and its per-day time windows as plain properties. The only
 * logic is IsTcp and IsSerial, which compare BaglantiSekli with two exact strings.
 */
using Business.Models;
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SolveRen.AnonTerminal.Shared.Models
{
    /// <summary>Cihaz Okuyucu API V3.</summary>
    public class ReaderDeviceV3
    {
        public int Id { get; set; }
        public int ClientId { get; set; }

        public string? CihazTanimi { get; set; }
        public string? KapiCalismaSekli { get; set; }
        public string? CihazModel { get; set; }
        public string? CihazVersion { get; set; }
        public string? CihazId { get; set; }

        public string? BaglantiSekli { get; set; }
        public string? BaglantiPort { get; set; }
        public int? Baudrate { get; set; }
        public string? BaglantiIp { get; set; }
        public int? BaglantiIpPort { get; set; }
        public int? BaglantiTimeOut { get; set; }
        public int? RoleTimeMs { get; set; }
        public bool ZamanKontrolAktif { get; set; }

        public int? TetikCihazId { get; set; }
        public bool? TetikCihaziKendisi { get; set; }

        public bool Aktif { get; set; } = true;

        public string? GecisYetkiTuru { get; set; }
        public string? OkuyucuTipi { get; set; }
        public bool RoleVarMi { get; set; }
        public string? BaglantiSifresi { get; set; }
        public bool BipActive { get; set; }
        /// <summary>
        /// Nullable yet initialized to true, as is KapiAcmaAktif, so null appears only when
        /// assigned explicitly.
        /// </summary>
        public bool? AnonsAktif { get; set; } = true;
        public bool? KapiAcmaAktif { get; set; } = true;

        public bool OkuyucuUzerindeRoleSuresiniBeklet { get; set; }
        public Guid? GuidId { get; set; }

        /// <summary>
        /// The element type is ReaderDeviceDoorTime from Business.Models, not the ReaderDoorTime
        /// declared in this file; the collection is null until assigned.
        /// </summary>
        public ICollection<ReaderDeviceDoorTime>? ReaderDeviceDoorTimes { get; set; }

        /// <summary>
        /// Any other BaglantiSekli value, including null or a different spelling or case, makes
        /// both IsTcp and IsSerial false.
        /// </summary>
        public bool IsTcp => BaglantiSekli == "Network (TCP/IP)";
        public bool IsSerial => BaglantiSekli == "Seriport (COM)";
    }

    /// <summary> Cihaz zaman dilimi. </summary>
    public class ReaderDoorTime
    {
        public int Id { get; set; }
        public int ReaderDeviceId { get; set; }
        public Guid? GuidId { get; set; }

        public string DayName { get; set; } = "";
        /// <summary>
        /// Times are kept as strings here, not TimeSpan, so no format is enforced; DayName and
        /// GroupName default to "" and "Tümü".
        /// </summary>
        public string StartTime { get; set; } = "";
        public string EndTime { get; set; } = "";
        public bool IsActive { get; set; } = true;
        public string GroupName { get; set; } = "Tümü";
    }
}
