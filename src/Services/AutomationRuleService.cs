using System.Text.Json;
using System.Text.Json.Serialization;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Stores the automation rules and their trigger history as JSON under local app data and decides
/// when a rule triggers. Collecting evidence, saving a changed rule and running an action live in
/// AutomationRuleService.Evaluate.cs. Every file read and write goes through FileLock.
/// </summary>
public sealed partial class AutomationRuleService
{
    private const int MaxHistoryEntries = 200;
    private const double BytesPerGigabyte = 1024d * 1024d * 1024d;

    private static readonly object FileLock = new();
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string _folderPath;
    private readonly string _rulesPath;
    private readonly string _historyPath;

    public AutomationRuleService(string? folderPath = null)
    {
        _folderPath = folderPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoNor", "Optimizer");
        _rulesPath = Path.Combine(_folderPath, "automation-rules.json");
        _historyPath = Path.Combine(_folderPath, "automation-rule-history.json");
    }

    /// <summary>
    /// Returns one rule per condition: the stored rule where one exists, otherwise the built-in
    /// default (off, notify only). Missing defaults are written back so rule ids stay stable.
    /// </summary>
    public List<AutomationRuleDefinition> GetRules()
    {
        lock (FileLock)
        {
            var stored = ReadJson<AutomationRuleDocument>(_rulesPath)?.Rules.Where(rule => rule is not null).ToList() ?? [];
            var missing = CreateDefaultRules().Where(rule => stored.All(item => item.Condition != rule.Condition)).ToList();
            if (missing.Count > 0)
            {
                stored.AddRange(missing);
                WriteJson(_rulesPath, new AutomationRuleDocument { Rules = stored });
            }

            return stored.OrderBy(rule => rule.Condition).ToList();
        }
    }

    /// <summary>
    /// Newest triggers first, at most maxEntries of them.
    /// </summary>
    public List<AutomationRuleTriggerEntry> GetHistory(int maxEntries)
    {
        lock (FileLock)
        {
            return (ReadJson<AutomationRuleHistoryDocument>(_historyPath)?.Entries ?? [])
                .Where(entry => entry is not null)
                .OrderByDescending(entry => entry.TriggeredAt)
                .Take(Math.Max(1, maxEntries))
                .ToList();
        }
    }

    /// <summary>
    /// True when the observed value meets the rule's threshold in the condition's unit; free
    /// space matches below the threshold, every other condition at or above it.
    /// </summary>
    public static bool IsMatch(AutomationRuleCondition condition, double observedValue, double threshold) => condition switch
    {
        AutomationRuleCondition.LowSystemDriveFreePercent => observedValue < threshold,
        _ => observedValue >= threshold
    };

    /// <summary>
    /// Records one observation on the rule and returns true when it triggers: the value must match
    /// on ConsecutiveMatchesRequired evaluations in a row and the cooldown since the last trigger
    /// must have passed. A non-match resets the run; a trigger starts a new one.
    /// </summary>
    public static bool ApplyObservation(AutomationRuleDefinition rule, double observedValue, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(rule);
        rule.LastEvaluatedAt = now;
        rule.LastObservedValue = observedValue;

        if (!IsMatch(rule.Condition, observedValue, rule.Threshold))
        {
            rule.ConsecutiveMatches = 0;
            return false;
        }

        rule.ConsecutiveMatches++;
        if (rule.ConsecutiveMatches < Math.Max(1, rule.ConsecutiveMatchesRequired))
            return false;

        // Inside the cooldown the run of matches is kept, so the rule triggers on the first
        // matching evaluation after the cooldown ends.
        if (rule.LastTriggeredAt is { } lastTriggered && now - lastTriggered < TimeSpan.FromHours(Math.Max(1, rule.CooldownHours)))
            return false;

        rule.LastTriggeredAt = now;
        rule.ConsecutiveMatches = 0;
        return true;
    }

