/*
 * A weekly time window for one reader device, keyed by ReaderDeviceId. It has a group name that
 * defaults to the literal shown, an optional end date and an active flag.
 */
namespace Business.Models
{
    public class ReaderDeviceDoorTime
    {
        public int Id { get; set; }
        public string GroupName { get; set; } = "Tümü";
        public string? DayName { get; set; }
        public TimeSpan StartTime { get; set; }
        public TimeSpan EndTime { get; set; }
        public int ReaderDeviceId { get; set; }
        public DateTime? EndDate { get; set; }
        public bool IsActive { get; set; }
        public virtual Guid GuidId { get; set; }
    }
}
