/*
 * Turns a Performance Action Center summary and optional process metadata into a user-facing
 * recommendation record. Build returns a fixed "continue monitoring" record when no recurring
 * issue exists. Otherwise it picks an app type, fills the type text and detail, then runs
 * ApplyStartupContext before ApplyRecommendation. That order matters because several titles in
 * ApplyRecommendation read SuggestStartupReview, which only ApplyStartupContext sets, and the
 * GalnoNor case clears it afterwards. App type comes from the system classification first, then
 * from keyword matches over combined name and file metadata, then from startup and publisher data.
 * No state is kept between calls.
 */
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class PerformanceActionRecommendationService
{
    public PerformanceActionRecommendation Build(PerformanceActionCenterSummary actionCenter, ProcessIntelligenceResult? intelligence)
    {
        // With no recurring issue, none of the helpers run. Incident History is suggested only
        // when the 30-day count is above zero.
        if (!actionCenter.HasRecurringIssue)
        {
            return new PerformanceActionRecommendation
            {
                AppType = PerformanceAppTypeKind.Unknown,
                AppTypeText = "No recurring issue",
                AppTypeDetail = "GalnoNor only generates app-specific recommendations after a recurring incident pattern is detected.",
                RecommendationTitle = "Continue monitoring",
                RecommendationDetail = "No app family has reached the recurring-incident threshold. Keep monitoring and review any future sustained-pressure incidents.",
                StartupContextText = "Not applicable",
                StartupContextDetail = "No recurring app family is currently being evaluated.",
                SafetyNote = "No action is needed from the Performance Action Center right now.",
                SuggestIncidentHistory = actionCenter.IncidentCount30Days > 0
            };
        }

        // Both conditions are required. A contributor that is observed but has a process id of 0
        // gets no Process Details or File Location suggestion.
        var hasLiveProcess = actionCenter.ContributorCurrentlyObserved && actionCenter.RepresentativeProcessId > 0;
        var appType = DetermineAppType(actionCenter.ContributorName, intelligence);
        var recommendation = new PerformanceActionRecommendation
        {
            AppType = appType,
            AppTypeText = BuildAppTypeText(appType),
            AppTypeDetail = BuildAppTypeDetail(appType, intelligence),
            SuggestProcessDetails = hasLiveProcess,
            SuggestFileLocation = hasLiveProcess,
            SuggestTaskManager = true,
            SuggestIncidentHistory = true
        };

        // Must run before ApplyRecommendation, whose Background, Microsoft and third-party titles
        // branch on the SuggestStartupReview value set here.
        ApplyStartupContext(recommendation, intelligence);
        ApplyRecommendation(recommendation, actionCenter, intelligence);
        return recommendation;
    }

    /// <summary>
    /// Order sets precedence. GalnoNor and Windows system classification win over any name match,
    /// and name heuristics win over a startup match and publisher classes. For example, a
    /// startup-matched "OneDrive Sync" process becomes BackgroundUtility, not StartupApplication.
    /// </summary>
    private static PerformanceAppTypeKind DetermineAppType(string contributorName, ProcessIntelligenceResult? intelligence)
    {
        if (intelligence?.Classification == ProcessClassificationKind.GalnoNor)
        {
            return PerformanceAppTypeKind.GalnoNor;
        }

        if (intelligence?.Classification == ProcessClassificationKind.WindowsSystem)
        {
            return PerformanceAppTypeKind.WindowsSystem;
        }

        // Null intelligence leaves only the contributor name to search, so the keyword checks can
        // still classify it.
        var searchable = BuildSearchableText(contributorName, intelligence);

        // Matching is by substring, and the groups are tested in order. For example, a contributor
        // named "Chrome Updater" hits "chrome" first and becomes BrowserOrWebRuntime, not
        // BackgroundUtility. Because CompanyName is part of the searched text, publisher text
        // alone can also produce a match.
        if (ContainsAny(searchable, "chrome", "msedge", "edgewebview", "msedgewebview", "webview2", "firefox", "brave", "opera", "vivaldi", "browser"))
        {
            return PerformanceAppTypeKind.BrowserOrWebRuntime;
        }

        if (ContainsAny(searchable, "steam", "epicgameslauncher", "epic games", "battle.net", "battlenet", "riotclient", "riot client", "xboxpcapp", "xbox app", "robloxplayer", "roblox player", "game launcher", "launcher"))
        {
            return PerformanceAppTypeKind.GameOrLauncher;
        }

        // Substring matching makes "update" cover "updater" as well. "sync" matches any name
        // containing that sequence.
        if (ContainsAny(searchable, "helper", "updater", "update", "agent", "tray", "sync", "utility", "service host", "background"))
        {
            return PerformanceAppTypeKind.BackgroundUtility;
        }

        // This is reached only when no keyword group matched. A startup-matched process whose name
        // contains a utility term is therefore classified before this check.
        if (intelligence?.StartupMatchFound == true)
        {
            return PerformanceAppTypeKind.StartupApplication;
        }

        if (intelligence?.Classification == ProcessClassificationKind.MicrosoftApplication)
        {
            return PerformanceAppTypeKind.MicrosoftApplication;
        }

        // A process with an unknown publisher is grouped with third-party applications rather than
        // falling through to Unknown.
        if (intelligence?.Classification == ProcessClassificationKind.ThirdPartyApplication
            || intelligence?.Classification == ProcessClassificationKind.ApplicationPublisherUnknown)
        {
            return PerformanceAppTypeKind.ThirdPartyApplication;
        }

        // This is the result when intelligence is null and no keyword matched, and also when the
        // classification is one not listed above.
        return PerformanceAppTypeKind.Unknown;
    }

    /// <summary>
    /// Sets the startup text, the detail and SuggestStartupReview together. The checks return early
    /// in order: missing metadata, Windows component, then no startup match. Startup review is
    /// suggested only when a match exists and the process is not a Windows component.
    /// </summary>
    private static void ApplyStartupContext(PerformanceActionRecommendation recommendation, ProcessIntelligenceResult? intelligence)
    {
        if (intelligence is null)
        {
            recommendation.StartupContextText = "Not confirmed";
            recommendation.StartupContextDetail = "The recurring app family is not currently available for a Startup Manager relationship check.";
            recommendation.SuggestStartupReview = false;
            return;
        }

        if (intelligence.Classification == ProcessClassificationKind.WindowsSystem)
        {
            recommendation.StartupContextText = "Windows component";
            recommendation.StartupContextDetail = "GalnoNor does not recommend changing Windows system-component startup behavior from this performance finding.";
            recommendation.SuggestStartupReview = false;
            return;
        }

        if (!intelligence.StartupMatchFound)
        {
            recommendation.StartupContextText = "Not matched";
            // The detail falls back to whatever status text the intelligence lookup supplied, so
            // it explains why no match was found.
            recommendation.StartupContextDetail = intelligence.StartupStatusText;
            recommendation.SuggestStartupReview = false;
            return;
        }

        recommendation.StartupContextText = intelligence.StartupEnabled ? "Matched — Enabled" : "Matched — Disabled";
        // This produces text such as "ItemName • Source • Scope". The user sees this only when a
        // startup entry was actually matched.
        recommendation.StartupContextDetail = $"{intelligence.StartupItemName} • {intelligence.StartupSource} • {intelligence.StartupScope}";
        recommendation.SuggestStartupReview = true;
    }

    /// <summary>
    /// Fills the title, detail and safety note from the AppType chosen in Build. It relies on
    /// SuggestStartupReview already being set by ApplyStartupContext.
    /// </summary>
    private static void ApplyRecommendation(PerformanceActionRecommendation recommendation, PerformanceActionCenterSummary actionCenter, ProcessIntelligenceResult? intelligence)
    {
        switch (recommendation.AppType)
        {
            case PerformanceAppTypeKind.WindowsSystem:
                recommendation.RecommendationTitle = "Review the Windows component — do not disable it from this finding";
                recommendation.RecommendationDetail = "Use Process Details and Task Manager to confirm when the pressure occurs. For Windows components, investigate the related Windows feature, update, service, or foreground task rather than treating the executable itself as something to remove.";
                recommendation.SafetyNote = "System classification is a reason for extra caution. GalnoNor will not recommend a Startup Manager change for this component.";
                break;

            case PerformanceAppTypeKind.BrowserOrWebRuntime:
                recommendation.RecommendationTitle = "Review browser tabs, extensions, and active web workloads";
                recommendation.RecommendationDetail = "Browser and web-runtime processes can legitimately use substantial CPU during video, downloads, complex pages, extensions, or embedded app content. Reduce the active workload and confirm whether sustained pressure stops before changing startup behavior.";
                recommendation.SafetyNote = "Use Process Details, Task Manager, and Incident History to confirm the recurring pattern. Startup review is suggested only when GalnoNor finds a matching startup entry.";
                break;

            case PerformanceAppTypeKind.GameOrLauncher:
                recommendation.RecommendationTitle = "Confirm whether the load is expected during gaming or launching";
                recommendation.RecommendationDetail = "Game clients and launchers may create high CPU activity while starting, updating, patching, compiling shaders, or running a game. Compare incidents with when the app was actively in use before deciding that background behavior needs attention.";
                recommendation.SafetyNote = "GalnoNor does not treat high usage during an active game or update as a fault by itself.";
                break;

            case PerformanceAppTypeKind.BackgroundUtility:
                // If a startup entry was matched, the title mentions startup behavior. Otherwise
                // it focuses on background activity.
                recommendation.RecommendationTitle = recommendation.SuggestStartupReview
                    ? "Review this background utility and its startup behavior"
                    : "Review why this utility is repeatedly active in the background";
                recommendation.RecommendationDetail = "Background helpers, agents, updaters, tray apps, and sync utilities can create repeated pressure without being visible in the foreground. Use Process Details and Task Manager first; review Startup Manager only if GalnoNor confirms a matching startup entry.";
                recommendation.SafetyNote = "Do not disable a background utility solely because it appeared in an incident. Confirm what function it provides first.";
                break;

            case PerformanceAppTypeKind.StartupApplication:
                recommendation.RecommendationTitle = "Review the app's Startup Manager entry";
                recommendation.RecommendationDetail = "GalnoNor found this recurring contributor in a supported startup source. Review its startup recommendation and measured startup history before choosing Disable. Existing backup and Undo protections remain in effect.";
                recommendation.SafetyNote = "Startup changes remain user-confirmed. GalnoNor will not disable the entry from the Performance page.";
                break;

            case PerformanceAppTypeKind.GalnoNor:
                recommendation.RecommendationTitle = "Review GalnoNor diagnostics before making any change";
                recommendation.RecommendationDetail = "The recurring contributor is GalnoNor itself. Check whether monitoring, a scan, or another GalnoNor operation was active during the incidents. If pressure repeats while GalnoNor is idle, treat that as an application issue to investigate rather than an optimization target.";
                recommendation.SafetyNote = "GalnoNor should not recommend disabling or terminating itself as an optimization action.";
                // Overrides any startup match, so GalnoNor never suggests reviewing its own
                // startup entry.
                recommendation.SuggestStartupReview = false;
                break;

            case PerformanceAppTypeKind.MicrosoftApplication:
                recommendation.RecommendationTitle = recommendation.SuggestStartupReview
                    ? "Review the Microsoft app and its startup behavior"
                    : "Review the Microsoft app workload";
                recommendation.RecommendationDetail = "Use Process Details and Task Manager to confirm what the application was doing during sustained pressure. Only review startup behavior when GalnoNor has matched the app to a supported startup entry.";
                recommendation.SafetyNote = "Microsoft application classification is informational and does not mean the process should be disabled.";
                break;

            case PerformanceAppTypeKind.ThirdPartyApplication:
                recommendation.RecommendationTitle = recommendation.SuggestStartupReview
                    ? "Review the app and its startup configuration"
                    : "Review the app's repeated resource usage";
                recommendation.RecommendationDetail = "This app family has repeatedly coincided with sustained pressure. Use Process Details, File Location, Task Manager, and Incident History to understand the workload before changing configuration.";
                recommendation.SafetyNote = "Publisher/location metadata is context, not a safety verdict. GalnoNor will not terminate or disable the app automatically.";
                break;

            // This covers Unknown and any type not listed above. It is the only message that
            // includes the contributor name.
            default:
                recommendation.RecommendationTitle = "Gather more process context before making changes";
                recommendation.RecommendationDetail = "GalnoNor has recurring incident evidence for " + actionCenter.ContributorName + ", but the current metadata is not enough to assign a specific app-review category. Use Process Details and Incident History first.";
                recommendation.SafetyNote = "Unknown or unavailable metadata should lead to more review, not automatic removal or disabling.";
                break;
        }
    }

    /// <summary>
    /// These are the display labels for each app type. Any value not listed gets the "needs review"
    /// label.
    /// </summary>
    private static string BuildAppTypeText(PerformanceAppTypeKind appType) => appType switch
    {
        PerformanceAppTypeKind.GalnoNor => "GalnoNor application",
        PerformanceAppTypeKind.WindowsSystem => "Windows system component",
        PerformanceAppTypeKind.BrowserOrWebRuntime => "Browser / web runtime",
        PerformanceAppTypeKind.GameOrLauncher => "Game / launcher",
        PerformanceAppTypeKind.BackgroundUtility => "Background utility",
        PerformanceAppTypeKind.StartupApplication => "Startup application",
        PerformanceAppTypeKind.MicrosoftApplication => "Microsoft application",
        PerformanceAppTypeKind.ThirdPartyApplication => "Third-party application",
        _ => "Unknown / needs review"
    };

    /// <summary>
    /// The three keyword-derived types are prefixed so the user can tell the type came from name
    /// matching rather than classification. For example, a browser match shows "Heuristic app-type
    /// match • " followed by the classification text. Null intelligence uses the fallback text.
    /// </summary>
    private static string BuildAppTypeDetail(PerformanceAppTypeKind appType, ProcessIntelligenceResult? intelligence)
    {
        var classification = intelligence?.ClassificationText ?? "Current process metadata unavailable";

        return appType switch
        {
            PerformanceAppTypeKind.BrowserOrWebRuntime => $"Heuristic app-type match • {classification}",
            PerformanceAppTypeKind.GameOrLauncher => $"Heuristic app-type match • {classification}",
            PerformanceAppTypeKind.BackgroundUtility => $"Heuristic app-type match • {classification}",
            _ => classification
        };
    }

    /// <summary>
    /// Joins six fields with single spaces after turning nulls into empty strings, then lowercases
    /// the result. Because the fields are joined, a multi-word term such as "service host" can also
    /// match across the boundary between two fields.
    /// </summary>
    private static string BuildSearchableText(string contributorName, ProcessIntelligenceResult? intelligence)
        => string.Join(" ",
            contributorName ?? string.Empty,
            intelligence?.ProcessName ?? string.Empty,
            intelligence?.FileName ?? string.Empty,
            intelligence?.ProductName ?? string.Empty,
            intelligence?.FileDescription ?? string.Empty,
            intelligence?.CompanyName ?? string.Empty).ToLowerInvariant();

    /// <summary>
    /// Returns on the first term found anywhere in the value as an ordinal, case-insensitive
    /// substring. An empty term list returns false.
    /// </summary>
    private static bool ContainsAny(string value, params string[] terms)
    {
        foreach (var term in terms)
        {
            if (value.Contains(term, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
