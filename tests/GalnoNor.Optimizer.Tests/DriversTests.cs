/*
 * Checks the driver and software-update services through their static parsers and classifiers, and
 * the recommendation services through hand-built result objects. The winget table parser, the
 * update-history XML reader, the category and problem-code classifiers, driver grouping and
 * Evaluate are called directly on fixed inputs. The guidance, version-intelligence, lifecycle and
 * resolution builders take a DriverAndUpdateHealthResult or DriverRecommendationTrackingResult and
 * are checked through their items. Services that persist state are passed through Redirect first,
 * which rebases their private path fields from the LocalApplicationData root onto a temp folder,
 * so each test starts on fresh files.
 */
using System.Reflection;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;
using Xunit;

namespace GalnoNor.Optimizer.Tests;

public class DriversTests
{
    /// <summary>
    /// Output to parse: dash and backslash characters separated by carriage returns come before the
    /// header, and the first table ends in a count footer. A blank line, a sentence and a second
    /// table with its own header follow. One id ends in an ellipsis, as a truncated column would.
    /// </summary>
    private const string UpgradeOutput =
        "   - \r   \\ \r" +
        "Name               Id                    Version  Available Source\n" +
        "----------------------------------------------------------------------\n" +
        "Mozilla Firefox    Mozilla.Firefox       120.0    121.0     winget\n" +
        "Some Tool          Vendor.SomeTool       Unknown  2.1       winget\n" +
        "Local Thing        Local.Thing…          1.0      1.1       other\n" +
        "3 upgrades available.\n" +
        "\n" +
        "The following packages have an upgrade available, but require explicit targeting for upgrade:\n" +
        "Name     Id                    Version Available Source\n" +
        "------------------------------------------------------\n" +
        "KeePass  DominikReichl.KeePass 2.5     2.6       winget\n";

    [Fact]
    public void WingetUpgradeTable_ParsesRowsOfBothTablesAndSkipsFooter()
    {
        // Four rows are expected in order from both tables; the footer, the sentence and the
        // second header are not rows.
        var items = SoftwareUpdateService.ParseUpgradeTable(UpgradeOutput);

        Assert.Equal(["Mozilla.Firefox", "Vendor.SomeTool", "Local.Thing…", "DominikReichl.KeePass"], items.Select(i => i.PackageId));
        Assert.Equal(("120.0", "121.0", "winget"), (items[0].InstalledVersion, items[0].AvailableVersion, items[0].Source));
        Assert.True(items[1].IsInstalledVersionUnknown);
        Assert.True(items[0].SourceVerified);
        Assert.False(items[2].SourceVerified); // unknown source and truncated id
        Assert.Equal(SoftwareUpdateSecurityRelevance.Moderate, items[0].SecurityRelevance);
        Assert.Equal(SoftwareUpdateSecurityRelevance.High, items[3].SecurityRelevance);

        // The scan result derives its security-relevant count from Updates alone, so two of the
        // four parsed rows must qualify.
        var scan = new SoftwareUpdateScanResult { Updates = items };
        Assert.Equal(2, scan.SecurityRelevantCount);
    }

    [Fact]
    public void WingetTableWithoutAvailableColumn_YieldsNoUpdates()
    {
        // A list-style table has Version but no Available column, so the parser must return
        // nothing rather than treat installed packages as upgrades.
        var listOutput = "Name    Id              Version Source\n--------------------------------------\nFirefox Mozilla.Firefox 121.0   winget\n";
        Assert.Empty(SoftwareUpdateService.ParseUpgradeTable(listOutput));
    }

