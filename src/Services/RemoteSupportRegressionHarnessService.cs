/*
 * Checks the Remote Support validation rules against hand-built inputs and collects the outcomes
 * in a PhaseHardeningReport. ValidateRequest and ValidateSessionLaunch return a message; an empty
 * message means allowed and a non-empty one means blocked. Each negative launch case starts from
 * ReadyCase, which is expected to pass, and changes a single field. A failed check therefore
 * points at the rule for that field. The last two checks read ParseStatus and three static flags
 * on RemoteSupportService directly.
 */
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Regression checks for the Remote Support request and Quick Assist launch gates, run
/// against fixed cases. No request is sent and Quick Assist is never started.
/// </summary>
public sealed class RemoteSupportRegressionHarnessService
{
    /// <summary>
    /// The request text is non-empty, so the four request checks differ only in their three flags.
    /// </summary>
    private const string Request = "Printer stops working after sleep.";

    public PhaseHardeningReport Run()
    {
        var report = new PhaseHardeningReport();
        // Captured once, so ReadyCase and every launch validation compare against the same
        // instant.
        var now = DateTimeOffset.UtcNow;

        // Each blocked case sets exactly one of the three flags to false. Only the all-true call
        // must return an empty message.
        Add(report, "Signed-out request is blocked", RemoteSupportService.ValidateRequest(false, true, true, Request).Length > 0,
            "Remote Support can only be requested from a signed-in account.");
        Add(report, "Non-Pro request is blocked", RemoteSupportService.ValidateRequest(true, false, true, Request).Length > 0,
            "Remote Support requires Pro access.");
        Add(report, "Consent is required", RemoteSupportService.ValidateRequest(true, true, false, Request).Length > 0,
            "The user must accept the separate Quick Assist session before requesting.");
        Add(report, "Complete request is accepted", RemoteSupportService.ValidateRequest(true, true, true, Request).Length == 0,
            "A signed-in, entitled, consented request passes validation.");

        Add(report, "Ready session launches", Launch(ReadyCase(now), now).Length == 0,
            "A ready Quick Assist case with a valid, unexpired code may be opened.");
        // The status is moved away from Ready while the provider, code and expiry stay valid.
        var notReady = ReadyCase(now);
        notReady.Status = RemoteSupportCaseStatus.Scheduled;
        Add(report, "Session not ready is blocked", Launch(notReady, now).Length > 0,
            "Quick Assist opens only after the technician marked the session ready.");
        var otherProvider = ReadyCase(now);
        // Any provider string other than SupportedProvider must be refused.
        otherProvider.SessionProvider = "other_remote_tool";
        Add(report, "Only Quick Assist is launched", Launch(otherProvider, now).Length > 0,
            "No remote-access provider other than Windows Quick Assist is started.");
        var expired = ReadyCase(now);
        // An expiry equal to now must already count as expired. The ready case expires 10 minutes
        // after now.
        expired.CodeExpiresAt = now;
        Add(report, "Expired code is blocked", Launch(expired, now).Length > 0,
            "A security code expiring at or before now is refused.");
        var unsafeCode = ReadyCase(now);
        // The code contains a quote and a semicolon, which fall outside the accepted characters.
        unsafeCode.SupportCode = "AB\"; calc";
        Add(report, "Unsafe code is blocked", Launch(unsafeCode, now).Length > 0,
            "Only 4–32 letters, digits, spaces and hyphens are accepted as a security code.");
        // This passes only when status matching is case-sensitive: "ready" maps to Ready while
        // "READY" maps to Unknown.
        Add(report, "Status parsing is exact", RemoteSupportService.ParseStatus("ready") == RemoteSupportCaseStatus.Ready
            && RemoteSupportService.ParseStatus("READY") == RemoteSupportCaseStatus.Unknown,
            "Unknown server statuses never count as Ready.");
        Add(report, "No unattended access", !RemoteSupportService.SupportsUnattendedAccess
            && !RemoteSupportService.AutomaticallyAcceptsControl
            && !RemoteSupportService.PersistsSessionCredentials,
            "Sessions are attended, control is never auto-accepted and no credentials are kept.");

        return report;
    }

    /// <summary>
    /// A fresh object is built per call, so each negative case can change its own copy without
    /// affecting the others. Unchanged, it satisfies every launch rule.
    /// </summary>
    private static RemoteSupportCase ReadyCase(DateTimeOffset now) => new()
    {
        Id = Guid.NewGuid(),
        Status = RemoteSupportCaseStatus.Ready,
        SessionProvider = RemoteSupportService.SupportedProvider,
        SupportCode = "ABCD-1234",
        CodeExpiresAt = now.AddMinutes(10)
    };

    /// <summary>
    /// All three flags are passed as true, so the launch result depends only on the case fields and
    /// on now.
    /// </summary>
    private static string Launch(RemoteSupportCase supportCase, DateTimeOffset now)
        => RemoteSupportService.ValidateSessionLaunch(supportCase, true, true, true, now);

    private static void Add(PhaseHardeningReport report, string title, bool passed, string detail)
        => report.Checks.Add(new PhaseHardeningCheck { Title = title, Passed = passed, Detail = detail });
}
