/*
 * A client description whose Type and Version receive defaults at construction.
 */
using Business.Core;

namespace Business.Models
{
    public class ClientModel
    {
        public string? Username { get; set; }
        public string? SchoolCode { get; set; }
        public string? SchoolFullName { get; set; }
        public string? DisplayName { get; set; }
        public string Type { get; set; } = "DesktopKiosk";
        /// <summary>
        /// Reads AppSettingLocal.ProductVersion when the object is created. An instance built
        /// before that setting is assigned therefore keeps null.
        /// </summary>
        public string Version { get; set; } = AppSettingLocal.ProductVersion;
        public string? DesktopName { get; set; }
    }
}
