/*
 * Sends the current hardware assessment to a remote discovery function on Supabase and returns its
 * raw JSON reply or a readable error. DiscoverAsync checks its input and gets a sign-in token. It
 * then has CandidateDiscoveryService turn the assessment into a diagnostic summary and wraps that
 * summary with the category in a POST body. Every failure path becomes
 * LiveCandidateDiscoveryResult.Failure, not an exception. The single shared instance owns one
 * HttpClient, and every call reuses it.
 */
using System;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using GalnoNor.Optimizer.Models;

namespace GalnoNor.Optimizer.Services;

public sealed class LiveCandidateDiscoveryService
{
    /// <summary>
    /// Lazy&lt;T&gt; builds the instance on first access to Instance, and its default mode lets
    /// only one thread run the factory.
    /// </summary>
    private static readonly Lazy<LiveCandidateDiscoveryService> LazyInstance = new(() => new LiveCandidateDiscoveryService());
    private const string DiscoverCandidatesUrl = "https://hardware-functions.example/functions/v1/discover-hardware-candidates";
    private const string SupabasePublishableKey = "<SUPABASE_PUBLISHABLE_KEY>";

    private readonly System.Net.Http.HttpClient _httpClient;
    private readonly CandidateDiscoveryService _requestBuilder = new CandidateDiscoveryService();

    public static LiveCandidateDiscoveryService Instance => LazyInstance.Value;

    private LiveCandidateDiscoveryService()
    {
        // The 45-second timeout bounds every send through this shared client. When it runs out,
        // the send ends in the TaskCanceledException caught below.
        _httpClient = new System.Net.Http.HttpClient
        {
            Timeout = TimeSpan.FromSeconds(45)
        };
    }

    public async Task<LiveCandidateDiscoveryResult> DiscoverAsync(HardwareUpgradeAdvisorResult result, string category)
    {
        if (result == null)
        {
            return LiveCandidateDiscoveryResult.Failure("Hardware assessment data is unavailable.");
        }

        // The token is fetched before any request is built, so a signed-out user gets the sign-in
        // message without a network call.
        var accessToken = await SupabaseAuthService.Instance.GetValidAccessTokenAsync();
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return LiveCandidateDiscoveryResult.Failure("Sign in to your GalnoNor account before using live candidate discovery.");
        }

        string requestJson;
        try
        {
            requestJson = _requestBuilder.BuildDiscoveryRequestJson(result, category);
        }
        catch (Exception ex)
        {
            // A builder failure reaches the caller as the bare exception message, without the
            // prefix that the later general catch adds.
            return LiveCandidateDiscoveryResult.Failure(ex.Message);
        }

        try
        {
            using var requestDocument = JsonDocument.Parse(requestJson);
            // Clone detaches the summary element from requestDocument, which is disposed when this
            // try block ends.
            var body = new
            {
                release = "release",
                category = category,
                diagnosticSummary = requestDocument.RootElement.Clone()
            };

            using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, GalnoNorBackendEndpoint.Resolve(DiscoverCandidatesUrl));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            // TryAddWithoutValidation adds the key without header-format checks and returns false
            // rather than throwing if it is refused.
            request.Headers.TryAddWithoutValidation("apikey", SupabasePublishableKey);
            request.Content = new System.Net.Http.StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

            using var response = await _httpClient.SendAsync(request);
            var json = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                return LiveCandidateDiscoveryResult.Failure(ReadErrorMessage(json, $"Live {category} discovery failed."));
            }

            return LiveCandidateDiscoveryResult.Success(json);
        }
        catch (TaskCanceledException)
        {
            // This catch sits ahead of the general one, so timeouts get their own retry message.
            return LiveCandidateDiscoveryResult.Failure("Live candidate discovery timed out. Try again.");
        }
        catch (Exception ex)
        {
            return LiveCandidateDiscoveryResult.Failure($"Live candidate discovery failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns the first non-blank string among the root's error and message properties, else the
    /// fallback. Any parse or type error also gives the fallback. For
    /// {"error":{"code":1},"message":"x"}, GetString throws on the object, so message is never
    /// read.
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
/// Success fills Json and Failure fills ErrorMessage, while the other keeps its empty default.
/// Callers branch on IsSuccess.
/// </summary>
public sealed class LiveCandidateDiscoveryResult
{
    public bool IsSuccess { get; private set; }
    public string Json { get; private set; } = string.Empty;
    public string ErrorMessage { get; private set; } = string.Empty;

    public static LiveCandidateDiscoveryResult Success(string json) => new()
    {
        IsSuccess = true,
        Json = json
    };

    public static LiveCandidateDiscoveryResult Failure(string message) => new()
    {
        IsSuccess = false,
        ErrorMessage = message
    };
}
