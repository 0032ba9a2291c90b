/*
 * Asks the backend's update endpoint at startup with the running version and platform, and shows a
 * choice popup when a newer version is reported. Missing config, a failed request or unreadable
 * JSON only log and return, so startup goes on. Only a required update throws, and only after its
 * popup is shown.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// 起動時の更新確認。新しい版があれば案内し、必須の更新なら起動時の処理をここで止める（OperationCanceledException）。
/// 確認できなかったときは起動を止めない。
/// </summary>
public static class RM_AppUpdateService
{
    private const string AppUpdatePath = "/public/app-update";

    [Serializable]
    private sealed class AppUpdateResponse
    {
        public bool updateAvailable;
        public bool required;
        public string latestVersion;
        public string downloadUrl;
        public string message;
    }

    public static async UniTask RunStartupUpdateGateAsync(CancellationToken ct)
    {
        RM_CloudStreamingApiConfig apiConfig = RM_CloudStreamingSettings.Load()?.BuildApiConfig();
        if (apiConfig == null || string.IsNullOrWhiteSpace(apiConfig.baseUrl))
        {
            return;
        }
        // Both values are escaped for the query string. The platform is the RuntimePlatform enum
        // name as text.
        string path = $"{AppUpdatePath}?currentVersion={Uri.EscapeDataString(Application.version)}&platform={Uri.EscapeDataString(Application.platform.ToString())}";
        RM_CloudStreamingClient.Result result = await RM_CloudStreamingClient.GetJsonAsync(apiConfig, path, ct);
        if (!result.ok)
        {
            Debug.LogWarning($"[AppUpdate] 更新を確認できませんでした: code={result.statusCode} {result.errorMessage}");
            return;
        }
        AppUpdateResponse update;
        try
        {
            update = JsonUtility.FromJson<AppUpdateResponse>(result.rawBody);
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[AppUpdate] 更新情報を読めませんでした: {ex.Message}");
            return;
        }
        // A null result or updateAvailable false ends quietly with no popup.
        if (update == null || !update.updateAvailable)
        {
            return;
        }

        string body = RM_Loc.T("新しいバージョン {0} があります。", update.latestVersion)
            + (string.IsNullOrWhiteSpace(update.message) ? string.Empty : "\n" + update.message);
        // With no URL the download action is null, so that button only closes the popup.
        Action download = string.IsNullOrWhiteSpace(update.downloadUrl) ? null : () => Application.OpenURL(update.downloadUrl);
        // A required update gets no secondary label, so its popup has the download button alone.
        Co_ModularPopupPresenter.ShowChoiceGlobal(
            update.required ? RM_Loc.T("アップデートが必要です") : RM_Loc.T("アップデートがあります"),
            body,
            null,
            RM_Loc.T("ダウンロード"),
            download,
            update.required ? null : RM_Loc.T("あとで"),
            null);
        // The popup lives on its own persistent canvas, so it stays visible after this exception
        // stops the startup sequence.
        if (update.required)
        {
            throw new OperationCanceledException(RM_Loc.T("必須のアップデートがあるため、起動時の処理を止めました。"));
        }
    }
}
