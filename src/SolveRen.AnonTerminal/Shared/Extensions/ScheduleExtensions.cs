/*
 * Decides whether a classroom announcement interval covers a given moment. An inactive interval
 * never does; otherwise the day name is checked, then the time of day.
 */
using Business.Models;
using System;

namespace SolveRen.AnonTerminal.Shared.Extensions
{
    public static class ScheduleExtensions
    {
        /// <summary>
        /// Verilen şu anki saat DateTime değerine göre zaman interval'ının şu an aktif olup olmadığını hesaplar
        /// </summary>
        public static bool IsCurrentlyActive(this ClassroomAnnouncementTimeInterval interval, DateTime now)
        {
            if (!interval.IsActive) return false;

            // 1. Gün kontrolü
            if (!string.IsNullOrEmpty(interval.DayName) && interval.DayName != "All")
            {
                // DayName must match the listed name exactly, including case, so on a Monday only
                // "Pazartesi" passes. A null, empty or "All" DayName skips the day check.
                string currentDayTur = now.DayOfWeek switch
                {
                    DayOfWeek.Monday => "Pazartesi",
                    DayOfWeek.Tuesday => "Salı",
                    DayOfWeek.Wednesday => "Çarşamba",
                    DayOfWeek.Thursday => "Perşembe",
                    DayOfWeek.Friday => "Cuma",
                    DayOfWeek.Saturday => "Cumartesi",
                    DayOfWeek.Sunday => "Pazar",
                    _ => ""
                };

                if (interval.DayName != currentDayTur) return false;
            }

            // 2. Saat kontrolü (TimeSpan karşılaştırması)
            TimeSpan currentTime = now.TimeOfDay;
            // Both ends are inclusive; when StartTime is after EndTime, no time satisfies both
            // tests.
            return currentTime >= interval.StartTime && currentTime <= interval.EndTime;
        }
    }
}
