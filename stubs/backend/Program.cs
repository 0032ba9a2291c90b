// Stand-in for the app's cloud backend (the API at RM_CloudStreamingApiConfig.baseUrl) and for the
// Amazon Cognito hosted sign-in (RM_CognitoAuthConfig.domain). One console program on 127.0.0.1,
// everything kept in memory, nothing written to disk.
//
// Run:  dotnet run --project stubs/backend -- PORT [--test-endpoints]   (PORT 0 picks a free one)
//       --test-endpoints serves the test-only /__test/... endpoints below; without it they answer 404 like any
//       unknown path, so no other program can set a balance. tests/BackendServer.cs passes it, run.sh does not.
// Ready line on stdout:  backend stand-in listening on http://127.0.0.1:PORT
//
// Rules
// - /app/* needs "Authorization: Bearer <access_token or id_token>" issued by this server, not expired
//   and not revoked; otherwise 401 {"errorCode":"unauthorized","message":"..."}. The user is the
//   token's "sub". Extra headers (x-app-user-id, ...) are accepted and ignored.
// - /health, /public/*, /oauth2/*, /logout and /__test/* need no token.
// - Bodies are JSON objects (never top-level arrays, so JsonUtility can read them); field names exactly
//   as below. API errors are non-2xx {"errorCode":"<machine code>","message":"<text>"}.
//
// Endpoints (one line each; "job" = the setup job object spelled out under the job GET lines)
// GET  /health                              -> {"expressionImageRegionVersion":"face-region-v1"}
//                                           (so RM_ExpressionImageRegion.version must be "face-region-v1")
// GET  /oauth2/authorize?response_type=code&client_id&redirect_uri&state&code_challenge&code_challenge_method=S256&scope[&identity_provider][&login_hint=email]
//                                           -> 302 redirect_uri?code=..&state=.. (errors: redirect_uri?error=..&error_description=..&state=..)
//                                           No login page: the user is login_hint or streamer@example.test; sub = a UUID derived from the email.
// POST /oauth2/token (form) grant_type=authorization_code&client_id&code&redirect_uri&code_verifier
//                                           -> {"id_token","access_token","refresh_token","expires_in":3600,"token_type":"Bearer"}; 400 {"error":"invalid_grant"|...}
// POST /oauth2/token (form) grant_type=refresh_token&client_id&refresh_token
//                                           -> {"id_token","access_token","expires_in":3600,"token_type":"Bearer"}; 400 {"error":"invalid_grant"}
// GET  /logout?client_id&logout_uri         -> 302 logout_uri (200 html page when no logout_uri)
// GET  /contact?source&version&supportId   -> 200 html: the contact form page (RM_ContactLink opens it in the browser)
// GET  /public/notices                      -> {"notices":[{"id","title","body","publishedAtIso"}]}
// GET  /public/app-update?currentVersion&platform -> {"updateAvailable","required","latestVersion","downloadUrl","message"}
//                                           updateAvailable when currentVersion is lower than the latest version, required when
//                                           it is lower than the minimum version (dot-separated parts compared as numbers);
//                                           none is set at first (no update); the rest as set by /__test/app-update
// GET  /public/files/{aituberId}/{name}     -> the bytes of a character file (URLs given by /app/aitubers)
// GET  /app/server-options                  -> {"clipEnabled":true,"clipPointCost":50,"cloudSttEnabled":true}
// GET  /app/wallet                          -> {"balance"}   (every user starts at 0)
// GET|POST /app/support-id                  -> {"supportId":"RM-XXXX-XXXX"} (stable per user)
// POST /app/aituber-setup-jobs              body = RM_CloudAituberSetupJobRequest JSON -> {"job":{...}}
//                                           cost per kind: see Jobs.Kinds (ClipDirection 50); deducted on acceptance, returned if the job fails.
//                                           A job is Queued, then Running per stage, then Succeeded/Failed, one step per 0.3 s or per GET of it.
//                                           Only ClipDirection succeeds; kinds whose result is AI-made media end Failed with "error".
//                                           402 {"errorCode":"insufficient_points","message","required","balance"} when the cost exceeds the balance
//                                           400 {"errorCode":"unknown_kind"|"invalid_json"}
// POST /app/aituber-setup-jobs/face-region-v1  same, for ExpressionImage with a region
// GET  /app/aituber-setup-jobs[?aituberId=] -> {"jobs":[job, newest first]}
// GET  /app/aituber-setup-jobs/{jobId}      -> {"job":{...}}; 404 {"errorCode":"not_found"}
//      job = {"jobId","kind","label","status":"Queued|Running|Succeeded|Failed","stageIndex","totalStages",
//             "progress":0..1,"stageLabel","queuePosition"(1-based, 0 = not queued),"pointCost",
//             "error"(Failed only),"resultClipPlan"(ClipDirection Succeeded only: RM_ClipDirectionPlan JSON)}
// GET  /app/aituber-generation-jobs         -> {"jobs":[{"jobId","label","status","stageLabel","createdAtIso","supportCanResume"}]}
// GET  /app/aitubers[?includeHidden=true]   -> {"aitubers":[{"aituberId","label","hidden","createdAtIso","characterSettings",
//                                               "thumbnailUrl","modelUrl","idleUrl","generatedGlbUrl","sourceImageUrl"}]}
// POST /app/aitubers/{aituberId}/label      body {"label"}  -> {}; 404 / 400
// POST /app/aitubers/{aituberId}/hidden     body {"hidden":true|false} -> {}; 404
// GET  /app/aitubers/{aituberId}/files      -> {"files":[{"name","role","url","sizeBytes"}]}
// POST /app/speech-to-text                  body = JSON {"audioBase64":"<WAV, 16-bit PCM or 32-bit float>","language","offsetSec"}
//                                           -> {"segments":[{"startSec","endSec","text","peakDb"}]}
// Test-only (no token; only with --test-endpoints):
// POST /__test/wallet            {"userId"|"sub", "balance"}  (no user: every user, including ones not seen yet)
// POST /__test/expire-tokens     every access and id token issued so far is rejected from now on -> {"expired":n}
// POST /__test/revoke-refresh-tokens  every refresh token issued so far gets invalid_grant -> {"revoked":n}
// POST /__test/generation-jobs   {"userId"?, "jobId"?, "label", "status", "stageLabel", "createdAtIso"?, "supportCanResume"} -> {"job"}
// POST /__test/characters        {"userId"?, "aituberId"?, "label", "hidden"?, "characterSettings"?, "files":[{"name","role","contentBase64"}]}
//                                role = model|idle|generatedGlb|thumbnail|sourceImage -> {"aituber"}
// POST /__test/app-update        {"latestVersion","minimumVersion","downloadUrl","message"} -> the same, as stored
// POST /__test/reset             forget every user, token, job, character and app update
// (Entries added by a test without a user are visible to every user.)

