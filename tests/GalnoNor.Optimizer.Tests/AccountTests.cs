using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using GalnoNor.Optimizer.Models;
using GalnoNor.Optimizer.Services;
using Xunit;

namespace GalnoNor.Optimizer.Tests;

/// <summary>
/// These tests set process environment variables and use app-wide service instances. xUnit runs the
/// tests of one collection one at a time, so those changes cannot leak into tests running in
/// parallel.
/// </summary>
[Collection(nameof(ProcessEnvironmentCollection))]
public class AccountTests
{
    /// <summary>
    /// Fake transport. It records each request's path, body and bearer token and answers through
    /// the callback, so no network is used.
    /// </summary>
    private sealed class Handler(Func<HttpRequestMessage, string, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public List<(string Path, string Body, string? Bearer)> Requests { get; } = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var body = request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(cancellationToken);
            Requests.Add((request.RequestUri!.PathAndQuery, body, request.Headers.Authorization?.Parameter));
            return answer(request, body);
        }
    }

    private static HttpResponseMessage Json(HttpStatusCode status, string json) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>
    /// With expiresIn 0, the session is already expired when it is stored, which forces a refresh
    /// on the next token request.
    /// </summary>
    private static string Session(string access, string refresh, int expiresIn) =>
        "{\"access_token\":\"" + access + "\",\"refresh_token\":\"" + refresh + "\",\"expires_in\":" + expiresIn +
        ",\"user\":{\"id\":\"u-1\",\"email\":\"a@b.c\"}}";

    [Fact]
    public async Task ExpiredSession_RefreshesOnce_AndStoresRotatedToken()
    {
        string? stored = null;
        // The password grant gives a1/r1, expired at once. Only a refresh carrying r1 gives a2/r2,
        // and anything else answers 400.
        var handler = new Handler((request, body) => request.RequestUri!.Query.Contains("grant_type=password")
            ? Json(HttpStatusCode.OK, Session("a1", "r1", 0))
            : body.Contains("\"r1\"") ? Json(HttpStatusCode.OK, Session("a2", "r2", 3600)) : Json(HttpStatusCode.BadRequest, "{}"));
        var auth = new SupabaseAuthService(handler, () => stored, value => stored = value);

        Assert.True((await auth.SignInAsync("a@b.c", "pw")).Succeeded);
        Assert.Equal("a2", await auth.GetValidAccessTokenAsync());
        Assert.Equal("a2", await auth.GetValidAccessTokenAsync());

        // One sign-in plus exactly one refresh: the second token call must reuse a2 instead of
        // refreshing again.
        Assert.Equal(2, handler.Requests.Count);
        Assert.Contains("\"r2\"", stored);
        Assert.Equal("u-1", auth.UserId);
    }

    [Fact]
    public async Task SignOut_ClearsSessionLocallyAndOnServer()
    {
        string? stored = null;
        var handler = new Handler((request, _) => request.RequestUri!.AbsolutePath.EndsWith("/logout")
            ? new HttpResponseMessage(HttpStatusCode.NoContent)
            : Json(HttpStatusCode.OK, Session("a1", "r1", 3600)));
        var auth = new SupabaseAuthService(handler, () => stored, value => stored = value);
        await auth.SignInAsync("a@b.c", "pw");

        await auth.SignOutAsync();

        Assert.False(auth.IsSignedIn);
        Assert.Null(auth.Email);
        Assert.Null(stored);
        Assert.Null(await auth.GetValidAccessTokenAsync());
        // Logout must be sent with the access token held before sign-out, so the server can end
        // that session.
        Assert.Equal(("/auth/v1/logout", "a1"), (handler.Requests[^1].Path, handler.Requests[^1].Bearer));
    }

    /// <summary>
    /// A 400 means the server rejected the refresh token, so the session ends and the stored copy
    /// is cleared. A 503 must keep both, so a retry stays possible.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.BadRequest, false)]
    [InlineData(HttpStatusCode.ServiceUnavailable, true)]
    public async Task FailedRefresh_EndsSessionOnlyWhenServerRejectsIt(HttpStatusCode refreshStatus, bool stillSignedIn)
    {
        // The stored session has no access token, so the first token request always goes to
        // refresh.
        string? stored = """{"RefreshToken":"r0","UserId":"u-1","Email":"a@b.c"}""";
        var auth = new SupabaseAuthService(new Handler((_, _) => Json(refreshStatus, """{"error_description":"Invalid Refresh Token"}""")),
            () => stored, value => stored = value);
        await auth.InitializeAsync();
        Assert.True(auth.IsSignedIn);

        Assert.Null(await auth.GetValidAccessTokenAsync());
        Assert.Equal(stillSignedIn, auth.IsSignedIn);
        Assert.Equal(stillSignedIn, stored is not null);
    }

    [Theory]
    [InlineData("""[{"user_id":"u-1","tier":"plus","status":"trialing","stripe_subscription_id":"sub_1"}]""", SubscriptionTier.Plus, SubscriptionStatus.Trialing)]
    [InlineData("""[{"user_id":"u-1","tier":"enterprise","status":"active"}]""", SubscriptionTier.Free, SubscriptionStatus.Active)]
    [InlineData("""[{"user_id":"u-2","tier":"pro","status":"active"}]""", SubscriptionTier.Free, SubscriptionStatus.Free)]
    [InlineData("""[{"user_id":"u-1","tier":"pro","status":"paused"}]""", SubscriptionTier.Pro, SubscriptionStatus.Unknown)]
    [InlineData("[]", SubscriptionTier.Free, SubscriptionStatus.Free)]
    public void SyncedPlan_NeverExceedsServerRow(string json, SubscriptionTier tier, SubscriptionStatus status)
    {
        var state = SupabaseSubscriptionSyncService.ParseServerState(json, "u-1", "a@b.c");

        Assert.Equal((tier, status), (state.Tier, state.Status));
    }

    /// <summary>
    /// A JSON object instead of a list must throw rather than be read as Free.
    /// </summary>
    [Fact]
    public void SyncedPlan_AnswerThatIsNotAListThrows()
        => Assert.Throws<JsonException>(() => SupabaseSubscriptionSyncService.ParseServerState("""{"tier":"pro"}""", "u-1", ""));

    [Fact]
    public void CacheIntegrity_RejectsTamperedOrUnsignedState()
    {
        var key = new byte[32];
        var integrity = new SubscriptionCacheIntegrityService(() => key);
        var state = new SubscriptionState { UserId = "u-1", Tier = SubscriptionTier.Plus, Status = SubscriptionStatus.Active, IsServerVerified = true };
        state.CacheIntegrity = integrity.CreateSignature(state);
        Assert.True(integrity.Validate(state));

        // Clone keeps the signature, so a changed tier must fail validation against the old
        // signature.
        var promoted = state.Clone();
        promoted.Tier = SubscriptionTier.Pro;
        var unsigned = state.Clone();
        unsigned.CacheIntegrity = string.Empty;
        var forged = state.Clone();
        forged.CacheIntegrity = "bm90IGEgc2lnbmF0dXJl";

        Assert.False(integrity.Validate(promoted));
        Assert.False(integrity.Validate(unsigned));
        Assert.False(integrity.Validate(forged));
        // The same state under a different key must fail, so a signature is bound to its key.
        Assert.False(new SubscriptionCacheIntegrityService(() => new byte[32].Select(_ => (byte)1).ToArray()).Validate(state));
    }

    [Fact]
    public async Task Onboarding_ShowsUntilCompleted_AndIsStored()
    {
        // The app-wide instance keeps the file path it read at construction; point it at a temp folder.
        var preferences = UserPreferenceService.Instance;
        var file = Path.Combine(Directory.CreateTempSubdirectory("galnonor-preferences").FullName, "user-preferences.json");
        // This sets a private field by its name; renaming _path in UserPreferenceService breaks
        // this test.
        typeof(UserPreferenceService).GetField("_path", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(preferences, file);
        // Reset first, so the outcome does not depend on what an earlier run left in the file.
        await preferences.ResetOnboardingAsync();
        Assert.True(preferences.ShouldShowOnboarding);

        await preferences.CompleteOnboardingAsync("1.0.3");

        Assert.False(preferences.ShouldShowOnboarding);
        Assert.Equal("1.0.3", preferences.Current.OnboardingVersion);
        Assert.True(JsonDocument.Parse(File.ReadAllText(file)).RootElement.GetProperty("OnboardingCompleted").GetBoolean());
    }

    [Theory]
    [InlineData(400, """{"error":{"message":"Price not configured"}}""", "Price not configured")]
    [InlineData(502, "<html>Bad gateway</html>", "Could not create the Stripe Checkout session.")]
    [InlineData(200, "{}", "Supabase did not return a Stripe Checkout URL.")]
    [InlineData(200, """{"url":"not a url"}""", "The Stripe Checkout URL was invalid.")]
    public async Task Checkout_ErrorAnswer_BecomesFailureMessage(int status, string answer, string expected)
    {
        // Binding port 0 lets the OS pick a free port; the probe is released so HttpListener can
        // take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        string? checkoutBody = null;
        var serving = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once listener.Stop runs in finally; returning here lets
                // await serving finish.
                try { context = await listener.GetContextAsync(); } catch { return; }
                var path = context.Request.Url!.AbsolutePath;
                var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                var (code, text) = path switch
                {
                    "/auth/v1/token" => (200, Session("a1", "r1", 3600)),
                    "/functions/v1/create-checkout-session-live" => (status, answer),
                    _ => (204, string.Empty)
                };
                if (path.StartsWith("/functions")) checkoutBody = body + "|" + context.Request.Headers["Authorization"];
                context.Response.StatusCode = code;
                var bytes = Encoding.UTF8.GetBytes(text);
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });

        // Points the app-wide services at the local listener; the finally block clears it again.
        Environment.SetEnvironmentVariable(GalnoNorBackendEndpoint.EnvironmentVariable, $"http://127.0.0.1:{port}");
        try
        {
            await SupabaseAuthService.Instance.SignInAsync("a@b.c", "pw");
            // The test expects the source to reach the server trimmed and lower-cased, as
            // "cleanup".
            var result = await StripeCheckoutService.Instance.OpenCheckoutAsync(SubscriptionTier.Plus, " Cleanup ");

            Assert.False(result.Succeeded);
            Assert.Equal(expected, result.Message);
            Assert.Null(result.CheckoutUrl);
            Assert.Contains("\"requestedTier\":\"plus\"", checkoutBody);
            Assert.Contains("\"upgradeSource\":\"cleanup\"", checkoutBody);
            Assert.EndsWith("|Bearer a1", checkoutBody);
        }
        finally
        {
            // Signing out keeps the shared instance from carrying this session into other tests.
            await SupabaseAuthService.Instance.SignOutAsync();
            Environment.SetEnvironmentVariable(GalnoNorBackendEndpoint.EnvironmentVariable, null);
            listener.Stop();
            await serving;
        }
    }
}
