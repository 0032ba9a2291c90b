/*
 * Exercises cloud sign-in, token refresh and revocation, sign-out, setup-job creation, polling and
 * listing, and the point wallet against BackendServer. The constructor gives every test a new data
 * path and a reset server bound to the app, then restarts the app, so sessions, tokens and
 * balances don't carry over between tests. Async service calls go through EngineLoop.Run and plain
 * engine calls through EngineLoop.Invoke. CreateClipJob and PollToEnd wrap the clip-direction
 * calls that several tests share. Balances are set on the server and read back through
 * RM_PointWallet, which is how each job's cost is checked.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Xunit;

/// <summary>Cloud sign-in, the backend client, setup jobs and the wallet, against the backend stand-in.</summary>
public class CloudTests
{
    /// <summary>
    /// The same instance serves every test, so the Reset in the constructor is what keeps one
    /// test's balance and tokens out of the next.
    /// </summary>
    readonly BackendServer _server = BackendServer.Shared;
    static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// The order matters: the data folder is fresh before the server is reset and bound to the app,
    /// and RestartApp comes last so the app starts against that state.
    /// </summary>
    public CloudTests()
    {
        TestEnv.FreshDataPath();
        _server.Reset();
        _server.UseForApp();
        BackendServer.RestartApp();
    }

    /// <summary>
    /// A 120 s video covered in full, with two segments at 5–9 s and 70–76 s; the clip-direction
    /// test expects a plan spanning both segments.
    /// </summary>
    static RM_ClipTranscriptCacheData Transcript() => new RM_ClipTranscriptCacheData
    {
        videoDurationSec = 120f,
        rangeStartSec = 0f,
        rangeEndSec = 120f,
        segments = new List<RM_ClipTranscriptSegment>
        {
            new RM_ClipTranscriptSegment { startSec = 5f, endSec = 9f, text = "こんにちは", peakDb = -12f },
            new RM_ClipTranscriptSegment { startSec = 70f, endSec = 76f, text = "すごい！", peakDb = -3f },
        },
    };

    /// <summary>
    /// Passes 2 and 30 with the text arguments left empty;
    /// ClipDirectionJob_IsCreatedAndPolledToSucceeded later expects two clips. The job costs 50
    /// points: the balance goes from 100 to 50, and a balance of 20 is refused with Required 50.
    /// </summary>
    static RM_CloudAituberSetupJob CreateClipJob(RM_CloudStreamingApiConfig config) =>
        EngineLoop.Run(() => RM_CloudAituberSetupJobService.CreateClipDirectionJobAsync(config, Transcript(), 2, 30, "", "", "", None));

    // Polls as the clip editor does, while the job is Queued or Running.
    static RM_CloudAituberSetupJob PollToEnd(RM_CloudStreamingApiConfig config, RM_CloudAituberSetupJob job) =>
        EngineLoop.Run(async () =>
        {
            // Any status other than Queued or Running ends the loop, failures included, so callers
            // must check the returned status themselves.
            while (job.status == "Queued" || job.status == "Running")
            {
                await UniTask.Delay(TimeSpan.FromMilliseconds(150));
                // The fetched copy replaces job on each round, so the loop condition always sees
                // the latest status.
                job = await RM_CloudAituberSetupJobService.GetSetupJobAsync(config, job.jobId, None);
            }
            return job;
        });

    // Before the browser stand-in follows the sign-in page, a connection that sends nothing is opened to the
    // loopback redirect port (as a browser's preconnect would).
    sealed class PreconnectWriter : System.IO.TextWriter
    {
        /// <summary>
        /// Every line passes through unchanged to the wrapped writer. A line that starts with
        /// [OpenURL] and carries a localhost redirect_uri also opens a TCP connection to that port
        /// first. The connections in Silent are never written to, and the test that installs the
        /// writer must dispose them.
        /// </summary>
        readonly System.IO.TextWriter _inner;
        public readonly List<System.Net.Sockets.TcpClient> Silent = new List<System.Net.Sockets.TcpClient>();
        public PreconnectWriter(System.IO.TextWriter inner) { _inner = inner; }
        public override System.Text.Encoding Encoding => _inner.Encoding;
        public override void WriteLine(string value)
        {
            // The redirect URI is percent-encoded, and (?i) lets the %3a/%2f escapes match in
            // either case. For example, "redirect_uri=http%3A%2F%2Flocalhost%3A53682" yields group
            // 1 = "53682".
            var redirect = System.Text.RegularExpressions.Regex.Match(value ?? "", @"(?i)^\[OpenURL\] .*redirect_uri=http%3a%2f%2flocalhost%3a(\d+)");
            // The connection opens synchronously, before the line is forwarded, so it already
            // exists when the output carrying the URL reaches the inner writer.
            if (redirect.Success) Silent.Add(new System.Net.Sockets.TcpClient("127.0.0.1", int.Parse(redirect.Groups[1].Value)));
            _inner.WriteLine(value);
        }
    }

    [Fact]
    public void SignIn_CompletesThroughTheLoopbackRedirect()
    {
        // Counts OnAuthStateChanged events; the handler is kept in a variable so the finally block
        // can unsubscribe the same delegate.
        int changes = 0;
        Action onChange = () => changes++;
        RM_CognitoAuthSession.OnAuthStateChanged += onChange;
        var stdout = Console.Out;
        var preconnect = new PreconnectWriter(stdout);
        // Console output is rerouted so that PreconnectWriter sees the [OpenURL] line written
        // during sign-in.
        Console.SetOut(preconnect);
        try
        {
            var config = BackendServer.SignIn();
            // Exactly one redirect line was seen, and sign-in still finished while that idle
            // connection stayed open on the port.
            Assert.Single(preconnect.Silent);
            Assert.True(RM_CognitoAuthSession.IsSignedIn);
            Assert.Equal("streamer@example.test", RM_CognitoAuthSession.Email);
            Assert.Equal(RM_CognitoAuthSession.UserId, config.appUserId);
            Assert.Equal(RM_CloudStreamingClient.BearerTokenState.Valid, RM_CloudStreamingClient.InspectBearerToken(config.bearerToken, out _));
            Assert.NotEmpty(RM_SecureTokenStore.Load("cognito_refresh_token"));
            // A successful sign-in raises the static event exactly once.
            Assert.Equal(1, changes);
        }
        finally
        {
            // Console.Out is restored and the handler removed even if an assertion fails, because
            // both are process-wide and would otherwise leak into later tests.
            Console.SetOut(stdout);
            preconnect.Silent.ForEach(c => c.Dispose());
            RM_CognitoAuthSession.OnAuthStateChanged -= onChange;
        }
    }

    [Fact]
    public void Session_IsRestoredFromTheStoredRefreshToken()
    {
        string userId = BackendServer.SignIn().appUserId;
        // The restart clears the in-memory access token but keeps the stored refresh token, which
        // EnsureSessionAsync below relies on.
        BackendServer.RestartApp();
        Assert.False(RM_CognitoAuthSession.HasValidAccessToken);

        var config = BackendServer.AppApiConfig();
        Assert.Empty(config.bearerToken);
        // EnsureSessionAsync fills bearerToken and appUserId on the config it is given; the user
        // id matches the one from the first sign-in.
        Assert.True(EngineLoop.Run(() => RM_CognitoAuthSession.EnsureSessionAsync(config, None)));
        Assert.NotEmpty(config.bearerToken);
        Assert.Equal(userId, config.appUserId);
    }

    [Fact]
    public void RejectedToken_IsRefreshedAndTheRequestRetried()
    {
        var config = BackendServer.SignIn();
        string oldToken = config.bearerToken;
        _server.SetBalance(120);
        // With the access token expired, the wallet request is first rejected; RefreshAsync still
        // ends with the balance of 120, and the config now holds a new bearer token.
        _server.ExpireTokens();

        EngineLoop.Run(() => RM_PointWallet.RefreshAsync(config, None));
        Assert.True(RM_PointWallet.HasBalance);
        Assert.Equal(120, RM_PointWallet.Balance);
        Assert.NotEqual(oldToken, config.bearerToken);
    }

    [Fact]
    public void RevokedRefreshToken_EndsTheSession()
    {
        var config = BackendServer.SignIn();
        _server.ExpireTokens();
        // Both tokens are now unusable, so the refresh attempt itself fails.
        _server.RevokeRefreshTokens();

        var result = EngineLoop.Run(() => RM_CloudStreamingClient.GetJsonAsync(config, "/app/wallet", None));
        // The failure comes back as a 401 result, not an exception, and it ends the local session
        // and deletes the stored refresh token.
        Assert.Equal(401, result.statusCode);
        Assert.False(RM_CognitoAuthSession.IsSignedIn);
        Assert.Empty(RM_SecureTokenStore.Load("cognito_refresh_token"));
    }

    [Fact]
    public void SignOut_ForgetsTheSessionAndTheWallet()
    {
        var config = BackendServer.SignIn();
        _server.SetBalance(30);
        EngineLoop.Run(() => RM_PointWallet.RefreshAsync(config, None));
        Assert.True(RM_PointWallet.HasBalance);

        // Both calls run in one engine-loop step; after them there is no session, no balance, no
        // stored refresh token, and a freshly built config has no bearer token.
        EngineLoop.Invoke(() =>
        {
            RM_CognitoAuthSession.SignOut(true);
            RM_SignInGate.HandleSignedOut();
        });
        Assert.False(RM_CognitoAuthSession.IsSignedIn);
        Assert.False(RM_PointWallet.HasBalance);
        Assert.Empty(RM_SecureTokenStore.Load("cognito_refresh_token"));
        Assert.Empty(BackendServer.AppApiConfig().bearerToken);
    }

    [Fact]
    public void ClipDirectionJob_IsCreatedAndPolledToSucceeded()
    {
        var config = BackendServer.SignIn();
        _server.SetBalance(100);
        EngineLoop.Run(() => RM_PointWallet.RefreshAsync(config, None));

        var job = CreateClipJob(config);
        // The balance drops from 100 to 50 without another RefreshAsync, so creating a job updates
        // the wallet itself.
        Assert.Equal("Queued", job.status);
        Assert.Equal(50, RM_PointWallet.Balance);

        job = PollToEnd(config, job);
        Assert.Equal("Succeeded", job.status);
        // The plan is resolved from the succeeded job. Its first clip must start by 5 s and its
        // last end no earlier than 76 s, so both transcript segments are covered.
        var plan = EngineLoop.Run(() => RM_CloudAituberSetupJobService.ResolveClipDirectionPlanAsync(job, None));
        Assert.Equal(2, plan.clips.Count);
        Assert.True(plan.clips[0].startSec <= 5f && plan.clips[1].endSec >= 76f);
    }

    [Fact]
    public void JobWithoutEnoughPoints_RaisesInsufficientPoints()
    {
        var config = BackendServer.SignIn();
        _server.SetBalance(20);

        // The wallet is never refreshed in this test, yet the exception carries both the 50-point
        // cost and the server's balance of 20.
        var ex = Assert.Throws<RM_InsufficientPointsException>(() => CreateClipJob(config));
        Assert.Equal(50, ex.Required);
        Assert.Equal(20, ex.Balance);
    }

    [Fact]
    public void JobWithoutSession_IsRefusedBeforeSending()
    {
        var config = BackendServer.AppApiConfig();
        // A config with no session is refused with InvalidOperationException before any request;
        // the exact message is compared.
        var ex = Assert.Throws<InvalidOperationException>(() => CreateClipJob(config));
        Assert.Equal("AITuber setup job API session がありません。", ex.Message);
    }

    [Fact]
    public void ExpressionImageJob_NeedsTheServicesRegionVersion()
    {
        var config = BackendServer.SignIn();
        _server.SetBalance(100);
        string image = System.IO.Path.Combine(Application.persistentDataPath, "face.png");
        // A few bytes are enough for the image file here; its content is not checked by this path.
        System.IO.File.WriteAllBytes(image, new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' });
        // A normalized rectangle on a 512×512 image, given with its top-left origin.
        var region = RM_ExpressionImageRegion.FromTopLeftNormalizedRect(0.25f, 0.2f, 0.75f, 0.7f, 512, 512);

        var job = EngineLoop.Run(() => RM_CloudAituberSetupJobService.CreateExpressionImageJobAsync(config, "a1", "smile", "笑顔", "", image, region, None));
        Assert.Equal("ExpressionImage", job.kind);
        // Only the version string changes; the same call then throws
        // RM_ExpressionServiceOutdatedException instead of creating a job.
        region.version = "face-region-v0";
        Assert.Throws<RM_ExpressionServiceOutdatedException>(() =>
            EngineLoop.Run(() => RM_CloudAituberSetupJobService.CreateExpressionImageJobAsync(config, "a1", "smile", "笑顔", "", image, region, None)));
    }

    [Fact]
    public void SetupJobsOfEveryOtherKind_ComeBackWithTheirKindAndTakeTheirCost()
    {
        var config = BackendServer.SignIn();
        _server.SetBalance(1000);
        EngineLoop.Run(() => RM_PointWallet.RefreshAsync(config, None));
        string image = System.IO.Path.Combine(Application.persistentDataPath, "frame.png");
        System.IO.File.WriteAllBytes(image, new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' });
        // Each entry pairs the expected kind and point cost with a factory. The costs total 270,
        // so the balance goes 1000 → 990 → 890 → 790 → 780 → 770 → 760 → 730 → 730, the revert
        // costing nothing.
        var jobs = new (string kind, int cost, Func<UniTask<RM_CloudAituberSetupJob>> create)[]
        {
            ("VoiceDesignPreview", 10, () => RM_CloudAituberSetupJobService.CreateVoiceDesignPreviewJobAsync(config, "a1", "明るい声", "こんにちは", 3, None)),
            ("VoiceChangerTrain", 100, () => RM_CloudAituberSetupJobService.CreateVoiceChangerTrainJobAsync(config, "a1", "setup_1", 0, "明るい声", "声", None)),
            ("VideoRequest", 100, () => RM_CloudAituberSetupJobService.CreateVideoRequestJobAsync(config, "a1", "", "v1", "手を振る", "greeting", "挨拶", "", "やあ", true, "ref", 1f, 1f, 5, image, "", "", "", None)),
            ("BackgroundImage", 10, () => RM_CloudAituberSetupJobService.CreateBackgroundImageJobAsync(config, "a1", "夜の街", None, image)),
            ("BackgroundImage", 10, () => RM_CloudAituberSetupJobService.CreateBackgroundImageJobAsync(config, "a1", "海辺", None)),
            ("CharacterInputImage", 10, () => RM_CloudAituberSetupJobService.CreateCharacterInputImageJobAsync(config, "a1", "銀髪", None)),
            ("ModelRetexture", 30, () => RM_CloudAituberSetupJobService.CreateModelRetextureJobAsync(config, "a1", None)),
            ("ModelRetextureRevert", 0, () => RM_CloudAituberSetupJobService.CreateModelRetextureRevertJobAsync(config, "a1", None)),
        };
        int balance = 1000;
        foreach (var (kind, cost, create) in jobs)
        {
            // The factory itself is passed to EngineLoop.Run, so each job is created only here, in
            // table order.
            Assert.Equal(kind, EngineLoop.Run(create).kind);
            balance -= cost;
            // The wallet is read without a refresh, so each create must have updated the balance
            // itself.
            Assert.Equal(balance, RM_PointWallet.Balance);
        }
    }

    [Fact]
    public void Jobs_AreListedNewestFirstAndByCharacter()
    {
        var config = BackendServer.SignIn();
        _server.SetBalance(1000);
        var clip = CreateClipJob(config);
        var voice = EngineLoop.Run(() => RM_CloudAituberSetupJobService.CreateVoiceSampleJobAsync(config, "a1", "声", "ref", "テスト", 1f, 1f, None));

        var all = EngineLoop.Run(() => RM_CloudAituberSetupJobService.ListSetupJobsAsync(config, "", None));
        // Listing with an empty character id returns every job, newest first: the voice job,
        // created second, comes before the clip job.
        Assert.Equal(new[] { voice.jobId, clip.jobId }, all.jobs.ConvertAll(j => j.jobId));
        // The surrounding spaces are ignored, so " a1 " matches "a1"; the clip job, created
        // without a character id, is left out.
        var mine = EngineLoop.Run(() => RM_CloudAituberSetupJobService.ListSetupJobsAsync(config, " a1 ", None));
        Assert.Equal(voice.jobId, Assert.Single(mine.jobs).jobId);
    }

    [Fact]
    public void Job_IsFetchedById_AndAnUnknownIdFails()
    {
        var config = BackendServer.SignIn();
        _server.SetBalance(100);
        var created = CreateClipJob(config);

        var job = EngineLoop.Run(() => RM_CloudAituberSetupJobService.GetSetupJobAsync(config, created.jobId, None));
        Assert.Equal(created.jobId, job.jobId);
        Assert.Equal("ClipDirection", job.kind);
        // An unknown id fails with InvalidOperationException, and the message names the id.
        var ex = Assert.Throws<InvalidOperationException>(() =>
            EngineLoop.Run(() => RM_CloudAituberSetupJobService.GetSetupJobAsync(config, "setup_missing", None)));
        Assert.Contains("setup_missing", ex.Message);
    }

    [Fact]
    public void ProgressAndQueueLabels()
    {
        var queued = new RM_CloudAituberSetupJob { label = "切り抜き", status = "Queued", queuePosition = 1 };
        // Queue position 1 gives the "starting soon" wording, with the label in front.
        Assert.Equal("切り抜き: 順番待ち中: まもなく開始します", RM_CloudAituberSetupJobService.FormatProgressLabel(queued));
        queued.queuePosition = 4;
        // The waiting count is queuePosition minus one: position 4 gives 3. This label has no
        // job-label prefix.
        Assert.Equal("順番待ち中: 実行まで3人待ちです", RM_CloudAituberSetupJobService.FormatQueueWaitingLabel(queued));

        var running = new RM_CloudAituberSetupJob { label = "切り抜き", status = "Running", stageLabel = "解析中", stageIndex = 1, totalStages = 2, progress = 0.456f };
        // Progress 0.456 is shown rounded to 46%, after the stage label and index/total.
        Assert.Equal("切り抜き: 解析中 1/2 46%", RM_CloudAituberSetupJobService.FormatProgressLabel(running));
        running.stageLabel = "";
        running.totalStages = 0;
        // With no stage label the status is shown instead, and a total of 0 stages is shown as 1.
        Assert.Equal("切り抜き: Running 1/1 46%", RM_CloudAituberSetupJobService.FormatProgressLabel(running));
    }
}
