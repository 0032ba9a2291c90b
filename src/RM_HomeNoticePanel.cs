/*
 * Shows RM_NoticeService's notices in a panel built on the first Open and reused afterwards, then
 * marks them all read.
 */
using System;
using System.Globalization;
using System.Text;
using TMPro;
using UnityEngine;

/// <summary>
/// ホーム画面のお知らせ一覧。開いたときに表示中のお知らせを既読にする（未読バッジは RM_NoticeService.Updated で消える）。
/// </summary>
public sealed class RM_HomeNoticePanel : MonoBehaviour
{
    private GameObject _panel;
    private TMP_Text _list;

    public void Open()
    {
        // Closing only hides the panel, so later opens skip this and just refresh the text.
        if (_panel == null)
        {
            _panel = RM_RuntimeUiSupport.CreatePanel("NoticePanel", transform, new Color32(247, 250, 249, 250));
            RM_RuntimeUiSupport.CreateText("NoticeTitle", _panel.transform, "お知らせ", 22f, localize: true);
            _list = RM_RuntimeUiSupport.CreateText("NoticeList", _panel.transform, string.Empty, 14f);
            RM_RuntimeUiSupport.CreateButton("NoticeClose", _panel.transform, "閉じる", () => _panel.SetActive(false), localize: true);
        }
        var text = new StringBuilder();
        foreach (RM_NoticeService.Notice notice in RM_NoticeService.Notices)
        {
            // Dates that fail to parse are left out rather than shown raw; parsed dates show in
            // local time.
            string date = DateTimeOffset.TryParse(notice.publishedAtIso, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset published)
                ? published.ToLocalTime().ToString("yyyy/MM/dd") + "  "
                : string.Empty;
            text.Append(date).AppendLine(notice.title).AppendLine(notice.body).AppendLine();
        }
        // Only trailing blank lines are trimmed; with no notices a localized placeholder is shown.
        _list.text = text.Length > 0 ? text.ToString().TrimEnd() : RM_Loc.T("お知らせはありません。");
        _panel.SetActive(true);
        _panel.transform.SetAsLastSibling();
        // Notices are marked read only after the list text has been built, so this open still
        // shows them.
        RM_NoticeService.MarkAllRead();
    }
}
