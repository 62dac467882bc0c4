/*
 * Tracks one local file tied to a movement Guid over repeated attempts; CreatedAt is local time at
 * construction, TryCount starts at 0 and Status at "Pending".
 */
using System;
using System.Text.Json.Serialization;

namespace SolveRen.AnonTerminal.Shared.Models
{
    public class PendingPhotoUpload
    {
        public int Id { get; set; }
        public Guid MovementGuidId { get; set; }
        public string LocalPath { get; set; } = "";
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public DateTime? LastTryAt { get; set; }
        public int TryCount { get; set; }
        public string Status { get; set; } = "Pending";
    }
}
