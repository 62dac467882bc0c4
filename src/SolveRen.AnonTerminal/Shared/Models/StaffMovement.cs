/*
 * Staff movement record whose MovementTime defaults to local time at construction, with
 * MovementType "Giriş", Transferred 0 and a nullable RowGuidId.
 */
using System;
using System.Text.Json.Serialization;

namespace SolveRen.AnonTerminal.Shared.Models
{
    public class StaffMovement
    {
        public int Id { get; set; }
        public string MovementType { get; set; } = "Giriş";
        public DateTime MovementTime { get; set; } = DateTime.Now;
        public int PersonnelId { get; set; }
        public string? CardNumber { get; set; }
        public int Transferred { get; set; }
        public Guid? RowGuidId { get; set; }
    }
}
