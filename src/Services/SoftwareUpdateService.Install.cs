using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Installing chosen application updates. Each update is a paid-plan action: UpdateAsync checks
/// the SoftwareUpdates entitlement itself, so no caller can install without it.
/// </summary>
public sealed partial class SoftwareUpdateService
{
    private const int RestartToFinishExitCode = unchecked((int)0x8A150109);
    private const int MsiRestartRequiredExitCode = 3010;
    private const int MsiRestartInitiatedExitCode = 1641;

    private readonly SoftwareUpdateHistoryService _historyService = new();

    /// <summary>
    /// Updates the chosen items one at a time and stops after the first update that does not
    /// succeed, so the user can review it before continuing.
    /// </summary>
    public async Task<List<SoftwareUpdateOperationResult>> UpdateManyAsync(
        IReadOnlyList<SoftwareUpdateItem> items,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var results = new List<SoftwareUpdateOperationResult>();
        for (var index = 0; index < items.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report($"Updating {items[index].Name} ({index + 1} of {items.Count})…");
            var result = await UpdateAsync(items[index], progress, cancellationToken);
            results.Add(result);
            if (!result.Succeeded)
            {
                break;
            }
        }

        return results;
    }

    public async Task<SoftwareUpdateOperationResult> UpdateAsync(
        SoftwareUpdateItem item,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        var startedAt = DateTimeOffset.Now;
        var result = new SoftwareUpdateOperationResult { BeforeVersion = item.InstalledVersion };

        if (!FeatureEntitlementService.Instance.HasFullAccess(GalnoNorFeature.SoftwareUpdates))
        {
            result.Message = "Installing software updates requires GalnoNor Plus or Pro. Scanning and review remain available.";
            result.VerificationState = SoftwareUpdateVerificationState.NotRun;
            return result;
        }

        var winget = FindWinget();
        if (winget is null || string.IsNullOrWhiteSpace(item.PackageId) || IsTruncated(item.PackageId))
        {
            result.Message = winget is null
                ? "Windows Package Manager (winget) was not found, so no update was started."
                : $"The package identity of {item.Name} is incomplete, so GalnoNor did not start an update.";
            result.VerificationState = SoftwareUpdateVerificationState.NotRun;
            return result;
        }

        progress?.Report($"Windows Package Manager is updating {item.Name} to {item.AvailableVersion}…");
        var arguments = new List<string> { "upgrade", "--id", item.PackageId, "--exact", "--accept-package-agreements", "--accept-source-agreements", "--disable-interactivity" };
        if (!string.IsNullOrWhiteSpace(item.Source))
        {
            arguments.AddRange(["--source", item.Source]);
        }

        var run = await RunWingetAsync(winget, arguments, cancellationToken);
        result.ExitCode = run.ExitCode;
        result.RequiresRestart = run.ExitCode is RestartToFinishExitCode or MsiRestartRequiredExitCode or MsiRestartInitiatedExitCode;
        result.Succeeded = run.ExitCode == 0 || result.RequiresRestart;

        progress?.Report($"Verifying the installed version of {item.Name}…");
        var after = await ReadInstalledVersionAsync(winget, item, cancellationToken);
        result.AfterVersion = after.InstalledVersion;
        result.Verified = result.Succeeded
            && !after.UpdateStillOffered
            && !string.IsNullOrWhiteSpace(after.InstalledVersion)
            && string.Equals(after.InstalledVersion, item.AvailableVersion, StringComparison.OrdinalIgnoreCase);
        result.VerificationState = !result.Succeeded
            ? SoftwareUpdateVerificationState.Failed
            : result.Verified ? SoftwareUpdateVerificationState.Verified : SoftwareUpdateVerificationState.NeedsReview;
        result.Message = !result.Succeeded
            ? $"{item.Name} was not updated (Windows Package Manager exit code 0x{run.ExitCode:X8})."
            : result.Verified
                ? $"{item.Name} is now at version {after.InstalledVersion}{(result.RequiresRestart ? "; restart Windows to finish" : string.Empty)}."
                : $"{item.Name} update finished, but the installed version could not be confirmed as {item.AvailableVersion}{(string.IsNullOrWhiteSpace(after.InstalledVersion) ? string.Empty : $" (reported {after.InstalledVersion})")}.";

        await _historyService.AddAsync(new SoftwareUpdateHistoryEntry
        {
            Id = result.Id,
            StartedAt = startedAt,
            CompletedAt = DateTimeOffset.Now,
            Name = item.Name,
            PackageId = item.PackageId,
            Source = item.SourceText,
            BeforeVersion = item.InstalledVersion,
            TargetVersion = item.AvailableVersion,
            AfterVersion = result.AfterVersion,
            CommandSucceeded = result.Succeeded,
            Verified = result.Verified,
            RequiresRestart = result.RequiresRestart,
            ExitCode = result.ExitCode,
            Summary = result.Message,
            VerificationState = result.VerificationState,
            VerificationOutcome = result.VerificationOutcome
        }, CancellationToken.None);

        return result;
    }

    /// <summary>
    /// Reads the package's installed version back from "winget list" and whether an upgrade is
    /// still offered for it.
    /// </summary>
    private static async Task<(string InstalledVersion, bool UpdateStillOffered)> ReadInstalledVersionAsync(
        string winget,
        SoftwareUpdateItem item,
        CancellationToken cancellationToken)
    {
        try
        {
            var run = await RunWingetAsync(
                winget,
                ["list", "--id", item.PackageId, "--exact", "--accept-source-agreements", "--disable-interactivity"],
                cancellationToken);
            var row = ParseUpgradeTable(run.Output)
                .FirstOrDefault(candidate => string.Equals(candidate.PackageId, item.PackageId, StringComparison.OrdinalIgnoreCase));
            var listed = row is not null ? row : ParseListTable(run.Output, item.PackageId);
            return listed is null
                ? (string.Empty, false)
                : (listed.InstalledVersion, !string.IsNullOrWhiteSpace(listed.AvailableVersion) && !string.Equals(listed.AvailableVersion, listed.InstalledVersion, StringComparison.OrdinalIgnoreCase));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return (string.Empty, false);
        }
    }

    /// <summary>
    /// "winget list" prints an Available column only when an upgrade exists; with three or four
    /// header words the row is Name, Id, Version[, Source].
    /// </summary>
    private static SoftwareUpdateItem? ParseListTable(string output, string packageId)
    {
        var lines = output.Replace("\r\n", "\n").Split('\n')
            .Select(line => line.Contains('\r') ? line[(line.LastIndexOf('\r') + 1)..] : line)
            .ToList();
        for (var index = 1; index < lines.Count - 1; index++)
        {
            if (!IsRule(lines[index]))
            {
                continue;
            }

            var starts = ColumnStarts(lines[index - 1]);
            if (starts.Count < 3)
            {
                continue;
            }

            var cells = SplitRow(lines[index + 1], starts);
            if (string.Equals(cells[1], packageId, StringComparison.OrdinalIgnoreCase))
            {
                return new SoftwareUpdateItem { Name = cells[0], PackageId = cells[1], InstalledVersion = cells[2] };
            }
        }

        return null;
    }
}
