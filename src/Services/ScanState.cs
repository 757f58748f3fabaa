using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// App-wide holder of the latest Smart Scan data. LatestResult is the live result of this session
/// (null when none is current, e.g. after a cleanup removed files); LatestSnapshot caches the
/// persisted snapshot once loaded. Written from background scans, read by pages.
/// </summary>
public static class ScanState
{
    private static SmartScanResult? _latestResult;
    private static SmartScanSnapshot? _latestSnapshot;

    public static SmartScanResult? LatestResult
    {
        get => Volatile.Read(ref _latestResult);
        set => Volatile.Write(ref _latestResult, value);
    }

    public static SmartScanSnapshot? LatestSnapshot
    {
        get => Volatile.Read(ref _latestSnapshot);
        set => Volatile.Write(ref _latestSnapshot, value);
    }
}
