using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using UnityEngine;
using Xunit;

/// <summary>
/// The backend stand-in (stubs/backend, built with the tests) on a free 127.0.0.1 port with its test-only endpoints
/// switched on (--test-endpoints), the app's settings pointed at it and helpers for those endpoints.
/// <see cref="Shared"/> is started once per test run and killed when the test process ends.
/// </summary>
public sealed class BackendServer : IDisposable
{
    static BackendServer _shared;
    static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    readonly Process _process;
    string _streamingAssets;

    public int Port { get; }
    public string BaseUrl => $"http://127.0.0.1:{Port}";

    /// <summary>The one server of this test run (started on first use).</summary>
    public static BackendServer Shared => _shared ??= Start();

    BackendServer(Process process, int port) { _process = process; Port = port; }

    /// <summary>Starts a new server process on a free port and waits for its ready line.</summary>
    public static BackendServer Start()
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        psi.ArgumentList.Add(FindBackendDll());
        psi.ArgumentList.Add("0");
        psi.ArgumentList.Add("--test-endpoints");
        var process = Process.Start(psi);
        process.BeginErrorReadLine();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { process.Kill(true); } catch { } };
        return new BackendServer(process, new ReadyLine(process).WaitForPort(TimeSpan.FromSeconds(60)));
    }

    // Backend.dll is built next to the tests: artifacts layout bin/Backend/<config>/, or stubs/backend/bin/<Config>/<tfm>/.
    static string FindBackendDll()
    {
        var here = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var candidates = new List<string> { Path.Combine(here.Parent.Parent.FullName, "Backend", here.Name, "Backend.dll") };
        for (var dir = here; dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "src", "App.csproj")))
                candidates.Add(Path.Combine(dir.FullName, "stubs", "backend", "bin", here.Parent.Name, here.Name, "Backend.dll"));
        return candidates.Find(File.Exists) ?? throw new FileNotFoundException("Backend.dll not built; looked at: " + string.Join(", ", candidates));
    }

    // Reads the server's stdout for "backend stand-in listening on http://127.0.0.1:PORT".
    sealed class ReadyLine
    {
        readonly System.Threading.Tasks.TaskCompletionSource<int> _port = new System.Threading.Tasks.TaskCompletionSource<int>();
        public ReadyLine(Process process)
        {
            const string marker = "listening on http://127.0.0.1:";
            process.OutputDataReceived += (_, e) =>
            {
                int at = e.Data?.IndexOf(marker, StringComparison.Ordinal) ?? -1;
                if (at >= 0) _port.TrySetResult(int.Parse(e.Data.Substring(at + marker.Length).Trim()));
            };
            process.Exited += (_, _) => _port.TrySetException(new InvalidOperationException("The backend stand-in exited before it was ready."));
            process.EnableRaisingEvents = true;
            process.BeginOutputReadLine();
        }
        public int WaitForPort(TimeSpan timeout) =>
            _port.Task.Wait(timeout) ? _port.Task.Result : throw new TimeoutException("The backend stand-in did not report ready.");
    }

    /// <summary>
    /// Points the app at this server: a copy of src/StreamingAssets whose CloudStreamingSettings.json names this
    /// server (API and sign-in) and free loopback ports, made the streaming assets folder through
    /// RM_STREAMING_ASSETS_PATH (RM_CloudStreamingSettings reloads when that folder changes).
    /// </summary>
    public void UseForApp()
    {
        if (_streamingAssets == null)
        {
            string dir = Path.Combine(Path.GetTempPath(), "rm-tests", "streaming-assets-" + Port);
            CopyDirectory(Path.Combine(Application.dataPath, "StreamingAssets"), dir);
            string file = Path.Combine(dir, RM_CloudStreamingSettings.FileName);
            var json = JsonNode.Parse(File.ReadAllText(file));
            json["apiBaseUrl"] = BaseUrl;
            json["cognito"]["domain"] = BaseUrl;
            json["cognito"]["loopbackPorts"] = new JsonArray(FreePort(), FreePort());
            File.WriteAllText(file, json.ToJsonString());
            _streamingAssets = dir;
        }
        Environment.SetEnvironmentVariable("RM_STREAMING_ASSETS_PATH", _streamingAssets);
        EngineLoop.Invoke(() => RM_CloudStreamingSettings.Load());
    }

    static void CopyDirectory(string from, string to)
    {
        foreach (string d in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, d)));
        Directory.CreateDirectory(to);
        foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            File.Copy(f, Path.Combine(to, Path.GetRelativePath(from, f)), true);
    }

    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>
    /// Forgets what the app holds in memory about the signed-in user (tokens, wallet, support id), as a new
    /// start of the app would; stored files stay.
    /// </summary>
    public static void RestartApp()
    {
        EngineLoop.Invoke(() =>
        {
            var t = typeof(RM_CognitoAuthSession);
            foreach (string f in new[] { "_accessToken", "_idToken", "_refreshToken", "_userId", "_email", "_restoredTokenFileName" })
                t.GetField(f, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, string.Empty);
            t.GetField("_expiresAtUtc", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, DateTime.MinValue);
            t.GetField("_restoredFromDisk", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            RM_PointWallet.Clear();
            RM_SupportId.Clear();
        });
    }

    /// <summary>The app's API config as the app builds it (settings + current session).</summary>
    public static RM_CloudStreamingApiConfig AppApiConfig() => EngineLoop.Invoke(() => RM_CloudStreamingSettings.Load().BuildApiConfig());

    /// <summary>Signs in through RM_CognitoAuthSession.SignInAsync (browser stand-in, loopback redirect); returns the filled config.</summary>
    public static RM_CloudStreamingApiConfig SignIn()
    {
        var config = AppApiConfig();
        bool ok = EngineLoop.Run(() => RM_CognitoAuthSession.SignInAsync(config, CancellationToken.None), 60);
        Assert.True(ok, "sign-in through the backend stand-in failed");
        return config;
    }

    // ---- test-only endpoints ----
    /// <summary>Forgets every user, token, job and character.</summary>
    public void Reset() => Post("/__test/reset", new { });

    /// <summary>Sets a user's balance (userId = the token's sub); without a user, every user's, including new ones.</summary>
    public void SetBalance(int balance, string userId = null) =>
        Post("/__test/wallet", userId == null ? new Dictionary<string, object> { ["balance"] = balance } : new Dictionary<string, object> { ["userId"] = userId, ["balance"] = balance });

    /// <summary>Every access and id token issued so far is rejected from now on; returns how many.</summary>
    public int ExpireTokens() => (int)Post("/__test/expire-tokens", new { })["expired"];

    /// <summary>Every refresh token issued so far gets invalid_grant; returns how many.</summary>
    public int RevokeRefreshTokens() => (int)Post("/__test/revoke-refresh-tokens", new { })["revoked"];

    /// <summary>Adds a cloud generation job (visible to every user when userId is null); returns its jobId.</summary>
    public string AddGenerationJob(string label, string status, string stageLabel = "", bool supportCanResume = false, string userId = null, string jobId = null) =>
        (string)Post("/__test/generation-jobs", new { label, status, stageLabel, supportCanResume, userId, jobId })["job"]["jobId"];

    /// <summary>Sets the update that GET /public/app-update offers: versions below latestVersion get it, below minimumVersion must take it.</summary>
    public void SetAppUpdate(string latestVersion, string minimumVersion, string message) =>
        Post("/__test/app-update", new { latestVersion, minimumVersion, message });

    /// <summary>GETs a path with the given bearer token (e.g. the app's own); returns the JSON answer.</summary>
    public JsonNode Get(string path, string bearerToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, BaseUrl + path);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearerToken);
        using var response = Http.Send(request);
        string text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        Assert.True(response.IsSuccessStatusCode, $"GET {path}: {(int)response.StatusCode} {text}");
        return JsonNode.Parse(text);
    }

    /// <summary>POSTs a JSON body (an object serialised with System.Text.Json) to the server; returns the JSON answer.</summary>
    public JsonNode Post(string path, object body)
    {
        using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var response = Http.PostAsync(BaseUrl + path, content).GetAwaiter().GetResult();
        string text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        Assert.True(response.IsSuccessStatusCode, $"POST {path}: {(int)response.StatusCode} {text}");
        return JsonNode.Parse(text);
    }

    public void Dispose()
    {
        try { _process.Kill(true); } catch { }
        _process.Dispose();
        if (_shared == this) _shared = null;
    }
}
