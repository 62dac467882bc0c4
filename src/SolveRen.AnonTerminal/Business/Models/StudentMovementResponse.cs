/*
 * A delivery response for a student movement per client.
 */
namespace Business.Models
{
    public class StudentMovementResponse
    {
        public int Id { get; set; }
        public DateTime? ForverdedDate { get; set; }
        public DateTime? AnnouncementDate { get; set; }
        public int ClientId { get; set; }
        public DateTime ProcessDate { get; set; } = DateTime.Now;
        public int StudentMovementId { get; set; }
        public bool Transferred { get; set; }
        /// <summary>
        /// GuidId is nullable and may be absent, while RowGuidId is a non-nullable Guid and so
        /// always holds a value. ProcessDate defaults to the local time at construction.
        /// </summary>
        public Guid? GuidId { get; set; }
        public Guid RowGuidId { get; set; }
    }
}