    [Fact]
    public void UpdateHistoryXml_ReadsSuccessAndFailureEvents()
    {
        // Three events are concatenated with no common root: one with an error code, one without,
        // and one whose ID the parser must ignore. That gives two items in document order, with an
        // empty ErrorCode when none is given.
        const string xml =
            "<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'><System><EventID>20</EventID><TimeCreated SystemTime='2024-05-02T10:00:00.000Z'/></System>" +
            "<EventData><Data Name='errorCode'>0x80070643</Data><Data Name='updateTitle'>KB1</Data></EventData></Event>" +
            "<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'><System><EventID>19</EventID><TimeCreated SystemTime='2024-05-01T10:00:00.000Z'/></System>" +
            "<EventData><Data Name='updateTitle'>KB2</Data></EventData></Event>" +
            "<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'><System><EventID>43</EventID><TimeCreated SystemTime='2024-05-01T10:00:00.000Z'/></System></Event>";

        var items = DriverAndUpdateHealthService.ParseUpdateHistoryXml(xml);

        Assert.Equal(2, items.Count);
        Assert.Equal(("KB1", false, "0x80070643"), (items[0].Title, items[0].WasSuccessful, items[0].ErrorCode));
        Assert.Equal(("KB2", true, ""), (items[1].Title, items[1].WasSuccessful, items[1].ErrorCode));
        // Malformed input yields an empty list, not an exception.
        Assert.Empty(DriverAndUpdateHealthService.ParseUpdateHistoryXml("not xml <"));
    }

    /// <summary>
    /// rawType 2 gives Driver whatever the category names are. With rawType 1 the names decide: a
    /// list holding Security Updates among other names gives Security, and an unrecognised name
    /// gives Other.
    /// </summary>
    [Theory]
    [InlineData(2, "Updates", WindowsUpdateCategoryKind.Driver)]
    [InlineData(1, "Drivers", WindowsUpdateCategoryKind.Driver)]
    [InlineData(1, "Security Updates,Windows 11", WindowsUpdateCategoryKind.Security)]
    [InlineData(1, "Definition Updates", WindowsUpdateCategoryKind.Definition)]
    [InlineData(1, "Upgrades", WindowsUpdateCategoryKind.Feature)]
    [InlineData(1, "Update Rollups", WindowsUpdateCategoryKind.Quality)]
    [InlineData(1, "Microsoft Defender Antivirus", WindowsUpdateCategoryKind.Other)]
    public void WindowsUpdateCategories_Classify(int rawType, string categories, WindowsUpdateCategoryKind expected)
    {
        Assert.Equal(expected, DriverAndUpdateHealthService.ClassifyUpdate(rawType, categories.Split(',')));
    }

    [Theory]
    [InlineData(45, null)]
    [InlineData(22, DriverUpdateHealthState.Observe)]
    [InlineData(14, DriverUpdateHealthState.Observe)]
    [InlineData(43, DriverUpdateHealthState.Attention)]
    public void ProblemCodes_MapToState(int code, DriverUpdateHealthState? expected)
    {
        // Code 45 is expected to produce no problem item, so ClassifyProblem returns null and ?.
        // turns that into a null State; 22 and 14 map to Observe and 43 to Attention.
        Assert.Equal(expected, DriverAndUpdateHealthService.ClassifyProblem(code)?.State);
    }

    [Fact]
    public void NormalizeDrivers_CollapsesIdenticalRecords()
    {
        // A and B differ only by a trailing space in the name and collapse into one signed group;
        // C has unknown signing and forms its own group, giving 2. The signer map is keyed by
        // device id, so B's entry becomes the group's signer.
        var usb = new DriverInventoryItem { Name = "USB Hub", DeviceId = "A", DriverVersion = "1.0", IsSigned = true };
        var groups = DriverAndUpdateHealthService.NormalizeDrivers(
            [usb, new DriverInventoryItem { Name = "USB Hub ", DeviceId = "B", DriverVersion = "1.0", IsSigned = true },
             new DriverInventoryItem { Name = "USB Hub", DeviceId = "C", DriverVersion = "1.0", IsSigned = null }],
            new Dictionary<string, string> { ["B"] = "Microsoft Windows" });

        Assert.Equal(2, groups.Count);
        var signed = groups.Single(g => g.IsSigned == true);
        Assert.Equal((2, "Microsoft Windows"), (signed.InstanceCount, signed.Signer));
    }

    /// <summary>
    /// Builds a result whose named sources are all marked available, so Evaluate knows which
    /// evidence could be read.
    /// </summary>
    private static DriverAndUpdateHealthResult Readable(params string[] sources) => new()
    {
        Sources = sources.Select(s => new DriverAndUpdateSourceStatus { SourceName = s, IsAvailable = true }).ToList()
    };

