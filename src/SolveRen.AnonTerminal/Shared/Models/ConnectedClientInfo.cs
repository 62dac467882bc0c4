/*
 * A live connection entry for one client. It tracks the client's classrooms and timestamps and
 * decides whether an announcement concerns that client.
 */
namespace SolveRen.AnonTerminal.Shared.Models
{
    public class ConnectedClientInfo
    {
        public string ConnectionId { get; set; } = "";
        public string Type { get; set; } = "";
        public List<int> ClassroomIds { get; set; } = new();
        public string DisplayName { get; set; } = "";
        public string Username { get; set; } = "";
        public string IpAddress { get; set; } = "";
        public DateTime ConnectedAt { get; set; } = DateTime.Now;
        public DateTime LastActivityAt { get; set; } = DateTime.Now;
        public int ClientId { get; set; }
        public string AppVersion { get; set; }
        public string SchoolCode { get; set; }
        public string DesktopName { get; set; }

        /// <summary>
        /// True only when Type exactly equals the literal shown (an ordinal, case-sensitive match)
        /// and at least one classroom id is listed.
        /// </summary>
        public bool CanReceiveAnnouncement => Type == "Sınıf" && ClassroomIds.Count > 0;

        /// <summary>
        /// Suppose Type matches and ClassroomIds is [3, 5]: classroomId 5 gives true and 4 gives
        /// false. An empty list gives false for any id.
        /// </summary>
        public bool IsResponsibleFor(int classroomId)
        {
            return CanReceiveAnnouncement && ClassroomIds.Contains(classroomId);
        }
    }
}
