/*
 * Searches for official manufacturer evidence about one discovered hardware candidate through a
 * remote function, and returns the raw JSON reply or a readable error. FindAsync validates its
 * inputs and obtains a sign-in token. It then sends the candidate's identifying fields, including
 * its provider product id and product URL, as a POST body. HTTP error statuses, timeouts and other
 * exceptions become LiveCandidateEvidenceResult.Failure. The reply JSON is passed on unparsed, so
 * callers interpret it.
 */
using System;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class LiveCandidateEvidenceService
{
    /// <summary>
    /// The instance is created lazily on first use of Instance, and every caller shares it along
    /// with its HttpClient.
    /// </summary>
    private static readonly Lazy<LiveCandidateEvidenceService> LazyInstance = new(() => new LiveCandidateEvidenceService());
    private const string EvidenceUrl = "https://hardware-functions.example/functions/v1/discover-candidate-evidence";
    private const string SupabasePublishableKey = "<SUPABASE_PUBLISHABLE_KEY>";

    private readonly System.Net.Http.HttpClient _httpClient;

    public static LiveCandidateEvidenceService Instance => LazyInstance.Value;

    private LiveCandidateEvidenceService()
    {
        _httpClient = new System.Net.Http.HttpClient
        {
            Timeout = TimeSpan.FromSeconds(45)
        };
    }

    /// <summary>
    /// Returns a result rather than throwing for each expected failure: null input, no token, an
    /// HTTP error status, a timeout, or any exception raised inside the try.
    /// </summary>
    public async Task<LiveCandidateEvidenceResult> FindAsync(HardwareUpgradeAdvisorResult result, CandidateDiscoveryItem candidate)
    {
        if (result == null)
        {
            return LiveCandidateEvidenceResult.Failure("Hardware assessment data is unavailable.");
        }

        if (candidate == null)
        {
            return LiveCandidateEvidenceResult.Failure("Candidate data is unavailable.");
        }

        // Token retrieval comes after the null checks, so bad input is reported without waiting on
        // token retrieval.
        var accessToken = await SupabaseAuthService.Instance.GetValidAccessTokenAsync();
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return LiveCandidateEvidenceResult.Failure("Sign in to your GalnoNor account before searching official manufacturer evidence.");
        }

        // Unlike the extraction body, this one carries providerProductId and productUrl but no
        // evidence item. Member names become the JSON keys exactly as written.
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
                connectorOrInterface = candidate.ConnectorOrInterface,
                providerProductId = candidate.ProviderProductId,
                productUrl = candidate.ProductUrl
            }
        };

        try
        {
            using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, GalnoNorBackendEndpoint.Resolve(EvidenceUrl));
            // The user's access token goes in the Authorization header and the key in apikey. Both
            // are set per request, so the shared client holds no per-user headers.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            request.Headers.TryAddWithoutValidation("apikey", SupabasePublishableKey);
            request.Content = new System.Net.Http.StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

            using var response = await _httpClient.SendAsync(request);
            var json = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                // The fallback text is used when the body is not JSON or has no non-blank error or
                // message string.
                return LiveCandidateEvidenceResult.Failure(ReadErrorMessage(json, "Official manufacturer evidence search failed."));
            }

            return LiveCandidateEvidenceResult.Success(json);
        }
        catch (TaskCanceledException)
        {
            return LiveCandidateEvidenceResult.Failure("Official manufacturer evidence search timed out. Try again.");
        }
        catch (Exception ex)
        {
            // Other failures, such as connection errors, appear with the exception's own message
            // after a fixed prefix.
            return LiveCandidateEvidenceResult.Failure($"Official manufacturer evidence search failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Reads the root object's error property first, then message. For {"error":null,"message":"Not
    /// found"}, GetString returns null for error, so Not found is returned. An empty body fails to
    /// parse and gives the fallback.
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
/// IsSuccess decides whether Json or ErrorMessage holds the meaningful value of one evidence
/// search.
/// </summary>
public sealed class LiveCandidateEvidenceResult
{
    public bool IsSuccess { get; private set; }
    public string Json { get; private set; } = string.Empty;
    public string ErrorMessage { get; private set; } = string.Empty;

    public static LiveCandidateEvidenceResult Success(string json) => new()
    {
        IsSuccess = true,
        Json = json
    };

    public static LiveCandidateEvidenceResult Failure(string message) => new()
    {
        IsSuccess = false,
        ErrorMessage = message
    };
}
