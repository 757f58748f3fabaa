/*
 * Sorts a Smart Scan timestamp into Fresh, Aging or Stale by its age, and attaches a fixed label
 * and guidance text. It also turns any TimeSpan into a rough "N units old" string. Evaluate and
 * FormatAge do not call each other; a caller can pass the Age that Evaluate returns into
 * FormatAge.
 */
namespace GalnoNor.Optimizer.Services;

public enum SmartScanFreshnessState
{
    Fresh,
    Aging,
    Stale
}

public sealed class SmartScanFreshnessInfo
{
    public SmartScanFreshnessState State { get; init; }
    public string Label { get; init; } = string.Empty;
    public string Guidance { get; init; } = string.Empty;
    public TimeSpan Age { get; init; }
}

public static class SmartScanFreshnessService
{
    /// <summary>
    /// Both windows are inclusive upper bounds: an age of exactly 6 hours is Fresh, and exactly 24
    /// hours is Aging.
    /// </summary>
    public static readonly TimeSpan FreshWindow = TimeSpan.FromHours(6);
    public static readonly TimeSpan AgingWindow = TimeSpan.FromHours(24);

    public static SmartScanFreshnessInfo Evaluate(DateTime scannedAt, DateTime? now = null)
    {
        var age   = (now ?? DateTime.Now) - scannedAt;
        // The clock defaults to local time. A scan time later than now gives a negative age, which
        // is clamped to zero so that it reads as Fresh.
        if (age < TimeSpan.Zero) age = TimeSpan.Zero;

        // Example: at 10 hours, 10 > 6 and 10 ≤ 24, so the state is Aging; at 30 hours it is
        // Stale.
        var state = age <= FreshWindow ? SmartScanFreshnessState.Fresh
                  : age <= AgingWindow ? SmartScanFreshnessState.Aging
                  : SmartScanFreshnessState.Stale;

        return new SmartScanFreshnessInfo
        {
            State    = state,
            Age      = age,
            Label    = state switch { SmartScanFreshnessState.Fresh => "Fresh", SmartScanFreshnessState.Aging => "Aging", _ => "Stale" },
            Guidance = state switch
            {
                SmartScanFreshnessState.Fresh => "Recent Smart Scan data.",
                SmartScanFreshnessState.Aging => "Smart Scan data is getting older; refresh before making time-sensitive decisions.",
                _ => "Smart Scan data is stale; run Smart Scan before relying on current system conditions."
            }
        };
    }

    public static string FormatAge(TimeSpan age)
    {
        // The smallest unit whose next unit up has not yet been reached is used, and the count is
        // floored: 59.9 minutes gives "59 minutes old", 90 minutes gives "1 hour old" and 36 hours
        // gives "1 day old". Negative ages land in this first branch.
        if (age.TotalMinutes < 1) return "less than 1 minute old";
        if (age.TotalHours < 1)
        {
            var minutes = Math.Max(1, (int)Math.Floor(age.TotalMinutes));
            // The "s" is dropped only when the count is exactly 1.
            return $"{minutes} minute{(minutes == 1 ? string.Empty : "s")} old";
        }
        if (age.TotalDays < 1)
        {
            var hours = Math.Max(1, (int)Math.Floor(age.TotalHours));
            return $"{hours} hour{(hours == 1 ? string.Empty : "s")} old";
        }
        var days = Math.Max(1, (int)Math.Floor(age.TotalDays));
        return $"{days} day{(days == 1 ? string.Empty : "s")} old";
    }
}
