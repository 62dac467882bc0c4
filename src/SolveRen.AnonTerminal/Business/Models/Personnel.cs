/*
 * A personnel record whose FullName is computed.
 */
namespace Business.Models
{
    public class Personnel
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Surname { get; set; } = "";
        public string? MobilePhone { get; set; }
        public string? ImageUrl { get; set; }
        public bool IsActive { get; set; }
        public string? AccessNumber { get; set; }
        public string? Password { get; set; }
        public int? ClassroomTeacherId { get; set; }
        /// <summary>
        /// Rebuilt on every read by joining Name and Surname with one space. Name "X" and Surname
        /// "Y" give "X Y", and the empty defaults give a single space.
        /// </summary>
        public virtual string FullName { get => Name + " " + Surname; }
    }
}
