/*
 * Loads the cloud streaming settings from the StreamingAssets JSON file, caches them per resolved
 * path, and passes the Cognito part to RM_CognitoAuthSession on each fresh load. BuildApiConfig
 * turns a loaded instance into the per-call config used by RM_CloudStreamingClient, then lets the
 * auth session add the token and user id.
 */
using System;
using System.IO;
using UnityEngine;

/// <summary>
/// クラウド配信 Backend とCognitoログインの接続設定。StreamingAssets/CloudStreamingSettings.json から読み込む。
/// 読み込んだCognito設定はそのまま <see cref="RM_CognitoAuthSession.ApplyConfig"/> へ注入する。
/// </summary>
[Serializable]
public sealed class RM_CloudStreamingSettings
{
    public const string FileName = "CloudStreamingSettings.json";

    /// <summary>Backend のベースURL（例: https://api.example.com）。末尾のスラッシュは無視する。</summary>
    public string apiBaseUrl = string.Empty;
    /// <summary>この設定がサンドボックス環境を指すか。リフレッシュトークンの保存先を本番と分ける。</summary>
    public bool sandbox;
    public string appAituberSetupJobsPath = "/app/aituber-setup-jobs";
    public string appAituberSetupJobPathTemplate = "/app/aituber-setup-jobs/{jobId}";
    public int requestTimeoutSec = 30;
    public RM_CognitoAuthConfig cognito = new RM_CognitoAuthConfig();

    /// <summary>
    /// A cache hit needs both a cached instance and an ordinal match on the path it came from.
    /// </summary>
    private static RM_CloudStreamingSettings _cached;
    private static string _cachedPath;

    /// <summary>読み込んだ設定がサンドボックス環境か（設定が無ければ false）。</summary>
    public static bool IsSandboxEnvironment => Load()?.sandbox ?? false;

    /// <summary>
    /// 設定を読み込む（同じファイルは一度だけ）。ファイルが無い/読めない場合は null。
    /// </summary>
    public static RM_CloudStreamingSettings Load()
    {
        string path = Path.Combine(Application.streamingAssetsPath, FileName);
        if (_cached != null && string.Equals(_cachedPath, path, StringComparison.Ordinal))
        {
            return _cached;
        }
        // Failures are not cached, so every later Load, including each IsSandboxEnvironment read,
        // retries the file and logs again.
        if (!File.Exists(path))
        {
            Debug.LogWarning($"[CloudStreamingSettings] 設定ファイルがありません: {path}");
            return null;
        }

        RM_CloudStreamingSettings settings;
        try
        {
            settings = JsonUtility.FromJson<RM_CloudStreamingSettings>(File.ReadAllText(path));
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[CloudStreamingSettings] 設定ファイルを読み込めませんでした: {ex.Message}");
            return null;
        }
        // A null parse result is treated like a missing file and is not cached.
        if (settings == null)
        {
            return null;
        }
        if (settings.cognito != null)
        {
            // Trailing slashes are removed from the domain before it reaches the auth session.
            settings.cognito.domain = (settings.cognito.domain ?? string.Empty).Trim().TrimEnd('/');
        }
        _cached = settings;
        _cachedPath = path;
        // This runs only on a fresh load; cache hits do not reapply the Cognito config.
        RM_CognitoAuthSession.ApplyConfig(settings.cognito);
        return settings;
    }

    /// <summary>Backend API 呼び出し用の設定を作る。サインイン済みならアクセストークンも反映する。</summary>
    public RM_CloudStreamingApiConfig BuildApiConfig()
    {
        // Null strings become empty and trailing slashes go from baseUrl. requestTimeoutSec is
        // copied unchecked, and the client falls back to 30 seconds when it is not positive.
        var config = new RM_CloudStreamingApiConfig
        {
            baseUrl = (apiBaseUrl ?? string.Empty).Trim().TrimEnd('/'),
            appAituberSetupJobsPath = appAituberSetupJobsPath ?? string.Empty,
            appAituberSetupJobPathTemplate = appAituberSetupJobPathTemplate ?? string.Empty,
            timeoutSec = requestTimeoutSec
        };
        RM_CognitoAuthSession.ApplyToConfig(config);
        return config;
    }
}