using System.Net;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.WebUtilities;

int port = Api.ParsePort(args);
if (port < 0)
{
    Console.Error.WriteLine("usage: dotnet run --project stubs/backend -- PORT [--test-endpoints]");
    return 2;
}
bool testEndpoints = args.Length == 2;

// The content root is the program's own folder, so nothing in the caller's working tree is read or watched.
var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
builder.Logging.ClearProviders();
builder.Logging.AddSimpleConsole();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k =>
{
    k.Listen(IPAddress.Loopback, port);
    k.Limits.MaxRequestBodySize = 1L << 30;
});
builder.Services.ConfigureHttpJsonOptions(o =>
{
    o.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
    o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping;
});
builder.Services.Configure<Microsoft.AspNetCore.Http.Features.FormOptions>(o => o.MultipartBodyLengthLimit = 1L << 30);
var app = builder.Build();

// ---- public ----
app.MapGet("/health", () => Results.Json(new { expressionImageRegionVersion = Api.ExpressionImageRegionVersion }));

app.MapGet("/contact", () => Results.Content("<!doctype html><html><body><p>Contact form (backend stand-in).</p></body></html>", "text/html"));

app.MapGet("/public/notices", () => Results.Json(new { notices = Store.Notices }));

app.MapGet("/public/app-update", (string currentVersion) =>
{
    lock (Store.Gate)
    {
        var u = Store.AppUpdate;
        return Results.Json(new
        {
            updateAvailable = Api.VersionIsLower(currentVersion, u.LatestVersion),
            required = Api.VersionIsLower(currentVersion, u.MinimumVersion),
            latestVersion = u.LatestVersion ?? "",
            downloadUrl = u.DownloadUrl ?? "",
            message = u.Message ?? "",
        });
    }
});

