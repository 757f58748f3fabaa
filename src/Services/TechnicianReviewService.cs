using GalnoNor.Optimizer.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// Builds a scrubbed evidence package from a GalnoNor assessment, then submits, lists and cancels
/// review cases through the backend's REST table endpoint. Every network method returns a result
/// object instead of throwing, except for the specific cases noted below.
/// </summary>
public sealed class TechnicianReviewService
{
    private const string SupabaseUrl = "https://review-backend.example";

    private const string SupabasePublishableKey = "YOUR_SUPABASE_PUBLISHABLE_KEY";

    public const string ReviewTableName = "technician_review_cases";
    public const string ConsentVersion = "technician-review-consent-v1";
    public const int MaximumRequestCharacters = 4000;
    public const int MaximumEvidenceCharacters = 120000;
    public const int MaximumLogPreviewCharacters = 12000;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly HttpClient _httpClient;
    private readonly GalnoNorAssessmentCoordinator _assessmentCoordinator;

    public TechnicianReviewService()
    {
        // This timeout covers each whole SendAsync, including buffering the body. When it expires,
        // the request throws TaskCanceledException, which the catch blocks turn into a failed
        // result.
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(45)
        };
        _assessmentCoordinator = GalnoNorAssessmentCoordinator.Instance;
    }

    /// <summary>
    /// Lets callers inject the HTTP client and coordinator. The instance does not dispose either of
    /// them.
    /// </summary>
    internal TechnicianReviewService(
        HttpClient httpClient,
        GalnoNorAssessmentCoordinator assessmentCoordinator)
    {
        _httpClient = httpClient;
        _assessmentCoordinator = assessmentCoordinator;
    }

    /// <summary>
    /// Matching is exact and case-sensitive after trimming, and anything unrecognised becomes
    /// "Other". For example, "startup" or null both map to "Other", while " Startup " maps to
    /// "Startup".
    /// </summary>
    public static string NormalizeCategory(string? category)
    {
        var value = category?.Trim() ?? string.Empty;
        return value switch
        {
            "Performance / slowness" => value,
            "Startup" => value,
            "Storage / disk space" => value,
            "Windows reliability / crashes" => value,
            "Driver / update question" => value,
            "Network / connectivity" => value,
            "Hardware / upgrade question" => value,
            "Other" => value,
            _ => "Other"
        };
    }

    /// <summary>
    /// Returns an empty string when the submission is acceptable. Otherwise it returns the message
    /// for the first failed check, so the order of checks decides which message the user sees.
    /// </summary>
    public static string ValidateSubmission(
        bool signedIn,
        bool hasTechnicianReviewAccess,
        bool consentAccepted,
        string? requestSummary,
        TechnicianReviewEvidencePreview? preview)
    {
        if (!signedIn)
            return "Sign in to your GalnoNor account before requesting a technician review.";

        if (!hasTechnicianReviewAccess)
            return "Technician Review requires GalnoNor Plus or Pro.";

        // Length is measured after trimming, so 10 to 4,000 non-padding characters are accepted.
        // For example, "  hi there  " is 8 characters and is rejected.
        var request = requestSummary?.Trim() ?? string.Empty;
        if (request.Length < 10)
            return "Describe the problem in at least 10 characters so the technician has enough context.";

        if (request.Length > MaximumRequestCharacters)
            return $"Keep the problem description under {MaximumRequestCharacters:N0} characters.";

        if (preview is null || string.IsNullOrWhiteSpace(preview.JsonPayload))
            return "Build and review the diagnostic evidence before submitting.";

        // Uses the same 120,000 limit that BuildEvidencePreviewAsync enforces on the JSON it
        // generates.
        if (preview.CharacterCount > MaximumEvidenceCharacters)
            return "The diagnostic evidence package is too large. Rebuild it without the optional log excerpt.";

        if (!consentAccepted)
            return "Confirm that you reviewed and approve the diagnostic evidence before submitting.";

        return string.Empty;
    }

    /// <summary>
    /// Unlike the other public methods, this one throws. It throws OperationCanceledException on
    /// cancellation, and InvalidOperationException when the JSON exceeds MaximumEvidenceCharacters.
    /// </summary>
    public async Task<TechnicianReviewEvidencePreview> BuildEvidencePreviewAsync(
        bool includeRecentDiagnosticLog,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        progress?.Report("Collecting current GalnoNor evidence...");
        var request = new GalnoNorAssessmentRequest
        {
            Reason = "Technician Review evidence preview",
            ForceRefresh = false,
            RequestedAt = DateTimeOffset.Now,
            RequestedComponents = new List<GalnoNorAssessmentComponentKind>
            {
                GalnoNorAssessmentComponentKind.SystemHealth,
                GalnoNorAssessmentComponentKind.Storage,
                GalnoNorAssessmentComponentKind.Performance,
                GalnoNorAssessmentComponentKind.WindowsReliability,
                GalnoNorAssessmentComponentKind.DriverAndUpdateHealth,
                GalnoNorAssessmentComponentKind.Startup,
                GalnoNorAssessmentComponentKind.Cleanup,
                GalnoNorAssessmentComponentKind.Monitoring
            }
        };

        var session = await _assessmentCoordinator.AssessAsync(request, progress, cancellationToken);
        // Stops here if cancellation arrived while the assessment was finishing, so no evidence is
        // built from a session the caller no longer wants.
        cancellationToken.ThrowIfCancellationRequested();

        progress?.Report("Creating privacy-safe review evidence...");
        var evidence = BuildPrivacySafeEvidence(session, includeRecentDiagnosticLog);
        // The indentation counts toward the size limit. This string is stored as JsonPayload and
        // parsed back in SubmitAsync, so it must stay valid JSON.
        var json = JsonSerializer.Serialize(evidence, new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        });

        if (json.Length > MaximumEvidenceCharacters)
        {
            throw new InvalidOperationException(
                "The generated evidence package exceeded the Technician Review size limit. Turn off the optional diagnostic log excerpt and try again.");
        }

        // SchemaVersion and EvidenceVersion repeat the values written inside
        // BuildPrivacySafeEvidence, so the two places need to be changed together.
        return new TechnicianReviewEvidencePreview
        {
            SchemaVersion = 1,
            EvidenceVersion = "8A-1",
            GeneratedAt = DateTimeOffset.Now,
            AssessmentId = session.Id,
            IncludesRecentDiagnosticLog = includeRecentDiagnosticLog,
            JsonPayload = json,
            PlainTextPreview = BuildPlainTextPreview(evidence),
            IncludedSections = GetIncludedSections(evidence)
        };
    }

    /// <summary>
    /// Validation failures, a missing session and HTTP errors all come back as failed results.
    /// Caller cancellation inside the try block is also caught and reported as a failure, not
    /// rethrown.
    /// </summary>
    public async Task<TechnicianReviewSubmissionResult> SubmitAsync(
        string? category,
        string requestSummary,
        TechnicianReviewEvidencePreview preview,
        bool consentAccepted,
        CancellationToken cancellationToken = default)
    {
        // Auth and subscription state are loaded and refreshed before the entitlement check, so
        // the decision reflects the current plan. The sync refresh only runs when signed in.
        await SupabaseAuthService.Instance.InitializeAsync();
        await SubscriptionService.Instance.InitializeAsync();
        if (SupabaseAuthService.Instance.IsSignedIn)
            await SupabaseSubscriptionSyncService.Instance.RefreshAsync();

        var hasAccess = FeatureEntitlementService.Instance.HasFullAccess(GalnoNorFeature.TechnicianReview);
        var validation = ValidateSubmission(
            SupabaseAuthService.Instance.IsSignedIn,
            hasAccess,
            consentAccepted,
            requestSummary,
            preview);

        if (!string.IsNullOrWhiteSpace(validation))
            return new TechnicianReviewSubmissionResult { Succeeded = false, Message = validation };

        var userId = SupabaseAuthService.Instance.UserId;
        // The session token is fetched only after validation passes, so validation messages take
        // priority over session errors.
        var accessToken = await SupabaseAuthService.Instance.GetValidAccessTokenAsync();
        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(accessToken))
        {
            return new TechnicianReviewSubmissionResult
            {
                Succeeded = false,
                Message = "The GalnoNor account session is not available. Sign in again and retry."
            };
        }

        // This call sits outside the try block, so a JsonPayload that is not valid JSON throws to
        // the caller. Clone detaches the element from the document, letting it be embedded as a
        // JSON object rather than as an escaped string.
        using var evidenceDocument = JsonDocument.Parse(preview.JsonPayload);
        var payload = new
        {
            user_id = userId,
            user_email = SupabaseAuthService.Instance.Email ?? string.Empty,
            category = NormalizeCategory(category),
            request_summary = requestSummary.Trim(),
            consent_version = ConsentVersion,
            evidence = evidenceDocument.RootElement.Clone(),
            application_version = GalnoNorDiagnosticLogService.GetApplicationVersionText()
        };

        var requestUri = $"{SupabaseUrl}/rest/v1/{ReviewTableName}";
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, GalnoNorBackendEndpoint.Resolve(requestUri));
            ApplyHeaders(request, accessToken);
            // This asks the server to echo the inserted row. Without it the body is empty,
            // ParseSingleCase yields null, and the log line omits the case id.
            request.Headers.TryAddWithoutValidation("Prefer", "return=representation");
            request.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");

            using var response = await _httpClient.SendAsync(request, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                // Only the status code is logged here. The response body reaches the user through
                // ReadBackendError but is not written to the diagnostic log.
                GalnoNorDiagnosticLogService.LogWarning(
                    "TechnicianReview.Submit",
                    $"Technician Review submission failed with HTTP {(int)response.StatusCode}.");
                return new TechnicianReviewSubmissionResult
                {
                    Succeeded = false,
                    Message = ReadBackendError(body, "GalnoNor could not submit the technician review. Confirm the Technician Review backend is configured and try again.")
                };
            }

            var created = ParseSingleCase(body);
            GalnoNorDiagnosticLogService.LogInfo(
                "TechnicianReview.Submit",
                created is null ? "Technician Review submitted." : $"Technician Review submitted. Case={created.Id:N}");

            return new TechnicianReviewSubmissionResult
            {
                Succeeded = true,
                Message = "Your Technician Review request was submitted to GalnoNor East Texas.",
                Case = created
            };
        }
        catch (Exception ex)
        {
            GalnoNorDiagnosticLogService.LogException("TechnicianReview.Submit", ex);
            return new TechnicianReviewSubmissionResult
            {
                Succeeded = false,
                Message = "Technician Review submission failed: " + ex.Message
            };
        }
    }

    /// <summary>
    /// This method checks only for a session, not for entitlement. It returns at most the 20 newest
    /// cases belonging to this user id.
    /// </summary>
    public async Task<TechnicianReviewListResult> GetMyCasesAsync(CancellationToken cancellationToken = default)
    {
        await SupabaseAuthService.Instance.InitializeAsync();
        var userId = SupabaseAuthService.Instance.UserId;
        var accessToken = await SupabaseAuthService.Instance.GetValidAccessTokenAsync();
        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(accessToken))
        {
            return new TechnicianReviewListResult
            {
                Succeeded = false,
                Message = "Sign in to view Technician Review cases."
            };
        }

        // These columns must cover every field ParseCase reads. The evidence and user_email
        // columns are not requested.
        const string projection =
            "id,category,request_summary,status,cancellation_requested,submitted_at,updated_at,reviewed_at,technician_display_name,technician_summary,technician_next_steps,technician_findings";

        // Only userId needs escaping. The projection contains just letters, underscores and
        // commas.
        var requestUri =
            $"{SupabaseUrl}/rest/v1/{ReviewTableName}?user_id=eq.{Uri.EscapeDataString(userId)}&select={projection}&order=submitted_at.desc&limit=20";

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, GalnoNorBackendEndpoint.Resolve(requestUri));
            ApplyHeaders(request, accessToken);

            using var response = await _httpClient.SendAsync(request, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return new TechnicianReviewListResult
                {
                    Succeeded = false,
                    Message = ReadBackendError(body, "GalnoNor could not load Technician Review cases.")
                };
            }

            return new TechnicianReviewListResult
            {
                Succeeded = true,
                Message = "Technician Review cases loaded.",
                Cases = ParseCases(body)
            };
        }
        catch (Exception ex)
        {
            GalnoNorDiagnosticLogService.LogException("TechnicianReview.LoadCases", ex);
            return new TechnicianReviewListResult
            {
                Succeeded = false,
                Message = "Could not load Technician Review cases: " + ex.Message
            };
        }
    }


    /// <summary>
    /// This does not call InitializeAsync first, so it relies on auth state that earlier calls
    /// already loaded. It only sets the cancellation flag and leaves the status unchanged.
    /// </summary>
    public async Task<TechnicianReviewSubmissionResult> RequestCancellationAsync(
        Guid caseId,
        CancellationToken cancellationToken = default)
    {
        var userId = SupabaseAuthService.Instance.UserId;
        var accessToken = await SupabaseAuthService.Instance.GetValidAccessTokenAsync();
        if (caseId == Guid.Empty || string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(accessToken))
        {
            return new TechnicianReviewSubmissionResult
            {
                Succeeded = false,
                Message = "The review case or GalnoNor account session is not available."
            };
        }

        // Filtering on both the case id and user_id limits the update to this user's own row. If
        // nothing matches, the server returns an empty array, the result still succeeds, and Case
        // is null.
        var requestUri = $"{SupabaseUrl}/rest/v1/{ReviewTableName}?id=eq.{Uri.EscapeDataString(caseId.ToString())}&user_id=eq.{Uri.EscapeDataString(userId)}";
        try
        {
            using var request = new HttpRequestMessage(new HttpMethod("PATCH"), GalnoNorBackendEndpoint.Resolve(requestUri));
            ApplyHeaders(request, accessToken);
            request.Headers.TryAddWithoutValidation("Prefer", "return=representation");
            request.Content = new StringContent(JsonSerializer.Serialize(new { cancellation_requested = true }), Encoding.UTF8, "application/json");
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return new TechnicianReviewSubmissionResult
                {
                    Succeeded = false,
                    Message = ReadBackendError(body, "GalnoNor could not request cancellation for this review.")
                };
            }
            return new TechnicianReviewSubmissionResult
            {
                Succeeded = true,
                Message = "Cancellation requested. A technician will stop the review if work has not already been completed.",
                Case = ParseSingleCase(body)
            };
        }
        catch (Exception ex)
        {
            GalnoNorDiagnosticLogService.LogException("TechnicianReview.Cancel", ex);
            return new TechnicianReviewSubmissionResult
            {
                Succeeded = false,
                Message = "Could not request cancellation: " + ex.Message
            };
        }
    }

    /// <summary>
    /// Each assessment section is added only when present, and free-text fields go through
    /// Sanitize. Numeric, boolean and enum values are copied as they are. Every key added here also
    /// appears in GetIncludedSections.
    /// </summary>
    private static Dictionary<string, object?> BuildPrivacySafeEvidence(
        GalnoNorAssessmentSession session,
        bool includeRecentDiagnosticLog)
    {
        var evidence = new Dictionary<string, object?>
        {
            ["schema_version"] = 1,
            ["evidence_version"] = "8A-1",
            ["generated_at"] = DateTimeOffset.UtcNow,
            ["assessment_id"] = session.Id,
            ["assessment_status"] = session.StatusText
        };

        evidence["application"] = new
        {
            version = GalnoNorDiagnosticLogService.GetApplicationVersionText(),
            build_configuration = GalnoNorDiagnosticLogService.GetBuildConfigurationText(),
            package_status = GalnoNorDiagnosticLogService.GetPackageStatusText(),
            operating_system = RuntimeInformation.OSDescription,
            process_architecture = RuntimeInformation.ProcessArchitecture.ToString(),
            operating_system_architecture = RuntimeInformation.OSArchitecture.ToString()
        };

        // Enum values are written as their names, not their numbers. Null error text comes back
        // from Sanitize as "", so the error field is still serialised.
        evidence["component_status"] = session.Components
            .Select(item => new
            {
                kind = item.Kind.ToString(),
                state = item.State.ToString(),
                evidence_at = item.EvidenceAt,
                status = Sanitize(item.StatusText),
                error = Sanitize(item.ErrorMessage)
            })
            .ToList();

        if (session.SystemHealth is not null)
        {
            evidence["system_health"] = new
            {
                overall = session.SystemHealth.OverallStatusText,
                attention_count = session.SystemHealth.AttentionCount,
                observe_count = session.SystemHealth.ObserveCount,
                collecting_data_count = session.SystemHealth.CollectingDataCount,
                unknown_count = session.SystemHealth.UnknownCount,
                categories = session.SystemHealth.Categories.Select(item => new
                {
                    title = Sanitize(item.Title),
                    status = Sanitize(item.StatusText),
                    evidence_at = item.EvidenceAt,
                    sample_count = item.SampleCount
                }).ToList()
            };
        }

        if (session.Performance is not null)
        {
            // For example, CPU 37.46 % becomes 37.5, and an uptime of 90.6 minutes becomes 91.
            evidence["performance"] = new
            {
                captured_at = session.Performance.CapturedAt,
                cpu_usage_percent = Math.Round(session.Performance.CpuUsagePercent, 1),
                memory_used_percent = Math.Round(session.Performance.MemoryUsedPercent, 1),
                system_drive_free_percent = Math.Round(session.Performance.SystemDriveFreePercent, 1),
                process_count = session.Performance.ProcessCount,
                uptime_minutes = Math.Round(session.Performance.Uptime.TotalMinutes, 0)
            };
        }

        if (session.Storage is not null)
        {
            evidence["storage"] = new
            {
                completed_at = session.Storage.CompletedAt,
                system_drive_state = session.Storage.SystemDrive.StateText,
                system_drive_free_percent = Math.Round(session.Storage.SystemDrive.FreePercent, 1),
                system_drive_free_bytes = session.Storage.SystemDrive.FreeBytes,
                physical_drive_count = session.Storage.PhysicalDrives.Count,
                physical_drives = session.Storage.PhysicalDrives.Select(drive => new
                {
                    media_type = Sanitize(drive.MediaType),
                    health = Sanitize(drive.HealthStatus),
                    operational_status = Sanitize(drive.OperationalStatus),
                    size_bytes = drive.SizeBytes
                }).ToList()
            };
        }

        if (session.WindowsReliability is not null)
        {
            evidence["windows_reliability"] = new
            {
                status = session.WindowsReliability.StatusText,
                lookback_days = session.WindowsReliability.LookbackDays,
                application_failures_7d = session.WindowsReliability.ApplicationFailuresLast7Days,
                unexpected_shutdown_incidents_7d = session.WindowsReliability.UnexpectedShutdownIncidentsLast7Days,
                bugchecks_30d = session.WindowsReliability.BugChecksLast30Days,
                windows_update_failures_7d = session.WindowsReliability.WindowsUpdateFailuresLast7Days,
                has_required_sources = session.WindowsReliability.HasRequiredSources
            };
        }

        if (session.DriverAndUpdateHealth is not null)
        {
            evidence["driver_update_health"] = new
            {
                overall = session.DriverAndUpdateHealth.OverallStatusText,
                driver_status = session.DriverAndUpdateHealth.DriverStatusText,
                update_status = session.DriverAndUpdateHealth.UpdateStatusText,
                restart_pending = session.DriverAndUpdateHealth.RestartPending,
                signed_driver_count = session.DriverAndUpdateHealth.SignedDriverCount,
                unsigned_driver_count = session.DriverAndUpdateHealth.UnsignedDriverCount,
                unknown_signature_driver_count = session.DriverAndUpdateHealth.UnknownSignatureDriverCount,
                driver_attention_count = session.DriverAndUpdateHealth.DriverAttentionCount,
                driver_observe_count = session.DriverAndUpdateHealth.DriverObserveCount,
                pending_update_count = session.DriverAndUpdateHealth.PendingUpdateCount,
                pending_driver_update_count = session.DriverAndUpdateHealth.PendingDriverUpdateCount,
                update_failures_7d = session.DriverAndUpdateHealth.UpdateFailuresLast7Days
            };
        }

        if (session.Startup is not null)
        {
            evidence["startup"] = new
            {
                collected_at = session.Startup.CollectedAt,
                enabled_count = session.Startup.EnabledCount,
                disabled_count = session.Startup.DisabledCount,
                high_measured_impact_count = session.Startup.HighMeasuredImpactCount
            };
        }

        if (session.Cleanup is not null)
        {
            evidence["cleanup"] = new
            {
                scanned_at = session.Cleanup.ScannedAt,
                total_eligible_bytes = session.Cleanup.TotalEligibleBytes,
                total_eligible_files = session.Cleanup.TotalEligibleFiles,
                category_count = session.Cleanup.Categories.Count
            };
        }

        if (session.Monitoring is not null)
        {
            evidence["monitoring"] = new
            {
                collected_at = session.Monitoring.CollectedAt,
                monitoring_available = session.Monitoring.MonitoringAvailable,
                scheduled_scans_configured = session.Monitoring.ScheduledScansConfigured,
                scheduled_alerts_configured = session.Monitoring.ScheduledAlertsConfigured,
                active_alert_count = session.Monitoring.ActiveAlertCount,
                last_scheduled_scan_at = session.Monitoring.LastScheduledScanAt,
                next_scheduled_scan_at = session.Monitoring.NextScheduledScanAt
            };
        }

        if (includeRecentDiagnosticLog)
        {
            // Sanitizing runs before truncation, so a user name is never cut in half and left
            // unmatched. The excerpt can be up to 12,001 characters, because Limit appends "…".
            var log = GalnoNorDiagnosticLogService.GetRecentLogPreview(80);
            evidence["recent_diagnostic_log_excerpt"] = Limit(Sanitize(log), MaximumLogPreviewCharacters);
        }

        // These flags describe what the package leaves out. All of them are fixed false except the
        // log flag, which follows the caller's choice.
        evidence["privacy"] = new
        {
            raw_process_names = false,
            personal_file_paths = false,
            raw_device_ids = false,
            serial_numbers = false,
            username = false,
            computer_name = false,
            recent_diagnostic_log_included = includeRecentDiagnosticLog
        };

        return evidence;
    }

    /// <summary>
    /// Drops the two version keys and turns underscores into spaces. For example,
    /// "driver_update_health" becomes "driver update health".
    /// </summary>
    private static List<string> GetIncludedSections(IReadOnlyDictionary<string, object?> evidence)
    {
        return evidence.Keys
            .Where(key => key is not "schema_version" and not "evidence_version")
            .Select(key => key.Replace('_', ' '))
            .ToList();
    }

    /// <summary>
    /// This re-serialises the same dictionary with the same options as the JsonPayload
    /// serialisation, so the JSON shown matches what is submitted. Keep the two sets of options
    /// identical.
    /// </summary>
    private static string BuildPlainTextPreview(IReadOnlyDictionary<string, object?> evidence)
    {
        var builder = new StringBuilder();
        builder.AppendLine("GalnoNor Technician Review - Evidence Preview");
        builder.AppendLine("============================================");
        builder.AppendLine();
        builder.AppendLine("This is the exact structured evidence GalnoNor will submit with your review request.");
        builder.AppendLine("It excludes raw process names, personal file paths, raw device IDs, serial numbers, your Windows user name, and computer name.");
        builder.AppendLine();
        builder.AppendLine(JsonSerializer.Serialize(evidence, new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        }));
        return builder.ToString();
    }

    /// <summary>
    /// Replaces the current profile path, user name and computer name, then any remaining
    /// "X:\Users\name" prefix. Blank or null input returns "".
    /// </summary>
    internal static string Sanitize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var sanitized = value;

        var userName = Environment.UserName;
        var computerName = Environment.MachineName;
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        if (!string.IsNullOrWhiteSpace(userProfile))
            sanitized = sanitized.Replace(userProfile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);

        // Regex.Escape is needed because names may contain characters such as "." or "$". Matches
        // are not word-bounded, so a user name "al" also turns "total" into "tot<user>".
        if (!string.IsNullOrWhiteSpace(userName))
            sanitized = Regex.Replace(sanitized, Regex.Escape(userName), "<user>", RegexOptions.IgnoreCase);

        if (!string.IsNullOrWhiteSpace(computerName))
            sanitized = Regex.Replace(sanitized, Regex.Escape(computerName), "<computer>", RegexOptions.IgnoreCase);

        // Catches profiles of other accounts and other drives. For example,
        // "E:\Users\guest\Desktop\a.txt" becomes "%USERPROFILE%\Desktop\a.txt". The match stops at
        // the next backslash or line break.
        sanitized = Regex.Replace(sanitized, @"(?i)[A-Z]:\\Users\\[^\\\r\n]+", "%USERPROFILE%");
        return sanitized;
    }

    /// <summary>
    /// Null becomes "". maxCharacters must be non-negative. Truncated output is one character
    /// longer than the limit because of the ellipsis.
    /// </summary>
    internal static string Limit(string? value, int maxCharacters)
    {
        var text = value ?? string.Empty;
        return text.Length <= maxCharacters ? text : text[..maxCharacters] + "…";
    }

    /// <summary>
    /// Matching is trimmed and case-insensitive, so "In_Review" maps to InReview, but "in review"
    /// maps to Unknown.
    /// </summary>
    internal static TechnicianReviewCaseStatus ParseStatus(string? value)
    {
        var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        return normalized switch
        {
            "submitted" => TechnicianReviewCaseStatus.Submitted,
            "in_review" => TechnicianReviewCaseStatus.InReview,
            "needs_information" => TechnicianReviewCaseStatus.NeedsInformation,
            "completed" => TechnicianReviewCaseStatus.Completed,
            "canceled" => TechnicianReviewCaseStatus.Canceled,
            _ => TechnicianReviewCaseStatus.Unknown
        };
    }

    /// <summary>
    /// Every request carries the user's session token as a bearer credential, plus the project key
    /// in the "apikey" header.
    /// </summary>
    private static void ApplyHeaders(HttpRequestMessage request, string accessToken)
    {
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Headers.TryAddWithoutValidation("apikey", SupabasePublishableKey);
    }

    /// <summary>
    /// A blank or non-array body gives an empty list, and rows without a usable id are dropped.
    /// Malformed JSON throws JsonException, which the callers' try blocks catch.
    /// </summary>
    private static List<TechnicianReviewCase> ParseCases(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new List<TechnicianReviewCase>();

        using var document = JsonDocument.Parse(json);
        if (document.RootElement.ValueKind != JsonValueKind.Array)
            return new List<TechnicianReviewCase>();

        return document.RootElement
            .EnumerateArray()
            .Select(ParseCase)
            .Where(item => item is not null)
            .Cast<TechnicianReviewCase>()
            .ToList();
    }

    /// <summary>
    /// The server returns even a single row inside an array, so this takes the first element or
    /// null.
    /// </summary>
    private static TechnicianReviewCase? ParseSingleCase(string json)
    {
        return ParseCases(json).FirstOrDefault();
    }

    private static TechnicianReviewCase? ParseCase(JsonElement row)
    {
        var id = Guid.Empty;
        // On failure TryParse leaves id as Guid.Empty, which the next check treats as a row to
        // skip.
        Guid.TryParse(GetString(row, "id"), out id);
        if (id == Guid.Empty)
            return null;

        var findings = new List<TechnicianReviewFinding>();
        if (row.TryGetProperty("technician_findings", out var findingsElement) &&
            findingsElement.ValueKind == JsonValueKind.Array)
        {
            // A malformed findings array yields an empty list, so the case is still shown instead
            // of being dropped.
            try
            {
                findings = JsonSerializer.Deserialize<List<TechnicianReviewFinding>>(findingsElement.GetRawText(), JsonOptions)
                           ?? new List<TechnicianReviewFinding>();
            }
            catch
            {
                findings = new List<TechnicianReviewFinding>();
            }
        }

        // A missing or unparsable submitted_at or updated_at becomes DateTimeOffset.MinValue,
        // while reviewed_at stays null.
        return new TechnicianReviewCase
        {
            Id = id,
            Category = GetString(row, "category"),
            RequestSummary = GetString(row, "request_summary"),
            Status = ParseStatus(GetString(row, "status")),
            CancellationRequested = GetBool(row, "cancellation_requested"),
            SubmittedAt = GetDate(row, "submitted_at") ?? DateTimeOffset.MinValue,
            UpdatedAt = GetDate(row, "updated_at") ?? DateTimeOffset.MinValue,
            ReviewedAt = GetDate(row, "reviewed_at"),
            TechnicianDisplayName = GetString(row, "technician_display_name"),
            TechnicianSummary = GetString(row, "technician_summary"),
            TechnicianNextSteps = GetString(row, "technician_next_steps"),
            Findings = findings
        };
    }

    /// <summary>
    /// Missing or null properties return "". Other non-string values return their text, for example
    /// 42 becomes "42" and true becomes "True".
    /// </summary>
    private static string GetString(JsonElement row, string propertyName)
    {
        if (!row.TryGetProperty(propertyName, out var value) || value.ValueKind == JsonValueKind.Null)
            return string.Empty;

        return value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? string.Empty
            : value.ToString();
    }

    /// <summary>
    /// Accepts JSON booleans, or strings that parse as a bool in any case, such as "TRUE". Anything
    /// else, including null or a missing property, counts as false.
    /// </summary>
    private static bool GetBool(JsonElement row, string propertyName)
    {
        if (!row.TryGetProperty(propertyName, out var value))
            return false;

        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => bool.TryParse(value.ToString(), out var parsed) && parsed
        };
    }

    /// <summary>
    /// AssumeUniversal treats a timestamp with no offset as UTC. Empty or unparsable text gives
    /// null.
    /// </summary>
    private static DateTimeOffset? GetDate(JsonElement row, string propertyName)
    {
        var raw = GetString(row, propertyName);
        return DateTimeOffset.TryParse(
            raw,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal,
            out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Appends the server's "message", or its "hint" if the message is empty, to the fallback text.
    /// An empty body, a non-JSON body or a non-object root throws inside the try block, and the
    /// fallback is returned alone.
    /// </summary>
    private static string ReadBackendError(string body, string fallback)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            var message = GetString(root, "message");
            if (string.IsNullOrWhiteSpace(message))
                message = GetString(root, "hint");
            return string.IsNullOrWhiteSpace(message) ? fallback : fallback + " " + message;
        }
        catch
        {
            return fallback;
        }
    }
}
