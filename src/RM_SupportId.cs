/*
 * Fetches and caches the signed-in user's support ID by posting to the support-id endpoint. Once
 * Current holds a value, EnsureAsync returns at once. Clear, which is called on sign-out, empties
 * it, so the next EnsureAsync fetches again.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// 問い合わせ時に伝えるサポートID（ユーザーごとに Backend が発行する固定ID）。
/// </summary>
public static class RM_SupportId
{
    private const string SupportIdPath = "/app/support-id";

    [Serializable]
    private sealed class SupportIdResponse
    {
        public string supportId;
    }

    /// <summary>取得済みのサポートID。未取得なら空文字。</summary>
    public static string Current { get; private set; } = string.Empty;

    /// <summary>ログイン中ならサポートIDを発行/取得しておく。</summary>
    public static async UniTask EnsureAsync(RM_CloudStreamingApiConfig apiConfig, CancellationToken ct)
    {
        if (!string.IsNullOrEmpty(Current) || apiConfig == null || string.IsNullOrWhiteSpace(apiConfig.baseUrl))
        {
            return;
        }
        // As with the wallet, an explicit bearer token allows the request without a signed-in
        // session.
        if (!RM_SignInGate.IsSignedIn && string.IsNullOrWhiteSpace(apiConfig.bearerToken))
        {
            return;
        }

        RM_CloudStreamingClient.Result result = await RM_CloudStreamingClient.PostJsonAsync(apiConfig, SupportIdPath, "{}", ct);
        if (!result.ok)
        {
            Debug.LogWarning($"[SupportId] サポートIDを取得できませんでした: code={result.statusCode} {result.errorMessage}");
            return;
        }
        try
        {
            // A null response or a missing field leaves Current empty, so a later call tries
            // again.
            Current = (JsonUtility.FromJson<SupportIdResponse>(result.rawBody)?.supportId ?? string.Empty).Trim();
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[SupportId] 応答を読めませんでした: {ex.Message}");
        }
    }

    public static void Clear()
    {
        Current = string.Empty;
    }
}
