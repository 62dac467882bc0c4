/*
 * A logged-in client record with identity, school and setting text plus Token and RefreshToken.
 * SchoolCode and SchoolFullName default to empty strings, so they are non-null even when never
 * assigned.
 */
namespace KioskWinAppV2.Models
{
    public class LoginClient
    {
        public int Id { get; set; }
        public string? ClientType { get; set; }
        public string? ClassroomIds { get; set; }
        public string? LocationDescription { get; set; }
        public string? DisplayName { get; set; }
        public string SchoolCode { get; set; } = "";
        public string SchoolFullName { get; set; } = "";
        public string? SettingJson { get; set; }
        public string? UserName { get; set; }
        public string? Token { get; set; }
        public string? RefreshToken { get; set; }
    }
}
