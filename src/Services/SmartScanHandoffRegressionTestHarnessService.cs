/*
 * RunAsync ignores its token and returns a fixed notice in place of a check report.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GalnoNor.Optimizer.Services;

public static class SmartScanHandoffRegressionTestHarnessService
{
    public static async Task<string> RunAsync(CancellationToken cancellationToken = default)
    {
        _ = cancellationToken;
        return await Task.FromResult("Smart Scan handoff verification is available in DEBUG builds only.");
    }

    /// <summary>
    /// Writes one report line, such as "[PASS] name".
    /// </summary>
    private static void AppendCheck(StringBuilder report, string name, bool passed)
        => report.AppendLine($"[{(passed ? "PASS" : "FAIL")}] {name}");
}
