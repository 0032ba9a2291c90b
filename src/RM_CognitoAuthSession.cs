/*
 * Signs a user in through the system browser with an authorization code and PKCE, then keeps the
 * resulting tokens in static state and refreshes them on demand. SignInAsync opens a loopback
 * listener, sends the browser to the authorize URL, reads the callback in
 * WaitForAuthorizationCodeAsync, and trades the code for tokens through ExchangeCodeAsync and
 * PostTokenRequestAsync. EnsureSessionAsync and ForceRefreshSessionAsync first load the refresh
 * token for the active environment through RestoreFromDiskOnce, then call RefreshAsync, which
 * merges concurrent callers into one request. Every path shares the static token fields, and
 * _authGeneration stops a late token response from restoring tokens after SignOut. ApplyConfig
 * must run before the overloads that read _config.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Amazon Cognito(クラウド)認証でアクセストークンを自動取得・保持するセッション。
/// 認可コード+PKCEでブラウザログインし、
/// リフレッシュトークンを保護ストレージに保存して、期限切れ時は自動更新する。
/// OSの URL スキーム登録には依存しない(指定ポートのループバック待ち受けのため管理者権限不要)。
/// </summary>
public static class RM_CognitoAuthSession
{
    /// <summary>
    /// サインイン等の認可フロー全体の上限。長さが予測できないユーザー操作を待つため長めに取る。
    /// </summary>
    private static readonly TimeSpan AuthorizationTimeout = TimeSpan.FromMinutes(5);

    /// <summary>ログアウト後に戻ってきたブラウザへ、同じリスナーを使って終了ページを返す待機の上限。</summary>
    private static readonly TimeSpan SignOutResponseTimeout = TimeSpan.FromSeconds(30);

    /// <summary>受け付けた接続がリクエスト行を送ってくるまで待つ上限。何も送らない接続（ブラウザの事前接続など）で次の接続を待てなくならないようにする。</summary>
    private static readonly TimeSpan RequestLineTimeout = TimeSpan.FromSeconds(5);

    private const string RefreshTokenFileName = "cognito_refresh_token";
    private const string SandboxRefreshTokenFileName = "cognito_refresh_token_sandbox";
    /// <summary>
    /// Used both to build the redirect URI and as the prefix that an incoming request path must
    /// match before its query is parsed.
    /// </summary>
    private const string CallbackPath = "/callback";
    /// <summary>アクセストークンの有効期限をこの秒数早めに見なし、期限切れ間際で更新する。</summary>
    private const double RefreshMarginSec = 120.0;

    /// <summary>
    /// Read again on every use, so a change to IsSandboxEnvironment at run time moves every later
    /// load, save and delete to the other file.
    /// </summary>
    private static string ActiveRefreshTokenFileName =>
        RM_CloudStreamingSettings.IsSandboxEnvironment ? SandboxRefreshTokenFileName : RefreshTokenFileName;

    /// <summary>
    /// Static token state shared by every method. PostTokenRequestAsync writes it; SignOut, an
    /// environment switch in RestoreFromDiskOnce and a rejected refresh clear it.
    /// </summary>
    private static string _accessToken = string.Empty;
    private static string _idToken = string.Empty;
    private static string _refreshToken = string.Empty;
    private static string _userId = string.Empty;
    private static string _email = string.Empty;
    /// <summary>
    /// DateTime.MinValue means the expiry is unknown, and HasValidAccessToken then accepts any
    /// non-blank access token.
    /// </summary>
    private static DateTime _expiresAtUtc = DateTime.MinValue;
    /// <summary>
    /// Together with _restoredTokenFileName, records which token file was last loaded, so
    /// RestoreFromDiskOnce loads at most once per environment.
    /// </summary>
    private static bool _restoredFromDisk;
    private static string _restoredTokenFileName = string.Empty;
    private static RM_CognitoAuthConfig _config;
    /// <summary>
    /// Non-null while a refresh request is running; RefreshAsync callers that arrive during that
    /// time await this same source instead of sending another request.
    /// </summary>
    private static UniTaskCompletionSource<bool> _inflightRefresh;
    /// <summary>
    /// Incremented by SignOut and by each code exchange; token requests capture it and drop their
    /// response if it has changed by the time the response arrives.
    /// </summary>
    private static int _authGeneration;

    /// <summary>
    /// 自動更新が利用する認証設定を返す。
    /// </summary>
    public static RM_CognitoAuthConfig Config => _config;

    /// <summary>有効な認証設定が注入済みかどうか。</summary>
    public static bool IsConfigured => _config != null && _config.IsConfigured;

    /// <summary>サインインする前に、最新のCognito設定を注入する（未設定の入力は無視する）。</summary>
    public static void ApplyConfig(RM_CognitoAuthConfig config)
    {
        // Null or unconfigured input leaves the previous config in place, so this call can never
        // clear a config that was already set.
        if (config != null && config.IsConfigured)
            _config = config;
    }

    /// <summary>サインイン中ユーザーの識別子。未サインインなら空文字。</summary>
    public static string UserId => _userId ?? string.Empty;

    /// <summary>サインイン中メールアドレス（IDトークンから取得。取れなければ空文字）。</summary>
    public static string Email => _email ?? string.Empty;

    /// <summary>有効なアクセストークンを保持しているか（有効期限を考慮）。</summary>
    public static bool HasValidAccessToken
    {
        get
        {
            if (string.IsNullOrWhiteSpace(_accessToken))
                return false;
            if (_expiresAtUtc == DateTime.MinValue)
                return true; // 有効期限が不明ならトークンの有無のみを見る
            // The margin makes the token count as expired early: with an expiry of 12:00:00, at
            // 11:58:30 the check compares 12:00:30 with the expiry and returns false, so a refresh
            // starts about two minutes before the real expiry.
            return _expiresAtUtc > DateTime.UtcNow.AddSeconds(RefreshMarginSec);
        }
    }

    /// <summary>
    /// Reading this property may load the refresh token from the store, and after an environment
    /// switch it also clears the in-memory tokens.
    /// </summary>
    public static bool HasRefreshToken
    {
        get
        {
            RestoreFromDiskOnce();
            return !string.IsNullOrWhiteSpace(_refreshToken);
        }
    }

    /// <summary>ブラウザログイン済み、または保存済みリフレッシュトークンからサインイン可能かどうか。</summary>
    public static bool IsSignedIn => HasValidAccessToken || HasRefreshToken;

    /// <summary>
    /// 認証状態（サインイン/サインアウト/リフレッシュトークン失効）が変わったときに通知するイベント。
    /// </summary>
    public static event System.Action OnAuthStateChanged;

    /// <summary>
    /// 現在のアクセストークンとユーザーIDを配信API設定へ反映する。
    /// </summary>
    public static void ApplyToConfig(RM_CloudStreamingApiConfig config)
    {
        // Without an access token nothing is written, so the config keeps its current bearer; the
        // user ID is only overwritten when it is known.
        if (config == null || string.IsNullOrWhiteSpace(_accessToken))
            return;
        config.bearerToken = _accessToken;
        if (!string.IsNullOrWhiteSpace(_userId))
            config.appUserId = _userId;
    }

    /// <summary>
    /// 指定URLへのリクエストで、保存済みリフレッシュトークンによる自動更新を試みてよいかを判定する。
    /// 公開/ヘルスチェックURLは対象外。Bearerが空なら許可する。実行時セッションのトークンと一致し、
    /// Cognitoから取得したトークンとは異なる場合は許可しない。それ以外はJWTの場合だけ許可する。
    /// </summary>
    public static bool CanAutoRefreshForConfig(RM_CloudStreamingApiConfig apiConfig, string url)
    {
        // Reading HasRefreshToken here also performs the one-time restore from disk.
        if (apiConfig == null || !IsConfigured || !HasRefreshToken)
            return false;
        if (IsPublicOrHealthUrl(url))
            return false;

        // Both sides are normalized before comparison, so "Bearer abc" and "abc" count as the same
        // token.
        string currentToken = NormalizeToken(apiConfig.bearerToken);
        if (string.IsNullOrWhiteSpace(currentToken))
            return true;

        // A bearer that matches the runtime session's token but not this session's token belongs
        // to the other session; refreshing here would let ApplyToConfig overwrite it, so
        // auto-refresh is refused.
        if (RM_CloudRuntimeSession.HasAccessToken &&
            string.Equals(currentToken, NormalizeToken(RM_CloudRuntimeSession.AccessToken), StringComparison.Ordinal) &&
            !string.Equals(currentToken, NormalizeToken(_accessToken), StringComparison.Ordinal))
        {
            return false;
        }

        // For every other non-blank bearer, refresh is allowed unless InspectBearerToken
        // classifies it as NotJwt.
        return RM_CloudStreamingClient.InspectBearerToken(currentToken, out _) != RM_CloudStreamingClient.BearerTokenState.NotJwt;
    }

    /// <summary>
    /// 現在のBearerが拒否された場合に使う。保持中の有効なアクセストークンが現在のBearerと異なればそれを反映し、
    /// そうでなければリフレッシュトークンからアクセストークンを取り直して反映する。
    /// 成功したら true を返し、呼び出し側で同じリクエストを再試行する。
    /// </summary>
    public static UniTask<bool> ForceRefreshSessionAsync(RM_CloudStreamingApiConfig apiConfig, CancellationToken ct)
        => ForceRefreshSessionAsync(_config, apiConfig, ct);

    /// <summary>
    /// Same flow as the overload above, but with an explicit auth config instead of the injected
    /// one.
    /// </summary>
    public static async UniTask<bool> ForceRefreshSessionAsync(RM_CognitoAuthConfig authConfig, RM_CloudStreamingApiConfig apiConfig, CancellationToken ct)
    {
        if (authConfig == null || !authConfig.IsConfigured)
            return false;

        RestoreFromDiskOnce();
        string currentToken = NormalizeToken(apiConfig?.bearerToken);
        // If the held token is still valid and differs from the rejected bearer, the config only
        // had an older token, so copying the held one in avoids a token request. If they are
        // equal, the server rejected a token thought valid, and the code falls through to a
        // refresh.
        if (HasValidAccessToken && !string.IsNullOrWhiteSpace(_accessToken) &&
            !string.Equals(currentToken, NormalizeToken(_accessToken), StringComparison.Ordinal))
        {
            ApplyToConfig(apiConfig);
            return true;
        }

        // Without a refresh token a new token can only come from SignInAsync.
        if (string.IsNullOrWhiteSpace(_refreshToken))
            return false;

        bool refreshed = await RefreshAsync(authConfig, ct);
        if (refreshed)
            ApplyToConfig(apiConfig);
        return refreshed;
    }

    /// <summary>
    /// Absolute URLs are reduced to their path, and other strings are compared as given. For
    /// example, an absolute URL whose path is "/health" returns true, while "/healthz" returns
    /// false.
    /// </summary>
    private static bool IsPublicOrHealthUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return false;
        string path = url;
        if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
            path = uri.AbsolutePath;
        return path.StartsWith("/public/", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(path, "/health", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trims the token and removes one "Bearer " prefix, matched without regard to case; for
    /// example "  bearer abc " becomes "abc". Null or blank input gives an empty string.
    /// </summary>
    private static string NormalizeToken(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return string.Empty;

        string normalized = token.Trim();
        if (normalized.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            normalized = normalized.Substring("Bearer ".Length).Trim();
        return normalized;
    }

    /// <summary>
    /// 有効なアクセストークンを用意する。保持トークンがない/期限切れならリフレッシュトークンで取得し、
    /// なければ何もしない（ブラウザログインは <see cref="SignInAsync"/> で行う）。
    /// 取得できたら <see cref="ApplyToConfig"/> で配信API設定へ反映する。
    /// </summary>
    public static UniTask<bool> EnsureSessionAsync(RM_CloudStreamingApiConfig apiConfig, CancellationToken ct)
        => EnsureSessionAsync(_config, apiConfig, ct);

    /// <summary>
    /// Unlike ForceRefreshSessionAsync, any held token that is still valid is applied here, even if
    /// it equals the bearer the config already has.
    /// </summary>
    public static async UniTask<bool> EnsureSessionAsync(RM_CognitoAuthConfig authConfig, RM_CloudStreamingApiConfig apiConfig, CancellationToken ct)
    {
        if (authConfig == null || !authConfig.IsConfigured)
            return false;

        RestoreFromDiskOnce();

        if (HasValidAccessToken)
        {
            ApplyToConfig(apiConfig);
            return true;
        }

        if (string.IsNullOrWhiteSpace(_refreshToken))
            return false;

        bool refreshed = await RefreshAsync(authConfig, ct);
        if (refreshed)
            ApplyToConfig(apiConfig);
        return refreshed;
    }

    /// <summary>
    /// ブラウザでログインし、認可コードをアクセス/IDトークンに交換して保存する。
    /// 戻り値: 認証できたら true。
    /// </summary>
    public static UniTask<bool> SignInAsync(RM_CloudStreamingApiConfig apiConfig, CancellationToken ct)
        => SignInAsync(_config, apiConfig, ct);

    public static async UniTask<bool> SignInAsync(RM_CognitoAuthConfig authConfig, RM_CloudStreamingApiConfig apiConfig, CancellationToken ct)
    {
        if (authConfig == null || !authConfig.IsConfigured)
        {
            Debug.LogWarning("[CognitoAuth] Cognito のドメイン/クライアントIDが未設定のためログインできません。CloudStreamingSettings を確認してください。");
            return false;
        }

        // A new verifier, challenge and state are made for each attempt. Only the challenge goes
        // into the authorize URL; the verifier is sent later with the code exchange.
        string codeVerifier = CreateCodeVerifier();
        string codeChallenge = CreateCodeChallenge(codeVerifier);
        // Sent with the authorize request and checked for an exact match against the state that
        // comes back on the callback.
        string state = CreateRandomUrlSafeString(32);

        // 候補ポートを順に bind する。他プロジェクトが同じポートを掴んでいる場合にも
        // ログインが静かに失敗しないよう、既存ポートに留まらず次のポートへ進む。
        int redirectPort;
        List<TcpListener> listeners;
        try
        {
            // redirectPort is the port that was actually bound. The same redirect URI must be used
            // in the authorize URL and in the token exchange.
            listeners = StartLoopbackListeners(authConfig.loopbackPorts, out redirectPort);
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[CognitoAuth] ループバック受信の開始に失敗しました: {ex.Message}");
            return false;
        }

        try
        {
            string redirectUri = BuildRedirectUri(redirectPort);
            string authorizeUri = BuildAuthorizeUrl(authConfig, redirectUri, codeChallenge, state);
            // ブラウザで認可ページを開き、認証後に loopback の redirectUri へ戻ってくるのを待つ。
            Application.OpenURL(authorizeUri);

            // An empty result covers an error callback, a state mismatch, a timeout and a
            // cancellation; each of these ends sign-in with false.
            string code = await WaitForAuthorizationCodeAsync(listeners, state, ct);
            if (string.IsNullOrWhiteSpace(code))
                return false;

            // The listeners stay open during the exchange and are only stopped in the finally
            // block.
            bool exchanged = await ExchangeCodeAsync(authConfig, code, codeVerifier, redirectUri, ct);
            if (!exchanged)
                return false;

            // OnAuthStateChanged is raised only after a successful exchange; failed attempts raise
            // no event.
            ApplyToConfig(apiConfig);
            Debug.Log($"[CognitoAuth] ログインしました。 userId={_userId}");
            OnAuthStateChanged?.Invoke();
            return true;
        }
        finally
        {
            // Runs on every exit path, including an exception or cancellation thrown by the
            // exchange.
            StopListeners(listeners);
        }
    }

    /// <summary>
    /// ローカルのトークンを破棄する。<paramref name="openBrowser"/> が true ならCognitoのサインアウトURLも開く。
    /// </summary>
    public static void SignOut(bool openBrowser)
        => SignOut(_config, openBrowser);

    public static void SignOut(RM_CognitoAuthConfig authConfig, bool openBrowser)
    {
        // Incremented first, so any exchange or refresh still waiting for a response drops its
        // tokens, and a concurrent refresh skips its rejected-token cleanup.
        _authGeneration++;
        _accessToken = string.Empty;
        _idToken = string.Empty;
        _refreshToken = string.Empty;
        _userId = string.Empty;
        _email = string.Empty;
        _expiresAtUtc = DateTime.MinValue;
        // Only the active environment's file is deleted; a token stored for the other environment
        // stays.
        RM_SecureTokenStore.Delete(ActiveRefreshTokenFileName);

        if (openBrowser && authConfig != null && authConfig.IsConfigured)
        {
            // ログアウト後の戻り先は認可リダイレクトと同じ loopback URI にする。
            // 最初の候補ポートを開けた場合だけ、その受信で戻ってきたブラウザへ終了ページを返す。
            List<TcpListener> logoutListeners = null;
            try
            {
                // Only the first candidate port is tried. If it is busy, the logout page still
                // opens in the browser, but nothing answers the redirect back.
                logoutListeners = StartLoopbackListeners(new[] { authConfig.FirstLoopbackPort }, out _);
            }
            catch (Exception ex)
            {
                Debug.Log($"[CognitoAuth] ログアウト後の応答用リスナーを開けませんでした: {ex.Message}");
            }

            StringBuilder queryBuilder = new StringBuilder();
            queryBuilder.Append("client_id=").Append(UnityWebRequest.EscapeURL(authConfig.clientId));
            // logout_uri always uses FirstLoopbackPort, whether or not the listener above could
            // bind it.
            queryBuilder.Append("&logout_uri=").Append(UnityWebRequest.EscapeURL(BuildRedirectUri(authConfig.FirstLoopbackPort)));
            string logoutUri = $"{authConfig.domain}/logout?{queryBuilder}";
            Application.OpenURL(logoutUri);

            if (logoutListeners != null)
                ServeSignOutPageAsync(logoutListeners).Forget();
        }

        Debug.Log("[CognitoAuth] ログアウトしました。");
        OnAuthStateChanged?.Invoke();
    }

    /// <summary>
    /// Answers the first connection on any of the listeners with the sign-out page, without reading
    /// its request. After 30 seconds the registration stops the listeners, the pending accept then
    /// fails, and the catch below absorbs the failure.
    /// </summary>
    private static async UniTaskVoid ServeSignOutPageAsync(List<TcpListener> listeners)
    {
        using var cts = new CancellationTokenSource();
        using var timeout = cts.CancelAfterSlim(SignOutResponseTimeout);
        using var _ = cts.Token.Register(() => StopListeners(listeners));
        try
        {
            List<Task<TcpClient>> pending = new List<Task<TcpClient>>();
            foreach (TcpListener listener in listeners)
                pending.Add(listener.AcceptTcpClientAsync());

            // Only the first connection is answered; the remaining accepts end when the finally
            // block stops their listeners.
            Task<TcpClient> first = await Task.WhenAny(pending);
            TcpClient client = await first;
            using (client)
            {
                await WriteResponseAsync(client, 200, "text/html; charset=utf-8", BuildSignOutHtml());
            }
        }
        catch (Exception)
        {
            // 終了ページの描画失敗やブラウザ側の接続断は、ローカルのサインアウト結果に影響しない。
        }
        finally
        {
            StopListeners(listeners);
        }
    }

    /// <summary>
    /// Loads the refresh token once for each environment. For example, the first call loads the
    /// production file; if IsSandboxEnvironment later becomes true, the fields are cleared and the
    /// sandbox file is loaded. A load happens only when no refresh token is in memory, so a token
    /// from a sign-in in the same run is not overwritten.
    /// </summary>
    private static void RestoreFromDiskOnce()
    {
        string tokenFileName = ActiveRefreshTokenFileName;
        if (_restoredFromDisk && string.Equals(_restoredTokenFileName, tokenFileName, StringComparison.Ordinal))
            return;

        // 環境が切り替わった場合は前の環境のトークンを破棄し、現在の環境に
        // 対応するリフレッシュトークンだけを参照できるようにする。
        if (_restoredFromDisk &&
            !string.Equals(_restoredTokenFileName, tokenFileName, StringComparison.Ordinal))
        {
            _accessToken = string.Empty;
            _idToken = string.Empty;
            _refreshToken = string.Empty;
            _userId = string.Empty;
            _email = string.Empty;
            _expiresAtUtc = DateTime.MinValue;
        }

        _restoredFromDisk = true;
        _restoredTokenFileName = tokenFileName;
        if (string.IsNullOrWhiteSpace(_refreshToken))
            _refreshToken = RM_SecureTokenStore.Load(tokenFileName);
    }

    /// <summary>
    /// 候補ポートの上から順に待ち受けを試みて、最初に成功した(=使えた)ポートを返す。
    /// 同じポートを掴む他プロジェクト/アプリが動いていても、次のポートへ進むので
    /// ログインが静かに失敗するのを避けられる。どれも使えなければ InvalidOperationException。
    /// </summary>
    private static List<TcpListener> StartLoopbackListeners(int[] candidatePorts, out int boundPort)
    {
        // Collects one message for each failed port so the final exception can list them all.
        List<string> failures = new List<string>();
        foreach (int port in candidatePorts)
        {
            // IPv4 リスナーが本体で、IPv6 は取得できたときだけ追加する。
            // IPv6 が使えない環境でも IPv4 だけでログインできるようにする。
            List<TcpListener> created = new List<TcpListener>();
            try
            {
                // A port whose IPv4 bind fails is skipped entirely, while a failed IPv6 bind is
                // only logged.
                var p4 = new TcpListener(IPAddress.Loopback, port);
                p4.Start();
                created.Add(p4);
            }
            catch (Exception ex)
            {
                failures.Add($"{port}(IPv4): {ex.Message}");
                StopListeners(created);
                continue;
            }

            try
            {
                var p6 = new TcpListener(IPAddress.IPv6Loopback, port);
                // With DualMode off, the IPv6 socket accepts only IPv6 and does not compete for
                // the IPv4 port that the first listener already holds.
                p6.Server.DualMode = false;
                p6.Start();
                created.Add(p6);
            }
            catch (Exception ex6)
            {
                Debug.Log($"[CognitoAuth] IPv6 ループバックの待ち受けは省略します(port={port}): {ex6.Message}");
            }

            // The first port whose IPv4 bind succeeds is returned, with one or two listeners.
            boundPort = port;
            return created;
        }

        // Also thrown when candidatePorts is empty, with an empty failure list; both callers catch
        // it.
        throw new InvalidOperationException(RM_Loc.T("候補ポートを全て使用できませんでした: {0}", string.Join(" / ", failures)));
    }

    /// <summary>
    /// Errors from Stop are ignored, so one failure does not leave the other listeners open. This
    /// runs both from cancellation registrations and from finally blocks, so the same listeners may
    /// be stopped more than once.
    /// </summary>
    private static void StopListeners(List<TcpListener> listeners)
    {
        if (listeners == null)
            return;
        foreach (TcpListener listener in listeners)
        {
            try { listener.Stop(); } catch { }
        }
    }

    private static string BuildRedirectUri(int port)
    {
        return $"http://localhost:{port}{CallbackPath}";
    }

    /// <summary>
    /// Each query value is URL-escaped, and identity_provider is added only when it is set. The
    /// domain is prefixed as it is, so it must carry the scheme and no trailing slash.
    /// </summary>
    private static string BuildAuthorizeUrl(RM_CognitoAuthConfig authConfig, string redirectUri, string codeChallenge, string state)
    {
        StringBuilder query = new StringBuilder();
        query.Append("response_type=code");
        query.Append("&client_id=").Append(UnityWebRequest.EscapeURL(authConfig.clientId));
        query.Append("&redirect_uri=").Append(UnityWebRequest.EscapeURL(redirectUri));
        query.Append("&scope=").Append(UnityWebRequest.EscapeURL(authConfig.scopes));
        query.Append("&state=").Append(UnityWebRequest.EscapeURL(state));
        query.Append("&code_challenge_method=S256");
        query.Append("&code_challenge=").Append(UnityWebRequest.EscapeURL(codeChallenge));
        if (!string.IsNullOrWhiteSpace(authConfig.identityProvider))
            query.Append("&identity_provider=").Append(UnityWebRequest.EscapeURL(authConfig.identityProvider));
        return $"{authConfig.domain}/oauth2/authorize?{query}";
    }

    /// <summary>
    /// 指定した待ち受けから認可コードが返ってくるのを待ち、HTTPレスポンス（HTML）を返す。
    /// 戻り値: state が一致して認可コードを取得できたらそのコード、それ以外は空文字。
    /// 受け取ったクエリの code/error/state 判定もこのメソッド内で完結する。
    /// </summary>
    private static async UniTask<string> WaitForAuthorizationCodeAsync(List<TcpListener> listeners, string expectedState, CancellationToken ct)
    {
        // 呼び出し側のキャンセルと待機上限のどちらでもリスナーを止め、
        // ポートを占有したまま待ち続けないようにする。
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The five-minute limit covers the whole wait across all connections, not each connection.
        using var timeout = cts.CancelAfterSlim(AuthorizationTimeout);
        // Stopping the listeners makes the pending accepts fail; the catch blocks below turn that
        // into an empty result.
        using var _ = cts.Token.Register(() => StopListeners(listeners));

        // 候補ポートそれぞれへの接続を同時に待ち、最初に来た接続を処理する。
        var pending = new Dictionary<TcpListener, Task<TcpClient>>();
        foreach (TcpListener listener in listeners)
            pending[listener] = listener.AcceptTcpClientAsync();

        try
        {
            while (true)
            {
                // The listener that produced this connection is found so that a new accept can be
                // started on it before the connection is handled, which lets a later connection on
                // the same port, such as the real callback after a stray request, be accepted on
                // the next loop.
                Task<TcpClient> first = await Task.WhenAny(pending.Values);
                TcpListener readyListener = null;
                foreach (KeyValuePair<TcpListener, Task<TcpClient>> entry in pending)
                {
                    if (ReferenceEquals(entry.Value, first))
                    {
                        readyListener = entry.Key;
                        break;
                    }
                }
                if (readyListener != null)
                    pending[readyListener] = readyListener.AcceptTcpClientAsync();

                // Awaiting the finished task rethrows the accept failure, if there was one, into
                // the catch blocks below.
                TcpClient client = await first;
                using (client)
                {
                    // Reads with the linked token, so the overall timeout and the caller's
                    // cancellation also cut short a slow read.
                    string requestLine = await ReadRequestLineAsync(client, cts.Token);
                    string path = ExtractRequestPath(requestLine);
                    // Any other path, such as "/favicon.ico", or an empty request gets a 404 and
                    // the loop waits for the next connection. The prefix check lets
                    // "/callback?code=..." through.
                    if (!path.StartsWith(CallbackPath, StringComparison.Ordinal))
                    {
                        await WriteResponseAsync(client, 404, "text/plain; charset=utf-8", "Not Found");
                        continue;
                    }

                    var query = ParseQuery(path);
                    query.TryGetValue("error", out string error);
                    query.TryGetValue("code", out string code);
                    query.TryGetValue("state", out string returnedState);

                    // An error is checked before state, and either case ends the wait with an
                    // empty code instead of waiting for another callback.
                    if (!string.IsNullOrEmpty(error))
                    {
                        query.TryGetValue("error_description", out string description);
                        Debug.LogWarning($"[CognitoAuth] 認可エラーが返りました。 error={error} description={description}");
                        await WriteResponseAsync(client, 400, "text/html; charset=utf-8", BuildResultHtml(false));
                        return string.Empty;
                    }

                    // The state is compared even when no code came back; if the state matches but
                    // the code is missing, the result is an empty string.
                    if (!string.Equals(returnedState, expectedState, StringComparison.Ordinal))
                    {
                        Debug.LogWarning("[CognitoAuth] state が一致しないため認可応答を破棄しました。");
                        await WriteResponseAsync(client, 400, "text/html; charset=utf-8", BuildResultHtml(false));
                        return string.Empty;
                    }

                    // The success page is sent before the code exchange, so the browser may show
                    // success even if the exchange then fails.
                    await WriteResponseAsync(client, 200, "text/html; charset=utf-8", BuildResultHtml(true));
                    return code ?? string.Empty;
                }
            }
        }
        catch (ObjectDisposedException)
        {
            Debug.LogWarning("[CognitoAuth] ブラウザでのログインがタイムアウトしました。");
            return string.Empty;
        }
        catch (SocketException)
        {
            Debug.LogWarning("[CognitoAuth] ログイン待機が中断されました。");
            return string.Empty;
        }
        catch (InvalidOperationException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Takes only the first read of at most 4096 bytes and cuts it at the first '\r'. For example,
    /// "GET /callback?code=a&amp;state=b HTTP/1.1\r\nHost:..." gives "GET
    /// /callback?code=a&amp;state=b HTTP/1.1". If no '\r' is found, or it is the first character,
    /// the whole text is returned.
    /// </summary>
    private static async UniTask<string> ReadRequestLineAsync(TcpClient client, CancellationToken ct)
    {
        var stream = client.GetStream();
        byte[] buffer = new byte[4096];
        using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Each connection has its own five-second limit inside the overall authorization timeout.
        readCts.CancelAfter(RequestLineTimeout);
        int read;
        try
        {
            read = await stream.ReadAsync(buffer, 0, buffer.Length, readCts.Token);
        }
        catch (OperationCanceledException)
        {
            // 上限まで何も届かなかった接続、または待機の中止は空のリクエストとして扱う（404 を返して次へ）。
            return string.Empty;
        }
        // A read of 0 means the peer closed without sending anything; it is treated like an empty
        // request.
        if (read <= 0)
            return string.Empty;
        string text = Encoding.UTF8.GetString(buffer, 0, read);
        int lineEnd = text.IndexOf('\r');
        return lineEnd > 0 ? text.Substring(0, lineEnd) : text;
    }

    /// <summary>
    /// Returns the second space-separated field; from the example above this gives
    /// "/callback?code=a&amp;state=b". A line with fewer than two fields gives an empty string.
    /// </summary>
    private static string ExtractRequestPath(string requestLine)
    {
        string[] parts = (requestLine ?? string.Empty).Split(' ');
        if (parts.Length < 2)
            return string.Empty;
        return parts[1];
    }

    /// <summary>
    /// Example: "/callback?code=a%2Fb&amp;state=x&amp;flag" gives code "a/b", state "x" and flag
    /// "". A '?' at the very end or no '?' gives an empty dictionary. A repeated key keeps its last
    /// value, and the split limit of 2 keeps any '=' inside a value.
    /// </summary>
    private static Dictionary<string, string> ParseQuery(string path)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        int queryIndex = path.IndexOf('?');
        if (queryIndex < 0 || queryIndex >= path.Length - 1)
            return result;

        string queryText = path.Substring(queryIndex + 1);
        foreach (string pair in queryText.Split('&'))
        {
            if (string.IsNullOrEmpty(pair))
                continue;
            string[] kv = pair.Split(new[] { '=' }, 2);
            string key = UnityWebRequest.UnEscapeURL(kv[0]);
            string value = kv.Length > 1 ? UnityWebRequest.UnEscapeURL(kv[1]) : string.Empty;
            result[key] = value;
        }
        return result;
    }

    /// <summary>
    /// The status text is "OK" only for 200; 400 and 404 are both sent as "Error". Content-Length
    /// counts UTF-8 bytes, not characters, and "Connection: close" matches the caller disposing the
    /// client right after this returns. These writes take no cancellation token.
    /// </summary>
    private static async UniTask WriteResponseAsync(TcpClient client, int statusCode, string contentType, string body)
    {
        byte[] bodyBytes = Encoding.UTF8.GetBytes(body);
        string statusText = statusCode == 200 ? "OK" : "Error";
        string headers =
            $"HTTP/1.1 {statusCode} {statusText}\r\n" +
            $"Content-Type: {contentType}\r\n" +
            $"Content-Length: {bodyBytes.Length}\r\n" +
            "Connection: close\r\n\r\n";
        byte[] headerBytes = Encoding.UTF8.GetBytes(headers);

        var stream = client.GetStream();
        await stream.WriteAsync(headerBytes, 0, headerBytes.Length);
        await stream.WriteAsync(bodyBytes, 0, bodyBytes.Length);
        await stream.FlushAsync();
    }

    /// <summary>
    /// The markup and styles are repeated in BuildSignOutHtml, so a change to the page layout must
    /// be made in both methods.
    /// </summary>
    private static string BuildResultHtml(bool success)
    {
        // 終了ページの文言は RM_Loc で翻訳する。
        string title = success ? RM_Loc.T("ログインが完了しました") : RM_Loc.T("ログインできませんでした");
        string body = success
            ? RM_Loc.T("アプリに戻って操作を続けてください。このページは閉じて構いません。")
            : RM_Loc.T("アプリに戻って、もう一度ログインをやり直してください。");
        return
            "<!doctype html><html lang=\"ja\"><head><meta charset=\"utf-8\">" +
            "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">" +
            $"<title>{title}</title>" +
            "<style>" +
            "body{margin:0;min-height:100vh;display:flex;align-items:center;justify-content:center;" +
            "background:#0f1115;color:#f4f6fb;font-family:system-ui,-apple-system,'Hiragino Sans','Noto Sans JP',sans-serif}" +
            "main{max-width:30rem;padding:2.5rem 2rem;text-align:center}" +
            "h1{font-size:1.375rem;margin:0 0 1rem}p{line-height:1.8;color:#b9c0cf;margin:0}" +
            "</style></head><body><main>" +
            $"<h1>{title}</h1><p>{body}</p>" +
            "</main></body></html>";
    }

    /// <summary>
    /// ログアウト後の戻り先に返す終了ページ。<see cref="BuildResultHtml"/>と同じ体裁で、文言は RM_Loc で翻訳する。
    /// </summary>
    private static string BuildSignOutHtml()
    {
        string title = RM_Loc.T("ログアウトしました");
        string body = RM_Loc.T("アプリに戻って操作を続けてください。このページは閉じて構いません。");
        return
            "<!doctype html><html lang=\"ja\"><head><meta charset=\"utf-8\">" +
            "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">" +
            $"<title>{title}</title>" +
            "<style>" +
            "body{margin:0;min-height:100vh;display:flex;align-items:center;justify-content:center;" +
            "background:#0f1115;color:#f4f6fb;font-family:system-ui,-apple-system,'Hiragino Sans','Noto Sans JP',sans-serif}" +
            "main{max-width:30rem;padding:2.5rem 2rem;text-align:center}" +
            "h1{font-size:1.375rem;margin:0 0 1rem}p{line-height:1.8;color:#b9c0cf;margin:0}" +
            "</style></head><body><main>" +
            $"<h1>{title}</h1><p>{body}</p>" +
            "</main></body></html>";
    }

    /// <summary>
    /// Increments the generation, so a refresh already in flight with an older generation cannot
    /// overwrite tokens from this sign-in. Every outcome other than Succeeded gives false,
    /// including InvalidGrant, and there is no token cleanup here.
    /// </summary>
    private static async UniTask<bool> ExchangeCodeAsync(RM_CognitoAuthConfig authConfig, string code, string codeVerifier, string redirectUri, CancellationToken ct)
    {
        WWWForm form = new WWWForm();
        form.AddField("grant_type", "authorization_code");
        form.AddField("client_id", authConfig.clientId);
        form.AddField("code", code);
        form.AddField("redirect_uri", redirectUri);
        form.AddField("code_verifier", codeVerifier);
        int generation = ++_authGeneration;
        return await PostTokenRequestAsync(authConfig, form, keepExistingRefreshToken: false, generation, ct) == TokenPostOutcome.Succeeded;
    }

    /// <summary>
    /// Example: if calls A and B arrive while no refresh is running, A creates the source and
    /// starts one request, and B awaits the same task, so only one POST is sent. A caller's
    /// cancellation ends only its own wait; the shared request runs with
    /// Application.exitCancellationToken.
    /// </summary>
    private static async UniTask<bool> RefreshAsync(RM_CognitoAuthConfig authConfig, CancellationToken ct)
    {
        // 複数の呼び出しが同時に起きても、更新要求は1つへ集約する。
        // 各呼び出し側は AttachExternalCancellation で自分の ct だけを監視して待つ。
        if (_inflightRefresh == null)
        {
            var source = new UniTaskCompletionSource<bool>();
            _inflightRefresh = source;
            // The token and generation are captured now, so a SignOut during the request changes
            // neither what is sent nor the generation the result is checked against.
            string refreshToken = _refreshToken;
            int generation = _authGeneration;
            RunRefreshSharedAsync(source, authConfig, refreshToken, generation).Forget();
        }
        return await _inflightRefresh.Task.AttachExternalCancellation(ct);
    }

    private static async UniTaskVoid RunRefreshSharedAsync(UniTaskCompletionSource<bool> source, RM_CognitoAuthConfig authConfig, string refreshTokenSnapshot, int generation)
    {
        bool ok = false;
        try
        {
            // A blank snapshot returns at once, and the finally block completes the source with
            // false.
            if (string.IsNullOrWhiteSpace(refreshTokenSnapshot))
                return;

            WWWForm form = new WWWForm();
            form.AddField("grant_type", "refresh_token");
            form.AddField("client_id", authConfig.clientId);
            form.AddField("refresh_token", refreshTokenSnapshot);

            // keepExistingRefreshToken is true, so a refresh response never replaces the stored
            // refresh token.
            TokenPostOutcome outcome = await PostTokenRequestAsync(authConfig, form, keepExistingRefreshToken: true, generation, Application.exitCancellationToken);
            ok = outcome == TokenPostOutcome.Succeeded;

            // 失効した場合、その間にサインアウト等で世代が変わっていなければ保持トークンを破棄する。
            if (outcome == TokenPostOutcome.InvalidGrant && generation == _authGeneration)
            {
                Debug.LogWarning("[CognitoAuth] リフレッシュトークンが失効したため再ログインが必要です。");
                _accessToken = string.Empty;
                _idToken = string.Empty;
                _refreshToken = string.Empty;
                _expiresAtUtc = DateTime.MinValue;
                RM_SecureTokenStore.Delete(ActiveRefreshTokenFileName);
                OnAuthStateChanged?.Invoke();
            }
            else if (outcome == TokenPostOutcome.TransientFailure)
            {
                // 失効以外の失敗は再ログインへ進めず、保持しているリフレッシュトークンを残す。
                Debug.LogWarning("[CognitoAuth] トークン更新が一時的な通信エラーで失敗しました。リフレッシュトークンは保持します。");
            }
        }
        catch (OperationCanceledException)
        {
            ok = false;
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[CognitoAuth] トークン更新中に予期しない例外が発生しました: {ex.Message}");
            ok = false;
        }
        finally
        {
            // The field is cleared before the result is set, so a caller that continues from this
            // result and calls RefreshAsync again starts a new request instead of reusing the
            // finished one.
            if (_inflightRefresh == source)
                _inflightRefresh = null;
            source.TrySetResult(ok);
        }
    }

    /// <summary>
    /// InvalidGrant is returned only for HTTP 400 or 401. TransientFailure covers transport errors,
    /// other HTTP codes, an unparsable response, a missing access token and a changed generation.
    /// </summary>
    private enum TokenPostOutcome
    {
        Succeeded,
        TransientFailure,
        InvalidGrant
    }

    /// <summary>
    /// Polls isDone once per Update frame instead of awaiting the operation directly, and aborts
    /// the request when ct is cancelled. The timeout comes from the config in seconds.
    /// </summary>
    private static async UniTask<TokenPostOutcome> PostTokenRequestAsync(RM_CognitoAuthConfig authConfig, WWWForm form, bool keepExistingRefreshToken, int expectedGeneration, CancellationToken ct)
    {
        string tokenUrl = authConfig.domain + "/oauth2/token";
        using (UnityWebRequest request = UnityWebRequest.Post(tokenUrl, form))
        {
            request.timeout = authConfig.timeoutSec;
            try
            {
                UnityWebRequestAsyncOperation op = request.SendWebRequest();
                // 認可フロー側のトークン取得（ExchangeCodeAsync から直接呼ばれる）も
                // キャンセルできるよう、リクエスト送信中は ct に Abort を紐付ける。
                using (ct.Register(() => { try { request.Abort(); } catch { } }))
                {
                    // On cancellation, Yield throws OperationCanceledException, which is rethrown.
                    // RunRefreshSharedAsync catches it, and on the sign-in path it reaches
                    // SignInAsync, whose finally block still stops the listeners.
                    while (!op.isDone)
                        await UniTask.Yield(PlayerLoopTiming.Update, ct);
                }
            }
            catch (OperationCanceledException)
            {
                // 意図的なキャンセルは通信失敗と混同しないよう、そのまま呼び出し元へ伝える。
                throw;
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[CognitoAuth] トークンエンドポイントの呼び出しに失敗しました: {ex.Message}");
                return TokenPostOutcome.TransientFailure;
            }

            // An aborted or timed-out request has responseCode 0, which is reported as
            // TransientFailure.
            if (request.result != UnityWebRequest.Result.Success)
            {
                long httpCode = request.responseCode;
                string body = Truncate(request.downloadHandler?.text, 200);
                Debug.LogWarning($"[CognitoAuth] トークン取得に失敗しました。 code={httpCode} error={request.error} body={body}");
                // 400/401は認可コード/リフレッシュトークンの失効・不一致・要求不正であり、
                // 通信障害(httpCode==0など)とは回復方針が異なる。
                if (httpCode == 400 || httpCode == 401)
                    return TokenPostOutcome.InvalidGrant;
                return TokenPostOutcome.TransientFailure;
            }

            RM_CognitoTokenResponse response;
            try
            {
                response = JsonUtility.FromJson<RM_CognitoTokenResponse>(request.downloadHandler.text);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[CognitoAuth] トークン応答の解析に失敗しました: {ex.Message}");
                return TokenPostOutcome.TransientFailure;
            }

            if (response == null || string.IsNullOrWhiteSpace(response.access_token))
            {
                Debug.LogWarning("[CognitoAuth] トークン応答に access_token がありません。");
                return TokenPostOutcome.TransientFailure;
            }

            // Checked after the network call and before any state is written. For example, if
            // SignOut moves the generation from 5 to 6 during a request that expected 5, the
            // tokens are dropped and the result is TransientFailure, so the rejected-token cleanup
            // is not run.
            if (expectedGeneration != _authGeneration)
                return TokenPostOutcome.TransientFailure;

            _accessToken = response.access_token.Trim();
            _idToken = (response.id_token ?? string.Empty).Trim();
            // Only the code exchange writes and saves a refresh token, and a blank refresh token
            // in the response keeps the old one.
            if (!keepExistingRefreshToken && !string.IsNullOrWhiteSpace(response.refresh_token))
            {
                _refreshToken = response.refresh_token.Trim();
                RM_SecureTokenStore.Save(ActiveRefreshTokenFileName, _refreshToken);
            }

            // expires_in is in seconds: 3600 makes HasValidAccessToken true for about 3480 seconds
            // because of the margin. A value of 0 or a missing value leaves the expiry unknown.
            _expiresAtUtc = response.expires_in > 0
                ? DateTime.UtcNow.AddSeconds(response.expires_in)
                : DateTime.MinValue;

            // Claims are read again after every success, so the user ID and email follow the
            // current tokens.
            ReadUserClaims();
            return TokenPostOutcome.Succeeded;
        }
    }

    private static void ReadUserClaims()
    {
        // 配信API認可に使うアクセストークンの sub を優先し、取れない場合だけIDトークンの sub を使う。
        // メールアドレスはIDトークンから取る。
        _userId = DecodeJwtPayload(_accessToken)?.sub ?? string.Empty;
        // If the ID token cannot be decoded, _email keeps its previous value, and _userId comes
        // only from the access token.
        RM_CognitoTokenClaims claims = DecodeJwtPayload(_idToken);
        if (claims != null)
        {
            if (string.IsNullOrWhiteSpace(_userId))
                _userId = claims.sub ?? string.Empty;
            _email = claims.email ?? string.Empty;
        }
    }

    /// <summary>
    /// Converts base64url to base64 and restores the padding. For example, a payload of 10
    /// characters has 10 % 4 = 2, so "==" is added. A remainder of 1 is not valid base64, so
    /// decoding throws, and, like any other failure here, gives null with a warning.
    /// </summary>
    private static RM_CognitoTokenClaims DecodeJwtPayload(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return null;
        try
        {
            string[] parts = token.Split('.');
            if (parts.Length != 3)
                return null;
            string payload = parts[1].Replace('-', '+').Replace('_', '/');
            switch (payload.Length % 4)
            {
                case 2: payload += "=="; break;
                case 3: payload += "="; break;
            }
            string json = Encoding.UTF8.GetString(Convert.FromBase64String(payload));
            return JsonUtility.FromJson<RM_CognitoTokenClaims>(json);
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[CognitoAuth] トークンの解析に失敗しました: {ex.Message}");
            return null;
        }
    }

    private static string CreateCodeVerifier()
    {
        // 64 random bytes give 86 base64url characters once the padding is removed.
        return CreateRandomUrlSafeString(64);
    }

    /// <summary>
    /// Hashes the ASCII bytes of the verifier with SHA-256, which matches
    /// code_challenge_method=S256. The 32-byte hash gives a 43-character challenge.
    /// </summary>
    private static string CreateCodeChallenge(string codeVerifier)
    {
        using (SHA256 sha = SHA256.Create())
        {
            byte[] hash = sha.ComputeHash(Encoding.ASCII.GetBytes(codeVerifier));
            return ToBase64Url(hash);
        }
    }

    /// <summary>
    /// Uses the cryptographic random generator; for example, 32 bytes give the 43-character state.
    /// </summary>
    private static string CreateRandomUrlSafeString(int byteLength)
    {
        byte[] bytes = new byte[byteLength];
        using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            rng.GetBytes(bytes);
        return ToBase64Url(bytes);
    }

    /// <summary>
    /// Removes the '=' padding and replaces '+' with '-' and '/' with '_'; DecodeJwtPayload
    /// reverses these steps when decoding.
    /// </summary>
    private static string ToBase64Url(byte[] bytes)
    {
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    /// <summary>
    /// Example: a 250-character body becomes its first 200 characters followed by "...", and null
    /// becomes an empty string.
    /// </summary>
    private static string Truncate(string value, int maxLength)
    {
        string text = value ?? string.Empty;
        return text.Length <= maxLength ? text : text.Substring(0, maxLength) + "...";
    }
}