app.MapGet("/public/files/{aituberId}/{name}", (string aituberId, string name) =>
{
    lock (Store.Gate)
    {
        var file = Store.Characters.FirstOrDefault(c => c.AituberId == aituberId)?.Files.FirstOrDefault(f => f.Name == name);
        return file == null ? Api.Error(404, "not_found", "No such file.") : Results.Bytes(file.Content, Api.GuessMime(name));
    }
});

// ---- Cognito hosted UI ----
app.MapGet("/oauth2/authorize", (HttpContext ctx) =>
{
    var q = ctx.Request.Query;
    string redirect = q["redirect_uri"], state = q["state"], clientId = q["client_id"], method = q["code_challenge_method"];
    if (!Uri.TryCreate(redirect, UriKind.Absolute, out _) || string.IsNullOrEmpty(clientId))
        return Results.Text("client_id and an absolute redirect_uri are required", statusCode: 400);
    string error = q["response_type"] != "code" ? "unsupported_response_type"
        : !string.IsNullOrEmpty(method) && method != "S256" && method != "plain" ? "invalid_request" : null;
    string target;
    if (error != null)
    {
        target = QueryHelpers.AddQueryString(redirect, "error", error);
        target = QueryHelpers.AddQueryString(target, "error_description", error == "invalid_request" ? "code_challenge_method must be S256" : "response_type must be code");
    }
    else
    {
        string email = string.IsNullOrWhiteSpace(q["login_hint"]) ? Api.DefaultEmail : q["login_hint"].ToString().Trim();
        string code = Api.RandomToken(24);
        lock (Store.Gate)
            Store.Codes[code] = new AuthCode
            {
                ClientId = clientId, RedirectUri = redirect, Challenge = q["code_challenge"], Method = string.IsNullOrEmpty(method) ? "S256" : method,
                Scope = q["scope"], Email = email, Sub = Api.SubForEmail(email), ExpiresAt = DateTime.UtcNow.AddMinutes(5),
            };
        target = QueryHelpers.AddQueryString(redirect, "code", code);
    }
    if (!string.IsNullOrEmpty(state)) target = QueryHelpers.AddQueryString(target, "state", state);
    return Results.Redirect(target);
});

