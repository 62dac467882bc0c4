/*
 * A per-student time window in a classroom. The optional Classroom reference is null unless set.
 */
namespace Business.Models
{
    public class StudentAnnouncementClass
    {
        public int Id { get; set; }
        public TimeSpan StartTime { get; set; }
        public TimeSpan EndTime { get; set; }
        public int StudentId { get; set; }
        public int ClassroomId { get; set; }
        public virtual Classroom? Classroom { get; set; }
    }
}
