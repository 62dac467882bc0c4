/*
 * A personnel record for transfer, including its staff movements and display fields.
 */
namespace Business.Models.Dto
{
    public class PersonnelDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Surname { get; set; }
        public string? MobilePhone { get; set; }
        public string? ImageUrl { get; set; }
        public string? Password { get; set; }
        public int PersonnelType { get; set; }
        public bool IsActive { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime? UpdatedDate { get; set; }
        public string? Description { get; set; }
        public bool IsMapped { get; set; }
        public string? AccessNumber { get; set; }
        /// <summary>
        /// Null until assigned, because no empty list is created.
        /// </summary>
        public List<StaffMovementDto> StaffMovements { get; set; }
        public string? PersonTypeName { get; set; }
        /// <summary>
        /// Settable here, unlike the computed Personnel.FullName. It holds whatever was assigned
        /// rather than being built from Name and Surname.
        /// </summary>
        public string FullName { get; set; }
    }
}
