using System;

namespace GalnoNor.Optimizer.Services;

/// <summary>
/// The one setting that points the backend clients at the local stand-in server (stubs/LocalBackend):
/// the environment variable GALNONOR_BACKEND_URL, e.g. http://127.0.0.1:54321. When it holds an
/// absolute loopback http(s) URL, each client's own URL keeps its path and query and takes that
/// scheme, host and port; otherwise (unset, malformed, or not this machine) the code's URLs are
/// used unchanged. Subscription state read while it is in effect never unlocks a paid tier
/// (see SupabaseSubscriptionSyncService).
/// </summary>
public static class GalnoNorBackendEndpoint
{
    public const string EnvironmentVariable = "GALNONOR_BACKEND_URL";

    public static bool IsOverridden => TryGetOverride(out _);

    public static string Resolve(string url)
    {
        if (!TryGetOverride(out var baseUri) || !Uri.TryCreate(url, UriKind.Absolute, out var original))
        {
            return url;
        }

        var builder = new UriBuilder(original)
        {
            Scheme = baseUri.Scheme,
            Host = baseUri.Host,
            Port = baseUri.Port
        };

        return builder.Uri.ToString();
    }

    private static bool TryGetOverride(out Uri baseUri)
    {
        baseUri = null!;
        var value = Environment.GetEnvironmentVariable(EnvironmentVariable);
        if (string.IsNullOrWhiteSpace(value)
            || !Uri.TryCreate(value.Trim(), UriKind.Absolute, out var parsed)
            || (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps)
            || !parsed.IsLoopback)
        {
            return false;
        }

        baseUri = parsed;
        return true;
    }
}
