using System.IO.Compression;
using System.Security.Cryptography;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;
using Xunit;

namespace GalnoNor.Optimizer.Tests;

[Collection(nameof(ProcessEnvironmentCollection))]
public sealed class HardwareAdvisorTests
{
    private const long GiB = 1024L * 1024 * 1024;

    private static HardwareUpgradeAdvisorResult ReadyStorageResult(long systemDriveGiB = 256)
    {
        var result = new HardwareUpgradeAdvisorResult();
        result.VerificationProfile.HardwareFingerprint = "fp-test-001";
        result.Inventory.SystemDrive.TotalBytes = systemDriveGiB * GiB;
        result.CandidateRequirements.Add(new ExactPartCandidateRequirement
        {
            Category = "Storage",
            Status = ExactPartCandidateStatus.ReadyForCandidateSearch
        });
        return result;
    }

    // Services capture their data folder when constructed, so the variable only has to hold
    // during construction.
    private static T InTempData<T>(string folder, Func<T> create)
    {
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        try
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            return create();
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
        }
    }

    [Theory]
    [InlineData(256, true, true, true, CandidateMatchVerdict.Rejected)]
    [InlineData(1000, true, false, true, CandidateMatchVerdict.NeedsMoreEvidence)]
    [InlineData(1000, true, true, true, CandidateMatchVerdict.CompatibleCandidateForReview)]
    public void StorageCandidate_VerdictFollowsCapacityThenConfirmations(
        double capacityGb, bool formFactor, bool connector, bool fit, CandidateMatchVerdict expected)
    {
        var folder = Directory.CreateTempSubdirectory("hw-match").FullName;
        var service = InTempData(folder, () => new CandidateMatchService());

        var review = service.EvaluateStorageCandidate(
            ReadyStorageResult(), " Acme ", " X1 ", capacityGb, formFactor, connector, fit, null);

        Assert.Equal(expected, review.Verdict);
        Assert.Equal("Acme", review.Manufacturer);
        Assert.Equal("fp-test-001", review.HardwareFingerprint);
    }

    [Fact]
    public void StorageCandidate_SameMarketedSizeAsSystemDriveIsNotLarger()
    {
        var folder = Directory.CreateTempSubdirectory("hw-match").FullName;
        var service = InTempData(folder, () => new CandidateMatchService());
        var result = ReadyStorageResult();
        result.Inventory.SystemDrive.TotalBytes = 512_000_000_000;

        var review = service.EvaluateStorageCandidate(result, "Acme", "X1", 512, true, true, true, null);

        Assert.Equal(CandidateMatchVerdict.Rejected, review.Verdict);
    }

    [Fact]
    public void StorageCandidate_RefusedWhileRequirementIsNotReady()
    {
        var folder = Directory.CreateTempSubdirectory("hw-match").FullName;
        var service = InTempData(folder, () => new CandidateMatchService());
        var result = ReadyStorageResult();
        result.CandidateRequirements[0].Status = ExactPartCandidateStatus.BlockedFromExactRecommendation;

        Assert.Throws<InvalidOperationException>(() =>
            service.EvaluateStorageCandidate(result, "Acme", "X1", 1000, true, true, true, null));
    }

    [Fact]
    public void DecisionPackage_ExportWritesJsonSummaryAndMatchingHashIntoZip()
    {
        var folder = Directory.CreateTempSubdirectory("hw-package").FullName;
        var (matchService, packageService) = InTempData(folder,
            () => (new CandidateMatchService(), new CandidateDecisionPackageService()));
        var result = ReadyStorageResult();
        var candidate = new CandidateDiscoveryItem { Category = "Storage", Manufacturer = "Acme", Model = "X1" };

        var missingReview = Assert.Throws<InvalidOperationException>(() => packageService.Export(result, candidate));
        Assert.Contains("Evaluate this candidate", missingReview.Message);

        var review = matchService.EvaluateStorageCandidate(result, "Acme", "X1", 1000, true, true, true, null);
        review.DiscoveryItemId = candidate.Id;
        matchService.SaveReview(result, review);

        var export = packageService.Export(result, candidate);

        Assert.StartsWith(folder, export.FolderPath);
        using var zip = ZipFile.OpenRead(export.ZipPath);
        Assert.Equal(
            new[] { "candidate-decision-package.json", "candidate-decision-package.sha256.txt", "candidate-decision-summary.txt" },
            zip.Entries.Select(entry => entry.Name).OrderBy(name => name, StringComparer.Ordinal));
        var expectedHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(export.JsonPath)));
        Assert.StartsWith(expectedHash, File.ReadAllText(export.HashPath), StringComparison.OrdinalIgnoreCase);
    }

    // A failing row also fails every check after the one it names, so the message shows which comes first.
    [Theory]
    [InlineData(false, false, false, "slow", "Sign in")]
    [InlineData(true, false, false, "slow", "requires GalnoNor Pro")]
    [InlineData(true, true, false, "  slow   ", "at least 10")]
    [InlineData(true, true, false, "Laptop freezes after login", "Confirm that you understand")]
    [InlineData(true, true, true, "Laptop freezes after login", "")]
    public void RemoteSupportRequest_ChecksSignInThenPlanThenDescriptionThenConsent(
        bool signedIn, bool pro, bool consent, string summary, string expected)
    {
        var message = RemoteSupportService.ValidateRequest(signedIn, pro, consent, summary);

        if (expected.Length == 0) Assert.Equal(string.Empty, message);
        else Assert.Contains(expected, message);
    }

    [Theory]
    [InlineData("ready", "windows_quick_assist", "ABCD-1234", 10, "")]
    [InlineData("scheduled", "windows_quick_assist", "ABCD-1234", 10, "not marked this Remote Support session ready")]
    [InlineData("Ready", "windows_quick_assist", "ABCD-1234", 10, "not marked this Remote Support session ready")]
    [InlineData("ready", "other_tool", "ABCD-1234", 10, "only launches the approved")]
    [InlineData("ready", "windows_quick_assist", "AB;rm", 10, "missing or invalid")]
    [InlineData("ready", "windows_quick_assist", "ABCD-1234", 0, "has expired")]
    public void RemoteSupportLaunch_RequiresReadyQuickAssistCaseWithLiveSafeCode(
        string status, string provider, string code, int minutesLeft, string expected)
    {
        var now = DateTimeOffset.UtcNow;
        var supportCase = new RemoteSupportCase
        {
            Id = Guid.NewGuid(),
            Status = RemoteSupportService.ParseStatus(status),
            SessionProvider = provider,
            SupportCode = code,
            CodeExpiresAt = now.AddMinutes(minutesLeft)
        };

        var message = RemoteSupportService.ValidateSessionLaunch(supportCase, true, true, true, now);

        if (expected.Length == 0) Assert.Equal(string.Empty, message);
        else Assert.Contains(expected, message);
    }

    [Fact]
    public void TechnicianReviewRows_MapToCasesAndSkipRowsWithoutId()
    {
        var id = Guid.NewGuid();
        var json = """
            [{"id":"ID1","category":"Startup","status":" In_Review ","cancellation_requested":"true",
              "submitted_at":"2026-06-01T08:00:00","reviewed_at":null,"technician_summary":null,
              "technician_findings":[{"severity":"High","title":"T","recommended_action":"Disable X"}]},
             {"id":"0b6d2a8e-9c57-4a4e-9d0e-2f7f0f6d1c11","status":"closed","technician_findings":{"bad":1}},
             {"id":"not-a-guid","status":"completed"}]
            """.Replace("ID1", id.ToString());
        var parse = typeof(TechnicianReviewService).GetMethod("ParseCases", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;

        var cases = (List<TechnicianReviewCase>)parse.Invoke(null, [json])!;

        Assert.Equal(2, cases.Count);
        Assert.Equal(id, cases[0].Id);
        Assert.Equal(TechnicianReviewCaseStatus.InReview, cases[0].Status);
        Assert.True(cases[0].CancellationRequested);
        Assert.Equal(new DateTimeOffset(2026, 6, 1, 8, 0, 0, TimeSpan.Zero), cases[0].SubmittedAt);
        Assert.Null(cases[0].ReviewedAt);
        Assert.Equal(string.Empty, cases[0].TechnicianSummary);
        Assert.Equal("Disable X", Assert.Single(cases[0].Findings).RecommendedAction);
        Assert.Equal(TechnicianReviewCaseStatus.Unknown, cases[1].Status);
        Assert.Empty(cases[1].Findings);
    }

    private static string PackageJson(string id, DateTimeOffset createdAt, string model, string verdict, params string[] mappingStatuses) =>
        System.Text.Json.JsonSerializer.Serialize(new CandidateDecisionPackage
        {
            SchemaVersion = CandidateDecisionPackageComparisonService.CanonicalSchemaVersion,
            PackageId = id,
            CreatedAt = createdAt,
            HardwareFingerprint = "fp-test-001",
            Candidate = new CandidateDecisionPackageCandidate { DiscoveryItemId = "d-" + model, Category = "Storage", Manufacturer = "Acme", Model = model },
            FinalPhase5HReview = new CandidateDecisionPackageReview { Verdict = verdict },
            HumanConfirmedMappings = mappingStatuses
                .Select(status => new CandidateDecisionPackageConfirmation { Gate = "StorageFit", Status = status, SourceContentHash = "abc" })
                .ToList()
        });

    [Fact]
    public void PackageComparison_FollowsEachCandidateFromOldestToLatestSnapshot()
    {
        var t0 = DateTimeOffset.Now.AddDays(-2);
        var older = PackageJson("p1", t0, "X1", "Needs more evidence");
        var newer = PackageJson("p2", t0.AddDays(1), "X1", "Compatible candidate for review", "CURRENT — eligible", "STALE — source changed");
        var rejected = PackageJson("p3", t0, "Y2", "Compatible candidate for review");
        var current = "[" + PackageJson("now", DateTimeOffset.Now, "Y2", "Rejected") + "," + PackageJson("now2", DateTimeOffset.Now, "Z3", "Needs more evidence") + "]";

        var comparison = new CandidateDecisionPackageComparisonService().BuildComparison(
            CandidateDecisionPackageComparisonService.CurrentComparisonName,
            new[] { newer, older, rejected, older },
            currentSerializedPackage: current,
            currentPackageHash: "digest",
            currentComparisonHash: "digest");

        // The repeated older package collapses; the current run comes last.
        Assert.Equal(4, comparison.Snapshots.Count);
        Assert.True(comparison.Snapshots[^1].IsCurrentRun);
        var byModel = comparison.Changes.ToDictionary(change => change.CandidateDisplay, change => change.Direction);
        Assert.Equal("Improved", byModel["Acme X1"]);
        Assert.Equal("Declined", byModel["Acme Y2"]);
        Assert.Equal("Only latest", byModel["Acme Z3"]);
        Assert.Equal(0, comparison.Totals.NetChange);
        Assert.Equal(1, comparison.Totals.RejectedCountChange);
        // Only CURRENT mappings count as verified evidence.
        Assert.Equal(1, comparison.Totals.VerifiedClaims);
        Assert.Equal(CandidateDecisionPackageComparisonSchemaCompatibility.ExactCanonicalSchema, comparison.SchemaCompatibility);
        Assert.Equal("Declined", comparison.GetGroupedChanges()[0].Title);
    }

    [Fact]
    public void PackageHistory_LoadsThisPcsExportsAndReportsDamagedFiles()
    {
        var folder = Directory.CreateTempSubdirectory("hw-history").FullName;
        var (matchService, packageService) = InTempData(folder,
            () => (new CandidateMatchService(), new CandidateDecisionPackageService()));
        var result = ReadyStorageResult();
        var candidate = new CandidateDiscoveryItem { Category = "Storage", Manufacturer = "Acme", Model = "X1" };
        var review = matchService.EvaluateStorageCandidate(result, "Acme", "X1", 1000, true, true, true, null);
        review.DiscoveryItemId = candidate.Id;
        matchService.SaveReview(result, review);
        var export = packageService.Export(result, candidate);
        var damaged = Path.Combine(Path.GetDirectoryName(export.FolderPath)!, "damaged");
        Directory.CreateDirectory(damaged);
        File.WriteAllText(Path.Combine(damaged, "candidate-decision-package.json"), "{ not json");

        var history = packageService.LoadHistory(result);

        var stored = Assert.Single(history.CompatiblePackages);
        Assert.Contains(export.PackageId, stored.PackageJson);
        Assert.False(history.HasMetadataMismatches);
        Assert.Equal(CandidateDecisionHistoryStorageDiagnosticSeverity.Warning, history.StorageDiagnostic?.Severity);
        result.VerificationProfile.HardwareFingerprint = "other-pc";
        Assert.Empty(packageService.LoadHistory(result).CompatiblePackages);
    }

    private static object? Invoke<T>(string method, params object[] args) =>
        typeof(T).GetMethod(method, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, args);

    [Theory]
    [InlineData(500, 40, "SSD", HardwareUpgradePriority.High)]
    [InlineData(500, 90, "SSD", HardwareUpgradePriority.Moderate)]
    [InlineData(500, 250, "HDD", HardwareUpgradePriority.Moderate)]
    [InlineData(500, 250, "SSD", HardwareUpgradePriority.None)]
    public void StorageFinding_FreeSpaceThenLoneHdd(long totalGiB, long freeGiB, string media, HardwareUpgradePriority expected)
    {
        var inventory = new SystemInformationResult { SystemDrive = { TotalBytes = totalGiB * GiB, FreeBytes = freeGiB * GiB } };
        inventory.PhysicalDrives.Add(new() { MediaType = media, HealthStatus = "Healthy", OperationalStatus = "OK" });

        Assert.Equal(expected, ((HardwareUpgradeFinding)Invoke<HardwareUpgradeAdvisorService>("EvaluateStorage", inventory)!).Priority);
    }

    [Fact]
    public void CompatibilityGuidance_PlaceholderBoardLowersConfidenceAndReachesProcessorFinding()
    {
        var inventory = new SystemInformationResult { Manufacturer = "Acme", Model = "Book 5", BaseboardManufacturer = " To be filled by O.E.M. ", BaseboardProduct = "X570", ProcessorName = "Ryzen 5" };
        var findings = new List<HardwareUpgradeFinding> { new() { Category = "Processor" } };

        var assessments = (List<HardwareCompatibilityAssessment>)Invoke<HardwareUpgradeAdvisorService>("BuildCompatibilityAssessments", inventory)!;
        Invoke<HardwareUpgradeAdvisorService>("ApplyCompatibilityGuidance", findings, assessments);

        Assert.Equal("Moderate", assessments[0].Confidence); // system identity only
        Assert.Equal(("Low", "Motherboard identity needed"), (findings[0].CompatibilityConfidence, findings[0].CompatibilityGuidance));
    }

    [Theory]
    [InlineData("mail jane.doe@example.com now", "mail <redacted-email> now")]
    [InlineData("Authorization: Bearer abc.def-1", "Authorization=<redacted> <redacted-token>")]
    [InlineData("password: hunter2; api key=k1", "password=<redacted>; api key=<redacted>")]
    [InlineData("t eyJhbGciOiJIUzI1NiJ9.eyJzdWIiOiIxMjM0In0.signature1 sb_secret_AbC1", "t <redacted-jwt> <redacted-supabase-key>")]
    [InlineData("HOME/AppData/x.log", "%USERPROFILE%/AppData/x.log")]
    public void SupportBundle_SanitizeRedactsSecretsAndProfilePath(string text, string expected)
    {
        text = text.Replace("HOME", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

        Assert.Equal(expected, Invoke<CandidateTechnicianSupportBundleService>("SanitizeText", text));
    }
}
