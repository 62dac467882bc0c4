/*
 * A single staff movement: type, time and optional card number for a personnel id.
 */
namespace Business.Models.Dto
{
    public class StaffMovementDto
    {
        public int Id { get; set; }
        public int PersonnelId { get; set; }
        public string MovementType { get; set; }
        public DateTime MovementTime { get; set; }
        public string? CardNumber { get; set; }
    }
}
