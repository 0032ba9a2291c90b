/*
 * Keeps an in-memory list of notices fetched from /public/notices, with read ids stored in
 * PlayerPrefs as newline-separated text. RefreshAsync replaces the list only after a successful
 * fetch and parse. MarkAllRead adds the current ids to the stored set. Both raise Updated so
 * listeners can re-check HasUnread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// 運営からのお知らせ（Backend の /public/notices）。既読にしたIDは PlayerPrefs に残し、未読の有無を通知する。
/// </summary>
public static class RM_NoticeService
{
    private const string NoticesPath = "/public/notices";
    private const string ReadIdsPrefKey = "RM_NoticeReadIds";

    [Serializable]
    public sealed class Notice
    {
        public string id;
        public string title;
        public string body;
        public string publishedAtIso;
    }

    [Serializable]
    private sealed class NoticeListResponse
    {
        public List<Notice> notices = new List<Notice>();
    }

    private static List<Notice> _notices = new List<Notice>();

    /// <summary>お知らせ一覧や既読状態が変わったときに通知する。</summary>
    public static event Action Updated;

    /// <summary>
    /// A refresh swaps in a new list object, so a reference taken earlier keeps showing the old
    /// notices.
    /// </summary>
    public static IReadOnlyList<Notice> Notices => _notices;

    public static bool HasUnread
    {
        get
        {
            HashSet<string> read = ReadIds();
            // Reads PlayerPrefs on every call. A notice with an empty id never counts as unread.
            return _notices.Exists(n => !string.IsNullOrEmpty(n.id) && !read.Contains(n.id));
        }
    }

    /// <summary>お知らせを取り直す。取得できなければ前の一覧のまま。</summary>
    public static async UniTask RefreshAsync(CancellationToken ct)
    {
        RM_CloudStreamingApiConfig apiConfig = RM_CloudStreamingSettings.Load()?.BuildApiConfig();
        // With no settings or a blank base URL, the method returns silently and Updated is not
        // raised.
        if (apiConfig == null || string.IsNullOrWhiteSpace(apiConfig.baseUrl))
        {
            return;
        }
        RM_CloudStreamingClient.Result result = await RM_CloudStreamingClient.GetJsonAsync(apiConfig, NoticesPath, ct);
        if (!result.ok)
        {
            Debug.LogWarning($"[Notice] お知らせを取得できませんでした: code={result.statusCode} {result.errorMessage}");
            return;
        }
        try
        {
            // A null parse result becomes an empty list, which still replaces the old one and
            // raises Updated.
            _notices = JsonUtility.FromJson<NoticeListResponse>(result.rawBody)?.notices ?? new List<Notice>();
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[Notice] お知らせの応答を読めませんでした: {ex.Message}");
            return;
        }
        Updated?.Invoke();
    }

    /// <summary>いま持っているお知らせをすべて既読にする。</summary>
    public static void MarkAllRead()
    {
        HashSet<string> read = ReadIds();
        foreach (Notice notice in _notices)
        {
            if (!string.IsNullOrEmpty(notice.id))
            {
                read.Add(notice.id);
            }
        }
        // The stored set only grows, so ids of notices no longer listed stay saved. Updated fires
        // even when no new id was added.
        PlayerPrefs.SetString(ReadIdsPrefKey, string.Join("\n", read));
        PlayerPrefs.Save();
        Updated?.Invoke();
    }

    private static HashSet<string> ReadIds()
    {
        // Empty pieces are dropped, so an unset key gives an empty set. Ids compare by
        // case-sensitive ordinal match.
        return new HashSet<string>(PlayerPrefs.GetString(ReadIdsPrefKey, string.Empty).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
    }
}
