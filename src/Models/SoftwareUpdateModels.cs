/*
 * Data shapes for a package update feature: a scan result holding the list of available updates,
 * the outcome of running one update, a saved history entry, and pass/fail results from regression
 * checks. Counts and display strings are computed from the stored fields each time they are read,
 * not stored, so they always match the lists and flags they summarize.
 */
using System;
using System.Collections.Generic;

namespace GalnoNor.Optimizer.Models;

public sealed class SoftwareUpdateScanResult
{
    public bool WingetAvailable { get; set; }

    public bool Succeeded { get; set; }

    /// <summary>
    /// Defaults to the local time at construction, so a result reports when it was created unless
    /// the scanner overwrites it.
    /// </summary>
    public DateTimeOffset ScannedAt { get; set; } = DateTimeOffset.Now;

    public string Message { get; set; } = string.Empty;

    public List<SoftwareUpdateItem> Updates { get; set; } = [];

    public int UpdateCount => Updates.Count;

    /// <summary>
    /// Both counts walk the whole Updates list on every read and build a filtered copy; an empty
    /// list yields 0.
    /// </summary>
    public int VerifiedSourceCount => Updates.FindAll(item => item.SourceVerified).Count;

    /// <summary>
    /// Only High and Moderate count; any other relevance level is left out of this total.
    /// </summary>
    public int SecurityRelevantCount => Updates.FindAll(item =>
        item.SecurityRelevance is SoftwareUpdateSecurityRelevance.High or SoftwareUpdateSecurityRelevance.Moderate).Count;
}

public sealed class SoftwareUpdateOperationResult
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public bool Succeeded { get; set; }

    public bool Verified { get; set; }

    public bool RequiresRestart { get; set; }

    public int ExitCode { get; set; }

    public string Message { get; set; } = string.Empty;

    public string BeforeVersion { get; set; } = string.Empty;

    public string AfterVersion { get; set; } = string.Empty;

    public SoftwareUpdateVerificationState VerificationState { get; set; }

    /// <summary>
    /// Restart required wins only when the command also succeeded. Otherwise a verified run reads
    /// Fixed, and every remaining case reads Could not verify, whether or not the command
    /// succeeded.
    /// </summary>
    public string VerificationOutcome => RequiresRestart && Succeeded
        ? "Restart required"
        : Verified
            ? "Fixed"
            : Succeeded ? "Could not verify" : "Could not verify";
}

public sealed class SoftwareUpdateHistoryEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public DateTimeOffset StartedAt { get; set; } = DateTimeOffset.Now;

    public DateTimeOffset CompletedAt { get; set; } = DateTimeOffset.Now;

    public string Name { get; set; } = string.Empty;

    public string PackageId { get; set; } = string.Empty;

    public string Source { get; set; } = string.Empty;

    public string BeforeVersion { get; set; } = string.Empty;

    public string TargetVersion { get; set; } = string.Empty;

    public string AfterVersion { get; set; } = string.Empty;

    public bool CommandSucceeded { get; set; }

    public bool Verified { get; set; }

    public bool RequiresRestart { get; set; }

    public int ExitCode { get; set; }

    public string Summary { get; set; } = string.Empty;

    public SoftwareUpdateVerificationState VerificationState { get; set; }

    public string VerificationOutcome { get; set; } = string.Empty;

    public string TimeText => CompletedAt.ToLocalTime().ToString("g");

    /// <summary>
    /// A stored VerificationOutcome takes precedence. Only when it is blank does the text fall back
    /// to the flags, and that fallback has no restart case.
    /// </summary>
    public string ResultText => string.IsNullOrWhiteSpace(VerificationOutcome)
        ? (Verified ? "Fixed" : CommandSucceeded ? "Could not verify" : "Could not verify")
        : VerificationOutcome;

    /// <summary>
    /// Uses the target version while no after-version is recorded, so an entry reads like 1.2 → 1.3
    /// from BeforeVersion and TargetVersion until AfterVersion is filled in.
    /// </summary>
    public string VersionText => string.IsNullOrWhiteSpace(AfterVersion)
        ? $"{BeforeVersion} → {TargetVersion}"
        : $"{BeforeVersion} → {AfterVersion}";

    /// <summary>
    /// The history list binds the entry itself, so ToString is the displayed text: time, name,
    /// versions, result and, when recorded, the summary.
    /// </summary>
    public override string ToString() => string.Join(" • ", new[] { TimeText, Name, VersionText, ResultText, Summary }
        .Where(part => !string.IsNullOrWhiteSpace(part)));
}

public sealed class SoftwareUpdateRegressionResult
{
    public bool Passed { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Detail { get; set; } = string.Empty;

    public string Title => Name;

    public string Badge => Passed ? "PASS" : "FAIL";
}

public sealed class SoftwareUpdateRegressionSummary
{
    public int PassedCount { get; set; }

    public int TotalCount { get; set; }

    /// <summary>
    /// Compares the stored counts, not the Results list, so an empty summary with both counts at 0
    /// counts as all passed.
    /// </summary>
    public bool AllPassed => PassedCount == TotalCount;

    public List<SoftwareUpdateRegressionResult> Results { get; set; } = [];
}
