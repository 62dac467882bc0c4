/*
 * Two announcement shapes with the same core fields. ReceivedAnnouncement carries a CameraImage
 * string. ReceivedAnnouncementClient instead carries photo data as bytes and as a string, and has
 * defaults for ParentType and MovementType.
 */
namespace Business.Models
{
    public class ReceivedAnnouncement
    {
        public int Id { get; set; }
        public int StudentId { get; set; }
        public int ParentId { get; set; }
        /// <summary>
        /// Non-nullable but uninitialised, so it is null until set, unlike the empty default in
        /// ReceivedAnnouncementClient.
        /// </summary>
        public string ParentType { get; set; }
        public int ClassroomId { get; set; }
        public string? StudentImageUrl { get; set; }
        public string? CameraImage { get; set; }
        public string? StudentSoundUrl { get; set; }
        public string? ParentImageUrl { get; set; }
        public string? MovementType { get; set; }
        public string? ParentFullName { get; set; }
        public string? StudentFullName { get; set; }
        public string? ClassroomName { get; set; }
        /// <summary>
        /// ProcessDate is non-nullable and is DateTime.MinValue until set. ForverdedDate and
        /// AnnouncementDate stay null until filled.
        /// </summary>
        public DateTime ProcessDate { get; set; }
        public DateTime? ForverdedDate { get; set; }
        public DateTime? AnnouncementDate { get; set; }
        public Guid GuidId { get; set; }
    }

    public class ReceivedAnnouncementClient
    {
        public int Id { get; set; }
        public int StudentId { get; set; }
        public int ParentId { get; set; }
        public string ParentType { get; set; } = "";
        public int ClassroomId { get; set; }
        public string? StudentImageUrl { get; set; }
        public string? StudentSoundUrl { get; set; }
        public string? ParentImageUrl { get; set; }
        public string? MovementType { get; set; } = "Giriş";
        public string? ParentFullName { get; set; }
        public string? StudentFullName { get; set; }
        public string? ClassroomName { get; set; }
        public DateTime ProcessDate { get; set; }
        public DateTime? ForverdedDate { get; set; }
        public DateTime? AnnouncementDate { get; set; }
        public Guid GuidId { get; set; }
        /// <summary>
        /// The two photo fields are independent, and nothing here keeps the byte array and the
        /// string in step.
        /// </summary>
        public byte[]? FotoFileData { get; set; }
        public string? FotoFileDataString { get; set; }
    }
}
