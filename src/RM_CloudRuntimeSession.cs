/// <summary>
/// 配信実行中に Backend から払い出される実行時セッションのトークン。
/// Cognito の自動更新でこのトークンを置き換えないよう、<see cref="RM_CognitoAuthSession.CanAutoRefreshForConfig"/> が参照する。
/// </summary>
public static class RM_CloudRuntimeSession
{
    public static string AccessToken { get; set; } = string.Empty;

    public static bool HasAccessToken => !string.IsNullOrWhiteSpace(AccessToken);
}
