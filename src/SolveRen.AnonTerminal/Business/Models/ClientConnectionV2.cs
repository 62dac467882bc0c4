/*
 * One connection of a client, with its id, version, type, name and times. ConnectionTime is
 * DateTime.MinValue until set, and ReconnectedTime stays null.
 */
namespace Business.Models
{
    public class ClientConnectionV2
    {
        public string? ConnectionId { get; set; }
        public string? Version { get; set; }
        public string? ClientType { get; set; }
        public string? DisplayName { get; set; }
        public DateTime ConnectionTime { get; set; }
        public DateTime? ReconnectedTime { get; set; }
    }
}
