/*
 * Acts as a process-wide single instance that watches the app's local-data folder for changes to
 * four monitoring JSON files. It raises Changed once a burst of file activity settles. Each
 * watcher callback filters by file name and feeds a debounce that restarts a 175 ms delay, so only
 * the last event in a burst notifies subscribers. NotifyChanged can also be called directly to
 * raise the event at once, and it does nothing after Dispose.
 */
namespace GalnoNor.Optimizer.Services;

public sealed class MonitoringStateService : IDisposable
{
    /// <summary>
    /// Lazy creates the instance once, thread-safely, on the first read of Instance; the private
    /// constructor keeps this the only instance.
    /// </summary>
    private static readonly Lazy<MonitoringStateService> LazyInstance = new(() => new MonitoringStateService());
    private readonly string _stateDirectory;
    private readonly FileSystemWatcher _watcher;
    private readonly object _debounceGate = new();
    private CancellationTokenSource? _debounceCts;
    private bool _disposed;

    public static MonitoringStateService Instance => LazyInstance.Value;

    public event EventHandler? Changed;

    private MonitoringStateService()
    {
        _stateDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalnoNor",
            "Optimizer");

        // The folder is created before the watcher is built, because FileSystemWatcher rejects a
        // path that does not exist.
        Directory.CreateDirectory(_stateDirectory);

        // The "*.json" filter is coarse; IsMonitoringFile narrows events to the four tracked
        // names.
        _watcher = new FileSystemWatcher(_stateDirectory, "*.json")
        {
            IncludeSubdirectories = false,
            NotifyFilter = NotifyFilters.FileName
                           | NotifyFilters.Size
                           | NotifyFilters.LastWrite
                           | NotifyFilters.CreationTime,
            EnableRaisingEvents = true
        };

        _watcher.Changed += Watcher_Changed;
        _watcher.Created += Watcher_Changed;
        _watcher.Deleted += Watcher_Changed;
        _watcher.Renamed += Watcher_Renamed;
    }

    public void NotifyChanged()
    {
        if (_disposed)
        {
            return;
        }

        // Handlers run on the calling thread, which is a thread-pool thread when the debounce
        // fires, so subscribers that touch UI must marshal.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void Watcher_Changed(object sender, FileSystemEventArgs e)
    {
        if (!IsMonitoringFile(e.Name))
        {
            return;
        }

        ScheduleDebouncedChanged();
    }

    private void Watcher_Renamed(object sender, RenamedEventArgs e)
    {
        // A rename counts when either the old or the new name is tracked, so renaming a file into
        // or out of a tracked name both trigger.
        if (!IsMonitoringFile(e.Name) && !IsMonitoringFile(e.OldName))
        {
            return;
        }

        ScheduleDebouncedChanged();
    }

    private void ScheduleDebouncedChanged()
    {
        CancellationToken token;

        // The pending delay is cancelled and replaced under the lock, so each new event supersedes
        // the previous one. Example: events at 0, 100 and 200 ms yield one notification at about
        // 375 ms.
        lock (_debounceGate)
        {
            _debounceCts?.Cancel();
            _debounceCts?.Dispose();
            _debounceCts = new CancellationTokenSource();
            token = _debounceCts.Token;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(175, token);

                if (!token.IsCancellationRequested)
                {
                    NotifyChanged();
                }
            }
            catch (OperationCanceledException)
            {
            }
        }, token);
    }

    private static bool IsMonitoringFile(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return false;
        }

        return string.Equals(fileName, "scheduled-alert-history.json", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(fileName, "scheduled-alert-settings.json", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(fileName, "scheduled-scan-history.json", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(fileName, "scheduled-scan-settings.json", StringComparison.OrdinalIgnoreCase);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        _watcher.EnableRaisingEvents = false;
        _watcher.Changed -= Watcher_Changed;
        _watcher.Created -= Watcher_Changed;
        _watcher.Deleted -= Watcher_Changed;
        _watcher.Renamed -= Watcher_Renamed;
        _watcher.Dispose();

        // Cancelling the pending delay here stops a queued notification; NotifyChanged also checks
        // _disposed in case the delay already finished.
        lock (_debounceGate)
        {
            _debounceCts?.Cancel();
            _debounceCts?.Dispose();
            _debounceCts = null;
        }
    }
}
