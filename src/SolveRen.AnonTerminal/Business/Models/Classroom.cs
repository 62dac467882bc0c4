/*
 * A classroom row with a name and a stored student count, holding no logic.
 */
namespace Business.Models
{
    public class Classroom
    {
        public int Id { get; set; }
        public  string? Name { get; set; }
        public int StudentCount { get; set; }
    }
}
