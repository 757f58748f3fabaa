/*
 * Settings for one scheduled scan (on or off, frequency, weekday, time of day, mode and task
 * name), plus display strings built from them; the weekday appears in the text only when the
 * frequency is weekly.
 */
namespace GalnoNor.Optimizer.Models;

public sealed class ScheduledScanSettings
{
    public bool Enabled { get; set; }

    public ScheduledScanFrequency Frequency { get; set; }

    public DayOfWeek WeeklyDay { get; set; } = DayOfWeek.Monday;

    /// <summary>
    /// Defaults to 02:00.
    /// </summary>
    public TimeSpan TimeOfDay { get; set; } = new TimeSpan(2, 0, 0);

    public ScheduledScanMode Mode { get; set; }

    public string TaskName { get; set; } = "GalnoNor PC Optimizer - Scheduled Scan";

    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;

    public string FrequencyText => Frequency == ScheduledScanFrequency.Weekly
        ? $"Weekly • {WeeklyDay}"
        : "Daily";

    /// <summary>
    /// Any mode other than AutomaticMaintenanceProfile reads as Smart Scan only.
    /// </summary>
    public string ModeText => Mode == ScheduledScanMode.AutomaticMaintenanceProfile
        ? "Automatic Maintenance profile"
        : "Smart Scan only";

    /// <summary>
    /// Adds the time to today's date and formats it as short time in the current culture, for
    /// example "2:00 AM" in en-US.
    /// </summary>
    public string TimeText => DateTime.Today.Add(TimeOfDay).ToString("t");

    /// <summary>
    /// A disabled schedule reads "Disabled" whatever the other settings; enabled weekly on Monday
    /// at 02:00 in Smart Scan mode gives "Weekly • Monday • 2:00 AM • Smart Scan only" in en-US.
    /// </summary>
    public string ScheduleText => Enabled
        ? $"{FrequencyText} • {TimeText} • {ModeText}"
        : "Disabled";
}