app.MapPost("/oauth2/token", async (HttpContext ctx) =>
{
    ctx.Response.Headers.CacheControl = "no-store";
    if (!ctx.Request.HasFormContentType) return Api.OAuthError("invalid_request", "application/x-www-form-urlencoded body expected");
    var f = await ctx.Request.ReadFormAsync();
    string clientId = f["client_id"];
    string baseUrl = Api.BaseUrl(ctx);
    lock (Store.Gate)
    {
        switch (f["grant_type"].ToString())
        {
            case "authorization_code":
            {
                string codeText = f["code"];
                if (string.IsNullOrEmpty(codeText) || !Store.Codes.Remove(codeText, out var code) || code.ExpiresAt < DateTime.UtcNow)
                    return Api.OAuthError("invalid_grant", "unknown, used or expired code");
                if (code.ClientId != clientId) return Api.OAuthError("invalid_grant", "client_id does not match the code");
                if (code.RedirectUri != f["redirect_uri"]) return Api.OAuthError("invalid_grant", "redirect_uri does not match the code");
                if (!string.IsNullOrEmpty(code.Challenge) && !Api.VerifierMatches(f["code_verifier"], code.Challenge, code.Method))
                    return Api.OAuthError("invalid_grant", "code_verifier does not match code_challenge");
                return Results.Json(Api.IssueTokens(baseUrl, code.Sub, code.Email, clientId, code.Scope, withRefresh: true));
            }
            case "refresh_token":
            {
                string rt = f["refresh_token"];
                if (string.IsNullOrEmpty(rt) || !Store.RefreshTokens.TryGetValue(rt, out var grant) || grant.Revoked || grant.ClientId != clientId)
                    return Api.OAuthError("invalid_grant", "Invalid Refresh Token");
                return Results.Json(Api.IssueTokens(baseUrl, grant.Sub, grant.Email, clientId, grant.Scope, withRefresh: false));
            }
            default:
                return Api.OAuthError("unsupported_grant_type", "grant_type must be authorization_code or refresh_token");
        }
    }
});

app.MapGet("/logout", (string logout_uri) =>
    Uri.TryCreate(logout_uri, UriKind.Absolute, out _)
        ? Results.Redirect(logout_uri)
        : Results.Content("<!doctype html><html><body><p>Signed out (backend stand-in).</p></body></html>", "text/html"));

// ---- app API (bearer required) ----
var api = app.MapGroup("/app").AddEndpointFilter(async (fc, next) =>
{
    string sub = Api.UserFromBearer(fc.HttpContext);
    if (sub == null)
    {
        fc.HttpContext.Response.Headers.WWWAuthenticate = "Bearer error=\"invalid_token\"";
        return Api.Error(401, "unauthorized", "A valid bearer token issued by the sign-in server is required.");
    }
    fc.HttpContext.Items["sub"] = sub;
    return await next(fc);
});

api.MapGet("/server-options", () => Results.Json(new
{
    clipEnabled = true,
    clipPointCost = Jobs.Kinds["ClipDirection"].Cost,
    cloudSttEnabled = true,
}));

api.MapGet("/wallet", (HttpContext ctx) =>
{
    lock (Store.Gate)
    {
        var user = Store.User(Api.Sub(ctx));
        Jobs.SettleUser(user.Sub);
        return Results.Json(new { balance = user.Balance });
    }
});

api.MapMethods("/support-id", new[] { "GET", "POST" }, (HttpContext ctx) =>
    Results.Json(new { supportId = Api.SupportId(Api.Sub(ctx)) }));

api.MapPost("/aituber-setup-jobs", async (HttpContext ctx) => { return await Jobs.CreateAsync(ctx, faceRegion: false); });
api.MapPost("/aituber-setup-jobs/face-region-v1", async (HttpContext ctx) => { return await Jobs.CreateAsync(ctx, faceRegion: true); });

api.MapGet("/aituber-setup-jobs", (HttpContext ctx, string aituberId) =>
{
    lock (Store.Gate)
    {
        string sub = Api.Sub(ctx);
        foreach (var j in Store.SetupJobs) Jobs.Advance(j, polled: false);
        var list = Store.SetupJobs
            .Where(j => j.Owner == sub && (string.IsNullOrWhiteSpace(aituberId) || j.AituberId == aituberId.Trim()))
            .OrderByDescending(j => j.Created).Select(Jobs.View).ToList();
        return Results.Json(new { jobs = list });
    }
});

api.MapGet("/aituber-setup-jobs/{jobId}", (HttpContext ctx, string jobId) =>
{
    lock (Store.Gate)
    {
        var job = Store.SetupJobs.FirstOrDefault(j => j.JobId == jobId && j.Owner == Api.Sub(ctx));
        if (job == null) return Api.Error(404, "not_found", $"Setup job {jobId} not found.");
        foreach (var j in Store.SetupJobs) Jobs.Advance(j, polled: j == job);
        return Results.Json(new { job = Jobs.View(job) });
    }
});

