/*
 * Turns a system health evaluation into review action items and tallies such items by severity.
 * BuildActions drops null and healthy categories and passes each remaining one through
 * BuildAction. BuildAction derives a source id, a "systemhealth:"-prefixed dedupe key that doubles
 * as the item id, a mapped severity and a one-line detail. BuildSummary counts any collection of
 * items, independent of the health result. The class keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services
{
    public sealed class SystemHealthUnifiedActionAdapterService
    {
        public IReadOnlyList<UnifiedActionItem> BuildActions(SystemHealthResult result)
        {
            // A null result, a null category list or an empty list all yield an empty array rather
            // than null.
            if (result?.Categories is null || result.Categories.Count == 0)
            {
                return Array.Empty<UnifiedActionItem>();
            }

            // Only non-null categories whose state is not Healthy become items, so an all-healthy
            // result also gives an empty list.
            return result.Categories
                .Where(category => category is not null &&
                                   category.State != SystemHealthState.Healthy)
                .Select(category => BuildAction(category, result.EvaluatedAt))
                .ToList();
        }

        public UnifiedActionSummary BuildSummary(IReadOnlyCollection<UnifiedActionItem> actions)
        {
            if (actions is null || actions.Count == 0)
            {
                // GeneratedAt is not set on this path, unlike the populated summary below.
                return new UnifiedActionSummary();
            }

            // Critical is counted even though MapSeverity never produces it, so Critical items can
            // only come from other sources.
            return new UnifiedActionSummary
            {
                TotalCount = actions.Count,
                ActiveCount = actions.Count(action => action.IsOpen),
                CriticalCount = actions.Count(action => action.Severity == UnifiedActionSeverity.Critical),
                AttentionCount = actions.Count(action => action.Severity == UnifiedActionSeverity.Attention),
                ObserveCount = actions.Count(action => action.Severity == UnifiedActionSeverity.Observe),
                InformationCount = actions.Count(action => action.Severity == UnifiedActionSeverity.Information),
                GeneratedAt = DateTimeOffset.Now
            };
        }

        private static UnifiedActionItem BuildAction(
            SystemHealthCategoryResult category,
            DateTimeOffset evaluatedAt)
        {
            var sourceId = BuildSourceId(category);
            // Example: Id " cpu " gives source id "cpu" and key "systemhealth:cpu". Because the
            // key is also the Id, two categories with equal ids produce items with equal ids.
            var dedupeKey = $"systemhealth:{sourceId}";
            var severity = MapSeverity(category.State);

            return new UnifiedActionItem
            {
                Id = dedupeKey,
                Source = UnifiedActionSource.SystemHealth,
                SourceId = sourceId,
                DedupeKey = dedupeKey,
                Category = "System Health",
                Severity = severity,
                State = UnifiedActionState.Active,
                ActionKind = UnifiedActionKind.Review,
                Title = category.Title ?? string.Empty,
                Summary = category.Summary ?? string.Empty,
                Detail = BuildDetail(category),
                ReviewTarget = "System Health",
                ActionLabel = "Open System Health",
                EvidenceSource = category.EvidenceSource ?? string.Empty,
                EvidenceAt = category.EvidenceAt ?? evaluatedAt,
                CreatedAt = category.EvidenceAt ?? evaluatedAt
            };
        }

        private static UnifiedActionSeverity MapSeverity(SystemHealthState state)
        {
            // Attention and Observe map one to one. CollectingData, Unknown and any other state
            // become Information.
            return state switch
            {
                SystemHealthState.Attention => UnifiedActionSeverity.Attention,
                SystemHealthState.Observe => UnifiedActionSeverity.Observe,
                SystemHealthState.CollectingData => UnifiedActionSeverity.Information,
                SystemHealthState.Unknown => UnifiedActionSeverity.Information,
                _ => UnifiedActionSeverity.Information
            };
        }

        private static string BuildDetail(SystemHealthCategoryResult category)
        {
            var pieces = new List<string>();

            if (!string.IsNullOrWhiteSpace(category.StatusText))
            {
                pieces.Add(category.StatusText.Trim());
            }

            if (!string.IsNullOrWhiteSpace(category.Detail))
            {
                pieces.Add(category.Detail.Trim());
            }

            if (category.SampleCount.HasValue)
            {
                pieces.Add($"Samples: {category.SampleCount.Value}");
            }

            // Example: status "Low disk", blank detail and 12 samples give "Low disk • Samples:
            // 12". With no pieces the result is an empty string.
            return string.Join(" • ", pieces);
        }

        /// <summary>
        /// Precedence is the trimmed Id, then the normalized Title, then the fixed
        /// "unknown-category".
        /// </summary>
        private static string BuildSourceId(SystemHealthCategoryResult category)
        {
            if (!string.IsNullOrWhiteSpace(category.Id))
            {
                return category.Id.Trim();
            }

            if (!string.IsNullOrWhiteSpace(category.Title))
            {
                return NormalizeTextId(category.Title);
            }

            return "unknown-category";
        }

        private static string NormalizeTextId(string value)
        {
            // Each run of non-letter, non-digit characters collapses to one dash, and edge dashes
            // are trimmed. Example: " CPU & Memory! " becomes "cpu-memory-" and then "cpu-memory".
            // A title of only punctuation yields an empty id, not the fallback.
            var trimmed = value.Trim().ToLowerInvariant();
            var characters = new List<char>(trimmed.Length);
            var lastWasDash = false;

            foreach (var character in trimmed)
            {
                if (char.IsLetterOrDigit(character))
                {
                    characters.Add(character);
                    lastWasDash = false;
                    continue;
                }

                if (!lastWasDash)
                {
                    characters.Add('-');
                    lastWasDash = true;
                }
            }

            return new string(characters.ToArray()).Trim('-');
        }
    }
}
