using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Regression checks for the Technician Review submission gates and category rules, run
/// against fixed inputs. Nothing is submitted and no account is contacted.
/// </summary>
public sealed class TechnicianReviewRegressionHarnessService
{
    private const string Request = "The PC is slow after every restart.";

    public PhaseHardeningReport Run()
    {
        var report = new PhaseHardeningReport();
        var evidence = new TechnicianReviewEvidencePreview { JsonPayload = "{\"schema\":1}" };
        var oversized = new TechnicianReviewEvidencePreview { JsonPayload = new string('x', TechnicianReviewService.MaximumEvidenceCharacters + 1) };

        Add(report, "Signed-out request is blocked", Blocked(false, true, true, Request, evidence),
            "A review can only be requested from a signed-in account.");
        Add(report, "Free plan is blocked", Blocked(true, false, true, Request, evidence),
            "Technician Review requires Plus or Pro access.");
        Add(report, "Too-short description is blocked", Blocked(true, true, true, "  slow    ", evidence),
            "The description needs at least 10 characters after trimming.");
        Add(report, "Evidence must be built first", Blocked(true, true, true, Request, null),
            "Nothing is submitted before the evidence package was built and shown.");
        Add(report, "Oversized evidence is blocked", Blocked(true, true, true, Request, oversized),
            "Evidence above the size limit must be rebuilt without the optional log excerpt.");
        Add(report, "Consent is required", Blocked(true, true, false, Request, evidence),
            "The user must approve the reviewed evidence before it is sent.");
        Add(report, "Complete request is accepted", TechnicianReviewService.ValidateSubmission(true, true, true, Request, evidence).Length == 0,
            "A signed-in, entitled, consented request with evidence passes validation.");
        Add(report, "Unknown category falls back to Other", TechnicianReviewService.NormalizeCategory("Crypto mining") == "Other"
            && TechnicianReviewService.NormalizeCategory(" Startup ") == "Startup",
            "Only the listed categories are sent; anything else becomes Other.");

        return report;
    }

    private static bool Blocked(bool signedIn, bool access, bool consent, string request, TechnicianReviewEvidencePreview? preview)
        => TechnicianReviewService.ValidateSubmission(signedIn, access, consent, request, preview).Length > 0;

    private static void Add(PhaseHardeningReport report, string title, bool passed, string detail)
        => report.Checks.Add(new PhaseHardeningCheck { Title = title, Passed = passed, Detail = detail });
}
