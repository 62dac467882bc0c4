/*
 * A minimal entry for a connected client. ClientId is a string here, not an int.
 */
namespace Business.Models
{
    public class ConnectedClientList
    {
        public string? SchoolCode { get; set; }
        public string? ClientId { get; set; }
        public string? Username { get; set; }
    }
}
