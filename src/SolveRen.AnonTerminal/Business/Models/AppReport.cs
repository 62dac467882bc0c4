/*
 * A named report value with two timestamps. ReportName is required, so every object initializer
 * must set it.
 */
namespace Business.Models
{
    public class AppReport
    {
        public int Id { get; set; }
        public required string ReportName { get; set; }
        public string? ReportValue { get; set; }
        /// <summary>
        /// Taken from the local clock when the object is constructed, not when it is stored.
        /// </summary>
        public DateTime UpdateTime { get; set; } = DateTime.Now;
        public DateTime? LocalUpdateTime { get; set; }
    }
}
