using System.Text;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Plain-text before/after evidence report of verified optimization sessions, in the order given.
/// Outcomes use the customer wording, so the report never claims more than the evidence shows.
/// </summary>
public sealed class VerifiedOptimizationReportService
{
    public string BuildHistoryReport(IReadOnlyList<VerifiedOptimizationSession> sessions)
    {
        ArgumentNullException.ThrowIfNull(sessions);

        var builder = new StringBuilder();
        builder.AppendLine("GalnoNor PC Optimizer - Verified Optimization Report");
        builder.AppendLine("====================================================");
        builder.AppendLine();
        builder.AppendLine($"Generated: {DateTimeOffset.Now:F}");
        builder.AppendLine($"Sessions: {sessions.Count:N0}");
        builder.AppendLine($"Improved: {sessions.Count(item => item.OverallOutcome == VerificationOutcome.Improved):N0}");
        builder.AppendLine($"No measurable change: {sessions.Count(item => item.OverallOutcome == VerificationOutcome.Unchanged):N0}");
        builder.AppendLine($"Action verified only: {sessions.Count(item => item.OverallOutcome == VerificationOutcome.VerifiedActionOnly):N0}");
        builder.AppendLine($"Needs follow-up: {sessions.Count(item => item.OverallOutcome is VerificationOutcome.Regressed or VerificationOutcome.Failed or VerificationOutcome.DeferredUntilRestart):N0}");
        builder.AppendLine();
        builder.AppendLine("SESSIONS");
        builder.AppendLine("--------");

        if (sessions.Count == 0)
        {
            builder.AppendLine("No verified optimization sessions are recorded.");
            return builder.ToString();
        }

        foreach (var session in sessions)
        {
            AppendSession(builder, session);
        }

        return builder.ToString();
    }

    public async Task<string> SaveHistoryReportAsync(
        IReadOnlyList<VerifiedOptimizationSession> sessions,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var directory = GalnoNorDiagnosticLogService.ReportsDirectory;
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, $"GalnoNor-Verified-Optimization-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
        await File.WriteAllTextAsync(path, BuildHistoryReport(sessions), cancellationToken);
        return path;
    }

    private static void AppendSession(StringBuilder builder, VerifiedOptimizationSession session)
    {
        var timestamp = session.VerifiedAt ?? session.ActionCompletedAt ?? session.ActionStartedAt ?? session.CreatedAt;
        builder.AppendLine(timestamp.ToLocalTime().ToString("F"));
        builder.AppendLine($"Session: {session.SessionId}");
        builder.AppendLine($"Area: {session.Domain}");
        builder.AppendLine($"Action: {SafeText(session.ActionTitle, SafeText(session.ActionId, "Unknown action"))}");
        builder.AppendLine($"State: {session.State}");
        builder.AppendLine($"Outcome: {VerificationPresentationService.CustomerOutcome(session.OverallOutcome, session.State)}");
        builder.AppendLine($"Detail: {VerificationPresentationService.CustomerDetail(session)}");
        builder.AppendLine($"Action result: {SafeText(session.ActionResultSummary, session.ActionSucceeded ? "Completed" : "Not completed")}");
        if (!string.IsNullOrWhiteSpace(session.VerificationSummary))
        {
            builder.AppendLine($"Verification: {session.VerificationSummary.Trim()}");
        }

        if (session.RestartRequired)
        {
            builder.AppendLine(session.RestartObserved
                ? "Restart: required and observed"
                : $"Restart: required before final verification{(string.IsNullOrWhiteSpace(session.RestartReason) ? string.Empty : " (" + session.RestartReason.Trim() + ")")}");
        }

        builder.AppendLine($"Evidence: {session.BeforeMetrics.Count} before / {session.AfterMetrics.Count} after");
        foreach (var metric in session.MetricResults)
        {
            builder.AppendLine($"  {SafeText(metric.Label, metric.Key)}: {MetricValue(metric.Before, metric.Unit)} → {MetricValue(metric.After, metric.Unit)} • {VerificationPresentationService.InternalOutcome(metric.Outcome)}{(string.IsNullOrWhiteSpace(metric.Summary) ? string.Empty : " • " + metric.Summary.Trim())}");
        }

        if (!string.IsNullOrWhiteSpace(session.SourceHistoryType))
        {
            builder.AppendLine($"Linked history: {session.SourceHistoryType} {session.SourceHistoryId}".TrimEnd());
        }

        builder.AppendLine(new string('-', 64));
    }

    private static string MetricValue(VerificationMetricSnapshot? snapshot, string unit)
    {
        if (snapshot is null)
        {
            return "not captured";
        }

        if (!string.IsNullOrWhiteSpace(snapshot.DisplayValue))
        {
            return snapshot.DisplayValue.Trim();
        }

        return snapshot.NumericValue is double value
            ? $"{value:N2}{(string.IsNullOrWhiteSpace(unit) ? string.Empty : " " + unit)}"
            : "not measured";
    }

    private static string SafeText(string value, string fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
}
