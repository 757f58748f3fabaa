/*
 * Files the user's remote-support requests with a backend REST table, lists and cancels them, and
 * opens Windows Quick Assist once a case is ready. Two pure validators, ValidateRequest and
 * ValidateSessionLaunch, return an empty string on success and a user-facing message otherwise,
 * and the async methods run them before any network or process work. Every HTTP call carries the
 * publishable key and the signed-in user's bearer token through ApplyHeaders. Response bodies are
 * JSON arrays of rows, turned into RemoteSupportCase objects by lenient readers that map missing
 * or mistyped fields to empty, false or null. HTTP and parsing failures inside the try blocks come
 * back as result objects with Succeeded false and a message.
 */
using System.Net.Http.Headers;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class RemoteSupportService
{
    private const string SupabaseUrl = "https://support-backend.example";
    private const string SupabasePublishableKey = "YOUR_SUPABASE_PUBLISHABLE_KEY";
    public const string SupportTableName = "remote_support_cases";
    /// <summary>
    /// Sent as consent_version with every submission, so the stored row records which consent
    /// wording the user accepted.
    /// </summary>
    public const string ConsentVersion = "remote-support-consent-v1";
    /// <summary>
    /// Upper bound on the trimmed summary, inclusive: 4000 characters pass and 4001 are rejected.
    /// </summary>
    public const int MaximumRequestCharacters = 4000;
    /// <summary>
    /// Compared case-insensitively against the case's session_provider, so "Windows_Quick_Assist"
    /// from the backend is also accepted.
    /// </summary>
    public const string SupportedProvider = "windows_quick_assist";
    public const bool SupportsUnattendedAccess = false;
    public const bool AutomaticallyAcceptsControl = false;
    public const bool PersistsSessionCredentials = false;

    private readonly HttpClient _httpClient;

    public RemoteSupportService()
    {
        // Requests that take longer than 45 seconds fail with a timeout exception, which each
        // caller's catch turns into a failed result.
        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(45) };
    }

    /// <summary>
    /// Uses the given client as is; its timeout, handler and disposal are left to the caller, and
    /// this class never disposes either client.
    /// </summary>
    internal RemoteSupportService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// Matching is exact and case-sensitive after trimming: " Startup " becomes "Startup", while
    /// "startup", null or any unlisted text becomes "Other".
    /// </summary>
    public static string NormalizeCategory(string? category)
    {
        var trimmed = category?.Trim() ?? string.Empty;
        return trimmed switch
        {
            "Performance / slowness" => trimmed,
            "Windows / repair" => trimmed,
            "Network / connectivity" => trimmed,
            "Startup" => trimmed,
            "Driver / update" => trimmed,
            "Software / application" => trimmed,
            "Other" => trimmed,
            _ => "Other"
        };
    }

    /// <summary>
    /// Checks run in a fixed order and only the first failure is reported, so a signed-out user
    /// sees the sign-in message even when the summary is also too short.
    /// </summary>
    public static string ValidateRequest(bool signedIn, bool hasRemoteSupportAccess, bool consentAccepted, string? requestSummary)
    {
        if (!signedIn)
        {
            return "Sign in to your GalnoNor account before requesting Remote Support.";
        }

        if (!hasRemoteSupportAccess)
        {
            return "Remote Support requires GalnoNor Pro.";
        }

        // A null summary becomes empty here and fails the 10-character check, which is what lets
        // SubmitAsync call Trim on the summary later without a null guard.
        var trimmedSummary = requestSummary?.Trim() ?? string.Empty;
        // Length is measured after trimming: "  slow pc  " trims to "slow pc", which is 7
        // characters and is rejected.
        if (trimmedSummary.Length < 10)
        {
            return "Describe the problem in at least 10 characters so the technician has enough context.";
        }

        if (trimmedSummary.Length > MaximumRequestCharacters)
        {
            // The N0 format uses the current culture's group separator, so an English culture
            // shows "4,000".
            return $"Keep the problem description under {MaximumRequestCharacters:N0} characters.";
        }

        if (!consentAccepted)
        {
            return "Confirm that you understand Remote Support uses a separate Windows Quick Assist session that you explicitly approve.";
        }

        return string.Empty;
    }

    /// <summary>
    /// The clock is passed in rather than read here, so the expiry check depends only on its
    /// arguments; a null case or an empty id is rejected before any of its fields are read.
    /// </summary>
    public static string ValidateSessionLaunch(
        RemoteSupportCase? supportCase,
        bool signedIn,
        bool hasRemoteSupportAccess,
        bool launchConsentAccepted,
        DateTimeOffset nowUtc)
    {
        if (!signedIn)
        {
            return "Sign in to your GalnoNor account before opening Remote Support.";
        }

        if (!hasRemoteSupportAccess)
        {
            return "Remote Support requires GalnoNor Pro.";
        }

        if (!launchConsentAccepted)
        {
            return "Confirm the Remote Support launch consent before opening Windows Quick Assist.";
        }

        if (supportCase is null || supportCase.Id == Guid.Empty)
        {
            return "The Remote Support case is not available.";
        }

        if (supportCase.Status != RemoteSupportCaseStatus.Ready)
        {
            return "The technician has not marked this Remote Support session ready yet.";
        }

        if (!string.Equals(supportCase.SessionProvider, SupportedProvider, StringComparison.OrdinalIgnoreCase))
        {
            return "GalnoNor only launches the approved Windows Quick Assist provider.";
        }

        if (!IsSafeSupportCode(supportCase.SupportCode))
        {
            return "The Remote Support security code is missing or invalid.";
        }

        // A case without an expiry time skips this check; one whose expiry equals the given time
        // already counts as expired.
        if (supportCase.CodeExpiresAt.HasValue && supportCase.CodeExpiresAt.Value <= nowUtc)
        {
            return "The Remote Support security code has expired. Refresh the case for a new code.";
        }

        return string.Empty;
    }

    /// <summary>
    /// Accepts 4 to 32 characters after trimming, made only of ASCII letters, digits, spaces and
    /// hyphens: "AB12-CD34" passes, while "AB1" or "AB12_CD" fail. The stored code itself is not
    /// trimmed or changed.
    /// </summary>
    public static bool IsSafeSupportCode(string? value)
    {
        var trimmed = value?.Trim() ?? string.Empty;
        return trimmed.Length is >= 4 and <= 32 &&
               Regex.IsMatch(trimmed, "^[A-Za-z0-9 -]+$");
    }

    public async Task<RemoteSupportSubmissionResult> SubmitAsync(
        string category,
        string requestSummary,
        bool consentAccepted,
        CancellationToken cancellationToken = default)
    {
        // Auth and subscription state are initialized, and refreshed when signed in, before
        // entitlement is read, so HasFullAccess sees current plan data. These awaits sit outside
        // the try, so their exceptions reach the caller.
        await SupabaseAuthService.Instance.InitializeAsync();
        await SubscriptionService.Instance.InitializeAsync();
        if (SupabaseAuthService.Instance.IsSignedIn)
        {
            await SupabaseSubscriptionSyncService.Instance.RefreshAsync();
        }

        var hasAccess = FeatureEntitlementService.Instance.HasFullAccess(GalnoNorFeature.RemoteSupport);
        var validation = ValidateRequest(SupabaseAuthService.Instance.IsSignedIn, hasAccess, consentAccepted, requestSummary);
        if (!string.IsNullOrWhiteSpace(validation))
        {
            return new RemoteSupportSubmissionResult { Succeeded = false, Message = validation };
        }

        var userId = SupabaseAuthService.Instance.UserId;
        // The user id and token are only fetched once validation has passed; either one being
        // blank stops the request before anything is sent.
        var token = await SupabaseAuthService.Instance.GetValidAccessTokenAsync();
        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(token))
        {
            return new RemoteSupportSubmissionResult
            {
                Succeeded = false,
                Message = "The GalnoNor account session is not available. Sign in again and retry."
            };
        }

        var payload = new
        {
            user_id = userId,
            account_email = SupabaseAuthService.Instance.Email ?? string.Empty,
            category = NormalizeCategory(category),
            request_summary = requestSummary.Trim(),
            consent_version = ConsentVersion,
            app_version = GalnoNorDiagnosticLogService.GetApplicationVersionText()
        };

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, GalnoNorBackendEndpoint.Resolve($"{SupabaseUrl}/rest/v1/{SupportTableName}"));
            ApplyHeaders(request, token);
            // Asks the server to return the inserted row in the response body so ParseSingleCase
            // can read back the new case.
            request.Headers.TryAddWithoutValidation("Prefer", "return=representation");
            request.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");

            using var response = await _httpClient.SendAsync(request, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                GalnoNorDiagnosticLogService.LogWarning("RemoteSupport.Submit", $"Remote Support submission failed with HTTP {(int)response.StatusCode}.");
                return new RemoteSupportSubmissionResult
                {
                    Succeeded = false,
                    Message = ReadBackendError(body, "GalnoNor could not submit the Remote Support request. Confirm the Remote Support backend is configured and try again.")
                };
            }

            // May be null when the body is empty or the row has no readable id; the submission
            // still counts as succeeded and only the log line changes.
            var caseRecord = ParseSingleCase(body);
            GalnoNorDiagnosticLogService.LogInfo("RemoteSupport.Submit", caseRecord is null ? "Remote Support request submitted." : $"Remote Support request submitted. Case={caseRecord.Id:N}");
            return new RemoteSupportSubmissionResult
            {
                Succeeded = true,
                Message = "Your Remote Support request was submitted to GalnoNor Support.",
                Case = caseRecord
            };
        }
        catch (Exception ex)
        {
            GalnoNorDiagnosticLogService.LogException("RemoteSupport.Submit", ex);
            return new RemoteSupportSubmissionResult { Succeeded = false, Message = $"Remote Support submission failed: {ex.Message}" };
        }
    }

    public async Task<RemoteSupportListResult> GetMyCasesAsync(CancellationToken cancellationToken = default)
    {
        await SupabaseAuthService.Instance.InitializeAsync();
        var userId = SupabaseAuthService.Instance.UserId;
        var token = await SupabaseAuthService.Instance.GetValidAccessTokenAsync();
        // The sign-in flag is checked after the token call, so the token fetch is attempted even
        // for a signed-out user before this check rejects the request.
        if (!SupabaseAuthService.Instance.IsSignedIn || string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(token))
        {
            return new RemoteSupportListResult { Succeeded = false, Message = "Sign in to load your Remote Support requests." };
        }

        // The user id is URL-escaped before going into the query, which filters on the exact user
        // id, sorts newest first and returns at most 25 rows.
        var encodedUserId = Uri.EscapeDataString(userId);
        var endpoint = $"{SupabaseUrl}/rest/v1/{SupportTableName}?user_id=eq.{encodedUserId}&order=submitted_at.desc&limit=25";

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, GalnoNorBackendEndpoint.Resolve(endpoint));
            ApplyHeaders(request, token);

            using var response = await _httpClient.SendAsync(request, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return new RemoteSupportListResult
                {
                    Succeeded = false,
                    Message = ReadBackendError(body, "GalnoNor could not load Remote Support requests.")
                };
            }

            return new RemoteSupportListResult
            {
                Succeeded = true,
                Message = "Remote Support requests loaded.",
                Cases = ParseCases(body)
            };
        }
        catch (Exception ex)
        {
            GalnoNorDiagnosticLogService.LogException("RemoteSupport.LoadCases", ex);
            return new RemoteSupportListResult { Succeeded = false, Message = $"Remote Support requests could not be loaded: {ex.Message}" };
        }
    }

    /// <summary>
    /// Checks only for a non-empty id and a token; it neither initializes auth nor checks
    /// entitlement, and it leaves the row's ownership check to the backend.
    /// </summary>
    public async Task<RemoteSupportSubmissionResult> RequestCancellationAsync(Guid caseId, CancellationToken cancellationToken = default)
    {
        var token = await SupabaseAuthService.Instance.GetValidAccessTokenAsync();
        if (caseId == Guid.Empty || string.IsNullOrWhiteSpace(token))
        {
            return new RemoteSupportSubmissionResult { Succeeded = false, Message = "The Remote Support case or account session is unavailable." };
        }

        // The D format writes the id in hyphenated 36-character form, matching the text GUIDs that
        // ReadGuid accepts back from the same column.
        var endpoint = $"{SupabaseUrl}/rest/v1/{SupportTableName}?id=eq.{caseId:D}";
        // Only the cancellation flag is sent; the case status is not changed here, and the
        // returned case shows whatever the server stored.
        const string payload = "{\"cancellation_requested\":true}";
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Patch, GalnoNorBackendEndpoint.Resolve(endpoint));
            ApplyHeaders(request, token);
            request.Headers.TryAddWithoutValidation("Prefer", "return=representation");
            request.Content = new StringContent(payload, Encoding.UTF8, "application/json");

            using var response = await _httpClient.SendAsync(request, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return new RemoteSupportSubmissionResult
                {
                    Succeeded = false,
                    Message = ReadBackendError(body, "GalnoNor could not request cancellation.")
                };
            }

            return new RemoteSupportSubmissionResult
            {
                Succeeded = true,
                Message = "Cancellation was requested. A technician will close the Remote Support case.",
                Case = ParseSingleCase(body)
            };
        }
        catch (Exception ex)
        {
            GalnoNorDiagnosticLogService.LogException("RemoteSupport.Cancel", ex);
            return new RemoteSupportSubmissionResult { Succeeded = false, Message = $"Cancellation request failed: {ex.Message}" };
        }
    }

    /// <summary>
    /// Runs synchronously and wraps its result in a completed task. The current UTC time feeds the
    /// expiry check, and once validation passes the case is known to be non-null, so its Id can be
    /// read for the log line.
    /// </summary>
    public Task<RemoteSupportLaunchResult> LaunchQuickAssistAsync(RemoteSupportCase supportCase, bool launchConsentAccepted)
    {
        var hasSignedInUser = SupabaseAuthService.Instance.IsSignedIn;
        var hasRemoteSupportAccess = FeatureEntitlementService.Instance.HasFullAccess(GalnoNorFeature.RemoteSupport);
        var validation = ValidateSessionLaunch(supportCase, hasSignedInUser, hasRemoteSupportAccess, launchConsentAccepted, DateTimeOffset.UtcNow);
        if (!string.IsNullOrWhiteSpace(validation))
        {
            return Task.FromResult(new RemoteSupportLaunchResult { Succeeded = false, Message = validation });
        }

        try
        {
            // Shell execution resolves quickassist.exe by name; no security code or arguments are
            // passed, so the user types the code into Quick Assist.
            Process.Start(new ProcessStartInfo("quickassist.exe") { UseShellExecute = true });
            GalnoNorDiagnosticLogService.LogInfo("RemoteSupport.Launch", $"Windows Quick Assist opened for Remote Support case {supportCase.Id:N}. GalnoNor did not auto-enter a code or accept control.");
            return Task.FromResult(new RemoteSupportLaunchResult
            {
                Succeeded = true,
                Message = "Windows Quick Assist opened. Enter the security code shown in GalnoNor and approve the Microsoft prompts only after verifying the technician."
            });
        }
        catch (Exception ex)
        {
            GalnoNorDiagnosticLogService.LogException("RemoteSupport.Launch", ex);
            return Task.FromResult(new RemoteSupportLaunchResult
            {
                Succeeded = false,
                Message = "Windows Quick Assist could not be opened automatically. Open Quick Assist from the Windows Start menu and enter the security code shown in GalnoNor."
            });
        }
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "Ready" or a null value maps to Unknown, and such a
    /// case then fails the Ready check in ValidateSessionLaunch.
    /// </summary>
    public static RemoteSupportCaseStatus ParseStatus(string? value) => value switch
    {
        "submitted" => RemoteSupportCaseStatus.Submitted,
        "scheduled" => RemoteSupportCaseStatus.Scheduled,
        "ready" => RemoteSupportCaseStatus.Ready,
        "in_session" => RemoteSupportCaseStatus.InSession,
        "needs_information" => RemoteSupportCaseStatus.NeedsInformation,
        "completed" => RemoteSupportCaseStatus.Completed,
        "canceled" => RemoteSupportCaseStatus.Canceled,
        _ => RemoteSupportCaseStatus.Unknown
    };

    /// <summary>
    /// The publishable key goes in the apikey header and the user's access token in the bearer
    /// Authorization header; Accept asks for JSON row bodies.
    /// </summary>
    private static void ApplyHeaders(HttpRequestMessage request, string token)
    {
        request.Headers.TryAddWithoutValidation("apikey", SupabasePublishableKey);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
    }

    /// <summary>
    /// Blank text or a root that is not an array yields an empty list, and rows without a readable
    /// id are dropped. Malformed JSON throws JsonException, which the calling method's catch turns
    /// into a failed result.
    /// </summary>
    private static List<RemoteSupportCase> ParseCases(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }

        using var document = JsonDocument.Parse(json);
        if (document.RootElement.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        return document.RootElement.EnumerateArray()
            .Select(ParseCase)
            .Where(item => item is not null)
            .Cast<RemoteSupportCase>()
            .ToList();
    }

    private static RemoteSupportCase? ParseSingleCase(string? json)
    {
        var cases = ParseCases(json);
        return cases.FirstOrDefault();
    }

    /// <summary>
    /// The id is the only required field. SubmittedAt and UpdatedAt fall back to
    /// default(DateTimeOffset) when missing, while the other timestamps stay null.
    /// </summary>
    private static RemoteSupportCase? ParseCase(JsonElement row)
    {
        var id = ReadGuid(row, "id");
        if (id == Guid.Empty)
        {
            return null;
        }

        return new RemoteSupportCase
        {
            Id = id,
            Category = ReadString(row, "category"),
            RequestSummary = ReadString(row, "request_summary"),
            Status = ParseStatus(ReadString(row, "status")),
            CancellationRequested = ReadBool(row, "cancellation_requested"),
            SubmittedAt = ReadDate(row, "submitted_at") ?? default,
            UpdatedAt = ReadDate(row, "updated_at") ?? default,
            ScheduledFor = ReadDate(row, "scheduled_for"),
            SessionReadyAt = ReadDate(row, "session_ready_at"),
            CodeExpiresAt = ReadDate(row, "code_expires_at"),
            ConnectedAt = ReadDate(row, "connected_at"),
            CompletedAt = ReadDate(row, "completed_at"),
            TechnicianDisplayName = ReadString(row, "technician_display_name"),
            TechnicianMessage = ReadString(row, "technician_message"),
            SessionProvider = ReadString(row, "session_provider"),
            SupportCode = ReadString(row, "support_code")
        };
    }

    /// <summary>
    /// The fields are joined in message, details, hint order: {"message":"permission
    /// denied","hint":"check role"} gives "permission denied check role". An empty body, invalid
    /// JSON or a non-object root throws inside the try and returns the fallback.
    /// </summary>
    private static string ReadBackendError(string? body, string fallback)
    {
        try
        {
            using var document = JsonDocument.Parse(body ?? string.Empty);
            var root = document.RootElement;
            var message = ReadString(root, "message");
            var hint = ReadString(root, "hint");
            var details = ReadString(root, "details");
            var combined = string.Join(" ", new[] { message, details, hint }.Where(value => !string.IsNullOrWhiteSpace(value)));
            // When none of the three fields has text, the join yields an empty string and the
            // fallback message is used.
            return combined switch
            {
                "" => fallback,
                _ => combined
            };
        }
        catch
        {
            return fallback;
        }
    }

    private static string ReadString(JsonElement row, string name)
    {
        // A field that is absent or not a JSON string, such as a number or null, reads as empty,
        // so callers never receive null.
        if (!row.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return string.Empty;
        }

        return value.GetString() ?? string.Empty;
    }

    private static bool ReadBool(JsonElement row, string name)
    {
        // Only true JSON booleans are read; a missing field or the string "true" gives false.
        if (row.TryGetProperty(name, out var value) &&
            (value.ValueKind == JsonValueKind.True || value.ValueKind == JsonValueKind.False))
        {
            return value.GetBoolean();
        }

        return false;
    }

    private static Guid ReadGuid(JsonElement row, string name)
    {
        // Goes through ReadString, so a numeric or malformed id becomes Guid.Empty, and ParseCase
        // then drops that row.
        return Guid.TryParse(ReadString(row, name), out var result) ? result : Guid.Empty;
    }

    private static DateTimeOffset? ReadDate(JsonElement row, string name)
    {
        // AssumeUniversal treats a timestamp with no offset as UTC, while one with an offset keeps
        // it; an empty or unparseable value gives null.
        return DateTimeOffset.TryParse(ReadString(row, name), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var result)
            ? result
            : null;
    }
}