    private static List<AutomationRuleDefinition> CreateDefaultRules() =>
    [
        CreateDefault("3f0c7a51-2a7e-4b7c-9a01-000000000001", "Low system drive space", "Watches free space on the Windows drive.", AutomationRuleCondition.LowSystemDriveFreePercent, 15),
        CreateDefault("3f0c7a51-2a7e-4b7c-9a01-000000000002", "Safe cleanup opportunity", "Watches how much recommended safe cleanup is available.", AutomationRuleCondition.CleanupOpportunityBytes, 5),
        CreateDefault("3f0c7a51-2a7e-4b7c-9a01-000000000003", "Performance baseline drop", "Watches the Performance Baseline score against the saved baseline.", AutomationRuleCondition.PerformanceScoreDropPoints, 10),
        CreateDefault("3f0c7a51-2a7e-4b7c-9a01-000000000004", "High memory use", "Watches memory in use at evaluation time.", AutomationRuleCondition.MemoryUsedPercent, 85),
        CreateDefault("3f0c7a51-2a7e-4b7c-9a01-000000000005", "Many startup items", "Watches how many startup items are enabled.", AutomationRuleCondition.EnabledStartupItemCount, 15),
        CreateDefault("3f0c7a51-2a7e-4b7c-9a01-000000000006", "Windows reliability incidents", "Watches Windows reliability incidents over the last 7 days.", AutomationRuleCondition.ReliabilityIncidentCount, 3)
    ];

    private static AutomationRuleDefinition CreateDefault(string id, string name, string description, AutomationRuleCondition condition, double threshold) => new()
    {
        Id = Guid.Parse(id),
        Name = name,
        Description = description,
        Condition = condition,
        Threshold = threshold,
        Action = AutomationRuleAction.NotifyOnly
    };

    private void StoreRule(AutomationRuleDefinition rule)
    {
        lock (FileLock)
        {
            var rules = ReadJson<AutomationRuleDocument>(_rulesPath)?.Rules.Where(item => item is not null).ToList() ?? [];
            var index = rules.FindIndex(item => item.Id == rule.Id);
            if (index >= 0) rules[index] = rule; else rules.Add(rule);
            WriteJson(_rulesPath, new AutomationRuleDocument { Rules = rules });
        }
    }

    private void StoreEvaluation(IReadOnlyList<AutomationRuleDefinition> evaluatedRules, IReadOnlyList<AutomationRuleTriggerEntry> triggers)
    {
        lock (FileLock)
        {
            var rules = ReadJson<AutomationRuleDocument>(_rulesPath)?.Rules.Where(item => item is not null).ToList() ?? [];
            foreach (var rule in evaluatedRules)
            {
                var index = rules.FindIndex(item => item.Id == rule.Id);
                if (index >= 0) rules[index] = rule; else rules.Add(rule);
            }
            WriteJson(_rulesPath, new AutomationRuleDocument { Rules = rules });

            if (triggers.Count == 0)
                return;

            var history = ReadJson<AutomationRuleHistoryDocument>(_historyPath)?.Entries.Where(item => item is not null).ToList() ?? [];
            history.AddRange(triggers);
            WriteJson(_historyPath, new AutomationRuleHistoryDocument
            {
                Entries = history.OrderByDescending(item => item.TriggeredAt).Take(MaxHistoryEntries).ToList()
            });
        }
    }

    private static T? ReadJson<T>(string path) where T : class
    {
        try
        {
            if (!File.Exists(path))
                return null;
            var json = File.ReadAllText(path);
            return string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<T>(json, JsonOptions);
        }
        catch (Exception ex)
        {
            // A corrupt file reads as empty; the next write replaces it.
            GalnoNorDiagnosticLogService.LogException("AutomationRules.Read", ex);
            return null;
        }
    }

    private void WriteJson<T>(string path, T value)
    {
        Directory.CreateDirectory(_folderPath);
        var tempPath = path + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(value, JsonOptions));
        File.Move(tempPath, path, overwrite: true);
    }
}
