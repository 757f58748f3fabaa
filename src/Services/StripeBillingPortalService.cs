/*
 * Opens the Stripe Customer Portal for the signed-in account. OpenAsync gets an access token from
 * SupabaseAuthService, posts a request with no body to the portal endpoint, reads a "url" field
 * from the JSON reply and hands that address to Windows to launch. Every outcome, thrown
 * exceptions included, comes back as a BillingPortalLaunchResult instead of an exception, so
 * callers only check Succeeded and show Message. ReadErrorMessage turns a failed reply body into
 * the most specific message it can find.
 */
using System;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace GalnoNor.Optimizer.Services
{
    public sealed class StripeBillingPortalService
    {
        private const string BillingPortalUrl = "https://backend-project.supabase.example/functions/v1/create-billing-portal-live";
        private const string SupabasePublishableKey = "YOUR_SUPABASE_PUBLISHABLE_KEY";

        /// <summary>
        /// Lazy's default mode is thread-safe, so concurrent first calls still build only one
        /// service and one HttpClient.
        /// </summary>
        private static readonly Lazy<StripeBillingPortalService> LazyInstance =
            new(() => new StripeBillingPortalService());

        private readonly HttpClient _httpClient;

        public static StripeBillingPortalService Instance => LazyInstance.Value;

        private StripeBillingPortalService()
        {
            // The client lives as long as the singleton and is reused for every call. A request
            // that runs past 30 seconds makes SendAsync throw, and the catch in OpenAsync turns
            // that into a failure result.
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(30)
            };
        }

        public async Task<BillingPortalLaunchResult> OpenAsync()
        {
            try
            {
                var accessToken = await SupabaseAuthService.Instance.GetValidAccessTokenAsync();

                // Without a token no request is sent at all; a whitespace-only token is treated
                // the same as null.
                if (string.IsNullOrWhiteSpace(accessToken))
                {
                    return BillingPortalLaunchResult.Failure("Sign in to your GalnoNor account before managing billing.");
                }

                // The endpoint constant goes through GalnoNorBackendEndpoint.Resolve before use.
                // The request carries only the bearer token and the apikey header.
                using var request = new HttpRequestMessage(HttpMethod.Post, GalnoNorBackendEndpoint.Resolve(BillingPortalUrl));
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                // TryAddWithoutValidation skips header-format checks and returns false instead of
                // throwing when the header can't be added.
                request.Headers.TryAddWithoutValidation("apikey", SupabasePublishableKey);

                using var response = await _httpClient.SendAsync(request);
                // The body is read before the status check so that a failed reply's JSON can still
                // be searched for an error message.
                var json = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    return BillingPortalLaunchResult.Failure(
                        ReadErrorMessage(json, "Could not open the Stripe Customer Portal."));
                }

                // A success reply that isn't valid JSON makes Parse throw, which ends in the
                // generic "Billing portal failed:" result.
                using var document = JsonDocument.Parse(json);
                var root = document.RootElement;

                if (!root.TryGetProperty("url", out var urlElement))
                {
                    return BillingPortalLaunchResult.Failure("Supabase did not return a Stripe Customer Portal URL.");
                }

                // GetString throws if "url" is a number or an object, and returns null for a JSON
                // null, which the next check rejects.
                var urlText = urlElement.GetString();

                // Only an absolute URI is accepted, so a relative value such as "/portal" fails
                // here.
                if (string.IsNullOrWhiteSpace(urlText) || !Uri.TryCreate(urlText, UriKind.Absolute, out var portalUri))
                {
                    return BillingPortalLaunchResult.Failure("The Stripe Customer Portal URL was invalid.");
                }

                var launched = await Windows.System.Launcher.LaunchUriAsync(portalUri);

                if (!launched)
                {
                    return BillingPortalLaunchResult.Failure("Windows could not open the Stripe Customer Portal.");
                }

                // The result keeps the raw URL text, not the parsed Uri.
                return BillingPortalLaunchResult.Success(urlText);
            }
            catch (Exception ex)
            {
                return BillingPortalLaunchResult.Failure("Billing portal failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Checks in order: "error" as a string, then "message" inside an "error" object, then a
        /// top-level "message"; the first non-blank string wins. For {"error":{"message":"Card
        /// expired"}} it returns "Card expired". For an HTML error page, Parse throws and the
        /// fallback is returned.
        /// </summary>
        private static string ReadErrorMessage(string json, string fallback)
        {
            try
            {
                using var document = JsonDocument.Parse(json);
                var root = document.RootElement;

                if (root.TryGetProperty("error", out var errorElement))
                {
                    if (errorElement.ValueKind == JsonValueKind.String)
                    {
                        var value = errorElement.GetString();
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            return value;
                        }
                    }

                    // A blank string "error" also reaches this point, but its kind is String, so
                    // this branch is skipped and the top-level "message" is tried next.
                    if (errorElement.ValueKind == JsonValueKind.Object &&
                        errorElement.TryGetProperty("message", out var messageElement))
                    {
                        // If this "message" is not a string, GetString throws, and the empty catch
                        // returns the fallback without trying the top-level "message".
                        var value = messageElement.GetString();
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            return value;
                        }
                    }
                }

                if (root.TryGetProperty("message", out var plainMessageElement) &&
                    plainMessageElement.ValueKind == JsonValueKind.String)
                {
                    var value = plainMessageElement.GetString();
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
    /// Immutable outcome, built only through Success or Failure. PortalUrl is set on success and is
    /// null on failure.
    /// </summary>
    public sealed class BillingPortalLaunchResult
    {
        public bool Succeeded { get; }
        public string Message { get; }
        public string? PortalUrl { get; }

        private BillingPortalLaunchResult(bool succeeded, string message, string? portalUrl)
        {
            Succeeded = succeeded;
            Message = message;
            PortalUrl = portalUrl;
        }

        public static BillingPortalLaunchResult Success(string portalUrl)
        {
            return new BillingPortalLaunchResult(
                true,
                "Stripe Customer Portal opened.",
                portalUrl);
        }

        public static BillingPortalLaunchResult Failure(string message)
        {
            return new BillingPortalLaunchResult(
                false,
                message,
                null);
        }
    }
}
