/*
 * Starts a Stripe Checkout session for a paid tier. OpenCheckoutAsync checks the tier and fetches
 * an access token from SupabaseAuthService. It then posts the tier, a fixed monthly interval and a
 * normalized upgrade source as JSON to the checkout endpoint, and launches the returned "url"
 * through the Windows launcher. A failure at any step, thrown exceptions included, becomes
 * CheckoutLaunchResult.Failure with a user-facing message. ReadErrorMessage pulls the server's own
 * wording out of an error reply when it can. The service is a lazily created singleton whose
 * single HttpClient serves every call.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using GalnoNor.Optimizer.Models;
using Windows.System;

namespace GalnoNor.Optimizer.Services
{
    public sealed class StripeCheckoutService
    {
        private const string CreateCheckoutUrl = "https://backend-project.supabase.example/functions/v1/create-checkout-session-live";
        private const string SupabasePublishableKey = "YOUR_SUPABASE_PUBLISHABLE_KEY";

        /// <summary>
        /// Lazy's default mode is thread-safe, so only one instance and one HttpClient are ever
        /// created.
        /// </summary>
        private static readonly Lazy<StripeCheckoutService> LazyInstance =
            new(() => new StripeCheckoutService());

        private readonly HttpClient _httpClient;

        public static StripeCheckoutService Instance => LazyInstance.Value;

        private StripeCheckoutService()
        {
            // A request longer than 30 seconds makes SendAsync throw, and the catch below reports
            // it as "Checkout failed: " plus the exception message.
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(30)
            };
        }

        public async Task<CheckoutLaunchResult> OpenCheckoutAsync(
            SubscriptionTier tier,
            string? upgradeSource = null)
        {
            try
            {
                // The tier is rejected before any token is requested, so an unpaid tier fails the
                // same way whether or not the user is signed in.
                if (tier != SubscriptionTier.Plus && tier != SubscriptionTier.Pro)
                {
                    return CheckoutLaunchResult.Failure("Stripe checkout is only used for GalnoNor Plus or Pro.");
                }

                var accessToken = await SupabaseAuthService.Instance.GetValidAccessTokenAsync();

                if (string.IsNullOrWhiteSpace(accessToken))
                {
                    return CheckoutLaunchResult.Failure("Sign in to your GalnoNor account before starting checkout.");
                }

                // Only Plus or Pro get past the tier check, so every value other than Plus maps to
                // "pro".
                var requestedTier = tier == SubscriptionTier.Plus ? "plus" : "pro";
                var normalizedSource = NormalizeUpgradeSource(upgradeSource);

                using var request = new HttpRequestMessage(HttpMethod.Post, GalnoNorBackendEndpoint.Resolve(CreateCheckoutUrl));
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                request.Headers.TryAddWithoutValidation("apikey", SupabasePublishableKey);
                // The anonymous object serializes with its property names as written. For example,
                // Plus from "cleanup" sends
                // {"requestedTier":"plus","interval":"monthly","upgradeSource":"cleanup"}. The
                // interval is always "monthly".
                request.Content = new StringContent(
                    JsonSerializer.Serialize(new
                    {
                        requestedTier = requestedTier,
                        interval = "monthly",
                        upgradeSource = normalizedSource
                    }),
                    Encoding.UTF8,
                    "application/json");

                using var response = await _httpClient.SendAsync(request);
                // The body is read before the status check so that an error reply's message can be
                // passed on to the user.
                var json = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    return CheckoutLaunchResult.Failure(
                        ReadErrorMessage(json, "Could not create the Stripe Checkout session."));
                }

                // A success reply that is not valid JSON makes Parse throw, and the outer catch
                // handles it.
                using var document = JsonDocument.Parse(json);
                var root = document.RootElement;

                if (!root.TryGetProperty("url", out var urlElement))
                {
                    return CheckoutLaunchResult.Failure("Supabase did not return a Stripe Checkout URL.");
                }

                // GetString throws for a non-string "url" and returns null for a JSON null, which
                // the next check rejects.
                var urlText = urlElement.GetString();

                // Only an absolute URI passes; an empty, blank or relative value yields the
                // "invalid" failure.
                if (string.IsNullOrWhiteSpace(urlText) || !Uri.TryCreate(urlText, UriKind.Absolute, out var checkoutUri))
                {
                    return CheckoutLaunchResult.Failure("The Stripe Checkout URL was invalid.");
                }

                // LaunchUriAsync reports false when Windows could not launch the address, and that
                // case gets its own message.
                var launched = await Launcher.LaunchUriAsync(checkoutUri);

                if (!launched)
                {
                    return CheckoutLaunchResult.Failure("Windows could not open the Stripe Checkout page.");
                }

                return CheckoutLaunchResult.Success(urlText);
            }
            catch (Exception ex)
            {
                return CheckoutLaunchResult.Failure("Checkout failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Trims and lowercases the value, then accepts only a fixed set of names. " Smart_Scan "
        /// becomes "smart_scan", while null, empty or any unlisted value becomes
        /// "plans_navigation", so the backend never receives free-form text.
        /// </summary>
        private static string NormalizeUpgradeSource(string? value)
        {
            var normalized = value?.Trim().ToLowerInvariant() ?? string.Empty;

            return normalized switch
            {
                "cleanup" => "cleanup",
                "startup" => "startup",
                "performance" => "performance",
                "maintenance" => "maintenance",
                "scheduled_scans" => "scheduled_scans",
                "monitoring_center" => "monitoring_center",
                "smart_scan" => "smart_scan",
                "hardware_upgrade_advisor" => "hardware_upgrade_advisor",
                _ => "plans_navigation"
            };
        }

        /// <summary>
        /// Tries "error" as a string, then "message" inside an "error" object, then a top-level
        /// "message", and returns the first non-blank one. For example, {"message":"Already
        /// subscribed"} returns "Already subscribed", and a body that is not JSON returns the
        /// fallback.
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

                    // A blank string "error" falls through to here, but this branch needs an
                    // object, so the top-level "message" is checked instead.
                    if (errorElement.ValueKind == JsonValueKind.Object &&
                        errorElement.TryGetProperty("message", out var messageElement))
                    {
                        // A non-string "message" makes GetString throw, and the empty catch then
                        // returns the fallback without checking the top-level "message".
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
    /// Immutable result, built only through Success or Failure. CheckoutUrl holds the launched URL
    /// on success and is null on failure.
    /// </summary>
    public sealed class CheckoutLaunchResult
    {
        public bool Succeeded { get; }
        public string Message { get; }
        public string? CheckoutUrl { get; }

        private CheckoutLaunchResult(bool succeeded, string message, string? checkoutUrl)
        {
            Succeeded = succeeded;
            Message = message;
            CheckoutUrl = checkoutUrl;
        }

        public static CheckoutLaunchResult Success(string checkoutUrl)
        {
            return new CheckoutLaunchResult(
                true,
                "Stripe Checkout opened.",
                checkoutUrl);
        }

        public static CheckoutLaunchResult Failure(string message)
        {
            return new CheckoutLaunchResult(
                false,
                message,
                null);
        }
    }
}
