// GalnoNor local stand-in backend (stubs/LocalBackend). NOT the real service.
//
// A small ASP.NET Core minimal-API program on Kestrel, bound to 127.0.0.1 only, that answers the
// requests GalnoNor Optimizer's backend clients send, so a run can use it in place of the hosted
// Supabase project and its backend functions:
//   - auth server: POST /auth/v1/token?grant_type=password|refresh_token, POST /auth/v1/logout
//     (a first sign-in with an email makes a local account with that password; refresh tokens are
//     single-use and rotate; access tokens last LOCALBACKEND_TOKEN_SECONDS, default 3600);
//   - REST: GET /rest/v1/subscriptions answers an empty list, i.e. no subscription (Free). Every
//     subscription and checkout is answered as unpaid: checkout and the billing portal answer with
//     an error, and nothing here can unlock a paid tier (the app also refuses paid tiers whenever
//     GALNONOR_BACKEND_URL is set);
//   - telemetry (POST /functions/v1/track-event) and installation tracking
//     (POST /functions/v1/installation-tracker): kept in memory, answered 204;
//   - a generic store for technician review / remote support (/rest/v1/{table}: POST, GET with
//     eq. filters, order and limit, PATCH) and candidate discovery (POST /functions/v1/{name}):
//     it keeps what is submitted and answers with it, adding only a row id and submitted_at when
//     a row has none. Rows are visible only to the user who submitted them. It invents nothing.
// Everything is held in memory and gone when the program stops.
//
// Start: dotnet run --project stubs/LocalBackend [-- <port>]   (default port 54321)
// Point the app at it: set GALNONOR_BACKEND_URL=http://127.0.0.1:54321 before starting the app.

using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 54321;
var tokenSeconds = int.TryParse(Environment.GetEnvironmentVariable("LOCALBACKEND_TOKEN_SECONDS"), out var ts) && ts > 0 ? ts : 3600;

var builder = WebApplication.CreateSlimBuilder(args);
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();

var gate = new object();
var accounts = new Dictionary<string, (string UserId, byte[] Salt, byte[] Hash)>(StringComparer.OrdinalIgnoreCase);
var accessTokens = new Dictionary<string, (string UserId, string Email, DateTimeOffset ExpiresUtc)>();
var refreshTokens = new Dictionary<string, (string UserId, string Email)>();
var tables = new ConcurrentDictionary<string, List<JsonObject>>(StringComparer.OrdinalIgnoreCase);
var events = new ConcurrentQueue<JsonNode?>();

IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

string? BearerUser(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
    {
        return null;
    }

    lock (gate)
    {
        return accessTokens.TryGetValue(header[7..].Trim(), out var entry) && entry.ExpiresUtc > DateTimeOffset.UtcNow
            ? entry.UserId
            : null;
    }
}

static async Task<JsonNode?> ReadBody(HttpRequest request)
{
    using var reader = new StreamReader(request.Body, Encoding.UTF8);
    var text = await reader.ReadToEndAsync();
    return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
}

object IssueSession(string userId, string email)
{
    var access = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    var refresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    var expires = DateTimeOffset.UtcNow.AddSeconds(tokenSeconds);
    accessTokens[access] = (userId, email, expires);
    refreshTokens[refresh] = (userId, email);
    return new
    {
        access_token = access,
        token_type = "bearer",
        expires_in = tokenSeconds,
        expires_at = expires.ToUnixTimeSeconds(),
        refresh_token = refresh,
        user = new { id = userId, email }
    };
}

