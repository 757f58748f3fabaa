namespace GalnoNor.Optimizer.Models;

/// <summary>
/// A diagnostic evidence packet prepared for technician review, with a
/// plain-text preview and the JSON payload.
/// </summary>
public sealed class TechnicianReviewEvidencePreview
{
    public Guid AssessmentId { get; set; }
    public string EvidenceVersion { get; set; } = "8A-1";
    public DateTimeOffset GeneratedAt { get; set; } = DateTimeOffset.Now;
    public List<string> IncludedSections { get; set; } = new();
    public bool IncludesRecentDiagnosticLog { get; set; }
    public string PlainTextPreview { get; set; } = string.Empty;
    public string JsonPayload { get; set; } = string.Empty;
    public int SchemaVersion { get; set; } = 1;
    /// <summary>
    /// Counts characters of the JSON, not bytes; a null payload counts as zero.
    /// </summary>
    public int CharacterCount => JsonPayload?.Length ?? 0;
}