    [Fact]
    public void Evaluate_StatesFollowEvidence()
    {
        // With no readable sources, the overall state stays Unknown.
        var unknown = Readable();
        DriverAndUpdateHealthService.Evaluate(unknown);
        Assert.Equal(DriverUpdateHealthState.Unknown, unknown.OverallState);

        var result = Readable("Win32_PnPSignedDriver", "Windows Update Agent");
        result.PendingUpdates.Add(new WindowsUpdateCandidateItem { Category = WindowsUpdateCategoryKind.Security });
        DriverAndUpdateHealthService.Evaluate(result);
        Assert.Equal("Healthy", result.OverallStatusText); // available updates alone do not lower health

        // A driver problem at Attention plus a pending restart puts drivers at Attention and
        // updates at Observe, and the overall state matches the worse of the two.
        result.DriverProblems.Add(new DriverProblemItem { State = DriverUpdateHealthState.Attention });
        result.RestartPending = true;
        DriverAndUpdateHealthService.Evaluate(result);
        Assert.Equal((DriverUpdateHealthState.Attention, DriverUpdateHealthState.Observe, DriverUpdateHealthState.Attention),
            (result.DriverState, result.UpdateState, result.OverallState));
    }

    [Fact]
    public void Guidance_RanksRestartAndAttentionDeviceAsRecommended()
    {
        // The restart and the Attention device become the two Recommended items at the top. The
        // Observe device with code 22 only gets Review, and its Id is built from the code and the
        // name.
        var result = Readable("Win32_PnPSignedDriver", "Win32_PnPEntity", "Windows reboot-pending indicators");
        result.RestartEvidenceAvailable = true;
        result.RestartPending = true;
        result.DriverProblems.Add(new DriverProblemItem { Name = "Camera", ConfigManagerErrorCode = 22, State = DriverUpdateHealthState.Observe });
        result.DriverProblems.Add(new DriverProblemItem { Name = "Audio", ConfigManagerErrorCode = 43, State = DriverUpdateHealthState.Attention });

        var guidance = new DriverAndUpdateGuidanceService().Build(result);

        Assert.Equal(2, guidance.RecommendedCount);
        Assert.All(guidance.Items.Take(2), item => Assert.Equal(DriverAndUpdateGuidancePriority.Recommended, item.Priority));
        Assert.Contains(guidance.Items, item => item.Id == "device-problem-22-Camera" && item.Priority == DriverAndUpdateGuidancePriority.Review);
    }

    /// <summary>
    /// The installed driver lists hardware ids separated by |, the first in lower case. An offer id
    /// equal to one of them, ignoring case, gives High confidence and compares the installed
    /// version with the number in the title's parentheses: 3699 over 3000 reads as newer, equal
    /// numbers as Same. An unrelated id leaves the match Unresolved and the comparison Unknown.
    /// </summary>
    [Theory]
    [InlineData("PCI\\VEN_10DE&DEV_1", "Display (31.0.15.3699)", "31.0.15.3000", DriverMatchConfidence.High, DriverVersionComparison.OfferedAppearsNewer)]
    [InlineData("PCI\\VEN_10DE&DEV_1", "Display (31.0.15.3699)", "31.0.15.3699", DriverMatchConfidence.High, DriverVersionComparison.Same)]
    [InlineData("PCI\\VEN_OTHER", "Display (31.0.15.3699)", "1.0", DriverMatchConfidence.Unresolved, DriverVersionComparison.Unknown)]
    public void VersionIntelligence_ComparesOnlyOnExactIdentifierMatch(string offeredId, string title, string installed, DriverMatchConfidence confidence, DriverVersionComparison comparison)
    {
        var result = new DriverAndUpdateHealthResult();
        result.Drivers.Add(new DriverInventoryItem { Name = "GPU", DeviceId = "PCI\\X", HardwareIds = "pci\\ven_10de&dev_1|PCI\\VEN_10DE", DriverVersion = installed });
        result.PendingUpdates.Add(new WindowsUpdateCandidateItem { Title = title, Category = WindowsUpdateCategoryKind.Driver, DriverHardwareId = offeredId });

        var item = Assert.Single(new DriverVersionIntelligenceService().Build(result).Items);

        Assert.Equal((confidence, comparison), (item.MatchConfidence, item.VersionComparison));
    }

