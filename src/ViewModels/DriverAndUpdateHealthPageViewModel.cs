/*
 * Turns a driver and update health result into two display strings and marks the page's operation
 * complete. The freshness and health wording come from StatusPresentationService labels.
 */
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;

namespace GalnoNor.Optimizer.ViewModels;

public sealed class DriverAndUpdateHealthPageViewModel : AsyncPageViewModel
{
    private readonly StatusPresentationService _status = new();
    private string _evidenceFreshnessText = "Evidence not collected";
    private string _summaryText = string.Empty;

    public string EvidenceFreshnessText
    {
        get => _evidenceFreshnessText;
        private set => SetProperty(ref _evidenceFreshnessText, value);
    }

    public string SummaryText
    {
        get => _summaryText;
        private set => SetProperty(ref _summaryText, value);
    }

    public void Apply(DriverAndUpdateHealthResult result)
    {
        // Age is measured from CollectedAt to the moment Apply runs, so a later call reports older
        // evidence.
        var freshness = _status.EvidenceFromAge(DateTimeOffset.Now - result.CollectedAt);
        var health = _status.HealthFromText(result.OverallStatusText);
        EvidenceFreshnessText = freshness.Label + " evidence";
        // The summary joins the health label, a pluralized pending-update count and a restart
        // state. Without restart evidence the text is "restart state unknown" whatever
        // RestartPending holds; for example, 1 pending update with a pending restart reads
        // "<label> • 1 pending update • restart pending".
        SummaryText = $"{health.Label} • {result.PendingUpdateCount} pending update{(result.PendingUpdateCount == 1 ? string.Empty : "s")} • " +
                      (result.RestartEvidenceAvailable ? (result.RestartPending ? "restart pending" : "restart clear") : "restart state unknown");
        CompleteOperation(SummaryText);
    }
}
