// Backend stand-in (see Program.cs): the in-memory store, the Cognito-like tokens and small helpers.

using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

sealed class UserAccount { public string Sub; public int Balance; }
sealed class AuthCode { public string ClientId, RedirectUri, Challenge, Method, Scope, Email, Sub; public DateTime ExpiresAt; }
sealed class IssuedToken { public string Sub; public DateTime ExpiresAt; public bool Revoked; }
sealed class RefreshGrant { public string Sub, Email, ClientId, Scope; public bool Revoked; }
sealed class GenerationJob { public string Owner; public JsonObject Job; }
sealed class StoredFile { public string Name, Role; public byte[] Content; }
sealed class AppUpdateInfo { public string LatestVersion, MinimumVersion, DownloadUrl, Message; }

sealed class Character
{
    public string Owner, AituberId, Label, CharacterSettings, CreatedAtIso;
    public bool Hidden;
    public List<StoredFile> Files = new();

    public string FileUrl(string baseUrl, StoredFile f) =>
        $"{baseUrl}/public/files/{Uri.EscapeDataString(AituberId)}/{Uri.EscapeDataString(f.Name)}";

    string UrlOf(string baseUrl, string role) => Files.FirstOrDefault(f => f.Role == role) is { } f ? FileUrl(baseUrl, f) : null;

    public object View(string baseUrl) => new
    {
        aituberId = AituberId, label = Label, hidden = Hidden, createdAtIso = CreatedAtIso,
        characterSettings = CharacterSettings,
        thumbnailUrl = UrlOf(baseUrl, "thumbnail"), modelUrl = UrlOf(baseUrl, "model"), idleUrl = UrlOf(baseUrl, "idle"),
        generatedGlbUrl = UrlOf(baseUrl, "generatedGlb"), sourceImageUrl = UrlOf(baseUrl, "sourceImage"),
    };
}

/// <summary>Everything the stand-in remembers. Every access holds <see cref="Gate"/>.</summary>
static class Store
{
    public static readonly object Gate = new();
    public static readonly Dictionary<string, UserAccount> Users = new();
    public static readonly Dictionary<string, AuthCode> Codes = new();
    public static readonly Dictionary<string, IssuedToken> Tokens = new();
    public static readonly Dictionary<string, RefreshGrant> RefreshTokens = new();
    public static readonly List<SetupJob> SetupJobs = new();
    public static readonly List<GenerationJob> GenerationJobs = new();
    public static readonly List<Character> Characters = new();
    public static int DefaultBalance;
    public static AppUpdateInfo AppUpdate = new();
    static int _seq;

    public static readonly object[] Notices =
    {
        new { id = "notice-0002", title = "メンテナンスのお知らせ", body = "サーバーのメンテナンスは予定されていません。(backend stand-in)", publishedAtIso = "2026-01-15T00:00:00Z" },
        new { id = "notice-0001", title = "ようこそ", body = "ご利用ありがとうございます。(backend stand-in)", publishedAtIso = "2026-01-01T00:00:00Z" },
    };

    public static string NextId(string prefix) => $"{prefix}_{Interlocked.Increment(ref _seq):D6}";

    public static UserAccount User(string sub)
    {
        if (!Users.TryGetValue(sub, out var u)) Users[sub] = u = new UserAccount { Sub = sub, Balance = DefaultBalance };
        return u;
    }

    public static IEnumerable<Character> VisibleCharacters(string sub) => Characters.Where(c => c.Owner == null || c.Owner == sub);

    public static void Reset()
    {
        Users.Clear(); Codes.Clear(); Tokens.Clear(); RefreshTokens.Clear();
        SetupJobs.Clear(); GenerationJobs.Clear(); Characters.Clear();
        DefaultBalance = 0;
        AppUpdate = new();
    }
}

static class Api
{
    /// <summary>What RM_ExpressionImageRegion.version must be for ExpressionImage jobs (the face-region-v1 endpoint).</summary>
    public const string ExpressionImageRegionVersion = "face-region-v1";
    public const string DefaultEmail = "streamer@example.test";
    const int TokenLifetimeSec = 3600;
    static readonly byte[] SigningKey = RandomNumberGenerator.GetBytes(32);

    public static int ParsePort(string[] args)
    {
        string text = args.Length == 1 || (args.Length == 2 && args[1] == "--test-endpoints") ? args[0] : null;
        return int.TryParse(text, out int p) && p >= 0 && p <= 65535 ? p : -1;
    }

