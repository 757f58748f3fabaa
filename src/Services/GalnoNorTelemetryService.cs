/*
 * Sends named analytics events as JSON POST requests to a backend function, through one lazily
 * created shared instance and HttpClient. Sending is skipped silently when analytics are turned
 * off in user preferences, the event name is blank or no access token can be obtained. Each
 * request carries the access token as a bearer header plus the publishable key header. Non-success
 * responses are ignored, and any exception is written to the diagnostic log instead of reaching
 * the caller.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace GalnoNor.Optimizer.Services
{
    public sealed class GalnoNorTelemetryService
    {
        private const string TrackEventUrl =
            "https://YOUR_PROJECT_REF.supabase.co/functions/v1/track-event";

        private const string SupabasePublishableKey =
            "YOUR_SUPABASE_PUBLISHABLE_KEY";

        /// <summary>
        /// Lazy creates the single instance on first use, so every caller shares one HttpClient.
        /// </summary>
        private static readonly Lazy<GalnoNorTelemetryService> LazyInstance =
            new(() => new GalnoNorTelemetryService());

        private readonly HttpClient _httpClient;

        public static GalnoNorTelemetryService Instance => LazyInstance.Value;

        private GalnoNorTelemetryService()
        {
            // A request that runs past ten seconds ends in an exception, which the catch below
            // logs.
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(10)
            };
        }

        public async System.Threading.Tasks.Task TrackAsync(
            string eventName,
            string? plan = null,
            string? subscriptionStatus = null,
            IReadOnlyDictionary<string, object>? metadata = null)
        {
            try
            {
                if (!UserPreferenceService.Instance.AnalyticsEnabled)
                {
                    return;
                }

                if (string.IsNullOrWhiteSpace(eventName))
                {
                    return;
                }

                // Without a non-blank token the event is dropped without a request or a log entry.
                var accessToken =
                    await SupabaseAuthService.Instance.GetValidAccessTokenAsync();

                if (string.IsNullOrWhiteSpace(accessToken))
                {
                    return;
                }

                var appVersion = GetAppVersion();

                // Property names are serialized as written, so they form the JSON field names; a
                // null plan or status is sent as JSON null, while missing metadata becomes an
                // empty object.
                var payload = new
                {
                    event_name = eventName,
                    app_version = appVersion,
                    release_channel = "release",
                    plan,
                    subscription_status = subscriptionStatus,
                    metadata = metadata ?? new Dictionary<string, object>()
                };

                var json = JsonSerializer.Serialize(payload);

                using var request = new HttpRequestMessage(
                    HttpMethod.Post,
                    GalnoNorBackendEndpoint.Resolve(TrackEventUrl));

                request.Headers.Authorization =
                    new AuthenticationHeaderValue(
                        "Bearer",
                        accessToken);

                // Added without header format validation.
                request.Headers.TryAddWithoutValidation(
                    "apikey",
                    SupabasePublishableKey);

                request.Content = new StringContent(
                    json,
                    Encoding.UTF8,
                    "application/json");

                using var response = await _httpClient.SendAsync(request);

                // A rejected event is only discarded; nothing is logged or retried.
                if (!response.IsSuccessStatusCode)
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                // No custom message is passed, so the exception's own message becomes the log
                // text.
                GalnoNorDiagnosticLogService.LogException(
                    "Telemetry.Track",
                    ex);
            }
        }

        /// <summary>
        /// Reads the package version; when package identity is unavailable the call throws and
        /// "unknown" is sent instead.
        /// </summary>
        private static string GetAppVersion()
        {
            try
            {
                var version =
                    Windows.ApplicationModel.Package.Current.Id.Version;

                return
                    $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
            }
            catch
            {
                return "unknown";
            }
        }
    }
}
