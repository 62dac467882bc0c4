/*
 * A client description that owns a list of its ClientConnectionV2 entries.
 */
using Business.Core;

namespace Business.Models
{
    public class ClientModelV2
    {
        /// <summary>
        /// Starts ClientConnections as an empty list, so callers can add entries without a null
        /// check. LocationName likewise starts empty rather than null.
        /// </summary>
        public ClientModelV2()
        {
            ClientConnections = new List<ClientConnectionV2>();

        }
        public string? Username { get; set; }
        public string? SchoolCode { get; set; }
        public string LocationName { get; set; } = "";
        public string? SchoolFullName { get; set; }
        public int ClientId { get; set; }
        public string? ClientType { get; set; }
        public string? DisplayName { get; set; }
        public string? Version { get; set; }
        public virtual List<ClientConnectionV2> ClientConnections { get; set; }
    }
}
