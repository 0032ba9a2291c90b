/*
 * Opens the support form in the browser at the backend base URL plus /contact. The calling screen,
 * the app version and, when present, the support id are added as escaped query values. Without a
 * base URL it shows a popup instead.
 */
using UnityEngine;

/// <summary>
/// お問い合わせフォームをブラウザで開く。どの画面から開いたかと、分かればサポートID・アプリの版を添える。
/// フォームは Backend と同じ場所の /contact。
/// </summary>
public static class RM_ContactLink
{
    private const string ContactPath = "/contact";

    public static void Open(string source)
    {
        string baseUrl = RM_CloudStreamingSettings.Load()?.BuildApiConfig()?.baseUrl;
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            Co_ModularPopupPresenter.ShowGlobal(
                RM_Loc.T("お問い合わせ"),
                RM_Loc.T("接続設定が無いため、お問い合わせフォームを開けません。"));
            return;
        }
        string url = $"{baseUrl}{ContactPath}?source={Escape(source)}&version={Escape(Application.version)}";
        if (!string.IsNullOrEmpty(RM_SupportId.Current))
        {
            url += "&supportId=" + Escape(RM_SupportId.Current);
        }
        Application.OpenURL(url);
    }

    private static string Escape(string value) => System.Uri.EscapeDataString(value ?? string.Empty);
}