    [Fact]
    public async Task RecommendationWorkflow_ReviewSnoozeDismissRestore()
    {
        var key = Guid.NewGuid().ToString("N");
        var tracking = new DriverRecommendationTrackingResult { CurrentOfferCount = 1 };
        tracking.Changes.Add(new DriverRecommendationChangeItem { Kind = DriverRecommendationChangeKind.NewOffer, Title = "GPU", OfferIdentityHash = key });
        var service = Redirect(new DriverRecommendationWorkflowService());
        // Workflow keys are the OFFER: prefix plus the change's identity hash; Item picks the
        // single workflow item for that key.
        DriverRecommendationWorkflowItem Item(DriverRecommendationWorkflowResult r) => r.Items.Single(i => i.RecommendationKey == "OFFER:" + key);

        Assert.True(Item(await service.ToggleReviewAsync("OFFER:" + key, tracking)).IsMarkedForReview);
        Assert.True(Item(await service.SnoozeAsync("OFFER:" + key, TimeSpan.FromDays(7), tracking)).IsSnoozed);
        // Dismissing clears the earlier snooze, so SnoozedUntil is null afterwards.
        var dismissed = Item(await service.DismissAsync("OFFER:" + key, tracking));
        Assert.True(dismissed.IsDismissed);
        Assert.Null(dismissed.SnoozedUntil);
        Assert.False(Item(await service.RestoreAsync("OFFER:" + key, tracking)).IsDismissed);
        // A five-minute snooze is rejected as out of range, while seven days was accepted above.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => service.SnoozeAsync("OFFER:" + key, TimeSpan.FromMinutes(5), tracking));
    }

