using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Maps Smart Scan findings into shared action items with the "smartscan:" prefix. Attention and
/// Observe findings always become actions; an Information finding only when it names a review
/// target, since otherwise there is nothing to act on.
/// </summary>
public sealed class SmartScanUnifiedActionAdapterService
{
    public IReadOnlyList<UnifiedActionItem> BuildActions(SmartScanResult? result)
    {
        if (result?.Findings is null || result.Findings.Count == 0)
        {
            return Array.Empty<UnifiedActionItem>();
        }

        var scannedAt = new DateTimeOffset(result.ScannedAt);
        return result.Findings
            .Where(finding => finding is not null &&
                              (finding.Severity != SmartScanFindingSeverity.Information || finding.IsActionable))
            .Select(finding => BuildAction(finding, result, scannedAt))
            .ToList();
    }

    private static UnifiedActionItem BuildAction(SmartScanFinding finding, SmartScanResult result, DateTimeOffset scannedAt)
    {
        // Findings without an id fall back to category and title, so the same finding from two
        // scans shares one key and the newer copy replaces the older in the feed.
        var sourceId = !string.IsNullOrWhiteSpace(finding.Id)
            ? finding.Id.Trim()
            : $"{finding.Category}:{finding.Title.Trim()}".ToLowerInvariant();
        var dedupeKey = "smartscan:" + sourceId;
        var reviewTarget = finding.ReviewTarget?.Trim() ?? string.Empty;
        var category = result.CategorySummaries?
            .FirstOrDefault(item => item is not null && item.Category == finding.Category)?
            .DisplayName;

        return new UnifiedActionItem
        {
            Id = dedupeKey,
            Source = UnifiedActionSource.SmartScan,
            SourceId = sourceId,
            DedupeKey = dedupeKey,
            Category = string.IsNullOrWhiteSpace(category) ? finding.Category.ToString() : category,
            Severity = MapSeverity(finding.Severity),
            State = UnifiedActionState.Active,
            ActionKind = reviewTarget.Length > 0 ? UnifiedActionKind.Review : UnifiedActionKind.InformationOnly,
            Title = finding.Title ?? string.Empty,
            Summary = finding.Summary ?? string.Empty,
            Detail = finding.Detail ?? string.Empty,
            ReviewTarget = reviewTarget,
            ActionLabel = reviewTarget.Length > 0 ? "Review " + reviewTarget : string.Empty,
            EvidenceSource = finding.EvidenceSource ?? string.Empty,
            EvidenceAt = finding.EvidenceAt ?? scannedAt,
            CreatedAt = finding.EvidenceAt ?? scannedAt
        };
    }

    private static UnifiedActionSeverity MapSeverity(SmartScanFindingSeverity severity) => severity switch
    {
        SmartScanFindingSeverity.Attention => UnifiedActionSeverity.Attention,
        SmartScanFindingSeverity.Observe => UnifiedActionSeverity.Observe,
        _ => UnifiedActionSeverity.Information
    };
}
