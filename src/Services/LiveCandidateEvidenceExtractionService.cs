/*
 * Asks a remote extraction function to pull facts from one evidence source for one hardware
 * candidate, and returns the raw JSON reply or a readable error. ExtractAsync rejects a missing
 * assessment, candidate or evidence item and then gets a sign-in token. It copies selected fields
 * from both items into a POST body. Timeouts, HTTP error statuses and other exceptions become
 * LiveCandidateEvidenceExtractionResult.Failure instead of escaping to the caller. One shared
 * instance owns the HttpClient that every call uses.
 */
using System;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class LiveCandidateEvidenceExtractionService
{
    /// <summary>
    /// The private constructor plus Lazy&lt;T&gt; make Instance the only way to reach this service,
    /// and the service is created once.
    /// </summary>
    private static readonly Lazy<LiveCandidateEvidenceExtractionService> LazyInstance = new(() => new LiveCandidateEvidenceExtractionService());
    private const string ExtractionUrl = "https://hardware-functions.example/functions/v1/extract-candidate-evidence";
    private const string SupabasePublishableKey = "<SUPABASE_PUBLISHABLE_KEY>";

    private readonly System.Net.Http.HttpClient _httpClient;

    public static LiveCandidateEvidenceExtractionService Instance => LazyInstance.Value;

    private LiveCandidateEvidenceExtractionService()
    {
        // At 60 seconds this client waits longer than the 45 seconds used by the discovery and
        // evidence-search services.
        _httpClient = new System.Net.Http.HttpClient
        {
            Timeout = TimeSpan.FromSeconds(60)
        };
    }

    public async Task<LiveCandidateEvidenceExtractionResult> ExtractAsync(
        HardwareUpgradeAdvisorResult result,
        CandidateDiscoveryItem candidate,
        CandidateEvidenceItem evidence)
    {
        if (result == null)
        {
            return LiveCandidateEvidenceExtractionResult.Failure("Hardware assessment data is unavailable.");
        }

        if (candidate == null || evidence == null)
        {
            return LiveCandidateEvidenceExtractionResult.Failure("Candidate evidence context is unavailable.");
        }

        // With no token, no request is sent, and the user sees a sign-in prompt instead.
        var accessToken = await SupabaseAuthService.Instance.GetValidAccessTokenAsync();
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return LiveCandidateEvidenceExtractionResult.Failure("Sign in to your GalnoNor account before extracting official-source facts.");
        }

        // System.Text.Json writes the anonymous members' names unchanged, so these camelCase names
        // are the keys sent. Renaming a member changes the wire format, and null fields go out as
        // JSON null.
        var body = new
        {
            release = "release",
            candidate = new
            {
                id = candidate.Id,
                category = candidate.Category,
                manufacturer = candidate.Manufacturer,
                model = candidate.Model,
                capacityGb = candidate.CapacityGb,
                formFactor = candidate.FormFactor,
                connectorOrInterface = candidate.ConnectorOrInterface
            },
            evidence = new
            {
                id = evidence.Id,
                url = evidence.Url,
                title = evidence.Title,
                domain = evidence.Domain,
                snippet = evidence.Snippet
            }
        };

        try
        {
            // Building the request, sending it and reading the reply all sit inside the try.
            // Serialization, network and read errors therefore all come back as failure results.
            using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, GalnoNorBackendEndpoint.Resolve(ExtractionUrl));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            request.Headers.TryAddWithoutValidation("apikey", SupabasePublishableKey);
            request.Content = new System.Net.Http.StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

            using var response = await _httpClient.SendAsync(request);
            var json = await response.Content.ReadAsStringAsync();

            // On a non-success status the body is searched for an error or message text, and the
            // fixed fallback is used if neither is found.
            if (!response.IsSuccessStatusCode)
            {
                return LiveCandidateEvidenceExtractionResult.Failure(ReadErrorMessage(json, "Official-source fact extraction failed."));
            }

            return LiveCandidateEvidenceExtractionResult.Success(json);
        }
        catch (TaskCanceledException)
        {
            // HttpClient reports its timeout as TaskCanceledException, so this branch is the one
            // hit after 60 seconds.
            return LiveCandidateEvidenceExtractionResult.Failure("Official-source fact extraction timed out. Try again.");
        }
        catch (Exception ex)
        {
            return LiveCandidateEvidenceExtractionResult.Failure($"Official-source fact extraction failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Checks error before message and skips blank strings. With {"error":"  ","message":"Quota
    /// reached"} it returns Quota reached. A non-JSON body, a non-object root or a non-string error
    /// throws inside the try and yields the fallback.
    /// </summary>
    private static string ReadErrorMessage(string json, string fallback)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.TryGetProperty("error", out var error))
            {
                var message = error.GetString();
                if (!string.IsNullOrWhiteSpace(message))
                {
                    return message;
                }
            }

            if (document.RootElement.TryGetProperty("message", out var messageElement))
            {
                var value = messageElement.GetString();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }
        }
        catch
        {
        }

        return fallback;
    }
}

/// <summary>
/// Callers should read Json only when IsSuccess is true, because Failure leaves Json empty.
/// </summary>
public sealed class LiveCandidateEvidenceExtractionResult
{
    public bool IsSuccess { get; private set; }
    public string Json { get; private set; } = string.Empty;
    public string ErrorMessage { get; private set; } = string.Empty;

    public static LiveCandidateEvidenceExtractionResult Success(string json) => new()
    {
        IsSuccess = true,
        Json = json
    };

    public static LiveCandidateEvidenceExtractionResult Failure(string message) => new()
    {
        IsSuccess = false,
        ErrorMessage = message
    };
}
