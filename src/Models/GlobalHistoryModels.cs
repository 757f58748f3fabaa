/*
 * Defines one cross-module history journal entry and a snapshot that holds the entries together
 * with totals and undo state for the latest startup change.
 */
namespace GalnoNor.Optimizer.Models;

/// <summary>
/// One action recorded in the cross-module Optimization / Repair History journal.
/// </summary>
public sealed class GlobalHistoryEntry
{
    /// <summary>
    /// Each new entry gets a GUID in "N" format, which is 32 hex digits with no hyphens. Assigning
    /// a value later replaces it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.Now;

    public GlobalHistoryModule Module { get; set; }

    /// <summary>
    /// Stored separately from Module and not computed from it, so both must be set together or they
    /// can disagree.
    /// </summary>
    public string ModuleText { get; set; } = string.Empty;

    public string Action { get; set; } = string.Empty;

    public string Summary { get; set; } = string.Empty;

    public string ResultText { get; set; } = string.Empty;

    public string RollbackText { get; set; } = string.Empty;

    public bool WasUndone { get; set; }
}

public sealed class GlobalHistorySnapshot
{
    public List<GlobalHistoryEntry> Entries { get; set; } = new();

    /// <summary>
    /// This is a stored count, not Entries.Count, so it stays as assigned when Entries changes.
    /// </summary>
    public int TotalActivities { get; set; }

    public int StartupChanges { get; set; }

    public int CleanupActions { get; set; }

    public int RepairActions { get; set; }

    public bool CanUndoLatestStartup { get; set; }

    public string LatestStartupUndoTitle { get; set; } = string.Empty;

    public string LatestStartupUndoDescription { get; set; } = string.Empty;

    public string UndoButtonText { get; set; } = string.Empty;
}
