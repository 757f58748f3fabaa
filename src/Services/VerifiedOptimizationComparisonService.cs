/*
 * Turns before and after metric snapshots into a verdict per metric and then a verdict for the
 * whole session, with summary text. CompareMetrics builds case-insensitive maps of snapshots and
 * rules, takes the union of their keys in sorted order and hands each key's snapshot pair and rule
 * to CompareMetric. ApplyComparison runs that on a session, derives the overall outcome, builds
 * the summary and detail strings, and then sets State and VerifiedAt. The summary reads
 * OverallOutcome and the detail reads MetricResults, so the order of those assignments matters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services
{
    /// <summary>
    /// Safe verification comparison engine.
    ///
    /// This service deliberately does not talk to WMI, processes, services, power plans,
    /// registry values, or any Windows API. It only compares already-captured metric
    /// snapshots and records what GalnoNor can truthfully prove from those snapshots.
    /// </summary>
    public sealed class VerifiedOptimizationComparisonService
    {
        /// <summary>
        /// Null inputs act as empty lists. A key found in only one input still yields a result, and
        /// a key with a rule but no snapshots yields an Unknown result.
        /// </summary>
        public IReadOnlyList<VerifiedOptimizationMetricResult> CompareMetrics(
            IEnumerable<VerificationMetricSnapshot>? beforeMetrics,
            IEnumerable<VerificationMetricSnapshot>? afterMetrics,
            IEnumerable<VerificationMetricComparisonRule>? rules)
        {
            var before = BuildSnapshotMap(beforeMetrics);
            var after = BuildSnapshotMap(afterMetrics);
            var ruleMap = BuildRuleMap(rules);
            // Case-insensitive like the maps, so "CpuLoad" and "cpuload" become one key and
            // TryGetValue finds either spelling.
            var keys = new HashSet<string>(before.Keys, StringComparer.OrdinalIgnoreCase);
            keys.UnionWith(after.Keys);
            keys.UnionWith(ruleMap.Keys);

            var results = new List<VerifiedOptimizationMetricResult>();
            // Sorting makes the result order depend only on the keys, not on the order of the
            // inputs.
            foreach (var key in keys.OrderBy(value => value, StringComparer.OrdinalIgnoreCase))
            {
                before.TryGetValue(key, out var b);
                after.TryGetValue(key, out var a);
                ruleMap.TryGetValue(key, out var rule);
                results.Add(CompareMetric(key, b, a, rule));
            }

            return results;
        }

        public VerifiedOptimizationSession ApplyComparison(
            VerifiedOptimizationSession session,
            IEnumerable<VerificationMetricComparisonRule>? rules)
        {
            ArgumentNullException.ThrowIfNull(session);
            session.MetricResults = CompareMetrics(session.BeforeMetrics, session.AfterMetrics, rules).ToList();
            // Must follow the MetricResults assignment because the overall outcome is derived from
            // those results; the two text builders then read the outcome.
            session.OverallOutcome = DetermineOverallOutcome(session);
            session.VerificationSummary = BuildVerificationSummary(session);
            session.VerificationDetail = BuildVerificationDetail(session);

            // A pending restart leaves VerifiedAt null because no follow-up evidence exists yet.
            // Every outcome other than DeferredUntilRestart and Failed, including Regressed and
            // Unknown, is recorded as Verified with a timestamp.
            if (session.OverallOutcome == VerificationOutcome.DeferredUntilRestart)
            {
                session.State = VerifiedOptimizationState.RestartRequired;
                session.VerifiedAt = null;
            }
            else if (session.OverallOutcome == VerificationOutcome.Failed)
            {
                session.State = VerifiedOptimizationState.Failed;
                session.VerifiedAt = DateTimeOffset.Now;
            }
            else
            {
                session.State = VerifiedOptimizationState.Verified;
                session.VerifiedAt = DateTimeOffset.Now;
            }

            return session;
        }

        public VerifiedOptimizationMetricResult CompareMetric(
            string? key,
            VerificationMetricSnapshot? before,
            VerificationMetricSnapshot? after,
            VerificationMetricComparisonRule? rule = null)
        {
            // An explicit key is trimmed; otherwise the first key found on before, after or the
            // rule is used as it stands.
            var resolvedKey = !string.IsNullOrWhiteSpace(key)
                ? key.Trim()
                : before?.Key ?? after?.Key ?? rule?.Key ?? string.Empty;
            // Without a rule a metric is Informational, so it can never be counted as improved,
            // regressed or unchanged.
            var direction = rule?.Direction ?? VerificationMetricDirection.Informational;
            var label = FirstNonBlank(before?.Label, after?.Label, resolvedKey);
            var unit = FirstNonBlank(before?.Unit, after?.Unit, string.Empty);

            var result = new VerifiedOptimizationMetricResult
            {
                Key = resolvedKey,
                Label = label,
                Unit = unit,
                Direction = direction,
                Before = before,
                After = after
            };

            // With either side missing nothing can be compared, so the outcome is Unknown.
            if (before == null || after == null)
            {
                result.Outcome = VerificationOutcome.Unknown;
                result.Summary = BuildMissingEvidenceSummary(before, after);
                return result;
            }

            // Both sides exist but at least one lacks a number, so the evidence only confirms the
            // action; BuildVerificationDetail counts this as informational.
            if (!before.NumericValue.HasValue || !after.NumericValue.HasValue)
            {
                result.Outcome = VerificationOutcome.VerifiedActionOnly;
                result.Summary = "Before and after evidence exists, but this metric is not a comparable numeric measurement.";
                return result;
            }

            var beforeValue = before.NumericValue.Value;
            var afterValue = after.NumericValue.Value;
            // NaN or infinity on either side would make delta and percent meaningless, so the
            // result stays Unknown.
            if (!IsFinite(beforeValue) || !IsFinite(afterValue))
            {
                result.Outcome = VerificationOutcome.Unknown;
                result.Summary = "The captured numeric evidence is not finite, so GalnoNor cannot calculate a reliable comparison.";
                return result;
            }

            var delta = afterValue - beforeValue;
            result.Delta = delta;
            // Percent is skipped when before is zero. Dividing by the absolute value keeps the
            // sign of delta: before 200, after 150 gives delta -50 and -25 percent; before -10,
            // after -5 gives delta +5 and +50 percent.
            if (Math.Abs(beforeValue) > double.Epsilon)
                result.PercentChange = delta / Math.Abs(beforeValue) * 100d;

            if (direction == VerificationMetricDirection.Informational)
            {
                result.Outcome = VerificationOutcome.VerifiedActionOnly;
                result.Summary = BuildInformationalSummary(before, after, delta, result.PercentChange);
                return result;
            }

            // The rule derives its tolerance from the before value. The test is inclusive: with
            // tolerance 5 and before 100, an after of 105 is Unchanged while 106 goes on to the
            // direction check.
            var tolerance = rule?.GetEffectiveTolerance(beforeValue) ?? 0d;
            if (Math.Abs(delta) <= tolerance)
            {
                result.Outcome = VerificationOutcome.Unchanged;
                result.Summary = BuildOutcomeSummary(rule?.UnchangedText ?? "No meaningful change", before, after, delta, result.PercentChange, tolerance);
                return result;
            }

            // Only HigherIsBetter treats a rise as improvement; every other non-informational
            // direction treats a fall as improvement. Example: 100 to 106 with tolerance 5 is
            // Improved under HigherIsBetter and Regressed otherwise.
            var improved = direction == VerificationMetricDirection.HigherIsBetter
                ? delta > 0d
                : delta < 0d;

            result.Outcome = improved ? VerificationOutcome.Improved : VerificationOutcome.Regressed;
            result.Summary = BuildOutcomeSummary(
                improved ? rule?.ImprovementText ?? "Improved" : rule?.RegressionText ?? "Regressed",
                before,
                after,
                delta,
                result.PercentChange,
                tolerance);

            return result;
        }

        /// <summary>
        /// Decides by fixed priority: a failed action, then a pending restart, then any regressed
        /// metric, any improved, any unchanged, any informational result or recorded evidence, else
        /// Unknown. One regressed metric outweighs any number of improved ones.
        /// </summary>
        public VerificationOutcome DetermineOverallOutcome(VerifiedOptimizationSession session)
        {
            ArgumentNullException.ThrowIfNull(session);
            if (!session.ActionSucceeded)
                return VerificationOutcome.Failed;

            if (session.RestartRequired && !session.RestartObserved)
                return VerificationOutcome.DeferredUntilRestart;

            // Reached only when the action succeeded and no restart is pending.
            if (session.MetricResults.Any(item => item.Outcome == VerificationOutcome.Regressed))
                return VerificationOutcome.Regressed;

            if (session.MetricResults.Any(item => item.Outcome == VerificationOutcome.Improved))
                return VerificationOutcome.Improved;

            if (session.MetricResults.Any(item => item.Outcome == VerificationOutcome.Unchanged))
                return VerificationOutcome.Unchanged;

            if (session.MetricResults.Any(item => item.Outcome == VerificationOutcome.VerifiedActionOnly)
                || session.HasBeforeEvidence
                || session.HasAfterEvidence)
                return VerificationOutcome.VerifiedActionOnly;

            return VerificationOutcome.Unknown;
        }

        /// <summary>
        /// Snapshots with null or blank keys are dropped and keys are trimmed. When one list holds
        /// the same key twice, the later CapturedAt wins; on a tie the first one seen is kept.
        /// </summary>
        private static Dictionary<string, VerificationMetricSnapshot> BuildSnapshotMap(IEnumerable<VerificationMetricSnapshot>? metrics)
        {
            var map = new Dictionary<string, VerificationMetricSnapshot>(StringComparer.OrdinalIgnoreCase);
            if (metrics == null)
                return map;

            foreach (var metric in metrics)
            {
                if (metric == null || string.IsNullOrWhiteSpace(metric.Key))
                    continue;
                var key = metric.Key.Trim();
                if (!map.TryGetValue(key, out var existing) || metric.CapturedAt > existing.CapturedAt)
                    map[key] = metric;
            }

            return map;
        }

        private static Dictionary<string, VerificationMetricComparisonRule> BuildRuleMap(IEnumerable<VerificationMetricComparisonRule>? rules)
        {
            var map = new Dictionary<string, VerificationMetricComparisonRule>(StringComparer.OrdinalIgnoreCase);
            if (rules == null)
                return map;

            foreach (var rule in rules)
            {
                if (rule == null || string.IsNullOrWhiteSpace(rule.Key))
                    continue;
                // For duplicate rule keys the last rule in the sequence wins.
                map[rule.Key.Trim()] = rule;
            }

            return map;
        }

        private static string BuildMissingEvidenceSummary(VerificationMetricSnapshot? before, VerificationMetricSnapshot? after)
        {
            if (before == null && after == null)
                return "No before or after evidence was captured, so GalnoNor cannot verify a measurable change.";
            if (before == null)
                return "After evidence exists, but no matching before measurement was captured. No improvement claim was made.";
            return "Before evidence exists, but no matching after measurement was captured. No improvement claim was made.";
        }

        private static string BuildInformationalSummary(
            VerificationMetricSnapshot before,
            VerificationMetricSnapshot after,
            double delta,
            double? percentChange)
        {
            return $"Verified measurement: {FormatSnapshot(before)} -> {FormatSnapshot(after)}{BuildChangeSuffix(delta, percentChange)}. This metric is informational, so GalnoNor does not classify the movement as better or worse.";
        }

        private static string BuildOutcomeSummary(
            string outcomeText,
            VerificationMetricSnapshot before,
            VerificationMetricSnapshot after,
            double delta,
            double? percentChange,
            double tolerance)
        {
            // The tolerance is shown only when positive, so a zero tolerance adds no text.
            var toleranceText = tolerance > 0d ? $" • tolerance {FormatNumber(tolerance)}" : string.Empty;
            return $"{outcomeText}: {FormatSnapshot(before)} -> {FormatSnapshot(after)}{BuildChangeSuffix(delta, percentChange)}{toleranceText}.";
        }

        private static string BuildChangeSuffix(double delta, double? percentChange)
        {
            // Non-negative values get an explicit plus, so zero shows as "+0". Example: delta -50
            // with -25 percent gives " • change -50 (-25%)"; a percent that is null or not finite
            // is left out.
            var deltaText = delta >= 0d ? $"+{FormatNumber(delta)}" : FormatNumber(delta);
            if (!percentChange.HasValue || !IsFinite(percentChange.Value))
                return $" • change {deltaText}";
            var percentText = percentChange.Value >= 0d ? $"+{percentChange.Value:0.##}%" : $"{percentChange.Value:0.##}%";
            return $" • change {deltaText} ({percentText})";
        }

        private static string FormatSnapshot(VerificationMetricSnapshot snapshot)
        {
            // A display value wins over the number and is shown without the unit appended.
            if (!string.IsNullOrWhiteSpace(snapshot.DisplayValue))
                return snapshot.DisplayValue.Trim();
            if (!snapshot.NumericValue.HasValue)
                return "not measured";
            var unit = string.IsNullOrWhiteSpace(snapshot.Unit) ? string.Empty : $" {snapshot.Unit.Trim()}";
            return $"{FormatNumber(snapshot.NumericValue.Value)}{unit}";
        }

        private static string FormatNumber(double value)
        {
            // Up to three decimals with no trailing zeros and a dot separator in every culture:
            // 2.5 gives "2.5" and 1/3 gives "0.333".
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static string BuildVerificationSummary(VerifiedOptimizationSession session)
        {
            return session.OverallOutcome switch
            {
                VerificationOutcome.Improved => $"{session.ImprovedMetricCount} measured metric{(session.ImprovedMetricCount == 1 ? string.Empty : "s")} improved.",
                VerificationOutcome.Regressed => $"{session.RegressedMetricCount} measured metric{(session.RegressedMetricCount == 1 ? string.Empty : "s")} moved in an unfavorable direction.",
                VerificationOutcome.Unchanged => "Verification found no meaningful measured change beyond configured tolerance.",
                VerificationOutcome.VerifiedActionOnly => "The action completed and evidence was recorded, but GalnoNor does not have enough comparable measurement data to claim an improvement.",
                VerificationOutcome.DeferredUntilRestart => "Verification is deferred until Windows restarts.",
                VerificationOutcome.Failed => "The action did not complete successfully, so GalnoNor did not claim an improvement.",
                _ => "Verification is incomplete because comparable before/after evidence is not available."
            };
        }

        private static string BuildVerificationDetail(VerifiedOptimizationSession session)
        {
            // The unchanged, informational and unknown counts come from the per-metric outcomes,
            // while the improved and regressed counts come from the session's own count
            // properties.
            var comparedCount = session.MetricResults.Count(item => item.HasMeasuredBeforeAfter);
            var unchangedCount = session.MetricResults.Count(item => item.Outcome == VerificationOutcome.Unchanged);
            var informationalCount = session.MetricResults.Count(item => item.Outcome == VerificationOutcome.VerifiedActionOnly);
            var unknownCount = session.MetricResults.Count(item => item.Outcome == VerificationOutcome.Unknown);
            return $"Compared {comparedCount} measured metric{(comparedCount == 1 ? string.Empty : "s")} • {session.ImprovedMetricCount} improved • {unchangedCount} unchanged • {session.RegressedMetricCount} regressed • {informationalCount} informational • {unknownCount} without comparable evidence.";
        }

        /// <summary>
        /// Whitespace-only values are skipped and chosen values are trimmed; the fallback is
        /// returned as given.
        /// </summary>
        private static string FirstNonBlank(string? first, string? second, string fallback)
        {
            if (!string.IsNullOrWhiteSpace(first))
                return first.Trim();
            if (!string.IsNullOrWhiteSpace(second))
                return second.Trim();
            return fallback;
        }

        /// <summary>
        /// True only for ordinary numbers, ruling out NaN and both infinities.
        /// </summary>
        private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
