/*
 * Fills the system health page's evidence and trend lines from an evidence result, then ends the
 * operation with a status built from the health label.
 */
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;

namespace GalnoNor.Optimizer.ViewModels;

public sealed class SystemHealthPageViewModel : AsyncPageViewModel
{
    private readonly StatusPresentationService _status = new();
    private string _evidenceStatusText = "Evidence freshness unavailable.";
    private string _trendStatusText = "Trend evidence unavailable.";

    public string EvidenceStatusText
    {
        get => _evidenceStatusText;
        private set => SetProperty(ref _evidenceStatusText, value);
    }

    public string TrendStatusText
    {
        get => _trendStatusText;
        private set => SetProperty(ref _trendStatusText, value);
    }

    public void Apply(SystemHealthResult result, HealthEvidenceIntelligenceResult evidence)
    {
        EvidenceStatusText = evidence.FreshnessSummary + " • " + evidence.ConfidenceLabel;
        // The changed flag selects one of two fixed sentences, and the trend line joins the
        // comparison label, the trend label and that sentence with bullets.
        var changeText = evidence.EvidenceChangedSinceLastScan
            ? "Evidence changed since last scan"
            : "No meaningful evidence change detected";
        TrendStatusText = $"{evidence.ComparisonLabel} • {evidence.TrendLabel} • {changeText}";
        // Only OverallStatusText is read from the health result; the completed status reads
        // "System Health " followed by its label.
        var descriptor = _status.HealthFromText(result.OverallStatusText);
        CompleteOperation("System Health " + descriptor.Label);
    }
}
