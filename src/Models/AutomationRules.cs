/*
 * Data types for threshold-based automation rules: a rule definition pairing a measured condition
 * and threshold with an action, plus counters and timestamps for matching and cooldown; a trigger
 * entry recording one firing; an evaluation result that tallies a pass over the rules; wrapper
 * documents that hold the rule and history lists as single root objects; and a regression result.
 * Display text is derived from stored fields on each read, with the condition choosing how the
 * threshold is worded.
 */
namespace GalnoNor.Optimizer.Models;

public sealed class AutomationRuleDefinition
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public AutomationRuleCondition Condition { get; set; }
    public double Threshold { get; set; }
    public AutomationRuleAction Action { get; set; }
    public bool IsEnabled { get; set; }
    /// <summary>
    /// A newly constructed rule carries one required match and a 24-hour cooldown until these are
    /// set.
    /// </summary>
    public int ConsecutiveMatchesRequired { get; set; } = 1;
    public int ConsecutiveMatches { get; set; }
    public int CooldownHours { get; set; } = 24;
    public DateTimeOffset? LastTriggeredAt { get; set; }
    public DateTimeOffset? LastEvaluatedAt { get; set; }
    public double? LastObservedValue { get; set; }

    /// <summary>
    /// The "D" format gives the hyphenated 32-digit form of the identifier.
    /// </summary>
    public string IdText => Id.ToString("D");
    public string StateText => IsEnabled ? "ENABLED" : "OFF";

    /// <summary>
    /// Each condition picks its own unit and rounding: "0.#" keeps one decimal, so a free-space
    /// threshold of 12.5 reads "Below 12.5% free", while the count conditions use "0", so 3.6 reads
    /// as 4; conditions not listed fall back to the bare number with up to two decimals.
    /// </summary>
    public string ThresholdText => Condition switch
    {
        AutomationRuleCondition.LowSystemDriveFreePercent => $"Below {Threshold:0.#}% free",
        AutomationRuleCondition.CleanupOpportunityBytes => $"At least {Threshold:0.#} GB safe cleanup",
        AutomationRuleCondition.PerformanceScoreDropPoints => $"Drop of {Threshold:0.#}+ points",
        AutomationRuleCondition.MemoryUsedPercent => $"At least {Threshold:0.#}% memory used",
        AutomationRuleCondition.EnabledStartupItemCount => $"At least {Threshold:0} enabled items",
        AutomationRuleCondition.ReliabilityIncidentCount => $"At least {Threshold:0} incidents / 7 days",
        _ => Threshold.ToString("0.##")
    };

    public string ActionText => Action switch
    {
        AutomationRuleAction.NotifyOnly => "Notify only",
        AutomationRuleAction.ReviewSafeCleanup => "Review safe cleanup",
        AutomationRuleAction.RunRecommendedSafeCleanup => "Run recommended safe cleanup",
        AutomationRuleAction.ReviewPerformanceBaseline => "Review Performance Baseline",
        AutomationRuleAction.ReviewStartup => "Review Startup Manager",
        AutomationRuleAction.ReviewReliability => "Review Windows Reliability",
        AutomationRuleAction.ReviewBackgroundApps => "Review Background Apps",
        _ => Action.ToString()
    };

    /// <summary>
    /// Null means the rule has never recorded an observation; otherwise the value is shown with up
    /// to two decimals.
    /// </summary>
    public string LastObservedText => LastObservedValue is null ? "Not evaluated yet" : $"Last observed: {LastObservedValue.Value:0.##}";
}

public sealed class AutomationRuleTriggerEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTimeOffset TriggeredAt { get; set; } = DateTimeOffset.Now;
    public Guid RuleId { get; set; }
    public string RuleName { get; set; } = string.Empty;
    public AutomationRuleCondition Condition { get; set; }
    public AutomationRuleAction Action { get; set; }
    public double ObservedValue { get; set; }
    public double Threshold { get; set; }
    public string Summary { get; set; } = string.Empty;
    public string Evidence { get; set; } = string.Empty;
    public bool ActionExecuted { get; set; }
    public bool ActionSucceeded { get; set; }

    public string IdText => Id.ToString("D");
    public string TriggeredText => TriggeredAt.LocalDateTime.ToString("g");
    /// <summary>
    /// An entry whose action did not run reads as a review recommendation, whatever ActionSucceeded
    /// holds.
    /// </summary>
    public string ResultText => ActionExecuted
        ? (ActionSucceeded ? "Action completed" : "Action needs review")
        : "Review recommended";
}

public sealed class AutomationRuleEvaluationResult
{
    public DateTimeOffset EvaluatedAt { get; set; } = DateTimeOffset.Now;
    public int EvaluatedRuleCount { get; set; }
    public int MatchedRuleCount { get; set; }
    public int TriggeredRuleCount { get; set; }
    public int AutomaticActionCount { get; set; }
    public List<AutomationRuleTriggerEntry> Triggers { get; set; } = [];

    public string Summary => $"Evaluated {EvaluatedRuleCount} rule(s) • {TriggeredRuleCount} triggered • {AutomaticActionCount} automatic safe action(s)";
}

public sealed class AutomationRuleDocument
{
    public List<AutomationRuleDefinition> Rules { get; set; } = [];
}

public sealed class AutomationRuleHistoryDocument
{
    public List<AutomationRuleTriggerEntry> Entries { get; set; } = [];
}

public sealed class AutomationRulesRegressionResult
{
    public List<string> Passed { get; set; } = [];
    public List<string> Failed { get; set; } = [];
    /// <summary>
    /// True when nothing failed, including when no checks were recorded at all.
    /// </summary>
    public bool AllPassed => Failed.Count == 0;
    public int TotalCount => Passed.Count + Failed.Count;
    /// <summary>
    /// Shows passed over total, so 4 passed and 1 failed reads "4/5".
    /// </summary>
    public string Summary => $"{Passed.Count}/{TotalCount}";
}
