/*
 * One student movement record with display data, a transfer flag, photo and SMS status text, and a
 * GuidId.
 */
namespace Business.Models
{
    public class StudentMovement
    {
        public int Id { get; set; }
        public int StudentId { get; set; }
        public int ParentId { get; set; }
        public string ParentType { get; set; } = "";
        public int ClassroomId { get; set; }
        public string? StudentImageUrl { get; set; }
        public string? StudentSoundUrl { get; set; }
        public string? ParentImageUrl { get; set; }
        public DateTime CreateDate { get; set; }
        /// <summary>
        /// A new movement defaults to the literal movement type shown and to MovementSelect true.
        /// ParentType, ReaderType and AccessNumber default to empty strings.
        /// </summary>
        public string? MovementType { get; set; } = "Giriş";
        public bool MovementSelect { get; set; } = true;
        public string? ParentFullName { get; set; }
        public string? StudentFullName { get; set; }
        public string? ClassroomName { get; set; }
        public Guid GuidId { get; set; }
        /// <summary>
        /// Recomputed on each read from GuidId in the default hyphenated 36-character format, so it
        /// always follows the current GuidId.
        /// </summary>
        public string GuidIdToString { get => GuidId.ToString(); }
        public string? WebcamImageUrl { get; set; }
        public bool Transferred { get; set; }
        public string? PhotoUploadStatus { get; set; }
        public string? SmsStatus { get; set; }
        public string ReaderType { get; set; } = "";
        public int StudentParentId { get; set; }
        public string? AccessNumber { get; set; } = "";
    }
}
