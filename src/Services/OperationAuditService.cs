/*
 * Holds pass/fail results of entitlement audit checks and renders them as a plain-text report.
 * Each check carries a group, title and detail; the result aggregates counts and prints checks
 * under their group headings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GalnoNor.Optimizer.Models;
namespace GalnoNor.Optimizer.Services;

public sealed class HardEntitlementAuditCheck
{
    public string Group { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
    public bool Passed { get; set; }
    public string Badge => Passed ? "PASS" : "FAIL";
}

public sealed class HardEntitlementAuditResult
{
    public DateTimeOffset RanAt { get; set; } = DateTimeOffset.Now;
    public List<HardEntitlementAuditCheck> Checks { get; } = new();
    /// <summary>
    /// Counts are recomputed from Checks on every read; with no checks, AllPassed is true.
    /// </summary>
    public int PassedCount => Checks.Count(item => item.Passed);
    public int FailedCount => Checks.Count(item => !item.Passed);
    public int TotalCount => Checks.Count;
    public bool AllPassed => FailedCount == 0;
    public string BuildReport()
    {
        var sb=new StringBuilder();
        sb.AppendLine("GalnoNor PC Optimizer 1.0.3 — HARD ENTITLEMENT AUDIT");
        sb.AppendLine($"Run: {RanAt:yyyy-MM-dd HH:mm:ss zzz}");
        sb.AppendLine($"Result: {PassedCount}/{TotalCount} PASS — {FailedCount} FAIL");
        sb.AppendLine();
        // GroupBy keeps groups in order of first appearance and checks in insertion order, so the
        // report follows the order checks were added.
        foreach(var group in Checks.GroupBy(item=>item.Group))
        {
            var pass=group.Count(item=>item.Passed);
            sb.AppendLine($"[{group.Key}] {pass}/{group.Count()} PASS");
            foreach(var check in group)
            {
                sb.AppendLine($"  {(check.Passed?"PASS":"FAIL")} — {check.Title}");
                sb.AppendLine($"       {check.Detail}");
            }
            sb.AppendLine();
        }
        // This fixed note is appended regardless of which checks ran or passed.
        sb.AppendLine("Safety note: this DEBUG harness does not uninstall software, delete personal files, change Startup, launch Remote Support, or perform paid maintenance actions.");
        return sb.ToString();
    }
}
