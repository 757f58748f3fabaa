/*
 * Turns Startup Manager changes into verified-optimization sessions, metric snapshots and
 * comparison rules. Callers open a session with CreateSession and capture before-metrics from the
 * inventory and the latest login capture. After the action they capture immediate after-metrics
 * and compare them with the informational immediate rules. When RequiresLaterLoginVerification is
 * true, a later login capture supplies post-login metrics, which are compared with the login
 * timing rules. Every snapshot comes from one of three factories (state, count or seconds), so
 * keys, units and display formats are the same across all capture phases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class StartupVerifiedOptimizationAdapterService
{
    public const string TargetEnabledStateKey = "startup.target-enabled-state";
    public const string EnabledStartupCountKey = "startup.enabled-item-count";
    public const string WindowsBootDurationKey = "startup.windows-boot-duration-seconds";
    public const string BootToShellKey = "startup.boot-to-shell-seconds";
    public const string LastStartupLaunchKey = "startup.last-observed-launch-seconds";
    public const string MatchedStartupAppsKey = "startup.matched-app-count";

    /// <summary>
    /// The operation key joins the verb and the item id, for example "startup.disable:{Id}". The
    /// description takes the from-state from item.IsEnabled as it is now, so call this before the
    /// change is applied.
    /// </summary>
    public VerifiedOptimizationSession CreateSession(
        VerifiedOptimizationSessionCoordinator coordinator,
        StartupItem item,
        bool targetEnabled)
    {
        ArgumentNullException.ThrowIfNull(coordinator);
        ArgumentNullException.ThrowIfNull(item);

        var actionVerb = targetEnabled ? "enable" : "disable";
        var title = targetEnabled
            ? $"Enable {SafeName(item)} at Startup"
            : $"Disable {SafeName(item)} at Startup";
        return coordinator.CreateSession(
            VerifiedOptimizationDomain.Startup,
            $"startup.{actionVerb}:{item.Id}",
            title,
            $"Change {SafeName(item)} from {(item.IsEnabled ? "Enabled" : "Disabled")} to {(targetEnabled ? "Enabled" : "Disabled")}.",
            "Startup",
            item.Id);
    }

    /// <summary>
    /// Produces the target state, the inventory's enabled count and, when a login session is given,
    /// that session's timing and count metrics. A null or missing inventory counts as zero enabled
    /// items.
    /// </summary>
    public IReadOnlyList<VerificationMetricSnapshot> CaptureBeforeMetrics(
        IEnumerable<StartupItem> startupItems,
        StartupItem targetItem,
        StartupLoginSession? latestLoginSession = null)
    {
        ArgumentNullException.ThrowIfNull(targetItem);

        // Null entries are dropped here, so the Count below never dereferences a null item.
        var items = NormalizeItems(startupItems);
        var now = DateTimeOffset.Now;

        var metrics = new List<VerificationMetricSnapshot>
        {
            NewStateMetric(
                TargetEnabledStateKey,
                "Target Startup State",
                targetItem.IsEnabled,
                "Startup Manager state",
                now)
        };

        var enabledCountMetric = NewCountMetric(
            EnabledStartupCountKey,
            "Enabled Startup Items",
            items.Count(item => item.IsEnabled),
            "Startup Manager inventory",
            now);
        metrics.Add(enabledCountMetric);

        // AddLoginMetrics always appends its own EnabledStartupCountKey snapshot from the session.
        // The RemoveAll after it keeps only the inventory count, compared by reference, while the
        // session's matched-app count and timings stay.
        AddLoginMetrics(metrics, latestLoginSession, now, "Latest pre-change login capture");
        // Keep a single enabled-count metric per key: the current inventory count.
        metrics.RemoveAll(metric => metric.Key == EnabledStartupCountKey
            && !ReferenceEquals(metric, enabledCountMetric));
        return metrics;
    }

    /// <summary>
    /// Holds only state and inventory count. Timing metrics need a new login, so
    /// CapturePostLoginMetrics supplies them later.
    /// </summary>
    public IReadOnlyList<VerificationMetricSnapshot> CaptureImmediateAfterMetrics(
        IEnumerable<StartupItem> startupItems,
        StartupItem targetItem)
    {
        ArgumentNullException.ThrowIfNull(targetItem);

        var items = NormalizeItems(startupItems);
        var now = DateTimeOffset.Now;

        return new List<VerificationMetricSnapshot>
        {
            NewStateMetric(
                TargetEnabledStateKey,
                "Target Startup State",
                targetItem.IsEnabled,
                "Startup Manager refreshed state",
                now),
            NewCountMetric(
                EnabledStartupCountKey,
                "Enabled Startup Items",
                items.Count(item => item.IsEnabled),
                "Startup Manager refreshed inventory",
                now)
        };
    }

    public IReadOnlyList<VerificationMetricSnapshot> CapturePostLoginMetrics(StartupLoginSession loginSession)
    {
        ArgumentNullException.ThrowIfNull(loginSession);

        var metrics = new List<VerificationMetricSnapshot>();
        // Uses the session's own capture time instead of now, so the snapshots carry the time the
        // login was measured.
        AddLoginMetrics(
            metrics,
            loginSession,
            ToOffset(loginSession.CapturedAt),
            "Post-change login capture");
        return metrics;
    }

    /// <summary>
    /// Both keys are informational, so the immediate comparison records the state flip and the
    /// count change without classifying either as better or worse.
    /// </summary>
    public IReadOnlyList<VerificationMetricComparisonRule> BuildImmediateComparisonRules()
    {
        return new List<VerificationMetricComparisonRule>
        {
            new()
            {
                Key = TargetEnabledStateKey,
                Direction = VerificationMetricDirection.Informational
            },
            new()
            {
                Key = EnabledStartupCountKey,
                Direction = VerificationMetricDirection.Informational
            }
        };
    }

    /// <summary>
    /// Timings are classed as lower-is-better only when the caller opts in. By default every rule
    /// is informational, so a measured timing change alone produces no improved or regressed
    /// outcome.
    /// </summary>
    public IReadOnlyList<VerificationMetricComparisonRule> BuildLoginTimingComparisonRules(
        bool allowTimingOutcomeClassification = false)
    {
        var timingDirection = allowTimingOutcomeClassification
            ? VerificationMetricDirection.LowerIsBetter
            : VerificationMetricDirection.Informational;

        return new List<VerificationMetricComparisonRule>
        {
            new()
            {
                // Boot duration allows 2 seconds of absolute tolerance and the other timings allow
                // 1, each together with a 5 percent relative tolerance. How the two tolerances
                // combine is decided by the comparison code that consumes these rules.
                Key = WindowsBootDurationKey,
                Direction = timingDirection,
                AbsoluteTolerance = 2,
                RelativeTolerancePercent = 5,
                ImprovementText = "Measured Windows boot duration decreased",
                RegressionText = "Measured Windows boot duration increased",
                UnchangedText = "Measured Windows boot duration was effectively unchanged"
            },
            new()
            {
                Key = BootToShellKey,
                Direction = timingDirection,
                AbsoluteTolerance = 1,
                RelativeTolerancePercent = 5,
                ImprovementText = "Measured boot-to-shell duration decreased",
                RegressionText = "Measured boot-to-shell duration increased",
                UnchangedText = "Measured boot-to-shell duration was effectively unchanged"
            },
            new()
            {
                Key = LastStartupLaunchKey,
                Direction = timingDirection,
                AbsoluteTolerance = 1,
                RelativeTolerancePercent = 5,
                ImprovementText = "Measured last startup-app launch occurred earlier",
                RegressionText = "Measured last startup-app launch occurred later",
                UnchangedText = "Measured last startup-app launch timing was effectively unchanged"
            },
            new()
            {
                Key = EnabledStartupCountKey,
                Direction = VerificationMetricDirection.Informational
            },
            new()
            {
                Key = MatchedStartupAppsKey,
                Direction = VerificationMetricDirection.Informational
            }
        };
    }

    /// <summary>
    /// Failure is checked first, so a failed result never reports "already" even when Changed is
    /// false. Example: Success true and Changed false with targetEnabled false gives "X was already
    /// disabled at startup."
    /// </summary>
    public string BuildActionResultSummary(
        StartupItem item,
        bool targetEnabled,
        StartupOperationResult result)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(result);

        if (!result.Success)
        {
            return $"Startup change failed for {SafeName(item)}.";
        }

        if (!result.Changed)
        {
            return $"{SafeName(item)} was already {(targetEnabled ? "enabled" : "disabled")} at startup.";
        }

        return $"{SafeName(item)} was {(targetEnabled ? "enabled" : "disabled")} at startup.";
    }

    public string BuildActionResultDetail(
        StartupItem item,
        bool targetEnabled,
        StartupOperationResult result)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(result);

        // Source and Scope fall back to "Unknown" when blank, so every detail line has the same
        // five fields in the same order.
        var parts = new List<string>
        {
            $"Item: {SafeName(item)}",
            $"Requested state: {(targetEnabled ? "Enabled" : "Disabled")}",
            $"Source: {SafeText(item.Source, "Unknown")}",
            $"Scope: {SafeText(item.Scope, "Unknown")}",
            $"Operation changed state: {(result.Changed ? "Yes" : "No")}"
        };

        // A non-blank result message is appended trimmed as the last part, and a blank one is left
        // out.
        if (!string.IsNullOrWhiteSpace(result.Message))
        {
            parts.Add(result.Message.Trim());
        }

        return string.Join(" • ", parts);
    }

    public bool WasStartupActionSuccessful(StartupOperationResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        return result.Success;
    }

    /// <summary>
    /// An unchanged or failed operation needs no later login check, because the next boot would
    /// show no difference caused by this action.
    /// </summary>
    public bool RequiresLaterLoginVerification(StartupOperationResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        return result.Success && result.Changed;
    }

    /// <summary>
    /// Adds nothing for a null session. A metric is added only when its value exists; the boot
    /// metric also needs WindowsBootMetricAvailable and boot-to-shell needs IsBootSession. The two
    /// count metrics are always added, with negative counts clamped to zero.
    /// </summary>
    private static void AddLoginMetrics(
        ICollection<VerificationMetricSnapshot> metrics,
        StartupLoginSession? session,
        DateTimeOffset capturedAt,
        string evidenceSource)
    {
        if (session is null)
        {
            return;
        }

        if (session.WindowsBootMetricAvailable
            && session.WindowsBootDurationSeconds.HasValue)
        {
            metrics.Add(NewSecondsMetric(
                WindowsBootDurationKey,
                "Windows Boot Duration",
                session.WindowsBootDurationSeconds.Value,
                $"{evidenceSource} • Windows Diagnostics-Performance Event 100",
                capturedAt));
        }

        if (session.IsBootSession
            && session.BootToShellSeconds.HasValue)
        {
            metrics.Add(NewSecondsMetric(
                BootToShellKey,
                "Boot to Explorer Shell",
                session.BootToShellSeconds.Value,
                $"{evidenceSource} • uptime-derived boot reference",
                capturedAt));
        }

        if (session.LastObservedStartupLaunchSeconds.HasValue)
        {
            metrics.Add(NewSecondsMetric(
                LastStartupLaunchKey,
                "Last Observed Startup-App Launch",
                session.LastObservedStartupLaunchSeconds.Value,
                $"{evidenceSource} • Explorer-relative app timing",
                capturedAt));
        }

        metrics.Add(NewCountMetric(
            EnabledStartupCountKey,
            "Enabled Startup Items",
            Math.Max(0, session.EnabledStartupItemCount),
            evidenceSource,
            capturedAt));

        metrics.Add(NewCountMetric(
            MatchedStartupAppsKey,
            "Matched Startup Apps",
            Math.Max(0, session.MatchedStartupAppCount),
            evidenceSource,
            capturedAt));
    }

    /// <summary>
    /// Accepts a null sequence as empty and removes null elements, so callers can count or filter
    /// the result without null checks.
    /// </summary>
    private static List<StartupItem> NormalizeItems(IEnumerable<StartupItem>? startupItems)
    {
        return (startupItems ?? Array.Empty<StartupItem>())
            .Where(item => item is not null)
            .ToList();
    }

    /// <summary>
    /// Enabled maps to 1 and disabled to 0, so the comparison can handle the state as a number like
    /// any other metric.
    /// </summary>
    private static VerificationMetricSnapshot NewStateMetric(
        string key,
        string label,
        bool enabled,
        string source,
        DateTimeOffset capturedAt)
    {
        return new VerificationMetricSnapshot
        {
            Key = key,
            Label = label,
            Unit = "state",
            NumericValue = enabled ? 1 : 0,
            DisplayValue = enabled ? "Enabled" : "Disabled",
            EvidenceSource = source,
            CapturedAt = capturedAt
        };
    }

    private static VerificationMetricSnapshot NewCountMetric(
        string key,
        string label,
        int value,
        string source,
        DateTimeOffset capturedAt)
    {
        return new VerificationMetricSnapshot
        {
            Key = key,
            Label = label,
            Unit = "count",
            NumericValue = value,
            DisplayValue = value.ToString(),
            EvidenceSource = source,
            CapturedAt = capturedAt
        };
    }

    /// <summary>
    /// NaN and infinities become 0 and negatives are clamped to 0, so comparisons always see a
    /// finite, non-negative value. Display keeps at most two decimals, for example 12.3 shows as
    /// "12.3 s" and 12.0 as "12 s".
    /// </summary>
    private static VerificationMetricSnapshot NewSecondsMetric(
        string key,
        string label,
        double value,
        string source,
        DateTimeOffset capturedAt)
    {
        var normalized = double.IsNaN(value) || double.IsInfinity(value)
            ? 0
            : Math.Max(0, value);

        return new VerificationMetricSnapshot
        {
            Key = key,
            Label = label,
            Unit = "seconds",
            NumericValue = normalized,
            DisplayValue = $"{normalized:0.##} s",
            EvidenceSource = source,
            CapturedAt = capturedAt
        };
    }

    /// <summary>
    /// UTC values get a zero offset and Local values get the machine's local offset. Unspecified
    /// values are treated as local time.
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

    private static string SafeName(StartupItem item)
    {
        return SafeText(item.Name, "Startup item");
    }

    /// <summary>
    /// Null, empty or whitespace-only text yields the fallback, and anything else is returned
    /// trimmed.
    /// </summary>
    private static string SafeText(string? value, string fallback)
    {
        return string.IsNullOrWhiteSpace(value)
            ? fallback
            : value.Trim();
    }
}
