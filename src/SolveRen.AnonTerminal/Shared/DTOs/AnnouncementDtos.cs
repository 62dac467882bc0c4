/*
 * Plain data carriers for movement and announcement records with no logic of their own: each class
 * holds only settable properties and their defaults. The defaults matter when mapping between
 * classes. Most name strings start as "", but several URL, access and reader strings have no
 * initializer and stay null until set. Non-nullable DateTime and Guid properties start at
 * DateTime.MinValue and Guid.Empty. MovementType starts as "Giris" in three classes and as "" in
 * the other two.
 */
using System;

namespace SolveRen.AnonTerminal.Shared.DTOs
{
    // =========================================================================
    // LocalAnonsBroadcastDto — Lokal ağ duyurusu (SignalR üzerinden)
    // =========================================================================
    /// <summary>Lokal ağ duyuru objesi — SignalR üzerinden yayınlanır.</summary>
    public class LocalAnonsBroadcastDto
    {
        public int Id { get; set; }
        public string ParentType { get; set; } = "";
        public int ParentId { get; set; }
        public int StudentId { get; set; }
        public int ClassroomId { get; set; }
        /// <summary>
        /// These three dates are nullable, so an unset one is null rather than DateTime.MinValue;
        /// StudentMovementResponseOutboundDto and TodayAnnouncementRow declare ProcessDate
        /// non-nullable.
        /// </summary>
        public DateTime? ProcessDate { get; set; }
        public DateTime? ForverdedDate { get; set; }
        public DateTime? AnnouncementDate { get; set; }
        public Guid GuidId { get; set; }
        /// <summary>
        /// Raw image bytes carried inside the object; null unless assigned.
        /// </summary>
        public byte[]? FotoFileData { get; set; }

        public string StudentImageUrl { get; set; } = "";
        public string StudentSoundUrl { get; set; } = "";
        public string ParentImageUrl { get; set; } = "";
        public string MovementType { get; set; } = "Giris";
        public string ParentFullName { get; set; } = "";
        public string StudentFullName { get; set; } = "";
        public string ClassroomName { get; set; } = "";
        public string WebcamImageUrl { get; set; } = "";
        /// <summary>
        /// Nullable but initialized to "Kiosk", so it is null only when something assigns null.
        /// </summary>
        public string? Source { get; set; } = "Kiosk";
    }

    // =========================================================================
    // StaffMovementOutboundDto
    // =========================================================================
    public class StaffMovementOutboundDto
    {
        public int PersonnelId { get; set; }
        /// <summary>
        /// No initializer: an unset MovementTime is DateTime.MinValue, not the current time.
        /// </summary>
        public DateTime MovementTime { get; set; }
        public string MovementType { get; set; } = "Giris";
        public string? CardNumber { get; set; }
        public Guid RowGuidId { get; set; }
    }

    // =========================================================================
    // StudentMovementOutboundDto
    // =========================================================================
    public class StudentMovementOutboundDto
    {
        public int ParentId { get; set; }
        public int StudentId { get; set; }
        public int ClassroomId { get; set; }
        public DateTime CreateDate { get; set; }
        /// <summary>
        /// No initializer, unlike the name strings below, so it is null until assigned; the same
        /// holds for StudentImageUrl and StudentSoundUrl.
        /// </summary>
        public string ParentImageUrl { get; set; }
        public string ParentFullName { get; set; } = "";
        public string StudentFullName { get; set; } = "";
        public string ClassroomName { get; set; } = "";
        public string ParentType { get; set; } = "";
        public string StudentImageUrl { get; set; }
        public string StudentSoundUrl { get; set; }
        public string MovementType { get; set; } = "Giris";
        /// <summary>
        /// Starts true; only an explicit false clears it.
        /// </summary>
        public bool MovementSelect { get; set; } = true;
        public string? ReaderType { get; set; }
        public string? AccessNumber { get; set; }
        public Guid GuidId { get; set; }
        public string? WebcamImageUrl { get; set; }
    }

    // =========================================================================
    // StudentMovementResponseOutboundDto — Cevap Aggregate
    // =========================================================================
    public class StudentMovementResponseOutboundDto
    {
        public int ClientId { get; set; }
        /// <summary>
        /// Nullable, so a response can carry no movement id while ClientId and both Guids are still
        /// set.
        /// </summary>
        public int? StudentMovementId { get; set; }
        public DateTime ProcessDate { get; set; }
        public DateTime? ForverdedDate { get; set; }
        public DateTime? AnnouncementDate { get; set; }
        public Guid GuidId { get; set; }
        public Guid RowGuidId { get; set; }
    }

    // =========================================================================
    // TodayAnnouncementRow — Dashboard grid için kompozisyon
    // =========================================================================
    public class TodayAnnouncementRow
    {
        public int Id { get; set; }
        public int ClientId { get; set; }
        public DateTime ProcessDate { get; set; }
        public DateTime? ForverdedDate { get; set; }
        public DateTime? AnnouncementDate { get; set; }
        public Guid MovementGuidId { get; set; }
        /// <summary>
        /// MovementGuidId is non-nullable and starts at Guid.Empty; RowGuidId alone can be null.
        /// </summary>
        public Guid? RowGuidId { get; set; }
        public int ParentId { get; set; }
        public int StudentId { get; set; }
        public int ClassroomId { get; set; }
        /// <summary>
        /// These strings, plus AccessNumber and ReaderType after CreateDate, have no initializer
        /// and stay null until assigned; only the three names and MovementType start as "".
        /// </summary>
        public string ParentType { get; set; }
        public string ParentImageUrl { get; set; }
        public string StudentImageUrl { get; set; }
        public string StudentSoundUrl { get; set; }
        public string WebcamImageUrl { get; set; }
        public DateTime CreateDate { get; set; }
        public string AccessNumber { get; set; }
        public string ReaderType { get; set; }
        public string ParentFullName { get; set; } = "";
        public string StudentFullName { get; set; } = "";
        public string ClassroomName { get; set; } = "";
        public string MovementType { get; set; } = "";
    }

    // =========================================================================
    // StudentSmsDto — Toplu SMS Okunma Bildirimi
    // =========================================================================
    public class StudentSmsDto
    {
        public int Id { get; set; }
        public int StudentId { get; set; }
        public string StudentFullName { get; set; } = "";
        public string ParentFullName { get; set; } = "";
        public string ParentType { get; set; } = "";
        public string MovementType { get; set; } = "";
        /// <summary>
        /// Non-nullable with a "" default here, while StudentMovementOutboundDto declares
        /// ReaderType as string? with no default.
        /// </summary>
        public string ReaderType { get; set; } = "";
    }
}