    /// <summary>True when version is lower than than (dot-separated parts compared as numbers); false when than is not set.</summary>
    public static bool VersionIsLower(string version, string than)
    {
        if (string.IsNullOrWhiteSpace(than)) return false;
        int[] a = VersionParts(version), b = VersionParts(than);
        for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            int x = i < a.Length ? a[i] : 0, y = i < b.Length ? b[i] : 0;
            if (x != y) return x < y;
        }
        return false;
    }

    static int[] VersionParts(string version) =>
        (version ?? "").Split('.').Select(p => int.TryParse(p.Trim(), out int n) ? n : 0).ToArray();

    public static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
    public static string BaseUrl(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}";
    public static string Sub(HttpContext ctx) => (string)ctx.Items["sub"];

    public static IResult Error(int status, string code, string message) =>
        Results.Json(new { errorCode = code, message }, statusCode: status);

    public static IResult OAuthError(string error, string description) =>
        Results.Json(new { error, error_description = description }, statusCode: 400);

    // ---- JSON bodies ----
    public static async Task<JsonObject> ReadJsonObjectAsync(HttpContext ctx)
    {
        try { return JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync()) as JsonObject; }
        catch (JsonException) { return null; }
    }

    public static string Str(JsonNode obj, string name) =>
        obj is JsonObject o && o[name] is JsonValue v && v.TryGetValue(out string s) ? s : null;

    public static double Num(JsonNode obj, string name, double fallback)
    {
        if (obj is not JsonObject o || o[name] is not JsonValue v) return fallback;
        if (v.TryGetValue(out double d)) return d;
        return v.TryGetValue(out string s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : fallback;
    }

    public static bool Bool(JsonNode obj, string name, bool fallback) =>
        obj is JsonObject o && o[name] is JsonValue v && v.TryGetValue(out bool b) ? b : fallback;

    public static string GuessMime(string name) => Path.GetExtension(name ?? "").ToLowerInvariant() switch
    {
        ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".webp" => "image/webp", ".wav" => "audio/wav",
        ".json" => "application/json", ".glb" => "model/gltf-binary", ".mp4" => "video/mp4",
        _ => "application/octet-stream",
    };

    // ---- identities and tokens ----
    public static string RandomToken(int bytes) => Base64Url(RandomNumberGenerator.GetBytes(bytes));

    public static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>A stable UUID-shaped sub per email, as Cognito gives each user one.</summary>
    public static string SubForEmail(string email) =>
        new Guid(SHA256.HashData(Encoding.UTF8.GetBytes("user:" + email.ToLowerInvariant())).AsSpan(0, 16)).ToString();

    public static string SupportId(string sub)
    {
        string hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("support:" + sub)));
        return $"RM-{hex[..4]}-{hex[4..8]}";
    }

    public static bool VerifierMatches(string verifier, string challenge, string method) =>
        !string.IsNullOrEmpty(verifier) && (method == "plain"
            ? verifier == challenge
            : Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))) == challenge);

    /// <summary>Issues an access and an id token (and a refresh token for a code exchange). Caller holds Store.Gate.</summary>
    public static object IssueTokens(string baseUrl, string sub, string email, string clientId, string scope, bool withRefresh)
    {
        Store.User(sub);
        long iat = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), exp = iat + TokenLifetimeSec;
        // The issuer is this server's base URL plus a fixed path, whereas Cognito user pool tokens
        // carry an iss that names the regional cognito-idp host and the user pool id.
        var common = new Dictionary<string, object>
        {
            ["sub"] = sub, ["email"] = email, ["iss"] = baseUrl + "/stand-in-user-pool", ["iat"] = iat, ["exp"] = exp, ["auth_time"] = iat,
        };
        string access = Jwt(new(common) { ["token_use"] = "access", ["client_id"] = clientId, ["scope"] = scope ?? "openid", ["username"] = sub, ["jti"] = RandomToken(12) });
        string id = Jwt(new(common) { ["token_use"] = "id", ["aud"] = clientId, ["email_verified"] = true, ["cognito:username"] = sub, ["jti"] = RandomToken(12) });
        var expiresAt = DateTime.UtcNow.AddSeconds(TokenLifetimeSec);
        Store.Tokens[access] = new IssuedToken { Sub = sub, ExpiresAt = expiresAt };
        Store.Tokens[id] = new IssuedToken { Sub = sub, ExpiresAt = expiresAt };
        if (!withRefresh)
            return new { id_token = id, access_token = access, expires_in = TokenLifetimeSec, token_type = "Bearer" };
        string refresh = RandomToken(48);
        Store.RefreshTokens[refresh] = new RefreshGrant { Sub = sub, Email = email, ClientId = clientId, Scope = scope };
        return new { id_token = id, access_token = access, refresh_token = refresh, expires_in = TokenLifetimeSec, token_type = "Bearer" };
    }

    static string Jwt(Dictionary<string, object> payload)
    {
        // Tokens are signed with HS256 under a key drawn at random when the process starts, so
        // none outlives a restart and none can be checked against a published key set; Cognito
        // user pools sign with RS256 keys published as a JWKS.
        string head = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { alg = "HS256", typ = "JWT", kid = "backend-stand-in" }));
        string body = Base64Url(JsonSerializer.SerializeToUtf8Bytes(payload));
        string sig = Base64Url(HMACSHA256.HashData(SigningKey, Encoding.ASCII.GetBytes(head + "." + body)));
        return $"{head}.{body}.{sig}";
    }

    /// <summary>The sub of a live token issued here, or null.</summary>
    public static string UserFromBearer(HttpContext ctx)
    {
        string header = ctx.Request.Headers.Authorization;
        if (header == null || !header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        string token = header[7..].Trim();
        lock (Store.Gate)
            return Store.Tokens.TryGetValue(token, out var t) && !t.Revoked && t.ExpiresAt > DateTime.UtcNow ? t.Sub : null;
    }
}
