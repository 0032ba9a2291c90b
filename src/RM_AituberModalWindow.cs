/*
 * Shows one reusable centered panel, built lazily under this component's transform on the first
 * show. Every Show method goes through Begin, which bumps the generation number, discards old
 * rows, resets the texts and back button, and returns the new number. Async callers keep that
 * number and check IsContentGenerationCurrent before writing to the view. Close also bumps it, so
 * pending work sees its content as stale. List rows are indexed from item to thumbnail Image so
 * images loaded later can be swapped in place.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// ホーム画面の中央に出す共通ウィンドウ。選択肢・一覧・メッセージ・読み込み中を切り替えて表示する。
/// 表示内容を切り替えるたびに世代番号が進み、非同期処理は番号を見て古い表示へ書き込まないようにする。
/// </summary>
public sealed class RM_AituberModalWindow : MonoBehaviour
{
    public sealed class ModalAction
    {
        public string title;
        public string detail;
        public Sprite icon;
        public Action onClick;
    }

    /// <summary>一覧の 1 行。管理モードでは onSelect と各操作、そうでなければ onClick を使う。</summary>
    public sealed class ListItem
    {
        public string title;
        public string detail;
        public string badgeText;
        public string idText;
        public string unavailableLabel;
        public Sprite thumbnail;
        public bool thumbnailIsPlaceholder;
        public bool isAvailable = true;
        public Action onClick;
        public Action onSelect;
        public Action onRename;
        public Action onCopyId;
        public Action onExport;
        public Action onDelete;
    }

    private GameObject _panel;
    private TMP_Text _titleText;
    private TMP_Text _bodyText;
    private TMP_Text _statusText;
    private Transform _content;
    private Button _backButton;
    private Action _onBack;
    /// <summary>
    /// Compared only for equality, so any new content or a Close invalidates every earlier number.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Keys are ListItem references, since ListItem does not override equality. An item added twice
    /// maps to its last row.
    /// </summary>
    private readonly Dictionary<ListItem, Image> _thumbnails = new Dictionary<ListItem, Image>();

    /// <summary>その世代の表示がまだ出ているか。</summary>
    public bool IsContentGenerationCurrent(int generation)
    {
        // A matching number is not enough: the result is also false when the panel is missing or
        // inactive in the hierarchy, for example when a parent is disabled.
        return generation == _generation && _panel != null && _panel.activeInHierarchy;
    }

    public int ShowLoading(string title, string body, string loadingMessage)
    {
        // Passing a null back action hides the back button while loading. The returned number is
        // what a later TrySetListItemThumbnail or a follow-up check must pass.
        int generation = Begin(title, body, null);
        _statusText.text = loadingMessage ?? string.Empty;
        return generation;
    }

    public void ShowMessage(string title, string body, string status, Action onBack)
    {
        Begin(title, body, onBack);
        _statusText.text = status ?? string.Empty;
    }

    public void ShowChoice(string title, string body, ModalAction[] actions)
    {
        Begin(title, body, null);
        // A null array shows a choice screen with no rows, and null entries are skipped.
        foreach (ModalAction action in actions ?? Array.Empty<ModalAction>())
        {
            if (action == null)
            {
                continue;
            }
            GameObject row = CreateRow("Choice", action.icon);
            ModalAction captured = action;
            // The lambda reads captured.onClick when clicked, so assigning onClick after
            // ShowChoice still takes effect.
            RM_RuntimeUiSupport.CreateButton(action.title, row.transform, action.title, () => captured.onClick?.Invoke());
            RM_RuntimeUiSupport.CreateText("Detail", row.transform, action.detail, 13f);
        }
    }

    public void ShowList(string title, string body, List<ListItem> items, string emptyMessage, Action onBack)
    {
        Begin(title, body, onBack);
        // A null list gives a count of 0 and falls through to the empty message in AddItems.
        AddItems(items, 0, items?.Count ?? 0, emptyMessage);
    }

    /// <summary>行を 1 フレームに itemsPerFrame 件ずつ作る。途中で別の表示に変わったら負の値を返す。</summary>
    public async UniTask<int> ShowListIncrementallyAsync(
        string title,
        string body,
        List<ListItem> items,
        string emptyMessage,
        Action onBack,
        int itemsPerFrame,
        CancellationToken ct)
    {
        int generation = Begin(title, body, onBack);
        int count = items?.Count ?? 0;
        // Values of zero or below are treated as 1 row per frame.
        int step = Mathf.Max(1, itemsPerFrame);
        // With end 0 no rows are made; this call only shows the empty message when the list is
        // null or empty.
        AddItems(items, 0, 0, emptyMessage);
        // Example: 25 items with step 10 build rows 0–9 now, 10–19 on the next frame and 20–24 on
        // the frame after. Each wait is followed by a generation check.
        for (int start = 0; start < count; start += step)
        {
            if (start > 0)
            {
                // Cancelling ct makes this throw OperationCanceledException instead of returning
                // -1.
                await UniTask.NextFrame(PlayerLoopTiming.Update, ct);
                if (!IsContentGenerationCurrent(generation))
                {
                    return -1;
                }
            }
            AddItems(items, start, Mathf.Min(count, start + step), emptyMessage);
        }
        return generation;
    }

    /// <summary>その世代の一覧がまだ出ていれば、行のサムネイルを差し替える。</summary>
    public bool TrySetListItemThumbnail(ListItem item, Sprite sprite, int generation)
    {
        // Returns false when the item has no row in the current list, which includes items from a
        // list replaced by Begin, or when Unity has already destroyed the Image.
        if (item == null || sprite == null || !IsContentGenerationCurrent(generation) || !_thumbnails.TryGetValue(item, out Image image) || image == null)
        {
            return false;
        }
        image.sprite = sprite;
        // The item is updated as well, so a later rebuild from the same ListItem shows the real
        // sprite instead of the placeholder.
        item.thumbnail = sprite;
        item.thumbnailIsPlaceholder = false;
        return true;
    }

    public void Close()
    {
        // The number is bumped even when the panel was never built, so any in-flight incremental
        // build returns -1 at its next check.
        _generation++;
        if (_panel != null)
        {
            _panel.SetActive(false);
        }
    }

    private int Begin(string title, string body, Action onBack)
    {
        EnsureBuilt();
        _generation++;
        // Clearing here keeps late thumbnail loads from writing into rows that are about to be
        // destroyed.
        _thumbnails.Clear();
        for (int i = _content.childCount - 1; i >= 0; i--)
        {
            GameObject child = _content.GetChild(i).gameObject;
            // 古い行はすぐ見えなくし、破棄はフレームの終わりに任せる。
            child.SetActive(false);
            Destroy(child);
        }
        _titleText.text = title ?? string.Empty;
        _bodyText.text = body ?? string.Empty;
        _statusText.text = string.Empty;
        _onBack = onBack;
        _backButton.gameObject.SetActive(onBack != null);
        _panel.SetActive(true);
        // Moving the panel to the end of its siblings draws it above the other children of the
        // same parent.
        _panel.transform.SetAsLastSibling();
        return _generation;
    }

    private void AddItems(List<ListItem> items, int start, int end, string emptyMessage)
    {
        // Only a call starting at 0 shows the empty message. The status text Begin cleared stays
        // empty for non-empty lists.
        if ((items == null || items.Count == 0) && start == 0)
        {
            _statusText.text = emptyMessage ?? string.Empty;
            return;
        }
        for (int i = start; i < end; i++)
        {
            ListItem item = items[i];
            if (item == null)
            {
                continue;
            }
            // Names use a 1-based index, so the item at index 4 gets Row5, Title5, Open5 and so
            // on.
            string n = (i + 1).ToString();
            GameObject row = CreateRow("Row" + n, item.thumbnail);
            // The lookup depends on CreateRow naming its child exactly "Thumbnail".
            _thumbnails[item] = row.transform.Find("Thumbnail").GetComponent<Image>();
            RM_RuntimeUiSupport.CreateText("Title" + n, row.transform, item.title, 16f);
            RM_RuntimeUiSupport.CreateText("Detail" + n, row.transform, item.detail, 12f);
            if (!string.IsNullOrEmpty(item.badgeText))
            {
                RM_RuntimeUiSupport.CreateText("Badge" + n, row.transform, item.badgeText, 12f);
            }
            if (!string.IsNullOrEmpty(item.idText))
            {
                RM_RuntimeUiSupport.CreateText("Id" + n, row.transform, RM_Loc.T("モデルID: {0}", item.idText), 11f);
            }
            // onSelect wins over onClick, so in management mode the open button selects instead of
            // opening.
            Action open = item.onSelect ?? item.onClick;
            Button openButton = RM_RuntimeUiSupport.CreateButton("Open" + n, row.transform,
                item.isAvailable ? RM_Loc.T("開く") : item.unavailableLabel, () => open?.Invoke());
            // An unavailable item shows unavailableLabel on a disabled button. An available item
            // with neither action also gets a disabled button.
            openButton.interactable = item.isAvailable && open != null;
            AddAction(row, "Rename" + n, RM_Loc.T("名前変更"), item.onRename);
            AddAction(row, "CopyId" + n, RM_Loc.T("IDコピー"), item.onCopyId);
            AddAction(row, "Export" + n, RM_Loc.T("書き出し"), item.onExport);
            AddAction(row, "Delete" + n, RM_Loc.T("削除"), item.onDelete);
        }
    }

    /// <summary>
    /// Buttons are made only for non-null actions, so rows can carry different sets of buttons.
    /// </summary>
    private static void AddAction(GameObject row, string name, string label, Action action)
    {
        if (action != null)
        {
            RM_RuntimeUiSupport.CreateButton(name, row.transform, label, action);
        }
    }

    private GameObject CreateRow(string name, Sprite icon)
    {
        var row = new GameObject(name, typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
        row.transform.SetParent(_content, false);
        // Rows are 96 tall with an 88-wide thumbnail at the left, and the HorizontalLayoutGroup
        // sizes the rest.
        row.GetComponent<LayoutElement>().preferredHeight = 96f;
        HorizontalLayoutGroup layout = row.GetComponent<HorizontalLayoutGroup>();
        layout.spacing = 10f;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        var thumb = new GameObject("Thumbnail", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
        thumb.transform.SetParent(row.transform, false);
        thumb.GetComponent<Image>().sprite = icon;
        thumb.GetComponent<LayoutElement>().preferredWidth = 88f;
        return row;
    }

    private void EnsureBuilt()
    {
        if (_panel != null)
        {
            return;
        }
        // Built once; later calls return early because _panel is already set.
        _panel = RM_RuntimeUiSupport.CreatePanel("ModalPanel", transform, new Color32(247, 250, 249, 250));
        _titleText = RM_RuntimeUiSupport.CreateText("ModalTitle", _panel.transform, string.Empty, 22f);
        _titleText.fontStyle = FontStyles.Bold;
        _bodyText = RM_RuntimeUiSupport.CreateText("ModalBody", _panel.transform, string.Empty, 14f);
        _statusText = RM_RuntimeUiSupport.CreateText("ModalStatus", _panel.transform, string.Empty, 14f);
        var content = new GameObject("ModalContent", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(LayoutElement));
        content.transform.SetParent(_panel.transform, false);
        content.GetComponent<LayoutElement>().flexibleHeight = 1f;
        content.GetComponent<VerticalLayoutGroup>().spacing = 8f;
        _content = content.transform;
        var footer = new GameObject("ModalFooter", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
        footer.transform.SetParent(_panel.transform, false);
        footer.GetComponent<LayoutElement>().preferredHeight = 44f;
        // The handler reads _onBack at click time, so each Begin retargets the same button without
        // rebuilding it.
        _backButton = RM_RuntimeUiSupport.CreateButton("Back", footer.transform, "戻る", () => _onBack?.Invoke(), localize: true);
        // The footer close button calls Close directly, which also invalidates the current
        // generation.
        RM_RuntimeUiSupport.CreateButton("Close", footer.transform, "閉じる", Close, localize: true);
        // Kept hidden until Begin activates it.
        _panel.SetActive(false);
    }
}
