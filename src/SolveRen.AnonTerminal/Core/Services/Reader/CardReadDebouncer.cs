using System.Collections.Concurrent;
using SolveRen.AnonTerminal.Core.Configuration;

namespace SolveRen.AnonTerminal.Core.Services.Reader;

/// <summary>
/// Aynı kartın arka arkaya okunmasını engeller (debounce)
/// </summary>
public class CardReadDebouncer
{
    private readonly int _debounceDurationMs;
    private readonly ConcurrentDictionary<string, long> _lastReads = new();

    public CardReadDebouncer(AppConfiguration config)
    {
        _debounceDurationMs = config.Announcement.DebounceDurationMs;
    }

    /// <summary>
    /// Kartın işlenip işlenmeyeceğini kontrol eder
    /// </summary>
    /// <param name="cardNumber">Kart numarası</param>
    /// <returns>true = işlenmeli, false = bastırılmalı</returns>
    public bool ShouldProcess(string cardNumber)
    {
        // A monotonic tick count is used, so a clock change does not shorten or lengthen the window.
        var now = Environment.TickCount64;

        // A card never seen before is always processed; entries are never removed.
        if (_lastReads.TryGetValue(cardNumber, out var lastRead))
        {
            var elapsed = now - lastRead;
            if (elapsed < _debounceDurationMs)
                return false;
        }

        // Only accepted reads refresh the timestamp, so a card held on the reader is accepted
        // again once per window.
        _lastReads[cardNumber] = now;
        return true;
    }
}
