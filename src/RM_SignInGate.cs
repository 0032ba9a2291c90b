/*
 * Central check for features that need sign-in. EnsureSignedIn reads the Cognito session state;
 * when signed out, it shows a localized prompt naming the feature and returns false.
 * HandleSignedOut clears the cached wallet balance and support ID.
 */
using UnityEngine;

/// <summary>
/// ログインが必要な機能の入口。未ログインなら機能名を添えてログインを促し、処理を止める。
/// </summary>
public static class RM_SignInGate
{
    public static bool IsSignedIn => RM_CognitoAuthSession.IsSignedIn;

    /// <summary>ログイン済みなら true。未ログインならログインを促すポップアップを出して false。</summary>
    public static bool EnsureSignedIn(string featureLabel)
    {
        if (IsSignedIn)
        {
            return true;
        }
        Debug.Log($"[SignInGate] ログインが必要です: {featureLabel}");
        Co_ModularPopupPresenter.ShowGlobal(
            RM_Loc.T("ログインが必要です"),
            RM_Loc.T("「{0}」を使うにはログインが必要です。ホーム画面の「ログイン」からログインしてください。", featureLabel));
        return false;
    }

    /// <summary>ログアウト後に、ユーザーごとの表示情報（残高・問い合わせID）を破棄する。</summary>
    public static void HandleSignedOut()
    {
        RM_PointWallet.Clear();
        RM_SupportId.Clear();
    }
}
