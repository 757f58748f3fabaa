/*
 * Turns a unified history snapshot into a plain-text report and can write that report to disk.
 * BuildReport writes a header with the snapshot's counts and a read-only notice, then one block
 * per event through AppendEvent. SaveReportAsync chooses a folder, creates it, and writes
 * BuildReport's text to a file named with a timestamp. SafeText gives each blank field a fallback,
 * so no labelled line prints empty.
 */
using System.Text;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class UnifiedHistoryReportService
{
    /// <summary>
    /// The counts are read from the snapshot as given, not recounted from Events. Events are
    /// written in the snapshot's own order, with no sorting here.
    /// </summary>
    public string BuildReport(UnifiedHistorySnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        var builder = new StringBuilder();
        builder.AppendLine("GalnoNor PC Optimizer - Unified History Report");
        builder.AppendLine("==========================================");
        builder.AppendLine();
        // "F" is the culture's full date and long time pattern, so the header text depends on the
        // current culture.
        builder.AppendLine($"Generated: {DateTimeOffset.Now.ToLocalTime():F}");
        builder.AppendLine($"Normalized timeline events: {snapshot.TotalCount:N0}");
        builder.AppendLine($"Actions: {snapshot.ActionCount:N0}");
        builder.AppendLine($"Verified Optimization records: {snapshot.VerificationCount:N0}");
        builder.AppendLine($"System Health snapshots: {snapshot.HealthSnapshotCount:N0}");
        builder.AppendLine($"Performance incidents: {snapshot.PerformanceIncidentCount:N0}");
        builder.AppendLine($"Storage analyses: {snapshot.StorageAnalysisCount:N0}");
        builder.AppendLine();
        builder.AppendLine("IMPORTANT");
        builder.AppendLine("---------");
        builder.AppendLine("This report is a read-only normalized view of existing GalnoNor histories. The originating module history remains the authoritative source.");
        builder.AppendLine();
        builder.AppendLine("TIMELINE");
        builder.AppendLine("--------");

        // An empty timeline still returns the full header, followed by a single notice line.
        if (snapshot.Events.Count == 0)
        {
            builder.AppendLine("No unified-history events are available.");
            return builder.ToString();
        }

        foreach (var item in snapshot.Events)
        {
            AppendEvent(builder, item);
        }

        return builder.ToString();
    }

    public async Task<string> SaveReportAsync(
        UnifiedHistorySnapshot snapshot,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked only before any file-system work and then passed to the write.
        // The directory is created before BuildReport runs, so a null snapshot throws only after
        // the folder exists.
        cancellationToken.ThrowIfCancellationRequested();
        var directory = ResolveReportDirectory();
        Directory.CreateDirectory(directory);
        // The file name carries the local time to the second, for example
        // GalnoNor-Unified-History-20240102-030405.txt.
        var path = Path.Combine(directory, $"GalnoNor-Unified-History-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
        await File.WriteAllTextAsync(path, BuildReport(snapshot), cancellationToken);
        return path;
    }

    private static void AppendEvent(StringBuilder builder, UnifiedHistoryEvent item)
    {
        builder.AppendLine(item.Timestamp.ToLocalTime().ToString("F"));
        builder.AppendLine($"Source: {SafeText(item.SourceText, "Unknown")}");
        builder.AppendLine($"Event type: {item.EventKind}");
        builder.AppendLine($"Area: {SafeText(item.Area, "Unknown")}");
        builder.AppendLine($"Event: {SafeText(item.Title, "Timeline event")}");
        builder.AppendLine($"Status: {SafeText(item.Status, "Unknown")}");
        builder.AppendLine($"Summary: {SafeText(item.Summary, "No additional summary.")}");
        // The source reference line is written only when the event carries an identifier.
        if (!string.IsNullOrWhiteSpace(item.SourceRecordId))
        {
            builder.AppendLine($"Authoritative source reference: {item.SourceRecordId.Trim()}");
        }

        // A 64-dash rule ends every event block and separates it from the next.
        builder.AppendLine(new string('-', 64));
    }

    private static string ResolveReportDirectory()
    {
        // If the Documents folder path is empty, reports go under the per-user local application
        // data folder instead.
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (!string.IsNullOrWhiteSpace(documents))
        {
            return Path.Combine(documents, "GalnoNor Reports");
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalnoNor",
            "Optimizer",
            "Reports");
    }

    /// <summary>
    /// Null or whitespace values give the fallback; other values are trimmed.
    /// </summary>
    private static string SafeText(string value, string fallback)
    {
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }
}
