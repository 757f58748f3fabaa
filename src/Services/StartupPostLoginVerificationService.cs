/*
 * Links a real, non-test login or boot capture to earlier successful Startup enable or disable
 * changes, and records one follow-up verification session for each pair.
 * ProcessLatestRealCaptureAsync picks the newest real capture from the monitor and passes it to
 * ProcessRealLoginCaptureAsync. That method reads recent history, skips pairs already linked,
 * builds each follow-up from the original's before metrics and the capture's post-login metrics,
 * runs the comparison, rewrites the narrative and saves. The link id kept in SourceHistoryId lets
 * repeated runs skip pairs whose follow-up is still within the history window that is read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class StartupPostLoginVerificationService
{
    /// <summary>
    /// Tag written on every follow-up and also used to find existing ones, so changing it would
    /// hide earlier follow-ups and cause them to be created again.
    /// </summary>
    private const string FollowUpHistoryType = "StartupPostLoginVerification";

    private readonly VerifiedOptimizationHistoryService _historyService;
    private readonly StartupVerifiedOptimizationAdapterService _startupAdapter;
    private readonly VerifiedOptimizationComparisonService _comparisonService;

    /// <summary>
    /// Builds default collaborators; the other constructor lets callers supply their own.
    /// </summary>
    public StartupPostLoginVerificationService()
        : this(
            new VerifiedOptimizationHistoryService(),
            new StartupVerifiedOptimizationAdapterService(),
            new VerifiedOptimizationComparisonService())
    {
    }

    /// <summary>
    /// All three collaborators are required, and a null one throws at construction rather than on
    /// first use.
    /// </summary>
    public StartupPostLoginVerificationService(
        VerifiedOptimizationHistoryService historyService,
        StartupVerifiedOptimizationAdapterService startupAdapter,
        VerifiedOptimizationComparisonService comparisonService)
    {
        _historyService = historyService ?? throw new ArgumentNullException(nameof(historyService));
        _startupAdapter = startupAdapter ?? throw new ArgumentNullException(nameof(startupAdapter));
        _comparisonService = comparisonService ?? throw new ArgumentNullException(nameof(comparisonService));
    }

    public async System.Threading.Tasks.Task<IReadOnlyList<VerifiedOptimizationSession>> ProcessRealLoginCaptureAsync(
        StartupLoginSession loginSession,
        bool allowTimingOutcomeClassification = false,
        System.Threading.CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(loginSession);
        cancellationToken.ThrowIfCancellationRequested();

        // Test captures produce no follow-ups and never touch history.
        if (loginSession.IsTestCapture)
        {
            return Array.Empty<VerifiedOptimizationSession>();
        }

        // CapturedAt is a DateTime, while history timestamps are DateTimeOffset, so it is
        // converted before the comparison below.
        var loginCapturedAt = ToOffset(loginSession.CapturedAt);
        // Only the 250 most recent entries are seen, so older originals are never linked and
        // duplicate detection covers only follow-ups within this window.
        var history = await _historyService.GetRecentAsync(250, cancellationToken);
        // Case-insensitive set of link ids from earlier follow-ups; blank ids are dropped so they
        // can never match.
        var existingFollowUps = history
            .Where(item => item.SourceHistoryType.Equals(FollowUpHistoryType, StringComparison.OrdinalIgnoreCase))
            .Select(item => item.SourceHistoryId)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Originals must have completed strictly before the capture, so a change completed at the
        // same instant is not linked; ordering oldest first makes the returned list follow change
        // order.
        var eligibleOriginals = history
            .Where(IsEligibleOriginalStartupChange)
            .Where(item => item.ActionCompletedAt.HasValue && item.ActionCompletedAt.Value < loginCapturedAt)
            .OrderBy(item => item.ActionCompletedAt)
            .ToList();

        var created = new List<VerifiedOptimizationSession>();
        foreach (var original in eligibleOriginals)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Pairs the original and this capture, e.g. original id abc… and capture id def…
            // become "abc…|def…" in N format.
            var linkId = BuildLinkId(original.SessionId, loginSession.SessionId);
            if (existingFollowUps.Contains(linkId))
            {
                continue;
            }

            var followUp = BuildFollowUpSession(original, loginSession, loginCapturedAt, linkId);
            // Comparison runs before ApplyConservativeNarrative because that method reads the
            // follow-up's MetricResults and OverallOutcome.
            _comparisonService.ApplyComparison(followUp, _startupAdapter.BuildLoginTimingComparisonRules(allowTimingOutcomeClassification));
            ApplyConservativeNarrative(followUp, original, loginSession, allowTimingOutcomeClassification);
            await _historyService.SaveOrUpdateAsync(followUp, cancellationToken);
            // Recording the id right away keeps an original repeated in the history list from
            // being linked twice in one run.
            existingFollowUps.Add(linkId);
            created.Add(followUp);
        }

        return created;
    }

    /// <summary>
    /// Looks at the monitor's 30 most recent sessions, keeps the newest non-test one, and returns
    /// an empty list when there is none.
    /// </summary>
    public async System.Threading.Tasks.Task<IReadOnlyList<VerifiedOptimizationSession>> ProcessLatestRealCaptureAsync(
        LoginStartupMonitorService loginMonitorService,
        bool allowTimingOutcomeClassification = false,
        System.Threading.CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(loginMonitorService);

        var latest = loginMonitorService.GetRecentSessions(30)
            .Where(session => !session.IsTestCapture)
            .OrderByDescending(session => session.CapturedAt)
            .FirstOrDefault();

        if (latest is null)
        {
            return Array.Empty<VerifiedOptimizationSession>();
        }

        return await ProcessRealLoginCaptureAsync(latest, allowTimingOutcomeClassification, cancellationToken);
    }

    /// <summary>
    /// The baseline comes from the original's BeforeMetrics and the after values from a fresh
    /// capture; both are filtered to timing and count keys and cloned, so the follow-up shares no
    /// metric objects with the original. ActionCompletedAt is set to the login capture time and
    /// ActionSucceeded is set to true.
    /// </summary>
    private VerifiedOptimizationSession BuildFollowUpSession(
        VerifiedOptimizationSession original,
        StartupLoginSession loginSession,
        DateTimeOffset loginCapturedAt,
        string linkId)
    {
        var baseline = original.BeforeMetrics
            .Where(metric => IsPostLoginComparableKey(metric.Key))
            .Select(CloneMetric)
            .ToList();

        var currentLogin = _startupAdapter.CapturePostLoginMetrics(loginSession)
            .Where(metric => IsPostLoginComparableKey(metric.Key))
            .Select(CloneMetric)
            .ToList();

        return new VerifiedOptimizationSession
        {
            Domain = VerifiedOptimizationDomain.Startup,
            ActionId = $"startup.post-login:{original.SessionId:N}:{loginSession.SessionId:N}",
            ActionTitle = $"Post-Login Verification — {original.ActionTitle}",
            ActionSummary = "A later real Windows login/boot capture was linked to the earlier Startup change. One capture is treated as supporting evidence rather than proof of causal speed improvement.",
            State = VerifiedOptimizationState.ActionCompleted,
            CreatedAt = DateTimeOffset.Now,
            BeforeCapturedAt = original.BeforeCapturedAt,
            ActionStartedAt = original.ActionStartedAt,
            ActionCompletedAt = loginCapturedAt,
            ActionSucceeded = true,
            ActionResultSummary = original.ActionResultSummary,
            ActionResultDetail = BuildActionResultDetail(original, loginSession),
            BeforeMetrics = baseline,
            AfterMetrics = currentLogin,
            SourceHistoryType = FollowUpHistoryType,
            SourceHistoryId = linkId
        };
    }

    /// <summary>
    /// With classification off, this replaces summary and detail and, unless the comparison failed,
    /// forces VerifiedActionOnly and Verified. With it on, the comparison's summary and outcome
    /// stay and only the detail gets an appended note.
    /// </summary>
    private static void ApplyConservativeNarrative(
        VerifiedOptimizationSession followUp,
        VerifiedOptimizationSession original,
        StartupLoginSession loginSession,
        bool timingClassificationEnabled)
    {
        // Timing counts as comparable only when at least one timing key has both a before and an
        // after measurement.
        var hasComparableTiming = followUp.MetricResults.Any(item =>
            IsTimingKey(item.Key) && item.HasMeasuredBeforeAfter);

        if (!timingClassificationEnabled)
        {
            followUp.VerificationSummary = hasComparableTiming
                ? "Real post-change login/boot timing evidence was recorded and compared. GalnoNor did not classify one capture as a speed improvement."
                : "A real post-change login/boot capture was recorded, but comparable pre-change timing evidence was not available for a measured speed comparison.";
            followUp.VerificationDetail = BuildEvidenceDetail(original, loginSession, hasComparableTiming);
            // A Failed outcome from the comparison is kept as is and is not upgraded to verified.
            if (followUp.OverallOutcome != VerificationOutcome.Failed)
            {
                followUp.OverallOutcome = VerificationOutcome.VerifiedActionOnly;
                followUp.State = VerifiedOptimizationState.Verified;
                followUp.VerifiedAt = DateTimeOffset.Now;
            }
            return;
        }

        followUp.VerificationDetail = BuildEvidenceDetail(original, loginSession, hasComparableTiming) +
            " Timing outcome classification was explicitly enabled by the caller.";
    }

    /// <summary>
    /// Bullet-separated record of both session ids; a blank capture type falls back to "Real
    /// Login".
    /// </summary>
    private static string BuildActionResultDetail(VerifiedOptimizationSession original, StartupLoginSession loginSession)
    {
        return $"Original verification session: {original.SessionId} • " +
               $"Original action: {original.ActionTitle} • " +
               $"Real login capture: {loginSession.SessionId} • " +
               $"Capture type: {SafeText(loginSession.CaptureType, "Real Login")} • " +
               $"Boot session: {(loginSession.IsBootSession ? "Yes" : "No")}";
    }

    private static string BuildEvidenceDetail(
        VerifiedOptimizationSession original,
        StartupLoginSession loginSession,
        bool hasComparableTiming)
    {
        // Boot duration is shown only when the flag and the value are both present; "0.##" renders
        // 12.345 as "12.35 s" and 12 as "12 s".
        var boot = loginSession.WindowsBootMetricAvailable && loginSession.WindowsBootDurationSeconds.HasValue
            ? $"{loginSession.WindowsBootDurationSeconds.Value:0.##} s"
            : "not available";

        var bootToShell = loginSession.BootToShellSeconds.HasValue
            ? $"{loginSession.BootToShellSeconds.Value:0.##} s"
            : "not available";

        var shellLaunch = loginSession.LastObservedStartupLaunchSeconds.HasValue
            ? $"{loginSession.LastObservedStartupLaunchSeconds.Value:0.##} s"
            : "not available";

        return $"Original change: {original.ActionTitle} • " +
               $"Windows boot: {boot} • " +
               $"Boot to shell: {bootToShell} • " +
               $"Last startup-app launch: {shellLaunch} • " +
               $"Matched apps: {loginSession.MatchedStartupAppCount}/{loginSession.EnabledStartupItemCount} • " +
               $"Comparable timing baseline: {(hasComparableTiming ? "Yes" : "No")}.";
    }

    /// <summary>
    /// Requiring source type "Startup" keeps follow-ups, which carry FollowUpHistoryType, from ever
    /// qualifying as originals themselves.
    /// </summary>
    private static bool IsEligibleOriginalStartupChange(VerifiedOptimizationSession session)
    {
        if (session.Domain != VerifiedOptimizationDomain.Startup)
        {
            return false;
        }

        if (!session.ActionSucceeded || !session.ActionCompletedAt.HasValue)
        {
            return false;
        }

        if (!session.SourceHistoryType.Equals("Startup", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return session.ActionId.StartsWith("startup.enable:", StringComparison.OrdinalIgnoreCase) ||
               session.ActionId.StartsWith("startup.disable:", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps the three timing keys plus the enabled and matched item counts; every other metric is
    /// dropped from follow-ups.
    /// </summary>
    private static bool IsPostLoginComparableKey(string key)
    {
        return IsTimingKey(key) ||
               key.Equals("startup.enabled-item-count", StringComparison.OrdinalIgnoreCase) ||
               key.Equals("startup.matched-app-count", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsTimingKey(string key)
    {
        return key.Equals("startup.windows-boot-duration-seconds", StringComparison.OrdinalIgnoreCase) ||
               key.Equals("startup.boot-to-shell-seconds", StringComparison.OrdinalIgnoreCase) ||
               key.Equals("startup.last-observed-launch-seconds", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Copies only the listed properties into a new snapshot, so any result fields on the source
    /// are not carried over.
    /// </summary>
    private static VerificationMetricSnapshot CloneMetric(VerificationMetricSnapshot source)
    {
        return new VerificationMetricSnapshot
        {
            Key = source.Key,
            Label = source.Label,
            Unit = source.Unit,
            NumericValue = source.NumericValue,
            DisplayValue = source.DisplayValue,
            EvidenceSource = source.EvidenceSource,
            CapturedAt = source.CapturedAt
        };
    }

    private static string BuildLinkId(Guid originalSessionId, Guid loginSessionId)
    {
        return $"{originalSessionId:N}|{loginSessionId:N}";
    }


    /// <summary>
    /// Utc gets a zero offset and Local gets the machine's offset; Unspecified is treated as local
    /// time.
    /// </summary>
    private static DateTimeOffset ToOffset(DateTime value)
    {
        if (value.Kind == DateTimeKind.Utc)
        {
            return new DateTimeOffset(value, TimeSpan.Zero);
        }

        if (value.Kind == DateTimeKind.Local)
        {
            return new DateTimeOffset(value);
        }

        return new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Local));
    }

    /// <summary>
    /// Returns the trimmed value, or the fallback when the value is null, empty or whitespace.
    /// </summary>
    private static string SafeText(string value, string fallback)
    {
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }
}
