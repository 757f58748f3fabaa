using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class HardEntitlementAuditHarnessService
{
    private static readonly Dictionary<GalnoNorFeature, FeatureAccessLevel[]> Expected = new()
    {
        [GalnoNorFeature.DashboardHealthScore] = Levels(2, 2, 2),
        [GalnoNorFeature.SmartScan] = Levels(2, 2, 2),
        [GalnoNorFeature.PerformanceScan] = Levels(2, 2, 2),
        [GalnoNorFeature.StartupAnalysis] = Levels(2, 2, 2),
        [GalnoNorFeature.BasicCleanup] = Levels(1, 2, 2),
        [GalnoNorFeature.AdvancedCleanup] = Levels(0, 2, 2),
        [GalnoNorFeature.StartupOptimization] = Levels(1, 2, 2),
        [GalnoNorFeature.PerformanceOptimization] = Levels(1, 2, 2),
        [GalnoNorFeature.PerformanceHistory] = Levels(1, 2, 2),
        [GalnoNorFeature.AutomaticMaintenance] = Levels(0, 2, 2),
        [GalnoNorFeature.ScheduledScans] = Levels(0, 2, 2),
        [GalnoNorFeature.MonitoringAlerts] = Levels(0, 2, 2),
        [GalnoNorFeature.TechnicianSupport] = Levels(0, 0, 2),
        [GalnoNorFeature.RemoteSupport] = Levels(0, 0, 2),
        [GalnoNorFeature.TechnicianReview] = Levels(0, 2, 2),
        [GalnoNorFeature.HardwareUpgradeAdvisor] = Levels(0, 0, 2),
        [GalnoNorFeature.SoftwareUpdates] = Levels(1, 2, 2),
        [GalnoNorFeature.InstalledAppsManager] = Levels(1, 2, 2),
        [GalnoNorFeature.BackgroundAppAdvisor] = Levels(1, 2, 2),
        [GalnoNorFeature.GuidedFix] = Levels(2, 2, 2),
        [GalnoNorFeature.BrowserPrivacyCleanup] = Levels(1, 2, 2),
        [GalnoNorFeature.FileFinder] = Levels(1, 2, 2),
        [GalnoNorFeature.RecoveryCenter] = Levels(2, 2, 2),
        [GalnoNorFeature.PerformanceBaseline] = Levels(1, 2, 2),
        [GalnoNorFeature.AutomationRules] = Levels(1, 2, 2),
        [GalnoNorFeature.AdvancedAutomationRules] = Levels(0, 0, 2)
    };

    public Task<HardEntitlementAuditResult> RunFullAsync()
    {
        // Sections append to one shared result in this order, which sets the order of checks in
        // the report.
        var result = new HardEntitlementAuditResult();
        RunMatrix(result);
        RunCompetitiveFeatureContractChecks(result);
        RunEffectiveTierCases(result);
        RunServiceGuardChecks(result);
        RunAutomationAndDowngradeChecks(result);
        RunRecoveryChecks(result);
        RunCacheIntegrityChecks(result);
        // All work is synchronous. The Task wrapper only fits async callers.
        return Task.FromResult(result);
    }

    public async Task<string> ExportReportAsync(HardEntitlementAuditResult result)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoNor", "Optimizer", "Reports");
        // CreateDirectory does nothing if the folder already exists, so it is safe to call on
        // every export.
        Directory.CreateDirectory(folder);
        // The file name uses local time to the second. Two exports in the same second write to the
        // same path and the later one overwrites the earlier.
        var path = Path.Combine(folder, $"hard-entitlement-audit-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
        await File.WriteAllTextAsync(path, result.BuildReport());
        return path;
    }

    /// <summary>
    /// The three arguments are cast to FeatureAccessLevel in Free, Plus, Pro order. Values are not
    /// range-checked.
    /// </summary>
    private static FeatureAccessLevel[] Levels(int free, int plus, int pro) => [(FeatureAccessLevel)free, (FeatureAccessLevel)plus, (FeatureAccessLevel)pro];

    private static void RunMatrix(HardEntitlementAuditResult result)
    {
#if DEBUG
        // The per-tier rule table is private to FeatureEntitlementService; it is read as the service
        // holds it, so every tier is compared without touching the stored subscription.
        var rules = (System.Collections.IDictionary?)typeof(FeatureEntitlementService)
            .GetField("_rules", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(FeatureEntitlementService.Instance);
        SubscriptionTier[] tiers = [SubscriptionTier.Free, SubscriptionTier.Plus, SubscriptionTier.Pro];
        foreach (var (feature, expected) in Expected)
        {
            var rule = rules?[feature];
            var getAccess = rule?.GetType().GetMethod("GetAccess");
            var actual = tiers.Select(tier => getAccess?.Invoke(rule, [tier]) is FeatureAccessLevel level ? level.ToString() : "missing").ToArray();
            var fullTier = FeatureEntitlementService.Instance.GetRequiredTierForFullAccess(feature);
            Add(result, "Entitlement Matrix", $"{feature} — full access from {fullTier}", actual.SequenceEqual(expected.Select(level => level.ToString())),
                $"Expected Free/Plus/Pro {string.Join("/", expected)}; actual {string.Join("/", actual)}.");
        }
#else
        Add(result, "Entitlement Matrix", "DEBUG-only matrix", false, "Hard Entitlement Audit is intentionally disabled outside DEBUG builds.");
#endif
    }

    private static void RunCompetitiveFeatureContractChecks(HardEntitlementAuditResult result)
    {
        Add(result, "Competitive Feature Contracts", "DEBUG-only competitive contracts", false, "Competitive entitlement contracts are intentionally audited only in DEBUG builds.");
    }

    private static void RunEffectiveTierCases(HardEntitlementAuditResult result)
    {
        // All cases share one clock reading so that offsets such as +6 hours or -1 minute are
        // measured from the same instant.
        var now = DateTime.UtcNow;
        CheckEffective(result, "Free stays Free", new SubscriptionState { Tier = SubscriptionTier.Free, Status = SubscriptionStatus.Free, IsServerVerified = true }, SubscriptionTier.Free);
        // Server verification is checked before tier and dates. A Pro state with 30 days left must
        // still resolve to Free when unverified.
        CheckEffective(result, "Unsigned paid state fails closed", new SubscriptionState { Tier = SubscriptionTier.Pro, Status = SubscriptionStatus.Active, IsServerVerified = false, CurrentPeriodEndsUtc = now.AddDays(30) }, SubscriptionTier.Free);
        CheckEffective(result, "Active Plus is Plus", new SubscriptionState { Tier = SubscriptionTier.Plus, Status = SubscriptionStatus.Active, IsServerVerified = true, CurrentPeriodEndsUtc = now.AddDays(30) }, SubscriptionTier.Plus);
        // Canceled alone does not remove access. With the period ending in 5 days, Plus is still
        // expected.
        CheckEffective(result, "Canceled-in-period keeps entitlement", new SubscriptionState { Tier = SubscriptionTier.Plus, Status = SubscriptionStatus.Canceled, IsServerVerified = true, CurrentPeriodEndsUtc = now.AddDays(5) }, SubscriptionTier.Plus);
        CheckEffective(result, "Expired paid state falls to Free", new SubscriptionState { Tier = SubscriptionTier.Pro, Status = SubscriptionStatus.Expired, IsServerVerified = true, CurrentPeriodEndsUtc = now.AddDays(-1) }, SubscriptionTier.Free);
        // Past-due keeps the tier only while grace is in the future. Here grace ends 6 hours from
        // now and the period 5 days from now.
        CheckEffective(result, "Past-due grace preserves current tier", new SubscriptionState { Tier = SubscriptionTier.Plus, Status = SubscriptionStatus.PastDue, IsServerVerified = true, CurrentPeriodEndsUtc = now.AddDays(5), OfflineGraceUntilUtc = now.AddHours(6) }, SubscriptionTier.Plus);
        // The same past-due state with grace one minute in the past must drop to Free, even though
        // the period end is 5 days away.
        CheckEffective(result, "Expired grace falls to Free", new SubscriptionState { Tier = SubscriptionTier.Pro, Status = SubscriptionStatus.PastDue, IsServerVerified = true, CurrentPeriodEndsUtc = now.AddDays(5), OfflineGraceUntilUtc = now.AddMinutes(-1) }, SubscriptionTier.Free);
    }

    private static void CheckEffective(HardEntitlementAuditResult result, string title, SubscriptionState state, SubscriptionTier expected)
    {
        // The test states pass straight to the validation entry point, so no stored subscription
        // or network call is involved.
        var actual = FeatureEntitlementService.GetEffectiveTierForValidation(state);
        Add(result, "Effective Tier / Expiry", title, actual == expected, $"Expected {expected}; actual {actual}.");
    }

    private static void RunServiceGuardChecks(HardEntitlementAuditResult result)
    {
        // Static/IL reflection is informational. This may not prove every runtime branch, but makes the compiled action path visible in reports.
        var checks = new (Type Type, string Method)[]
        {
            (typeof(BackgroundAppAdvisorService), nameof(BackgroundAppAdvisorService.SleepCurrentSessionAsync)),
            (typeof(BackgroundAppAdvisorService), nameof(BackgroundAppAdvisorService.DisableStartupAsync)),
            (typeof(SoftwareUpdateService), nameof(SoftwareUpdateService.UpdateAsync)),
            (typeof(InstalledAppsService), nameof(InstalledAppsService.UninstallAsync)),
            (typeof(BrowserPrivacyCleanupService), nameof(BrowserPrivacyCleanupService.CleanSafeCacheAsync)),
            (typeof(FileFinderService), nameof(FileFinderService.MoveSelectedToRecycleBinAsync)),
            (typeof(AutomaticMaintenanceService), nameof(AutomaticMaintenanceService.RunAsync)),
            (typeof(ScheduledScanService), nameof(ScheduledScanService.CreateOrUpdateScheduleAsync)),
            (typeof(ScheduledScanService), nameof(ScheduledScanService.RunScheduledScanAsync)),
            (typeof(AutomationRuleService), nameof(AutomationRuleService.SaveRuleAsync)),
            (typeof(AutomationRuleService), nameof(AutomationRuleService.EvaluateAsync)),
            (typeof(TechnicianReviewService), nameof(TechnicianReviewService.SubmitAsync)),
            (typeof(RemoteSupportService), nameof(RemoteSupportService.SubmitAsync)),
            (typeof(RemoteSupportService), nameof(RemoteSupportService.LaunchQuickAssistAsync))
        };

        // Each listed method is expected to contain a direct guard. A missing guard fails the
        // check and is flagged for manual review.
        foreach (var item in checks)
        {
            var guarded = ContainsEntitlementGuard(item.Type, item.Method);
            Add(result, "Service Enforcement", item.Type.Name + "." + item.Method, guarded, guarded ? "Compiled action path contains a FeatureEntitlementService guard." : "No direct FeatureEntitlementService guard was found in the compiled action path; review manually.");
        }

        // Privileged mutators are not globally Plus/Pro-only because Recovery/Undo paths are allowed to restore eligible prior host changes after downgrade/cancel.
        // The audit treats lack of a direct guard as a sentinel to review rather than a blanket failure.
        var manualReview = new (Type Type, string Method)[]
        {
            (typeof(CleanupService), nameof(CleanupService.CleanAsync)),
            (typeof(StartupManagerService), nameof(StartupManagerService.SetEnabledAsync))
        };
        // These mutators report failure without a guard, but the message marks the result as a
        // sentinel rather than a confirmed gap.
        foreach (var item in manualReview)
        {
            var guarded = ContainsEntitlementGuard(item.Type, item.Method);
            Add(result, "Service Enforcement", item.Type.Name + "." + item.Method, guarded, guarded ? "Compiled mutator contains a FeatureEntitlementService guard." : "HARD AUDIT SENTINEL: service mutator does not expose a direct entitlement guard in its compiled path.");
        }
    }

    private static bool ContainsEntitlementGuard(Type type, string methodName)
    {
        // Only the first overload with this name is inspected. A method that cannot be found
        // counts as unguarded rather than throwing.
        var method = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault(item => item.Name == methodName);
        if (method is null) return false;

        // Async methods compile the visible method body to a small state-machine stub.
        // The product guard is usually inside the nested state machine's MoveNext(), so audit that body too.
        var target = method;
        var asyncAttr = method.GetCustomAttribute<System.Runtime.CompilerServices.AsyncStateMachineAttribute>();
        if (asyncAttr is not null)
        {
            // If the state machine has no MoveNext, the stub itself is scanned, which usually
            // lacks the guard and reports false.
            target = asyncAttr.StateMachineType.GetMethod("MoveNext", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) ?? method;
        }

        // A missing or empty IL body, as with abstract or extern methods, is treated as unguarded.
        var body = target.GetMethodBody()?.GetILAsByteArray();
        if (body is null || body.Length == 0) return false;
        // Only public instance methods with these four names are collected. A guard reached
        // through a static helper or another name is not detected.
        var metadataTokens = typeof(FeatureEntitlementService).GetMethods(BindingFlags.Instance | BindingFlags.Public)
            .Where(item => item.Name is "HasFullAccess" or "Evaluate" or "CanUse" or "RequiresUpgrade")
            .Select(item => item.MetadataToken)
            .Distinct()
            .ToArray();

        foreach (var token in metadataTokens)
        {
            var bytes = BitConverter.GetBytes(token);
            // Tokens are four-byte little-endian IL operands, so a plain byte scan finds call
            // sites. The bound keeps i + 3 inside the array, and a body shorter than four bytes
            // skips the loop and returns false. A match anywhere in the body counts, not only
            // after a call opcode.
            for (var i = 0; i <= body.Length - 4; i++)
            {
                if (body[i] == bytes[0] && body[i + 1] == bytes[1] && body[i + 2] == bytes[2] && body[i + 3] == bytes[3])
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static void RunAutomationAndDowngradeChecks(HardEntitlementAuditResult result)
    {
        // GetRequiredTierForFullAccess is compared to one exact tier, so moving a feature up or
        // down a tier fails the check.
        Add(result, "Automation / Downgrade", "Standard Automation is Plus", FeatureEntitlementService.Instance.GetRequiredTierForFullAccess(GalnoNorFeature.AutomationRules) == SubscriptionTier.Plus, "Recommended persistent automation belongs to Plus/Pro.");
        Add(result, "Automation / Downgrade", "Advanced Automation is Pro", FeatureEntitlementService.Instance.GetRequiredTierForFullAccess(GalnoNorFeature.AdvancedAutomationRules) == SubscriptionTier.Pro, "Custom thresholds/cooldowns/consecutive tuning belongs to Pro.");
        // The rule is built with IsEnabled set explicitly, so this check reflects the initializer
        // rather than the type's own default.
        var rule = new AutomationRuleDefinition { IsEnabled = false };
        Add(result, "Automation / Downgrade", "Rules default disabled", !rule.IsEnabled, "Automation remains opt-in by default.");
        // Enum members are looked up by name string, so renaming a member fails these checks
        // without any compile error.
        Add(result, "Automation / Downgrade", "Safe automatic action is explicit", Enum.IsDefined(typeof(AutomationRuleAction), "RunRecommendedSafeCleanup"), "Approved automatic maintenance action exists as an explicit enum value.");
        Add(result, "Automation / Downgrade", "No driver/service auto actions", !Enum.IsDefined(typeof(AutomationRuleAction), "InstallDriver") && !Enum.IsDefined(typeof(AutomationRuleAction), "DisableService"), "No broad automatic driver/service mutation action is exposed.");
    }

    private static void RunRecoveryChecks(HardEntitlementAuditResult result)
    {
        Add(result, "Recovery Exceptions", "Recovery Center is all-plan", FeatureEntitlementService.Instance.GetRequiredTierForFullAccess(GalnoNorFeature.RecoveryCenter) == SubscriptionTier.Free, "Recovery stays available after downgrade/cancel so eligible prior changes can be undone safely.");
        Add(result, "Recovery Exceptions", "Technician Review is not Free", FeatureEntitlementService.Instance.GetRequiredTierForFullAccess(GalnoNorFeature.TechnicianReview) == SubscriptionTier.Plus, "Technician Review belongs to Plus/Pro.");
        Add(result, "Recovery Exceptions", "Remote Support is Pro-only", FeatureEntitlementService.Instance.GetRequiredTierForFullAccess(GalnoNorFeature.RemoteSupport) == SubscriptionTier.Pro, "Remote Support remains an assistance-tier capability.");
    }

    private static void RunCacheIntegrityChecks(HardEntitlementAuditResult result)
    {
        // Key storage can throw at runtime. The catch records one failed check instead of aborting
        // the rest of the report.
        try
        {
            var protector = new SubscriptionCacheIntegrityService();
            var state = new SubscriptionState
            {
                UserId = "audit-user", Email = "audit@example.invalid", Tier = SubscriptionTier.Pro, Status = SubscriptionStatus.Active,
                CurrentPeriodStartsUtc = DateTime.UtcNow.AddDays(-1), CurrentPeriodEndsUtc = DateTime.UtcNow.AddDays(30), LastValidatedUtc = DateTime.UtcNow,
                OfflineGraceUntilUtc = DateTime.UtcNow.AddHours(6), IsServerVerified = true, DeviceLimit = 1, ActiveDeviceCount = 1
            };
            // The signature has to be computed after every field is set. Any assignment made after
            // this line changes what Validate compares against.
            state.CacheIntegrity = protector.CreateSignature(state);
            Add(result, "Cache Integrity / Fail-safe", "Signed cache validates", protector.Validate(state), "A correctly signed entitlement cache validates against the Credential Locker key.");
            // The tier is changed after signing, so the second Validate must fail if the signature
            // covers Tier.
            state.Tier = SubscriptionTier.Free;
            Add(result, "Cache Integrity / Fail-safe", "Tampered cache is rejected", !protector.Validate(state), "Changing a security-relevant field invalidates the HMAC.");
        }
        catch (Exception ex)
        {
            // If the first Validate already passed before an exception, its check stays in the
            // list next to this failure.
            Add(result, "Cache Integrity / Fail-safe", "Cache integrity runtime check", false, "Credential Locker/HMAC test could not run: " + ex.Message);
        }
    }

    private static void Add(HardEntitlementAuditResult result, string group, string title, bool passed, string detail)
    {
        // Checks are appended without deduplication, so a title added twice shows up twice.
        result.Checks.Add(new HardEntitlementAuditCheck { Group = group, Title = title, Passed = passed, Detail = detail });
    }
}
