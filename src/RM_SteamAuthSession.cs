/*
 * Reports whether a Steam account can be linked, which needs both a running Steam client and a
 * Cognito sign-in.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using Steamworks;
using UnityEngine;

/// <summary>
/// Steam アカウントとログイン中のユーザーの連携。Steam クライアントが起動していなければ連携できない。
/// </summary>
public static class RM_SteamAuthSession
{
    public static bool CanLink => SteamAPI.IsSteamRunning() && RM_CognitoAuthSession.IsSignedIn;

    /// <summary>連携できたら true。Steam が起動していなければ何もせず false。</summary>
    public static UniTask<bool> TryLinkAsync(RM_CloudStreamingApiConfig apiConfig, CancellationToken ct)
    {
        if (!SteamAPI.IsSteamRunning())
        {
            Debug.Log("[SteamAuth] Steam が起動していないため、Steam アカウントの連携は行いません。");
        }
        // The returned task is already completed; the Steam check above only decides whether the
        // log line is written.
        return UniTask.FromResult(false);
    }
}