api.MapGet("/aituber-generation-jobs", (HttpContext ctx) =>
{
    lock (Store.Gate)
        return Results.Json(new { jobs = Store.GenerationJobs.Where(g => g.Owner == null || g.Owner == Api.Sub(ctx)).Select(g => g.Job).ToList() });
});

api.MapGet("/aitubers", (HttpContext ctx, bool? includeHidden) =>
{
    lock (Store.Gate)
        return Results.Json(new
        {
            aitubers = Store.VisibleCharacters(Api.Sub(ctx))
                .Where(c => includeHidden == true || !c.Hidden)
                .OrderByDescending(c => c.CreatedAtIso, StringComparer.Ordinal)
                .Select(c => c.View(Api.BaseUrl(ctx))).ToList(),
        });
});

api.MapPost("/aitubers/{aituberId}/label", async (HttpContext ctx, string aituberId) =>
{
    var body = await Api.ReadJsonObjectAsync(ctx);
    string label = Api.Str(body, "label")?.Trim();
    if (string.IsNullOrEmpty(label)) return Api.Error(400, "invalid_label", "label must not be blank.");
    lock (Store.Gate)
    {
        var c = Store.VisibleCharacters(Api.Sub(ctx)).FirstOrDefault(x => x.AituberId == aituberId);
        if (c == null) return Api.Error(404, "not_found", $"Character {aituberId} not found.");
        c.Label = label;
        return Results.Json(new { });
    }
});

api.MapPost("/aitubers/{aituberId}/hidden", async (HttpContext ctx, string aituberId) =>
{
    var body = await Api.ReadJsonObjectAsync(ctx);
    lock (Store.Gate)
    {
        var c = Store.VisibleCharacters(Api.Sub(ctx)).FirstOrDefault(x => x.AituberId == aituberId);
        if (c == null) return Api.Error(404, "not_found", $"Character {aituberId} not found.");
        c.Hidden = Api.Bool(body, "hidden", true);
        return Results.Json(new { });
    }
});

api.MapGet("/aitubers/{aituberId}/files", (HttpContext ctx, string aituberId) =>
{
    lock (Store.Gate)
    {
        var c = Store.VisibleCharacters(Api.Sub(ctx)).FirstOrDefault(x => x.AituberId == aituberId);
        if (c == null) return Api.Error(404, "not_found", $"Character {aituberId} not found.");
        string baseUrl = Api.BaseUrl(ctx);
        return Results.Json(new
        {
            files = c.Files.Select(f => new { name = f.Name, role = f.Role, url = c.FileUrl(baseUrl, f), sizeBytes = f.Content.LongLength }).ToList(),
        });
    }
});

api.MapPost("/speech-to-text", async (HttpContext ctx) => { return await Speech.HandleAsync(ctx); });