app.MapPost("/auth/v1/token", async (HttpRequest request, string grant_type) =>
{
    JsonNode? body;
    try { body = await ReadBody(request); } catch (JsonException) { return Error(400, "Invalid JSON body."); }

    lock (gate)
    {
        if (grant_type == "password")
        {
            var email = body?["email"]?.GetValue<string>()?.Trim() ?? string.Empty;
            var password = body?["password"]?.GetValue<string>() ?? string.Empty;
            if (email.Length == 0 || password.Length == 0)
            {
                return Results.Json(new { error = "invalid_request", error_description = "Email and password are required." }, statusCode: 400);
            }

            if (!accounts.TryGetValue(email, out var account))
            {
                var salt = RandomNumberGenerator.GetBytes(16);
                account = (Guid.NewGuid().ToString("D"), salt, Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32));
                accounts[email] = account;
            }
            else if (!CryptographicOperations.FixedTimeEquals(account.Hash, Rfc2898DeriveBytes.Pbkdf2(password, account.Salt, 100_000, HashAlgorithmName.SHA256, 32)))
            {
                return Results.Json(new { error = "invalid_grant", error_description = "Invalid login credentials" }, statusCode: 400);
            }

            return Results.Json(IssueSession(account.UserId, email));
        }

        if (grant_type == "refresh_token")
        {
            var token = body?["refresh_token"]?.GetValue<string>() ?? string.Empty;
            if (!refreshTokens.Remove(token, out var owner))
            {
                return Results.Json(new { error = "invalid_grant", error_description = "Invalid Refresh Token" }, statusCode: 400);
            }

            return Results.Json(IssueSession(owner.UserId, owner.Email));
        }
    }

    return Results.Json(new { error = "unsupported_grant_type", error_description = "Unsupported grant type." }, statusCode: 400);
});

app.MapPost("/auth/v1/logout", (HttpRequest request) =>
{
    var userId = BearerUser(request);
    if (userId is null)
    {
        return Error(401, "Invalid or expired token.");
    }

    lock (gate)
    {
        foreach (var key in accessTokens.Where(pair => pair.Value.UserId == userId).Select(pair => pair.Key).ToList())
        {
            accessTokens.Remove(key);
        }

        foreach (var key in refreshTokens.Where(pair => pair.Value.UserId == userId).Select(pair => pair.Key).ToList())
        {
            refreshTokens.Remove(key);
        }
    }

    return Results.NoContent();
});

// No subscription exists here: every account reads as Free, and no write can create one.
app.MapGet("/rest/v1/subscriptions", (HttpRequest request) =>
    BearerUser(request) is null ? Error(401, "Invalid or expired token.") : Results.Json(Array.Empty<object>()));
app.MapMethods("/rest/v1/subscriptions", new[] { "POST", "PATCH", "PUT", "DELETE" }, () =>
    Error(403, "The local stand-in backend keeps no subscriptions."));

app.MapPost("/functions/v1/create-checkout-session-live", (HttpRequest request) =>
    BearerUser(request) is null
        ? Error(401, "Invalid or expired token.")
        : Error(503, "Checkout is not available on the local stand-in backend: it takes no payments, and the plan stays Free."));

app.MapPost("/functions/v1/create-billing-portal-live", (HttpRequest request) =>
    BearerUser(request) is null
        ? Error(401, "Invalid or expired token.")
        : Error(404, "No billing account exists on the local stand-in backend."));

app.MapPost("/functions/v1/installation-tracker", async (HttpRequest request) =>
{
    try { events.Enqueue(await ReadBody(request)); } catch (JsonException) { return Error(400, "Invalid JSON body."); }
    return Results.NoContent();
});

app.MapPost("/functions/v1/track-event", async (HttpRequest request) =>
{
    if (BearerUser(request) is null)
    {
        return Error(401, "Invalid or expired token.");
    }

    try { events.Enqueue(await ReadBody(request)); } catch (JsonException) { return Error(400, "Invalid JSON body."); }
    return Results.NoContent();
});

// Candidate discovery and evidence functions: the request is kept and answered back as it came.
app.MapPost("/functions/v1/{name}", async (HttpRequest request, string name) =>
{
    var userId = BearerUser(request);
    if (userId is null)
    {
        return Error(401, "Invalid or expired token.");
    }

    JsonNode? body;
    try { body = await ReadBody(request); } catch (JsonException) { return Error(400, "Invalid JSON body."); }
    var rows = tables.GetOrAdd("functions/" + name, _ => new List<JsonObject>());
    lock (rows)
    {
        rows.Add(new JsonObject { ["user_id"] = userId, ["request"] = body?.DeepClone() });
    }

    return Results.Content(body?.ToJsonString() ?? "{}", "application/json");
});

