/*
 * Reports application launches to a remote HTTP endpoint, but only when something is worth
 * reporting: the first report, a version change, a package reinstall, or 24 hours since the last
 * success. A JSON state file holds a random installation id plus the time of the last attempt and
 * the time and version of the last success. A semaphore on the single instance serializes calls,
 * so two launches cannot read and write that state at once. Each call loads or creates the state,
 * decides whether and what to send, saves the attempt time before sending, and records the success
 * fields only after an HTTP success. Failures are logged and swallowed.
 */
using System;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class InstallationTrackingService
{
    /// <summary>
    /// One lazily created instance shares its HTTP client, gate and state path with all callers;
    /// the constructor is private, so Instance is the only way to obtain it.
    /// </summary>
    private static readonly Lazy<InstallationTrackingService> LazyInstance = new(() => new InstallationTrackingService());

    private const string TrackingUrl = "https://tracking.example/functions/v1/installation-tracker";
    private const string SupabasePublishableKey = "YOUR_SUPABASE_PUBLISHABLE_KEY";

    /// <summary>
    /// A last success older than this interval makes a heartbeat report due.
    /// </summary>
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromHours(24);
    /// <summary>
    /// After a failed attempt, no send happens until this interval has passed since that attempt.
    /// </summary>
    private static readonly TimeSpan FailureRetryInterval = TimeSpan.FromMinutes(30);

    private readonly HttpClient _httpClient;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly string _statePath;

    public static InstallationTrackingService Instance => LazyInstance.Value;

    private InstallationTrackingService()
    {
        var appDataPath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalnoNor",
            "Optimizer");

        _statePath = System.IO.Path.Combine(appDataPath, "installation-tracking.json");

        // The ten-second timeout bounds how long a single report can hold the gate.
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10)
        };
    }

    public async Task RecordInteractiveLaunchAsync()
    {
        try
        {
            // The wait sits inside the outer try, so an exception here is also logged, while the
            // inner finally releases the gate only after it was acquired.
            await _gate.WaitAsync();

            try
            {
                var state = await LoadOrCreateStateAsync();

                var now = DateTimeOffset.UtcNow;
                var currentVersion = GetAppVersion();
                var packageInstalledAtUtc = GetPackageInstalledDateUtc();

                // A version change requires a previously recorded successful version, so a run
                // with no earlier success is reported as install, not upgrade.
                var versionChanged =
                    !string.IsNullOrWhiteSpace(state.LastSuccessfulVersion)
                    && !string.Equals(state.LastSuccessfulVersion, currentVersion, StringComparison.OrdinalIgnoreCase);

                var firstReportPending = state.LastSuccessfulReportAtUtc is null;

                // A reinstall is the same version with a package install time at least one minute
                // away, in either direction, from the one recorded at the last success; unpackaged
                // runs have no install time and never count as a reinstall.
                var reinstallDetected =
                    !versionChanged
                    && state.LastObservedPackageInstalledAtUtc is not null
                    && packageInstalledAtUtc is not null
                    && Math.Abs((packageInstalledAtUtc.Value - state.LastObservedPackageInstalledAtUtc.Value).TotalMinutes) >= 1;

                var heartbeatDue =
                    state.LastSuccessfulReportAtUtc is null
                    || now - state.LastSuccessfulReportAtUtc.Value >= HeartbeatInterval;

                // A failure is an attempt newer than the last success, or an attempt with no
                // success at all. It blocks sending for 30 minutes from that attempt: a failed
                // attempt at 10:00 blocks calls until 10:30, whatever event is pending.
                var recentFailureBlocksRetry =
                    state.LastAttemptAtUtc is not null
                    && (state.LastSuccessfulReportAtUtc is null || state.LastAttemptAtUtc.Value > state.LastSuccessfulReportAtUtc.Value)
                    && now - state.LastAttemptAtUtc.Value < FailureRetryInterval;

                var shouldSend =
                    firstReportPending
                    || versionChanged
                    || reinstallDetected
                    || heartbeatDue;

                if (!shouldSend)
                {
                    return;
                }

                if (recentFailureBlocksRetry)
                {
                    return;
                }

                // When several conditions hold, the first in this order names the event; for
                // example, a version change that also passes the 24-hour mark is reported as
                // upgrade.
                var eventHint =
                    firstReportPending ? "install" :
                    versionChanged ? "upgrade" :
                    reinstallDetected ? "reinstall" :
                    "heartbeat";

                // The attempt time is saved before the send, so a send that fails or never
                // finishes still starts the 30-minute block on the next launch.
                state.LastAttemptAtUtc = now;
                await SaveStateAsync(state);

                var payload = BuildPayload(state, currentVersion, eventHint, packageInstalledAtUtc);
                var sent = await SendAsync(payload);

                if (!sent)
                {
                    return;
                }

                // Success fields change only after a 2xx response, so after a failed send the
                // pending install, upgrade, reinstall or heartbeat condition still holds for the
                // next eligible launch.
                state.LastSuccessfulReportAtUtc = now;
                state.LastSuccessfulVersion = currentVersion;
                state.LastObservedPackageInstalledAtUtc = packageInstalledAtUtc;
                state.SuccessfulReportCount++;

                await SaveStateAsync(state);
            }
            finally
            {
                _gate.Release();
            }
        }
        catch (Exception ex)
        {
            // Tracking must never affect the user experience.
            GalnoNorDiagnosticLogService.LogException("InstallationTracking.RecordLaunch", ex);
        }
    }

    /// <summary>
    /// Returns the stored state when it parses and its installation id is not Guid.Empty;
    /// otherwise, including after read or parse errors, a new id is generated and saved at once,
    /// and the next report for that state is an install.
    /// </summary>
    private async Task<InstallationTrackingState> LoadOrCreateStateAsync()
    {
        try
        {
            if (System.IO.File.Exists(_statePath))
            {
                var raw = await System.IO.File.ReadAllTextAsync(_statePath);
                var existing = JsonSerializer.Deserialize<InstallationTrackingState>(raw);

                if (existing is not null && existing.InstallationId != Guid.Empty)
                {
                    // A schema version below 1 is raised to 1.
                    existing.SchemaVersion = Math.Max(1, existing.SchemaVersion);
                    return existing;
                }
            }
        }
        catch (Exception ex)
        {
            GalnoNorDiagnosticLogService.LogException("InstallationTracking.LoadState", ex);
        }

        var created = new InstallationTrackingState
        {
            InstallationId = Guid.NewGuid(),
            FirstLocalSeenAtUtc = DateTimeOffset.UtcNow
        };

        await SaveStateAsync(created);
        return created;
    }

    private async Task SaveStateAsync(InstallationTrackingState state)
    {
        var directory = System.IO.Path.GetDirectoryName(_statePath);

        if (!string.IsNullOrWhiteSpace(directory))
        {
            System.IO.Directory.CreateDirectory(directory);
        }

        // The same temp-file-then-move write keeps an interrupted save from leaving a partial
        // state file.
        var tempPath = _statePath + ".tmp";

        var json = JsonSerializer.Serialize(
            state,
            new JsonSerializerOptions
            {
                WriteIndented = true
            });

        await System.IO.File.WriteAllTextAsync(tempPath, json);
        System.IO.File.Move(tempPath, _statePath, overwrite: true);
    }

    /// <summary>
    /// Environment and distribution channel are fixed text, while the OS version, architectures and
    /// package kind are read again for each payload.
    /// </summary>
    private static InstallationTrackingPayload BuildPayload(
        InstallationTrackingState state,
        string currentVersion,
        string eventHint,
        DateTimeOffset? packageInstalledAtUtc)
    {
        return new InstallationTrackingPayload
        {
            InstallationId = state.InstallationId.ToString("D"),
            AppVersion = currentVersion,
            EventHint = eventHint,
            Environment = "release",
            OsVersion = GetWindowsVersion(),
            OsArchitecture = RuntimeInformation.OSArchitecture.ToString(),
            ProcessArchitecture = RuntimeInformation.ProcessArchitecture.ToString(),
            PackageKind = GetPackageKind(),
            PackageInstalledAtUtc = packageInstalledAtUtc,
            DistributionChannel = "unknown",
            ClientFirstSeenAtUtc = state.FirstLocalSeenAtUtc
        };
    }

    private async Task<bool> SendAsync(InstallationTrackingPayload payload)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, GalnoNorBackendEndpoint.Resolve(TrackingUrl));
            request.Headers.TryAddWithoutValidation("apikey", SupabasePublishableKey);
            // Serializing an anonymous object built from these fields fixes exactly which
            // properties appear in the request body.
            request.Content = new StringContent(
                JsonSerializer.Serialize(new
                {
                    payload.InstallationId,
                    payload.AppVersion,
                    payload.EventHint,
                    payload.Environment,
                    payload.OsVersion,
                    payload.OsArchitecture,
                    payload.ProcessArchitecture,
                    payload.PackageKind,
                    payload.PackageInstalledAtUtc,
                    payload.DistributionChannel,
                    payload.ClientFirstSeenAtUtc
                }),
                Encoding.UTF8,
                "application/json");

            using var response = await _httpClient.SendAsync(request);

            // A non-success status code is logged with its number and yields false, as do network
            // errors and the client timeout, which are caught below.
            if (response.IsSuccessStatusCode)
            {
                return true;
            }

            GalnoNorDiagnosticLogService.LogInfo(
                "InstallationTracking",
                $"Server report returned HTTP {(int)response.StatusCode}.");
        }
        catch (Exception ex)
        {
            GalnoNorDiagnosticLogService.LogException("InstallationTracking.Send", ex);
        }

        return false;
    }

    /// <summary>
    /// Packaged runs report the four-part package version; when the package API throws, as it does
    /// outside a package, the assembly version is used, or "unknown" when that is absent.
    /// </summary>
    private static string GetAppVersion()
    {
        try
        {
            var version = Package.Current.Id.Version;
            return $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
        }
        catch
        {
            return typeof(InstallationTrackingService).Assembly.GetName().Version?.ToString() ?? "unknown";
        }
    }

    private static string GetWindowsVersion()
    {
        try
        {
            var version = Environment.OSVersion.Version;
            return $"{version.Major}.{version.Minor}.{version.Build}";
        }
        catch
        {
            return "unknown";
        }
    }

    private static DateTimeOffset? GetPackageInstalledDateUtc()
    {
        try
        {
            return Package.Current.InstalledDate.ToUniversalTime();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The package kind depends only on whether reading the package identity throws.
    /// </summary>
    private static string GetPackageKind()
    {
        try
        {
            _ = Package.Current.Id.Name;
            return "msix";
        }
        catch
        {
            return "unpackaged";
        }
    }
}