// ---- test-only (only with --test-endpoints; otherwise 404 like any unknown path) ----
if (testEndpoints)
{
    app.MapPost("/__test/wallet", async (HttpContext ctx) =>
    {
        var body = await Api.ReadJsonObjectAsync(ctx);
        if (body == null || body["balance"] == null) return Api.Error(400, "invalid_request", "body {\"userId\"|\"sub\", \"balance\"} expected");
        int balance = (int)Api.Num(body, "balance", 0);
        string sub = Api.Str(body, "userId") ?? Api.Str(body, "sub");
        lock (Store.Gate)
        {
            if (!string.IsNullOrWhiteSpace(sub))
                return Results.Json(new { userId = sub, balance = Store.User(sub).Balance = balance });
            Store.DefaultBalance = balance;
            foreach (var u in Store.Users.Values) u.Balance = balance;
            return Results.Json(new { allUsers = true, users = Store.Users.Count, balance });
        }
    });

    app.MapPost("/__test/expire-tokens", () =>
    {
        lock (Store.Gate)
        {
            int n = 0;
            foreach (var t in Store.Tokens.Values.Where(t => !t.Revoked)) { t.Revoked = true; n++; }
            return Results.Json(new { expired = n });
        }
    });

    app.MapPost("/__test/revoke-refresh-tokens", () =>
    {
        lock (Store.Gate)
        {
            int n = 0;
            foreach (var g in Store.RefreshTokens.Values.Where(g => !g.Revoked)) { g.Revoked = true; n++; }
            return Results.Json(new { revoked = n });
        }
    });

    app.MapPost("/__test/generation-jobs", async (HttpContext ctx) =>
    {
        var body = await Api.ReadJsonObjectAsync(ctx) ?? new JsonObject();
        var job = new JsonObject
        {
            ["jobId"] = Api.Str(body, "jobId") ?? Store.NextId("gen"),
            ["label"] = Api.Str(body, "label") ?? "",
            ["status"] = Api.Str(body, "status") ?? "Running",
            ["stageLabel"] = Api.Str(body, "stageLabel") ?? "",
            ["createdAtIso"] = Api.Str(body, "createdAtIso") ?? Api.Now(),
            ["supportCanResume"] = Api.Bool(body, "supportCanResume", false),
        };
        lock (Store.Gate)
            Store.GenerationJobs.Add(new GenerationJob { Owner = Api.Str(body, "userId") ?? Api.Str(body, "sub"), Job = job });
        return Results.Json(new { job });
    });

    app.MapPost("/__test/characters", async (HttpContext ctx) =>
    {
        var body = await Api.ReadJsonObjectAsync(ctx) ?? new JsonObject();
        var c = new Character
        {
            Owner = Api.Str(body, "userId") ?? Api.Str(body, "sub"),
            AituberId = Api.Str(body, "aituberId") ?? Store.NextId("aituber"),
            Label = Api.Str(body, "label") ?? "",
            Hidden = Api.Bool(body, "hidden", false),
            CharacterSettings = Api.Str(body, "characterSettings") ?? "",
            CreatedAtIso = Api.Str(body, "createdAtIso") ?? Api.Now(),
        };
        foreach (var f in body["files"] as JsonArray ?? new JsonArray())
            c.Files.Add(new StoredFile { Name = Api.Str(f, "name"), Role = Api.Str(f, "role") ?? "", Content = Convert.FromBase64String(Api.Str(f, "contentBase64") ?? "") });
        lock (Store.Gate)
        {
            Store.Characters.RemoveAll(x => x.AituberId == c.AituberId);
            Store.Characters.Add(c);
        }
        return Results.Json(new { aituber = c.View(Api.BaseUrl(ctx)) });
    });

    app.MapPost("/__test/app-update", async (HttpContext ctx) =>
    {
        var body = await Api.ReadJsonObjectAsync(ctx) ?? new JsonObject();
        var u = new AppUpdateInfo
        {
            LatestVersion = Api.Str(body, "latestVersion"),
            MinimumVersion = Api.Str(body, "minimumVersion"),
            DownloadUrl = Api.Str(body, "downloadUrl"),
            Message = Api.Str(body, "message"),
        };
        lock (Store.Gate)
            Store.AppUpdate = u;
        return Results.Json(new { latestVersion = u.LatestVersion, minimumVersion = u.MinimumVersion, downloadUrl = u.DownloadUrl, message = u.Message });
    });

    app.MapPost("/__test/reset", () =>
    {
        lock (Store.Gate) Store.Reset();
        return Results.Json(new { ok = true });
    });
}

await app.StartAsync();
var bound = app.Urls.Select(u => new Uri(u).Port).FirstOrDefault(port);
Console.WriteLine($"backend stand-in listening on http://127.0.0.1:{bound}");
await app.WaitForShutdownAsync();
return 0;
