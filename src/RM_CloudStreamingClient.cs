/*
 * Sends JSON GET and POST calls to the backend and reports the outcome as a Result instead of
 * throwing. Both public senders go through SendAsync, which builds the URL once and calls
 * SendOnceAsync. If the reply is 401 and RM_CognitoAuthSession allows and completes a forced
 * refresh, the same request is sent one final time. SendOnceAsync rereads the token and user id
 * from the shared config on each attempt. InspectBearerToken only decodes expiry locally and sends
 * nothing.
 */
using System;
using System.Text;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Backend API の JSON 呼び出し。接続先・認証ヘッダーは <see cref="RM_CloudStreamingApiConfig"/> から付け、
/// Bearer が拒否(401)されたら Cognito セッションを一度だけ更新して同じリクエストを再試行する。
/// 通信失敗やHTTPエラーは例外にせず <see cref="Result"/> で返す（キャンセルだけは例外）。
/// </summary>
public static class RM_CloudStreamingClient
{
    /// <summary>
    /// Empty is for blank input; NotJwt means the token is not three dot-separated parts or its
    /// payload won't decode; Valid or Expired comes from exp.
    /// </summary>
    public enum BearerTokenState
    {
        Empty,
        NotJwt,
        Expired,
        Valid
    }

    /// <summary>
    /// ok is true only on UnityWebRequest success; statusCode 0 means no HTTP response arrived,
    /// including when nothing was sent for lack of config.
    /// </summary>
    public sealed class Result
    {
        public bool ok;
        public long statusCode;
        public string rawBody = string.Empty;
        public string errorMessage = string.Empty;
    }

    public static UniTask<Result> GetJsonAsync(RM_CloudStreamingApiConfig config, string path, CancellationToken ct)
        => SendAsync(config, path, null, ct);

    /// <summary>
    /// A null body becomes "{}" so the call stays a POST, because only a null json selects GET.
    /// </summary>
    public static UniTask<Result> PostJsonAsync(RM_CloudStreamingApiConfig config, string path, string json, CancellationToken ct)
        => SendAsync(config, path, json ?? "{}", ct);

    /// <summary>
    /// Bearer トークンがJWTとして読めるか、期限切れかを調べる。<paramref name="expiresAtUtc"/> は exp クレーム（無ければ MinValue）。
    /// </summary>
    public static BearerTokenState InspectBearerToken(string token, out DateTime expiresAtUtc)
    {
        expiresAtUtc = DateTime.MinValue;
        string value = (token ?? string.Empty).Trim();
        if (value.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            value = value.Substring("Bearer ".Length).Trim();
        if (value.Length == 0)
            return BearerTokenState.Empty;

        string[] parts = value.Split('.');
        if (parts.Length != 3)
            return BearerTokenState.NotJwt;
        RM_CognitoTokenClaims claims;
        try
        {
            // The payload is base64url, so '-' and '_' map back to '+' and '/', and padding
            // restores a multiple of four: 22 characters get two '=', 24 get none.
            string payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            claims = JsonUtility.FromJson<RM_CognitoTokenClaims>(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
        }
        catch (Exception)
        {
            return BearerTokenState.NotJwt;
        }
        if (claims == null)
            return BearerTokenState.NotJwt;
        // A token without exp counts as Valid and leaves expiresAtUtc at MinValue.
        if (claims.exp <= 0)
            return BearerTokenState.Valid;
        expiresAtUtc = DateTimeOffset.FromUnixTimeSeconds(claims.exp).UtcDateTime;
        return expiresAtUtc > DateTime.UtcNow ? BearerTokenState.Valid : BearerTokenState.Expired;
    }

    private static async UniTask<Result> SendAsync(RM_CloudStreamingApiConfig config, string path, string json, CancellationToken ct)
    {
        if (config == null || string.IsNullOrWhiteSpace(config.baseUrl))
            return new Result { errorMessage = RM_Loc.T("Backend の接続設定がありません。") };

        string url = BuildUrl(config.baseUrl, path);
        Result result = await SendOnceAsync(config, url, json, ct);
        // 拒否された Bearer は一度だけ更新して再試行する（公開URLや実行時セッションのトークンは対象外）。
        if (result.statusCode == 401 &&
            RM_CognitoAuthSession.CanAutoRefreshForConfig(config, url) &&
            await RM_CognitoAuthSession.ForceRefreshSessionAsync(config, ct))
        {
            // The conditions short-circuit, so a refresh is tried only after a 401 on an eligible
            // URL. The retry's result replaces the first one whether it succeeds or not, and there
            // is no third attempt.
            result = await SendOnceAsync(config, url, json, ct);
        }
        return result;
    }

    private static async UniTask<Result> SendOnceAsync(RM_CloudStreamingApiConfig config, string url, string json, CancellationToken ct)
    {
        using (var request = json == null
                   ? UnityWebRequest.Get(url)
                   : UnityWebRequest.Post(url, json, "application/json"))
        {
            request.timeout = config.timeoutSec > 0 ? config.timeoutSec : 30;
            request.SetRequestHeader("Accept", "application/json");
            string token = (config.bearerToken ?? string.Empty).Trim();
            // A blank token sends no Authorization header, and a token without the scheme gets it
            // added, so "abc" becomes "Bearer abc".
            if (token.Length > 0)
                request.SetRequestHeader("Authorization", token.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? token : "Bearer " + token);
            if (!string.IsNullOrWhiteSpace(config.appUserId))
                request.SetRequestHeader("x-app-user-id", config.appUserId.Trim());

            try
            {
                // UniTask raises UnityWebRequestException for HTTP and network errors, which is
                // swallowed here; cancellation throws a different exception and reaches the
                // caller.
                await request.SendWebRequest().ToUniTask(cancellationToken: ct);
            }
            catch (UnityWebRequestException)
            {
                // HTTP/通信エラーは下で Result にまとめる。
            }

            var result = new Result
            {
                ok = request.result == UnityWebRequest.Result.Success,
                statusCode = request.responseCode,
                rawBody = request.downloadHandler?.text ?? string.Empty
            };
            if (!result.ok)
            {
                string message = RM_ApiError.ExtractMessage(result.rawBody);
                // サーバーのメッセージが無いHTTPエラーは空のままにし、呼び出し側のステータスコード付き文言に任せる。
                if (!string.IsNullOrWhiteSpace(message))
                    result.errorMessage = message;
                else if (result.statusCode == 0)
                    result.errorMessage = RM_Loc.T("Backend への接続に失敗しました: {0}", request.error);
            }
            return result;
        }
    }

    private static string BuildUrl(string baseUrl, string path)
    {
        // An absolute http or https path is used as is, ignoring baseUrl. Any other scheme the
        // parse yields, such as file, falls through to joining.
        if (Uri.TryCreate(path, UriKind.Absolute, out Uri absolute) && (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps))
            return path;
        string p = path ?? string.Empty;
        // Exactly one slash joins the parts: a base ending in "/" with "app/x" or "/app/x" gives
        // base + "/app/x".
        return baseUrl.Trim().TrimEnd('/') + (p.StartsWith("/", StringComparison.Ordinal) ? p : "/" + p);
    }
}
