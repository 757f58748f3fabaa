/*
 * Drives one verification session through a fixed sequence: created as NotStarted, before-metrics
 * captured, action started, action result recorded, an optional restart observed, then
 * after-metrics captured and handed to the comparison service for the final verdict. Each forward
 * step mutates and returns the same session object, checks the current state, and throws
 * InvalidOperationException when called out of order or on a session whose IsTerminal flag is set.
 * Cancel and Fail may be called at any non-terminal point and leave terminal sessions unchanged.
 * Metric lists are trimmed, de-duplicated by key and sorted before storage, and text inputs are
 * trimmed with null or blank turned into an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Coordinates the shared verified-fix lifecycle without knowing anything
/// about a specific domain, UI page, command, or history store.
/// </summary>
public sealed class VerifiedOptimizationSessionCoordinator
{
    /// <summary>
    /// Does the metric-by-metric judgment once after-metrics are stored; this class only prepares
    /// the session for it.
    /// </summary>
    private readonly VerifiedOptimizationComparisonService _comparisonService;

    /// <summary>
    /// Builds its own comparison service, so callers with no substitute to inject need no wiring.
    /// </summary>
    public VerifiedOptimizationSessionCoordinator()
        : this(new VerifiedOptimizationComparisonService())
    {
    }

    public VerifiedOptimizationSessionCoordinator(
        VerifiedOptimizationComparisonService comparisonService)
    {
        // Rejecting null here keeps CaptureAfterAndVerify from ever reaching a null service.
        _comparisonService = comparisonService ??
                             throw new ArgumentNullException(nameof(comparisonService));
    }

    /// <summary>
    /// Nothing is validated here, so a blank actionId or actionTitle becomes an empty string rather
    /// than an error.
    /// </summary>
    public VerifiedOptimizationSession CreateSession(
        VerifiedOptimizationDomain domain,
        string actionId,
        string actionTitle,
        string? actionSummary = null,
        string? sourceHistoryType = null,
        string? sourceHistoryId = null)
    {
        return new VerifiedOptimizationSession
        {
            Domain = domain,
            ActionId = NormalizeText(actionId),
            ActionTitle = NormalizeText(actionTitle),
            ActionSummary = NormalizeText(actionSummary),
            SourceHistoryType = NormalizeText(sourceHistoryType),
            SourceHistoryId = NormalizeText(sourceHistoryId),
            State = VerifiedOptimizationState.NotStarted,
            CreatedAt = DateTimeOffset.Now
        };
    }

    public VerifiedOptimizationSession CaptureBefore(
        VerifiedOptimizationSession session,
        IEnumerable<VerificationMetricSnapshot> metrics)
    {
        ArgumentNullException.ThrowIfNull(session);
        EnsureNotTerminal(session);

        // Only a NotStarted session may capture a baseline, so once the action has begun the
        // before evidence cannot be overwritten.
        if (session.State != VerifiedOptimizationState.NotStarted)
        {
            throw new InvalidOperationException(
                $"Before evidence can only be captured from {VerifiedOptimizationState.NotStarted}. " +
                $"Current state: {session.State}.");
        }

        // One timestamp serves both BeforeCapturedAt and the fallback time for metrics that arrive
        // without their own.
        var capturedAt = DateTimeOffset.Now;
        session.BeforeMetrics = NormalizeMetrics(metrics, capturedAt);
        session.BeforeCapturedAt = capturedAt;
        // Results, outcome and verification texts are reset, so the session carries no verdict
        // before the action runs.
        session.MetricResults.Clear();
        session.OverallOutcome = VerificationOutcome.Unknown;
        session.VerificationSummary = string.Empty;
        session.VerificationDetail = string.Empty;
        session.State = VerifiedOptimizationState.BeforeCaptured;

        return session;
    }

    public VerifiedOptimizationSession MarkActionStarted(
        VerifiedOptimizationSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        EnsureNotTerminal(session);

        if (session.State != VerifiedOptimizationState.BeforeCaptured)
        {
            throw new InvalidOperationException(
                "An action can only start after before evidence has " +
                $"been captured. Current state: {session.State}.");
        }

        // Every action-result and restart field is wiped so RecordActionResult starts from a blank
        // slate; a null ActionCompletedAt marks the action as still in flight.
        session.ActionStartedAt = DateTimeOffset.Now;
        session.ActionCompletedAt = null;
        session.ActionSucceeded = false;
        session.ActionResultSummary = string.Empty;
        session.ActionResultDetail = string.Empty;
        session.RestartRequired = false;
        session.RestartObserved = false;
        session.RestartReason = string.Empty;
        session.State = VerifiedOptimizationState.ActionRunning;

        return session;
    }

    public VerifiedOptimizationSession RecordActionResult(
        VerifiedOptimizationSession session,
        bool succeeded,
        string? resultSummary = null,
        string? resultDetail = null,
        bool restartRequired = false,
        string? restartReason = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        EnsureNotTerminal(session);

        if (session.State != VerifiedOptimizationState.ActionRunning)
        {
            throw new InvalidOperationException(
                "An action result can only be recorded while the action " +
                $"is running. Current state: {session.State}.");
        }

        session.ActionCompletedAt = DateTimeOffset.Now;
        session.ActionSucceeded = succeeded;
        session.ActionResultSummary = NormalizeText(resultSummary);
        session.ActionResultDetail = NormalizeText(resultDetail);
        // A restart is kept only for a successful action: a failed action passed restartRequired
        // true ends with RestartRequired false and an empty RestartReason.
        session.RestartRequired = succeeded && restartRequired;
        session.RestartObserved = false;
        session.RestartReason = session.RestartRequired
            ? NormalizeText(restartReason)
            : string.Empty;

        // On failure the detail prefers ActionResultDetail and falls back to the summary, e.g.
        // summary "Access denied" with a blank detail gives VerificationDetail "Access denied".
        if (!succeeded)
        {
            session.State = VerifiedOptimizationState.Failed;
            session.OverallOutcome = VerificationOutcome.Failed;
            session.VerificationSummary =
                "The action did not complete successfully, so GalnoNor did not claim an improvement.";
            session.VerificationDetail = string.IsNullOrWhiteSpace(session.ActionResultDetail)
                ? session.ActionResultSummary
                : session.ActionResultDetail;
            session.VerifiedAt = DateTimeOffset.Now;
            return session;
        }

        // On success without a restart, OverallOutcome stays Unknown as CaptureBefore left it,
        // since only the comparison sets a verdict.
        session.State = session.RestartRequired
            ? VerifiedOptimizationState.RestartRequired
            : VerifiedOptimizationState.ActionCompleted;

        if (session.RestartRequired)
        {
            session.OverallOutcome = VerificationOutcome.DeferredUntilRestart;
            session.VerificationSummary =
                "The action completed, but verification is deferred until Windows restarts.";
            // A blank restart reason is replaced by a fixed explanation so the deferral always has
            // detail text.
            session.VerificationDetail = string.IsNullOrWhiteSpace(session.RestartReason)
                ? "Restart required before after-state evidence can be treated as final."
                : session.RestartReason;
        }

        return session;
    }

    public VerifiedOptimizationSession MarkRestartObserved(
        VerifiedOptimizationSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        EnsureNotTerminal(session);

        // Both the flag and the state are checked: after one observation the state is
        // ActionCompleted while RestartRequired stays true, so a second call fails the state
        // check.
        if (!session.RestartRequired)
        {
            throw new InvalidOperationException(
                "This verification session does not require a restart.");
        }

        if (session.State != VerifiedOptimizationState.RestartRequired)
        {
            throw new InvalidOperationException(
                "Restart observation is only valid while the session is " +
                $"waiting for restart. Current state: {session.State}.");
        }

        // RestartRequired stays true alongside RestartObserved true; that pair is what lets
        // BeginVerification pass its deferral check.
        session.RestartObserved = true;
        session.State = VerifiedOptimizationState.ActionCompleted;
        session.OverallOutcome = VerificationOutcome.Unknown;
        session.VerificationSummary =
            "Restart observed. GalnoNor can now collect after-state evidence.";
        session.VerificationDetail = string.Empty;

        return session;
    }

    public VerifiedOptimizationSession BeginVerification(
        VerifiedOptimizationSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        EnsureNotTerminal(session);

        // ActionSucceeded is false after MarkActionStarted until a successful result is recorded,
        // and again after Fail, so such sessions cannot be verified.
        if (!session.ActionSucceeded)
        {
            throw new InvalidOperationException(
                "Verification cannot begin because the action did not complete successfully.");
        }

        // Deferral does not throw: the session is put back into RestartRequired and returned, and
        // callers must inspect State to notice it.
        if (session.RestartRequired && !session.RestartObserved)
        {
            session.State = VerifiedOptimizationState.RestartRequired;
            session.OverallOutcome = VerificationOutcome.DeferredUntilRestart;
            session.VerificationSummary =
                "Verification is deferred until Windows restarts.";
            return session;
        }

        // VerificationRunning is accepted too, so calling this twice, or calling
        // CaptureAfterAndVerify after an explicit BeginVerification, does not throw.
        if (session.State != VerifiedOptimizationState.ActionCompleted &&
            session.State != VerifiedOptimizationState.VerificationRunning)
        {
            throw new InvalidOperationException(
                "Verification can only begin after a successful action. " +
                $"Current state: {session.State}.");
        }

        session.State = VerifiedOptimizationState.VerificationRunning;
        return session;
    }

    public VerifiedOptimizationSession CaptureAfterAndVerify(
        VerifiedOptimizationSession session,
        IEnumerable<VerificationMetricSnapshot> metrics,
        IEnumerable<VerificationMetricComparisonRule> rules)
    {
        ArgumentNullException.ThrowIfNull(session);
        EnsureNotTerminal(session);
        // Performs the success and state checks and may throw; a restart deferral is detected by
        // the state check below.
        BeginVerification(session);

        // While deferred, no after-metrics are stored and no comparison runs.
        if (session.State == VerifiedOptimizationState.RestartRequired)
        {
            return session;
        }

        // The same timestamp fills CapturedAt for every after-metric that lacks one.
        var capturedAt = DateTimeOffset.Now;
        session.AfterMetrics = NormalizeMetrics(metrics, capturedAt);
        return _comparisonService.ApplyComparison(session, rules);
    }

    public VerifiedOptimizationSession Cancel(
        VerifiedOptimizationSession session,
        string? reason = null)
    {
        ArgumentNullException.ThrowIfNull(session);

        // Canceling a terminal session is a no-op rather than an error, unlike the forward steps.
        if (session.IsTerminal)
        {
            return session;
        }

        session.State = VerifiedOptimizationState.Canceled;
        // Cancel leaves the outcome Unknown instead of Failed, keeping a canceled session distinct
        // from one ended by Fail.
        session.OverallOutcome = VerificationOutcome.Unknown;
        session.VerificationSummary = "Verification session canceled.";
        session.VerificationDetail = NormalizeText(reason);
        session.VerifiedAt = DateTimeOffset.Now;
        return session;
    }

    public VerifiedOptimizationSession Fail(
        VerifiedOptimizationSession session,
        string? summary = null,
        string? detail = null)
    {
        ArgumentNullException.ThrowIfNull(session);

        if (session.IsTerminal)
        {
            return session;
        }

        session.State = VerifiedOptimizationState.Failed;
        // Clearing ActionSucceeded also makes BeginVerification reject this session even if the
        // action itself had succeeded.
        session.ActionSucceeded = false;
        session.OverallOutcome = VerificationOutcome.Failed;
        // A blank summary gets a default message; otherwise the caller's text is trimmed.
        session.VerificationSummary = string.IsNullOrWhiteSpace(summary)
            ? "The verification workflow failed. GalnoNor did not claim an improvement."
            : summary.Trim();
        session.VerificationDetail = NormalizeText(detail);
        session.VerifiedAt = DateTimeOffset.Now;
        return session;
    }

    /// <summary>
    /// Null input yields an empty list, and entries that are null or have a blank key are skipped.
    /// Keys are trimmed and compared case-insensitively; e.g. "CPU" at 10:00 and " cpu " at 10:05
    /// collapse into one entry keyed "cpu" from the later snapshot.
    /// </summary>
    private static List<VerificationMetricSnapshot> NormalizeMetrics(
        IEnumerable<VerificationMetricSnapshot>? metrics,
        DateTimeOffset fallbackCapturedAt)
    {
        if (metrics is null)
        {
            return [];
        }

        var byKey = new Dictionary<string, VerificationMetricSnapshot>(
            StringComparer.OrdinalIgnoreCase);

        foreach (var metric in metrics)
        {
            if (metric is null || string.IsNullOrWhiteSpace(metric.Key))
            {
                continue;
            }

            var key = metric.Key.Trim();
            // A new snapshot is built so the trimmed values do not mutate the caller's objects;
            // NumericValue is copied unchanged and a default CapturedAt is replaced by the capture
            // time.
            var normalized = new VerificationMetricSnapshot
            {
                Key = key,
                Label = NormalizeText(metric.Label),
                Unit = NormalizeText(metric.Unit),
                NumericValue = metric.NumericValue,
                DisplayValue = NormalizeText(metric.DisplayValue),
                EvidenceSource = NormalizeText(metric.EvidenceSource),
                CapturedAt = metric.CapturedAt == default
                    ? fallbackCapturedAt
                    : metric.CapturedAt
            };

            // The >= comparison means equal timestamps are won by the later entry in the input
            // sequence.
            if (!byKey.TryGetValue(key, out var existing) ||
                normalized.CapturedAt >= existing.CapturedAt)
            {
                byKey[key] = normalized;
            }
        }

        // Sorting by key makes the stored order independent of input order.
        return byKey.Values
            .OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Guards every forward step so a finished session cannot be moved again.
    /// </summary>
    private static void EnsureNotTerminal(VerifiedOptimizationSession session)
    {
        if (session.IsTerminal)
        {
            throw new InvalidOperationException(
                $"Verification session {session.SessionId} is already " +
                $"terminal with state {session.State}.");
        }
    }

    /// <summary>
    /// Keeps stored text free of null and surrounding whitespace, so callers can test fields with a
    /// plain empty check.
    /// </summary>
    private static string NormalizeText(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : value.Trim();
    }
}