static bool Matches(JsonObject row, IQueryCollection query)
{
    foreach (var (key, values) in query)
    {
        if (key is "select" or "order" or "limit")
        {
            continue;
        }

        var filter = values.ToString();
        if (filter.StartsWith("eq.", StringComparison.Ordinal)
            && !string.Equals(row[key] is JsonValue value ? value.ToString() : row[key]?.ToJsonString(), filter[3..], StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
    }

    return true;
}

static bool WantsRepresentation(HttpRequest request) =>
    request.Headers["Prefer"].ToString().Contains("return=representation", StringComparison.OrdinalIgnoreCase);

app.MapPost("/rest/v1/{table}", async (HttpRequest request, string table) =>
{
    var userId = BearerUser(request);
    if (userId is null)
    {
        return Error(401, "Invalid or expired token.");
    }

    JsonNode? body;
    try { body = await ReadBody(request); } catch (JsonException) { return Error(400, "Invalid JSON body."); }
    var incoming = body switch
    {
        JsonObject single => new List<JsonObject> { single },
        JsonArray many => many.OfType<JsonObject>().ToList(),
        _ => new List<JsonObject>()
    };

    if (incoming.Count == 0 || incoming.Any(row => row["user_id"]?.ToString() != userId))
    {
        return Error(403, "Rows must be submitted for the signed-in user.");
    }

    var rows = tables.GetOrAdd(table, _ => new List<JsonObject>());
    var stored = new JsonArray();
    lock (rows)
    {
        foreach (var row in incoming)
        {
            var copy = (JsonObject)row.DeepClone();
            copy["id"] ??= Guid.NewGuid().ToString("D");
            copy["submitted_at"] ??= DateTimeOffset.UtcNow.ToString("O");
            rows.Add(copy);
            stored.Add(copy.DeepClone());
        }
    }

    return WantsRepresentation(request)
        ? Results.Content(stored.ToJsonString(), "application/json", statusCode: 201)
        : Results.StatusCode(201);
});

app.MapGet("/rest/v1/{table}", (HttpRequest request, string table) =>
{
    var userId = BearerUser(request);
    if (userId is null)
    {
        return Error(401, "Invalid or expired token.");
    }

    var rows = tables.GetOrAdd(table, _ => new List<JsonObject>());
    List<JsonObject> found;
    lock (rows)
    {
        found = rows.Where(row => row["user_id"]?.ToString() == userId && Matches(row, request.Query)).ToList();
    }

    var order = request.Query["order"].ToString();
    if (order.Length > 0)
    {
        var parts = order.Split('.');
        found = parts.Length > 1 && parts[1] == "desc"
            ? found.OrderByDescending(row => row[parts[0]]?.ToString(), StringComparer.Ordinal).ToList()
            : found.OrderBy(row => row[parts[0]]?.ToString(), StringComparer.Ordinal).ToList();
    }

    if (int.TryParse(request.Query["limit"], out var limit) && limit >= 0)
    {
        found = found.Take(limit).ToList();
    }

    return Results.Content(new JsonArray(found.Select(row => (JsonNode)row.DeepClone()).ToArray()).ToJsonString(), "application/json");
});

app.MapMethods("/rest/v1/{table}", new[] { "PATCH" }, async (HttpRequest request, string table) =>
{
    var userId = BearerUser(request);
    if (userId is null)
    {
        return Error(401, "Invalid or expired token.");
    }

    JsonNode? body;
    try { body = await ReadBody(request); } catch (JsonException) { return Error(400, "Invalid JSON body."); }
    if (body is not JsonObject changes || changes.ContainsKey("user_id") || changes.ContainsKey("id"))
    {
        return Error(400, "A PATCH body is an object that changes neither id nor user_id.");
    }

    var rows = tables.GetOrAdd(table, _ => new List<JsonObject>());
    var updated = new JsonArray();
    lock (rows)
    {
        foreach (var row in rows.Where(row => row["user_id"]?.ToString() == userId && Matches(row, request.Query)))
        {
            foreach (var (key, value) in changes)
            {
                row[key] = value?.DeepClone();
            }

            updated.Add(row.DeepClone());
        }
    }

    return WantsRepresentation(request)
        ? Results.Content(updated.ToJsonString(), "application/json")
        : Results.NoContent();
});

app.Run();
