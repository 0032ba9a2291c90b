using System;

/// <summary>
/// Backend の /app/* API を呼ぶための接続先と認証情報。<see cref="RM_CloudStreamingSettings.BuildApiConfig"/> で作り、
/// <see cref="RM_CognitoAuthSession.ApplyToConfig"/> がトークンとユーザーIDを書き込む。
/// </summary>
[Serializable]
public sealed class RM_CloudStreamingApiConfig
{
    public string baseUrl = string.Empty;
    /// <summary>Authorization: Bearer に載せるトークン（"Bearer " の有無は問わない）。</summary>
    public string bearerToken = string.Empty;
    /// <summary>x-app-user-id ヘッダーで送るユーザーID（dev-token モードの Backend が参照する）。</summary>
    public string appUserId = string.Empty;
    public string appAituberSetupJobsPath = "/app/aituber-setup-jobs";
    public string appAituberSetupJobPathTemplate = "/app/aituber-setup-jobs/{jobId}";
    public int timeoutSec = 30;
}
