/*
 * A flat transfer shape for a client. It has ClientModelV2's identity fields plus Type and
 * DesktopName, but no connection list. Unset fields are zero or null.
 */
namespace Business.Models
{
    public class ClientV2Dto
    {
        public int ClientId { get; set; }
        public string? Username { get; set; }
        public string? Type { get; set; }
        public string? Version { get; set; }
        public string? DesktopName { get; set; }
        public string? SchoolCode { get; set; }
        public string? SchoolFullName { get; set; }
        public string? DisplayName { get; set; }
        public string? LocationName { get; set; }
    }
}
