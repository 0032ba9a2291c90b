/*
 * Describes the Cognito Hosted UI login. IsConfigured requires both domain and clientId to be
 * non-blank, and FirstLoopbackPort falls back to 53682 when the port list is null or empty.
 */
using System;

/// <summary>
/// Cognito Hosted UI の設定（CloudStreamingSettings の cognito）。ドメインとクライアントIDが揃えば有効。
/// </summary>
[Serializable]
public sealed class RM_CognitoAuthConfig
{
    /// <summary>Hosted UI のベースURL（スキーム付き、末尾スラッシュなし）。</summary>
    public string domain = string.Empty;
    /// <summary>公開アプリクライアントID（クライアントシークレットは使わない）。</summary>
    public string clientId = string.Empty;
    /// <summary>
    /// Scopes are one space-separated string.
    /// </summary>
    public string scopes = "openid email profile";
    /// <summary>指定するとHosted UIのプロバイダー選択を飛ばす（空なら指定しない）。</summary>
    public string identityProvider = string.Empty;
    /// <summary>ログイン後の戻り先 http://localhost:{port}/callback の候補ポート（上から順に試す）。</summary>
    public int[] loopbackPorts = { 53682, 53683, 53684 };
    /// <summary>トークンエンドポイント呼び出しのタイムアウト秒。</summary>
    public int timeoutSec = 30;

    public bool IsConfigured => !string.IsNullOrWhiteSpace(domain) && !string.IsNullOrWhiteSpace(clientId);

    /// <summary>ログアウト後の戻り先に使う最初の候補ポート。</summary>
    public int FirstLoopbackPort => loopbackPorts != null && loopbackPorts.Length > 0 ? loopbackPorts[0] : 53682;
}
