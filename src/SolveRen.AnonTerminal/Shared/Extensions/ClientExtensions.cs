/*
 * Reads a Client's comma-separated ClassroomIds into integers and tests ClientType against two
 * exact, case-sensitive strings.
 */
using Business.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolveRen.AnonTerminal.Shared.Extensions
{
    public static class ClientExtensions
    {
        /// <summary>"1,2,3" → [1,2,3] listesi döndürür. Boşsa boş liste.</summary>
        public static List<int> GetClassroomIdList(this Client client)
        {
            if (string.IsNullOrWhiteSpace(client.ClassroomIds))
                return new List<int>();

            return client.ClassroomIds
                .Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => int.TryParse(s.Trim(), out int id) ? id : -1)
                .Where(id => id > 0)
                .ToList();
        }

        public static bool IsKiosk(this Client client) =>
            client.ClientType == "Kiosk";

        public static bool IsClassroom(this Client client) =>
            client.ClientType == "Sınıf";
    }
}
