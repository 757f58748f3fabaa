/*
 * Builds a one-off picture of where a process sits in the process tree. AnalyzeAsync takes a fresh
 * PID-keyed snapshot from ReadProcessTree on a thread-pool thread and passes it to Analyze.
 * Analyze counts same-name instances, children and siblings in that snapshot and turns the counts
 * into display texts. On Windows, when a Toolhelp snapshot can be created through the P/Invoke
 * declarations at the bottom, the snapshot carries parent PIDs. Otherwise it falls back to
 * Process.GetProcesses, which records every parent as 0. The start time is read live and
 * separately, and it stays unset when it cannot be read.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Reads a process's place in the current Windows process tree: its parent, children, siblings and
/// same-name instances. Read-only; the tree comes from a Toolhelp snapshot.
/// </summary>
public sealed class ProcessRelationshipService
{
    /// <summary>
    /// The snapshot is taken inside Task.Run, so both the enumeration and the analysis run off the
    /// caller's thread and reflect the moment the task executes.
    /// </summary>
    public Task<ProcessRelationshipResult> AnalyzeAsync(int processId, string processName)
    {
        return Task.Run(() => Analyze(processId, processName, ReadProcessTree()));
    }

    /// <summary>
    /// All counts come from the tree passed in, so they are consistent with each other. Only the
    /// start time is read from the live system.
    /// </summary>
    internal static ProcessRelationshipResult Analyze(
        int processId,
        string processName,
        IReadOnlyDictionary<int, ProcessTreeEntry> tree)
    {
        var result = new ProcessRelationshipResult
        {
            ProcessId = processId,
            ProcessName = processName
        };

        // A PID that is missing, or that now belongs to a process with a different name, ends the
        // analysis here. Only the summary is set, and every count keeps its default value.
        if (!tree.TryGetValue(processId, out var entry) ||
            !string.Equals(entry.Name, processName, StringComparison.OrdinalIgnoreCase))
        {
            result.SummaryText = $"{processName} (PID {processId}) is no longer in the current process list.";
            return result;
        }

        result.ProcessAvailable = true;
        // The count includes the process itself, so past the check above it is at least 1, and
        // "Only this instance" means exactly one match.
        result.SameNameInstanceCount = tree.Values.Count(item => string.Equals(item.Name, processName, StringComparison.OrdinalIgnoreCase));
        // A process listed as its own parent is not counted as its own child.
        result.ChildProcessCount = tree.Values.Count(item => item.ParentProcessId == processId && item.ProcessId != processId);
        result.ParentProcessId = entry.ParentProcessId;

        // This branch needs a positive parent PID that is present in the snapshot and differs from
        // the process itself. With a tree from the fallback path every parent PID is 0, so the
        // text becomes "No parent process recorded."
        if (entry.ParentProcessId > 0 &&
            tree.TryGetValue(entry.ParentProcessId, out var parent) &&
            parent.ProcessId != processId)
        {
            result.ParentAvailable = true;
            result.ParentProcessName = parent.Name;
            result.ParentText = $"Started by {parent.Name} (PID {parent.ProcessId}).";
            // Siblings are the parent's other children, excluding this process, so the only child
            // of its parent has 0 siblings.
            result.SiblingProcessCount = tree.Values.Count(item =>
                item.ParentProcessId == entry.ParentProcessId && item.ProcessId != processId);
        }
        else
        {
            // A positive parent PID that is absent from the snapshot is reported as an exited
            // parent.
            result.ParentText = entry.ParentProcessId > 0
                ? $"Parent PID {entry.ParentProcessId} has already exited."
                : "No parent process recorded.";
        }

        result.InstanceText = result.SameNameInstanceCount == 1
            ? "Only this instance is running."
            : $"{result.SameNameInstanceCount} processes named {processName} are running.";
        // The plural suffix is dropped only for exactly one child: 1 gives "child process", 3
        // gives "child processes".
        result.ChildText = result.ChildProcessCount == 0
            ? "No child processes."
            : $"{result.ChildProcessCount} child process{(result.ChildProcessCount == 1 ? string.Empty : "es")} started by this process.";
        // More than one same-name instance, or at least one child, marks the process as
        // multi-process.
        result.PatternText = result.SameNameInstanceCount > 1 || result.ChildProcessCount > 0
            ? "Multi-process application"
            : "Single process";

        // The start time is read after the tree-based fields. A failure leaves StartTime,
        // RunningTime and StartText unset and does not fail the analysis.
        var start = ReadStartTime(processId);
        if (start is { } startTime)
        {
            result.StartTime = startTime;
            // Both values are local times, so the difference is the time the process has been
            // running.
            result.RunningTime = DateTime.Now - startTime;
            result.StartText = $"Started {startTime:g} • running {PerformanceMonitorService.FormatUptime(result.RunningTime.Value)}";
        }

        // Example: PID 100 named chrome, three entries named chrome, two entries with parent 100,
        // and parent 50 named explorer. This gives "chrome • multi-process application • 3
        // instances • 2 child processes • parent explorer."
        result.SummaryText =
            $"{processName} • {result.PatternText.ToLowerInvariant()} • " +
            $"{result.SameNameInstanceCount} instance{(result.SameNameInstanceCount == 1 ? string.Empty : "s")} • " +
            $"{result.ChildProcessCount} child process{(result.ChildProcessCount == 1 ? string.Empty : "es")}" +
            (result.ParentAvailable ? $" • parent {result.ParentProcessName}" : string.Empty) + ".";
        return result;
    }

    /// <summary>
    /// Any exception, such as a process that has already exited or a start time that cannot be
    /// read, yields null.
    /// </summary>
    private static DateTime? ReadStartTime(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return process.StartTime;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// PID → (name, parent PID) for every running process. Names carry no ".exe", like
    /// Process.ProcessName. Off Windows the parent is unknown (0).
    /// </summary>
    internal static Dictionary<int, ProcessTreeEntry> ReadProcessTree()
    {
        // The dictionary is keyed by PID, and the indexer assignments below let a later entry with
        // the same PID replace an earlier one.
        var tree = new Dictionary<int, ProcessTreeEntry>();
        if (OperatingSystem.IsWindows())
        {
            var snapshot = CreateToolhelp32Snapshot(SnapProcess, 0);
            // A zero handle and the all-ones handle value both mean the snapshot failed. In that
            // case control falls through to the Process.GetProcesses path below.
            if (snapshot != IntPtr.Zero && snapshot != new IntPtr(-1))
            {
                try
                {
                    // Size must hold the structure's size before the first call, or the API does
                    // not fill the entry.
                    var entry = new ProcessEntry32 { Size = (uint)Marshal.SizeOf<ProcessEntry32>() };
                    var more = Process32FirstW(snapshot, ref entry);
                    while (more)
                    {
                        // A trailing ".exe" is cut case-insensitively, so "Notepad.EXE" becomes
                        // "Notepad", the same form that the fallback path gets from ProcessName.
                        var name = entry.ExeFile ?? string.Empty;
                        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                        {
                            name = name[..^4];
                        }

                        tree[(int)entry.ProcessId] = new ProcessTreeEntry((int)entry.ProcessId, name, (int)entry.ParentProcessId);
                        more = Process32NextW(snapshot, ref entry);
                    }

                    // Returning inside try still runs the finally block, so the snapshot handle is
                    // closed both on success and when an exception is thrown.
                    return tree;
                }
                finally
                {
                    CloseHandle(snapshot);
                }
            }
        }

        foreach (var process in Process.GetProcesses())
        {
            // Each Process object is disposed as soon as its id and name have been copied.
            using (process)
            {
                tree[process.Id] = new ProcessTreeEntry(process.Id, process.ProcessName, 0);
            }
        }

        return tree;
    }

    internal sealed record ProcessTreeEntry(int ProcessId, string Name, int ParentProcessId);

    /// <summary>
    /// Flag that asks CreateToolhelp32Snapshot for a list of processes.
    /// </summary>
    private const uint SnapProcess = 0x00000002;

    /// <summary>
    /// Field order and types follow the native process entry layout, with Unicode text to match the
    /// W functions. ExeFile is marshalled from a fixed inline buffer of 260 characters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry32
    {
        public uint Size;
        public uint Usage;
        public uint ProcessId;
        public IntPtr DefaultHeapId;
        public uint ModuleId;
        public uint Threads;
        public uint ParentProcessId;
        public int PriorityClassBase;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string ExeFile;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint processId);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool Process32FirstW(IntPtr snapshot, ref ProcessEntry32 entry);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool Process32NextW(IntPtr snapshot, ref ProcessEntry32 entry);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
}
