/*
 * A client account record with type, display and location text, credentials and three status
 * flags. ClassroomIds is a single string here, unlike the integer list in ConnectedClientInfo.
 * Code that moves data between the two must convert it.
 */
namespace Business.Models
{
    public class Client
    {
        public int Id { get; set; }
        public string? ClientType { get; set; }
        public string? ClassroomIds { get; set; }
        public string? LocationDescription { get; set; }
        public string? DisplayName { get; set; }
        public string? SettingJson { get; set; }
        public string? UserName { get; set; }
        public string? Password { get; set; }
        public bool IsMapped { get; set; }
        public bool IsPasswordRequired { get; set; }
        public bool IsBanned { get; set; }
    }
}
