/*
 * Keeps a client-side copy of the signed-in user's point balance and announces every visible
 * change. RefreshAsync pulls the value from the wallet endpoint. ApplyJobAccepted subtracts a
 * job's cost locally. ShowInsufficientPointsGuide adopts the balance carried by a rejection. Clear
 * resets the balance to unknown. Each path goes through SetBalance or Clear, which share
 * HasBalance and Balance and raise BalanceUpdated only when the shown state actually changes.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// サインイン中ユーザーのポイント残高。Backend の /app/wallet が正で、ここは表示用の写し。
/// 残高が変わるたびに <see cref="BalanceUpdated"/> を通知する（-1 は不明/未ログイン）。
/// </summary>
public static class RM_PointWallet
{
    private const string WalletPath = "/app/wallet";

    [Serializable]
    private sealed class WalletResponse
    {
        /// <summary>
        /// Defaults to -1, so a response without a balance field parses to a negative value, which
        /// RefreshAsync ignores instead of displaying.
        /// </summary>
        public int balance = -1;
    }

    public static event Action<int> BalanceUpdated;

    public static bool HasBalance { get; private set; }

    public static int Balance { get; private set; }

    /// <summary>Backend から残高を取り直す。未ログインなら残高を不明に戻す。</summary>
    public static async UniTask RefreshAsync(RM_CloudStreamingApiConfig apiConfig, CancellationToken ct)
    {
        if (apiConfig == null || string.IsNullOrWhiteSpace(apiConfig.baseUrl))
        {
            return;
        }
        // An explicit bearer token lets the request go ahead even when the sign-in gate reports
        // signed out; with neither, the cached balance is dropped.
        if (!RM_SignInGate.IsSignedIn && string.IsNullOrWhiteSpace(apiConfig.bearerToken))
        {
            Clear();
            return;
        }

        RM_CloudStreamingClient.Result result = await RM_CloudStreamingClient.GetJsonAsync(apiConfig, WalletPath, ct);
        if (!result.ok)
        {
            Debug.LogWarning($"[PointWallet] 残高を取得できませんでした: code={result.statusCode} {result.errorMessage}");
            // Only a 401 clears the cached value; any other failure keeps the last known balance
            // on screen.
            if (result.statusCode == 401)
            {
                Clear();
            }
            return;
        }

        WalletResponse wallet = null;
        try
        {
            wallet = JsonUtility.FromJson<WalletResponse>(result.rawBody);
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[PointWallet] 残高の応答を読めませんでした: {ex.Message}");
        }
        // A null parse result or a negative balance leaves the current value untouched.
        if (wallet != null && wallet.balance >= 0)
        {
            SetBalance(wallet.balance);
        }
    }

    /// <summary>受け付けられたジョブの消費ポイントを手元の残高から引く（サーバー側では受付時に差し引き済み）。</summary>
    public static void ApplyJobAccepted(int pointCost)
    {
        if (!HasBalance || pointCost <= 0)
        {
            return;
        }
        // Clamped at zero: with Balance 300 and a cost of 500, the local copy shows 0, not -200.
        SetBalance(Math.Max(0, Balance - pointCost));
    }

    /// <summary>失敗したジョブのポイントはサーバーが返還するので、残高を取り直す。</summary>
    public static UniTask RefundNoted(RM_CloudStreamingApiConfig apiConfig, CancellationToken ct)
    {
        return RefreshAsync(apiConfig, ct);
    }

    /// <summary>ポイント不足で断られたときの案内。</summary>
    public static void ShowInsufficientPointsGuide(RM_InsufficientPointsException ex)
    {
        if (ex != null)
        {
            SetBalance(Math.Max(0, ex.Balance));
        }
        Co_ModularPopupPresenter.ShowGlobal(
            RM_Loc.T("ポイントが足りません"),
            ex != null
                ? RM_Loc.T("この操作には {0} pt 必要です（残高: {1} pt）。\nホーム画面のショップでポイントを購入してから、もう一度お試しください。", ex.Required, ex.Balance)
                : RM_Loc.T("ポイントが足りません。ホーム画面のショップでポイントを購入してから、もう一度お試しください。"));
    }

    /// <summary>残高を不明に戻す（ログアウト時）。</summary>
    public static void Clear()
    {
        // Fires only on a known-to-unknown change, so repeated Clear calls raise the event at most
        // once; subscribers receive -1, meaning unknown.
        bool changed = HasBalance;
        HasBalance = false;
        Balance = 0;
        if (changed)
        {
            BalanceUpdated?.Invoke(-1);
        }
    }

    private static void SetBalance(int balance)
    {
        // The first known value always notifies, even when it equals the 0 that Clear left in
        // Balance.
        bool changed = !HasBalance || Balance != balance;
        HasBalance = true;
        Balance = balance;
        if (changed)
        {
            BalanceUpdated?.Invoke(balance);
        }
    }
}
