/*
 * Settable connection details for one client: every string property has no initializer and is null
 * until assigned, and ClientId starts at 0.
 */
using System;
using System.Text.Json.Serialization;

namespace SolveRen.AnonTerminal.Shared.DTOs
{
    public class ClientConnectionParam
    {
        public string Username { get; set; }
        public string Type { get; set; }
        public string Version { get; set; }
        public string DisplayName { get; set; }
        public int ClientId { get; set; }
        public string SchoolCode { get; set; }
        public string DesktopName { get; set; }
        public string SchoolFullName { get; set; }
        public string LocationName { get; set; }
    }
}