    // Points a service's LocalApplicationData file(s), fixed at construction, at a temp folder.
    internal static T Redirect<T>(T service, string? folder = null)
    {
        // Only string fields that start with this root are rewritten; the rest of each path is
        // kept.
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoNor", "Optimizer");
        // Without a folder argument, each call gets its own new temp folder.
        folder ??= Directory.CreateTempSubdirectory().FullName;
        // Reads the instance non-public fields declared on T and rebases each matching path by
        // swapping the root prefix for the folder, so root/x.json becomes folder/x.json.
        foreach (var field in typeof(T).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
            if (field.GetValue(service) is string path && path.StartsWith(root)) field.SetValue(service, folder + path[root.Length..]);
        return service;
    }

    [Fact]
    public async Task FollowUp_ValidatesDateReportsReminderResetAndClear()
    {
        var service = Redirect(new DriverRecommendationFollowUpService());
        // A follow-up date in the past is rejected; one three days ahead is stored, and the blank
        // display name later comes back as the default label.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => service.SetFollowUpAsync("k", "", "1", "2", true, DateTimeOffset.Now.AddDays(-1)));
        await service.SetFollowUpAsync("k", " ", "1", "2", true, DateTimeOffset.Now.AddDays(3));

        // A lead of 45 days comes back as 30, and with the follow-up only three days away that
        // lead is already reached.
        var record = Assert.Single((await service.SetMonitoringReminderOptionsAsync("k", true, 45)).Records);
        Assert.Equal(("Driver recommendation", 30, true), (record.DisplayName, record.MonitoringLeadDays, record.MonitoringTriggerReached));
        // A reminder moved back into the future is reported so the shown warning is dropped.
        Assert.Equal(["k"], (await service.SetMonitoringReminderOptionsAsync("k", true, 0)).MonitoringResolutionKeys);
        // Evaluating against an empty tracking result marks the record as no longer a current
        // offer.
        Assert.False(Assert.Single((await service.EvaluateAsync(new())).Records).IsCurrentOffer);
        // Clearing the follow-up also reports the key among the resolved reminders.
        Assert.Equal(["k"], (await service.ClearFollowUpAsync("k")).MonitoringResolutionKeys);
    }

    [Fact]
    public async Task DecisionNotes_AuditOnlyRealChangesAndClearOnBlankNote()
    {
        var service = Redirect(new DriverRecommendationDecisionNotesService());
        // Four saves: " wait " adds a note, and "wait" equals it after trimming so it adds no
        // entry. "installed" updates the note, and the blank note clears it. The trail asserted
        // below lists newest first.
        foreach (var note in new[] { " wait ", "wait", "installed", " " }) await service.SaveNoteAsync("k", "GPU", note);

        var record = Assert.Single((await service.EvaluateAsync(new() { Items = [new() { RecommendationKey = "k", DeviceName = " Intel GPU " }] })).Records);

        // The note ends empty, and the display name comes trimmed from the evaluated item, not
        // from the name given when saving.
        Assert.Equal(("", "Intel GPU"), (record.Note, record.DisplayName));
        Assert.Equal([DriverRecommendationDecisionAuditKind.NoteCleared, DriverRecommendationDecisionAuditKind.NoteUpdated, DriverRecommendationDecisionAuditKind.NoteAdded],
            record.AuditTrail.Select(entry => entry.Kind));
    }

    /// <summary>
    /// Resolution needs the vanished offer's version to equal the new installed version:
    /// "v31.0.101" matches "31.0.101" once the leading v is dropped, "31.0.102" differs, and an
    /// empty previous offer cannot match.
    /// </summary>
    [Theory]
    [InlineData("v31.0.101", true)]
    [InlineData("31.0.102", false)]
    [InlineData("", false)]
    public void Resolution_NeedsInstalledVersionEqualToVanishedOffer(string previousOffered, bool resolved)
    {
        var tracking = new DriverRecommendationTrackingResult();
        tracking.Changes.Add(new() { Kind = DriverRecommendationChangeKind.Baseline, Title = "A" });
        tracking.Changes.Add(new()
        {
            Kind = DriverRecommendationChangeKind.OfferDisappearedAndInstalledVersionChanged,
            Title = "Intel - Display: UHD",
            PreviousInstalledVersion = "30.0",
            CurrentInstalledVersion = "31.0.101",
            PreviousOfferedVersion = previousOffered
        });

        var lifecycle = Assert.Single(new DriverRecommendationLifecycleService().Build(tracking).Items); // no current offers: baseline dropped

        Assert.Equal(resolved ? DriverRecommendationResolutionState.ResolutionEvidence : DriverRecommendationResolutionState.InstalledVersionChangedOfferPresent,
            new DriverRecommendationResolutionService().Build(tracking).Items[0].State);
        // The lifecycle device name is the title text after the colon, so the sample title gives
        // UHD.
        Assert.Equal((resolved ? DriverRecommendationLifecycleState.ResolutionEvidence : DriverRecommendationLifecycleState.Changed, "UHD"), (lifecycle.State, lifecycle.DeviceName));
    }

    [Fact]
    public async Task LifecycleArchive_RecordsBaselineSkipsRepeatsAndArchivesResolution()
    {
        var archive = Redirect(new DriverRecommendationLifecycleArchiveService());
        var change = new DriverRecommendationChangeItem { Kind = DriverRecommendationChangeKind.NewOffer, Title = "UHD", OfferIdentityHash = "h1", CurrentInstalledVersion = "1.0", CurrentOfferedVersion = "2.0" };
        var tracking = new DriverRecommendationTrackingResult { CurrentOfferCount = 1, Changes = [change] };

        // The first run records a baseline event, and an identical second run adds nothing.
        Assert.Equal("ARCHIVE_BASELINE", Assert.Single((await archive.EvaluateAndRecordAsync(tracking)).NewEvents).ReasonCode);
        Assert.Equal(0, (await archive.EvaluateAndRecordAsync(tracking)).EventsAddedThisRun);
        // The same change object is changed in place, so it keeps its identity hash and the
        // archive treats it as the same recommendation.
        change.Kind = DriverRecommendationChangeKind.OfferDisappearedAndInstalledVersionChanged;
        (change.PreviousInstalledVersion, change.CurrentInstalledVersion, change.PreviousOfferedVersion, change.CurrentOfferedVersion) = ("1.0", "2.0", "v2.0", "");
        var resolved = await archive.EvaluateAndRecordAsync(tracking);

        var added = Assert.Single(resolved.NewEvents);
        // "v2.0" matches the new installed "2.0", so one RESOLUTION_EVIDENCE event moves the key
        // out of Active, and the item enters the resolution archive.
        Assert.Equal(("OFFER:h1", DriverRecommendationLifecycleState.Active, "RESOLUTION_EVIDENCE"), (added.RecommendationKey, added.PreviousState!.Value, added.ReasonCode));
        Assert.Single(resolved.ResolutionArchive);
    }
}
